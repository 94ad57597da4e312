/*
 * Checks that HeadSpring tilts the head against a push, settling at 0.35 degrees per m/s², and
 * caps the combined tilt at 4 degrees.
 */
using System;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class HeadSpringTests
{
    [Fact]
    public void LeansAgainstThePushAndNeverPastTheCap()
    {
        var s = new HeadSpring();
        // Two seconds of a steady 5 settles the forward tilt near −0.35 × 5 = −1.75.
        for (int i = 0; i < 120; i++) s.Step(1f / 60f, 5f, 0f);
        Assert.InRange(s.TiltForward, -1.76f, -1.74f);   // 0.35 degrees per m/s², lagging
        for (int i = 0; i < 120; i++)
        {
            s.Step(0.1f, 100f, -100f);
            // The tilt is capped as a combined length, so a diagonal push that is held shares the
            // 4 degrees, about 4 / √2 ≈ 2.83 on each side, which is why TiltRight must pass 2.8.
            Assert.True(MathF.Sqrt(s.TiltForward * s.TiltForward + s.TiltRight * s.TiltRight) <= 4.0001f);
        }
        Assert.True(s.TiltRight > 2.8f);
    }
}
