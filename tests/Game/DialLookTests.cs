/*
 * Builds the Last Grain dials on the engine host and checks that Show puts each part where the
 * DialTiming curves say: scale, hand yaw and numeral alpha. The static constructor sets up the
 * host folder, binds the config and creates a glow material before running the first frame; the
 * tests then find parts by name through Part and read the values back. Each test destroys its dial
 * and runs a frame, so the next test does not find the old objects.
 */
using Il2CppInterop.Runtime;
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using StandInHost;
using UnityEngine;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Game;

/// <summary>J10: the bubble's dials, built by the code and animated by Show, on the engine stand-in.</summary>
[Collection("Host")]
public class DialLookTests
{
    static DialLookTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), "hgm-dial-" + Guid.NewGuid().ToString("N"));
        // The host and the config both use a fresh temp folder, so no earlier run's files are
        // read.
        Host.PointAt(folder);
        ModConfig.Init(new ConfigFile(Path.Combine(folder, "dial.cfg"), true));
        // The game's magic-circle glow, which the game-style dial copies for its parts.
        _ = new Material(Shader.Find(GameVfx.GlowShader)) { name = "magiccircle_rune_01" };
        // The game's first scene loads on the first frame and clears what was made before it.
        Host.RunFrames(1);
    }

    private static Transform Part(string root, string path) =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GameObject>()).Select(o => o.TryCast<GameObject>()).Last(g => g.name == root).transform.Find(path);

    /// <summary>
    /// The game-style dial's parts carry their fade in the material float "_alpha".
    /// </summary>
    private static float Alpha(Transform part) => part.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_alpha");

    private static void Near(float want, float got) => Assert.True(Math.Abs(want - got) < 1e-4f, $"want {want}, got {got}");

    /// <summary>A yaw of <paramref name="degrees"/> turns +Z toward +X.</summary>
    private static void Yaw(float degrees, Transform t)
    {
        // Rotating +Z by the yaw should give (sin, 0, cos), so 90 degrees points along +X.
        var f = t.localRotation * Vector3.forward;
        Near(MathF.Sin(degrees * Mathf.Deg2Rad), f.x);
        Near(MathF.Cos(degrees * Mathf.Deg2Rad), f.z);
    }

    [Fact]
    public void GameDialFollowsTheTimingCurvesAsItUnfoldsAndDrains()
    {
        var dial = new DialVisual();
        var palette = DialPalette.Get(ModConfig.DialPalette.Value);
        // One moment early in the unfold and one late in the drain, so both ends of the timing
        // curves are covered.
        foreach (var (el, rem) in new[] { (0.2f, 5f), (3f, 0.4f) })
        {
            dial.Show(new Vector3(2f, 0f, 3f), 6f, el, rem, 10f);
            const string root = "HourglassMage_LastGrainDial";
            // The ground quad is 2.05 times the dial's current radius.
            Near(DialTiming.Radius(6f, el, rem) * 2.05f, Part(root, "Ground").localScale.x);
            Yaw(DialTiming.MinuteAngle(el, rem), Part(root, "MinutePivot"));
            Yaw(DialTiming.HourAngle(el, rem), Part(root, "HourPivot"));
            float fade = DialTiming.Fade(el, rem) * ModConfig.BubbleIntensity.Value;
            for (int i = 0; i < 12; i++)
                Near(Mathf.Clamp01(DialTiming.NumeralAlpha(i, el) * fade * palette.Nums), Alpha(Part(root, "Num" + i)));
        }
        // Mid-unfold the numerals come in one after another: six shown, the seventh half, the rest not yet.
        dial.Show(Vector3.zero, 6f, 0.2f, 5f, 10f);
        // Dividing by the palette strength leaves the raw numeral curve at 0.2 s: numeral 5 fully
        // in, 6 halfway, 7 not yet.
        Assert.Equal(new[] { 1f, 0.5f, 0f }, new[] { 5, 6, 7 }.Select(i => Alpha(Part("HourglassMage_LastGrainDial", "Num" + i)) / palette.Nums));
        dial.Destroy();
        // A frame has to pass before the destroyed objects are gone.
        Host.RunFrames(1);
    }

    [Fact]
    public void DialsSparkleWhileShownAndStopWhenHidden()
    {
        IGrainVisual[] dials = { new DialVisual(), new ClockVisual() };
        string[] roots = { "HourglassMage_LastGrainDial", "HourglassMage_LastGrainClock" };
        for (int d = 0; d < dials.Length; d++)
        {
            // Sixty frames of showing give the rim particle system time to emit.
            for (int f = 0; f < 60; f++)
            {
                dials[d].Show(Vector3.zero, 6f, 1f + f / 60f, 4f, 10f);
                Host.RunFrames(1);
            }
            var sparkles = Part(roots[d], "RimSparkles").GetComponent<ParticleSystem>();
            Assert.True(sparkles.isPlaying && sparkles.particleCount > 0, roots[d]);
            // Hide stops the sparkles, clears the ones already out and deactivates their parent.
            dials[d].Hide();
            Assert.False(sparkles.isPlaying);
            Assert.Equal(0, sparkles.particleCount);
            Assert.False(sparkles.transform.parent.gameObject.activeSelf);
            dials[d].Destroy();
        }
        Host.RunFrames(1);
        // Alive turns false only after the frame that follows Destroy.
        Assert.All(dials, d => Assert.False(d.Alive));
    }

    [Fact]
    public void PaintedClockDrawsTheDialTimingCurves()
    {
        var clock = new ClockVisual();
        const string root = "HourglassMage_LastGrainClock";
        foreach (var (el, rem) in new[] { (0.2f, 5f), (3f, 0.4f) })
        {
            clock.Show(Vector3.zero, 5f, el, rem, 7f);
            // The painted face is exactly twice the radius across, with no 2.05 margin.
            Near(DialTiming.Radius(5f, el, rem) * 2f, Part(root, "Face").localScale.x);
            Yaw(DialTiming.MinuteAngle(el, rem), Part(root, "MinutePivot"));
            Yaw(DialTiming.HourAngle(el, rem), Part(root, "HourPivot"));
            float fade = DialTiming.Fade(el, rem) * ModConfig.BubbleIntensity.Value;
            for (int i = 0; i < 12; i++)
                Near(DialTiming.NumeralAlpha(i, el) * fade, Part(root, "Numeral" + i).GetComponent<MeshRenderer>().sharedMaterial.GetColor(Shader.PropertyToID("_Color")).a);
        }
        clock.Destroy();
        Host.RunFrames(1);
    }
}
