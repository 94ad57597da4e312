/*
 * Checks ClipMixer's run fade and the flip clip's cross-fade in and out over FlipBlend seconds,
 * and HoldFlip, which pins the flip's time.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class ClipMixerTests
{
    private static void Near(float want, float got) => Assert.InRange(got, want - 1e-4f, want + 1e-4f);

    [Fact]
    public void FadesTheRunAndCrossFadesTheFlipInAndOut()
    {
        var m = new ClipMixer { FlipBlend = 0.2f };
        // One 0.1 s step brings the run halfway in, so the fade takes 0.2 s, and the run clip
        // advances 0.1 × 2 = 0.2 s.
        m.Advance(0.1f, true, 2f, 0f);
        Near(0.5f, m.RunWeight);
        Near(0.2f, m.RunTime);
        m.PlayFlip();
        // With FlipBlend 0.2, 0.1 s into the flip gives a weight of 0.5.
        m.Advance(0.1f, true, 1f, 1f);
        Near(1f, m.RunWeight);
        Near(0.5f, m.FlipWeight(1f));
        m.Advance(0.4f, false, 1f, 1f);
        Near(1f, m.FlipWeight(1f));
        Near(0f, m.RunWeight);
        // At 0.9 s into a clip 1 s long, the flip is 0.1 s from its end, halfway through the 0.2 s
        // fade-out.
        m.Advance(0.4f, false, 1f, 1f);
        Near(0.5f, m.FlipWeight(1f));
        // Passing the length stops the flip: its time goes negative and its weight drops to 0.
        m.Advance(0.2f, false, 1f, 1f);
        Assert.True(m.FlipTime < 0f);
        Assert.Equal(0f, m.FlipWeight(1f));
    }

    [Fact]
    public void HoldsTheFlipFullyShownUntilLetGo()
    {
        var m = new ClipMixer { FlipBlend = 1f };
        m.HoldFlip(0.4f);
        // While held, even a 5 s step leaves the flip time at 0.4.
        m.Advance(5f, false, 1f, 1f);
        Near(0.4f, m.FlipTime);
        Near(1f, m.FlipWeight(1f));
        // A negative hold releases the flip, so it plays on from 0.4 and ends once it passes 1.
        m.HoldFlip(-1f);
        m.Advance(0.3f, false, 1f, 1f);
        Near(0.7f, m.FlipTime);
        m.Advance(0.3f, false, 1f, 1f);
        Assert.True(m.FlipTime < 0f);
    }
}
