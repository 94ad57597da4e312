using System;
using BepInEx.Configuration;
using HarmonyLib;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>Borrowed Time: reads the config and, when the spell is on, installs its
/// hooks.</summary>
internal static class BorrowedTime
{
    public static void Init(ConfigFile cfg, Harmony harmony)
    {
        // The config is read before Horatios decides whether the spell is active.
        SpellConfig.Init(cfg);
        Horatios.Init();
        // When the spell is off no hooks are installed, and the game runs unmodified.
        if (!Horatios.Active)
        {
            ModLog.Info("Borrowed Time is off in the config; Horatio keeps Eugenie's spell.");
            return;
        }
        DamageHook.Install(harmony);
        AllyHitHook.Install(harmony);
        DamagePopupSync.Install(harmony);
        ProcSync.Install(harmony);
        StructureRegistry.Install(harmony);
        DotGuard.Install(harmony);
        CogHitGuard.Install(harmony);
        VariantDetailsGuard.Install(harmony);
        SpellUi.Install(harmony);
        SpellIconHook.Install(harmony);
        EndScreenHook.Install(harmony);
        ProjectileLook.Install(harmony);
        // The damage hook can refuse to install; this is reported without stopping the rest.
        ModLog.Info($"Borrowed Time ready: built on {Horatios.Host}; clocks {(DamageHook.Installed ? "on" : "OFF (damage hook refused)")}.");
    }

    /// <summary>
    /// Null when the spell is off.
    /// </summary>
    public static SpellType? InitialSpell => Horatios.Active ? Horatios.Host : null;
}

/// <summary>Drives the mod's per-frame steps.</summary>
public class BorrowedTimeRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop-registered types need this pointer constructor.
    /// </summary>
    public BorrowedTimeRunner(IntPtr ptr) : base(ptr) { }

    /// <summary>The mod's tick functions, each guarded on its own; real and game time
    /// are published to the steps first.</summary>
    public void Update()
    {
        float real = Time.realtimeSinceStartup, now = Time.time;
        // Published once before any step, so every step in the frame sees the same times.
        RunnerSteps.Real = real;
        RunnerSteps.Now = now;
        Run("bt-horatios", RunnerSteps.BtHoratios, real);
        Run("bt-ui", RunnerSteps.BtUi, real);
        Run("bt-icons", RunnerSteps.BtIcons, real);
        Run("bt-wounds", RunnerSteps.BtWounds, real);
        Run("bt-allywounds", RunnerSteps.BtAllyWounds, real);
        Run("bt-bursts", RunnerSteps.BtBursts, real);
        Run("bt-popping", RunnerSteps.BtPopping, real);
        Run("bt-gears", RunnerSteps.BtGears, real);
        Run("bt-selftest", RunnerSteps.BtSelfTest, real);
        Run("bt-upgrades", RunnerSteps.BtUpgrades, real);
        Run("bt-cogsync", RunnerSteps.BtCogSync, real);
        // This runs after the steps, so it sees any banner text they set this frame.
        BannerSwitch.Sync();
    }

    /// <summary>The late tick functions, run after the frame's regular updates.</summary>
    public void LateUpdate()
    {
        float real = Time.realtimeSinceStartup;
        Run("bt-cogs", RunnerSteps.BtCogs, real);
        Run("bt-allywounds-late", RunnerSteps.BtAllyLate, real);
        Run("bt-cogsync-late", RunnerSteps.BtCogSyncLate, real);
        Run("bt-hitsound", RunnerSteps.BtHitSound, real);
        Run("bt-procs", RunnerSteps.BtProcs, real);
    }

    static void Run(string key, System.Action a, float real)
    {
        try
        {
            a();
        }
        catch (System.Exception e)
        {
            // One failing step must not stop the others; logged throttled per key.
            ModLog.ErrorThrottled(key, e, real, 10f);
        }
    }
}

/// <summary>Draws the upgrade banner's text at the top of the screen while it has
/// any.</summary>
public class BannerGui : MonoBehaviour
{
    public BannerGui(IntPtr ptr) : base(ptr) { }

    public void OnGUI()
    {
        string text = WoundUpgrades.Banner;
        if (text.Length == 0)
            return;
        // The label is 800 px wide and centred horizontally, 40 px from the top.
        GUI.Label(new Rect(Screen.width / 2f - 400, 40f, 800f, 30f), text);
    }
}

/// <summary>Keeps the banner GUI enabled only while there is banner text.</summary>
internal static class BannerSwitch
{
    static BannerGui _gui;
    static bool _on;

    /// <summary>
    /// The GUI starts disabled, because Unity skips OnGUI on a disabled component.
    /// </summary>
    public static void Attach(BannerGui gui)
    {
        _gui = gui;
        _on = false;
        gui.enabled = false;
    }

    public static bool IsOn => _on && _gui != null && _gui.enabled;

    public static void Sync()
    {
        bool want = WoundUpgrades.Banner.Length > 0;
        // enabled is touched only when the wanted state changes. Before Attach this does nothing.
        if (want == _on || _gui == null)
            return;
        _on = want;
        _gui.enabled = want;
    }
}
