using System;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
///     Lives on the object that holds this mod's managers, so it ticks for as long as the game
///     does regardless of scene. Each step carries its own error boundary: a failure in one does
///     not stop the others running.
/// </summary>
public class HourglassRunner : MonoBehaviour
{
    /// <inheritdoc />
    public HourglassRunner(IntPtr ptr) : base(ptr)
    {
    }

    public void Update()
    {
        DebugCapture.Runner = this;
        var real = Time.realtimeSinceStartup;
        // Set before any step, so every step this frame sees the same times.
        RunnerSteps.Real = real;
        RunnerSteps.Now = Time.time;
        // Steps run in this order each frame; one that throws is logged under its own key and the
        // rest still run.
        Run("network", RunnerSteps.Network, real);
        Run("localization", RunnerSteps.Localization, real);
        Run("vfxbundle", RunnerSteps.VfxBundleTick, real);
        Run("lastgrain", RunnerSteps.LastGrain, real);
        Run("hud", RunnerSteps.Hud, real);
        Run("capture", RunnerSteps.Capture, real);
        Run("autorun", RunnerSteps.AutoRun, real);
        Run("watchdog", RunnerSteps.Watchdog, real);
        Run("storewatch", RunnerSteps.StoreWatch, real);
        Run("skintour", RunnerSteps.SkinTour, real);
    }

    public void LateUpdate()
    {
        var real = Time.realtimeSinceStartup;
        // These run after every Update step of the frame.
        Run("bt-late", RunnerSteps.BoltLate, real);
        Run("cog-guard", RunnerSteps.CogGuard, real);
    }

    /// <summary>
    ///     Runs one step; a failure is logged (throttled per key) and does not stop the others.
    /// </summary>
    private static void Run(string key, Action a, float real)
    {
        // The key sets the throttle, so one failing step cannot hide another's errors.
        try { a(); }
        catch (Exception e) { ModLog.ErrorThrottled(key, e, real); }
    }

    public void OnApplicationQuit() => ModLog.Step("clean exit");
}
