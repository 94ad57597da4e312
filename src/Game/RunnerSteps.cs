/*
 * Static delegates that each wrap one per-frame call into another system. Most hand it the shared
 * Now or Real clock, and a few use Unity's Time.time or Time.deltaTime instead. The lambdas read
 * Now and Real when they are invoked, not when they are created, so a caller must set both fields
 * before running them in a frame. Entries given as method groups bind directly and take no clock.
 */
using System;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;

namespace SpellBrigadeHourglassMage.Game;

internal static class RunnerSteps
{
    /// <summary>
    /// Now feeds the gameplay and HUD ticks. Real feeds the localization, capture, auto-run,
    /// skin-tour, spell UI and self-test ticks.
    /// </summary>
    public static float Now, Real;

    /// <summary>
    /// Passes the fixed label "first frames" with each registration attempt.
    /// </summary>
    public static readonly Action Network = () => NetworkSetup.TryRegister("first frames");

    public static readonly Action Localization = () => LocalizationEntries.Tick(Real);
    public static readonly Action VfxBundleTick = VfxBundle.Tick;
    public static readonly Action LastGrain = () => LastGrainSystem.Tick(Now);

    public static readonly Action Hud = () => HudMarker.Tick(Now);
    public static readonly Action Capture = () => DebugCapture.Tick(Real);
    public static readonly Action AutoRun = () => SelfTestAutoRun.Tick(Real);
    public static readonly Action Watchdog = () => VisualSelfTest.Watchdog(Real);
    public static readonly Action StoreWatch = () => VisualSelfTest.StoreWatch(Real);

    public static readonly Action SkinTour = () => SkinCaptureTour.Tick(Real);

    public static readonly Action BoltLate = ProjectileLook.LateFix;
    public static readonly Action CogGuard = CogHitGuard.EndFrame;

    public static readonly Action BtHoratios = Horatios.Tick;

    public static readonly Action BtUi = () => SpellUi.Tick(Real);

    public static readonly Action BtIcons = SpellIconHook.EndFrame;

    public static readonly Action BtWounds = () => WoundSystem.Tick(Now);
    public static readonly Action BtAllyWounds = () => AllyWounds.Tick(Now);
    public static readonly Action BtBursts = () => BurstFx.Tick(Now);
    public static readonly Action BtPopping = () => StuckCog.TickPopping(Now);
    /// <summary>
    /// Takes the frame's delta time rather than a timestamp.
    /// </summary>
    public static readonly Action BtGears = () => ProjectileLook.Tick(UnityEngine.Time.deltaTime);
    public static readonly Action BtSelfTest = () => VisualSelfTest.Tick(Real);

    public static readonly Action BtUpgrades = () => WoundUpgrades.Tick(Now);

    public static readonly Action BtCogSync = () => CogSync.Tick(Now);
    /// <summary>
    /// The late ticks read Time.time directly, so they do not depend on what Now holds.
    /// </summary>
    public static readonly Action BtCogs = () => WoundSystem.LateTick(UnityEngine.Time.time);
    public static readonly Action BtAllyLate = () => AllyWounds.LateTick(UnityEngine.Time.time);

    public static readonly Action BtCogSyncLate = () => CogSync.LateTick(UnityEngine.Time.time);
    public static readonly Action BtHitSound = SpellSound.FlushHits;

    public static readonly Action BtProcs = () => ProcSync.Tick(UnityEngine.Time.time);
}
