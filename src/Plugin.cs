/*
 * Sets up the plugin in a fixed order. Logging comes first, then config, which may report migrated
 * defaults, then model assets and the Il2Cpp registration of the animator type. One Harmony
 * instance is then shared by Borrowed Time, the cheat-death hook, the projectile patches and each
 * attribute patch group. Finally it adds the runner and banner components.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeHourglassMage.Game;
using SpellBrigadeHourglassMage.Spell;
using UnityEngine;

namespace SpellBrigadeHourglassMage;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigadehourglassmage";
    public const string Name = "SpellBrigadeHourglassMage";
    public const string Version = "0.9.37";

    public override void Load()
    {
        // ModLog must be ready before any Step or Info call below, so this stays first.
        ModLog.Init(Log);
        ModLog.Step("Load: config");
        // Config has to load before the migration checks and before the VisualSelfTest and
        // SelfTestMatrix switches are read to build the patch group list.
        ModConfig.Init(Config);
        if (ModConfig.RadiusMigrated)
            ModLog.Info($"Config: LastGrain.Radius moved from the old default 6 m to {ModConfig.Radius.Value:0.#} m (the dial is 30 % bigger since 0.7.2).");
        if (ModConfig.DurationMigrated)
            ModLog.Info($"Config: LastGrain.Duration moved from the old default 4 s to {ModConfig.Duration.Value:0.#} s (50 % longer since 0.7.5).");

        ModelAssets.Load();

        // The Game-layer MonoBehaviour must be known to the Il2Cpp runtime BEFORE any AddComponent.
        ModLog.Step("Load: registering HourglassAnimator");
        ClassInjector.RegisterTypeInIl2Cpp<HourglassAnimator>();

        // The Harmony id is the plugin Guid, and this one instance is passed to every installer
        // and patch group below.
        var harmony = new Harmony(Guid);
        ModLog.Step("Load: Borrowed Time");
        BorrowedTime.Init(Config, harmony);
        CheatDeathHook.Install(harmony);
        ProjectilePatches.Prepare(harmony);

        // Each group is patched inside its own try, so one failing group is logged and the rest
        // still load. LevelFreezePatch joins only when both VisualSelfTest and SelfTestMatrix are
        // on; OneSpellPatch, self-test scaffolding, only while VisualSelfTest is on.
        foreach (var group in new[] { typeof(RepositoryPatches), typeof(NetworkSetup), typeof(MenuPatches), typeof(LobbyPatches),
                                       typeof(SavePatches), typeof(SkinLocks) }
                    .Concat(ModConfig.VisualSelfTest.Value && ModConfig.SelfTestMatrix.Value
                        ? new[] { typeof(LevelFreezePatch) } : Array.Empty<Type>())
                    .Concat(ModConfig.VisualSelfTest.Value ? new[] { typeof(OneSpellPatch) } : Array.Empty<Type>()))
        {
            ModLog.Step($"Load: patching {group.Name}");
            // Only the exception message is logged, not the stack trace.
            try { harmony.CreateClassProcessor(group).Patch(); }
            catch (Exception e) { ModLog.Error($"Patch group {group.Name} failed: {e.Message}"); }
        }

        ModLog.Step("Load: registering HourglassRunner");
        AddComponent<HourglassRunner>();
        AddComponent<BorrowedTimeRunner>();
        // Attach receives the BannerGui instance that AddComponent just created.
        BannerSwitch.Attach(AddComponent<BannerGui>());
        ModLog.Step("Load: done");
        ModLog.Info($"{Name} {Version} loaded. Adds the Hourglass Mage (CharacterId 1000). " +
                    "Every player in a co-op lobby needs this mod: the game refuses joins between players with different prefab lists.");
    }
}
