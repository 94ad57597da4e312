using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Pays the cog's first-use hitch once per session.
///
/// The first cast in a session costs a visible chunk of frame time — building the cog's
/// materials, or the sound init — which reads as a stutter. So we build a cog visual and
/// a stuck cog once under an inactive parent, throw them away, and prewarm the cast sound.
/// </summary>
internal static class Warmup
{
    private static bool _done;

    public static void Once()
    {
        if (_done) return;
        // Set before any work, so a warm-up that throws is never retried this session.
        _done = true;
        // Real time, so the logged duration ignores time scale.
        var start = Time.realtimeSinceStartup;
        try
        {
            // A throwaway parent that never activates: the cogs built under it stay
            // inert.
            var holder = new GameObject("HourglassMage_Warmup");
            holder.SetActive(false);
            try
            {
                var visual = new CogVisual(holder.transform, "Cog");
                visual.SetElement(default(ElementType), ElementColorsGame.For(default(ElementType)));
                visual.Destroy();
                // And the stuck cog's own look, released through Vanish().
                StuckCog.Create(holder.transform, new Vector3(0f, -500f, 0f), default(ElementType), ElementColorsGame.For(default(ElementType)))?.Vanish();
            }
            finally
            {
                // Runs even if building a cog throws, so the hidden holder never outlives the
                // warm-up.
                UnityEngine.Object.Destroy(holder);
            }

            // Outside the inner try: a failing sound prewarm still reaches the warning below,
            // after the holder is gone.
            SpellSound.Prewarm();
            ModLog.Info($"Borrowed Time: warmed up the cog's materials and sounds in {(Time.realtimeSinceStartup - start) * 1000f:0} ms (was the first bolt's hitch).");
        }
        catch (System.Exception ex)
        {
            ModLog.Warn($"Borrowed Time: warm-up skipped ({ex.Message}); the first bolt builds it instead.");
        }
    }
}
