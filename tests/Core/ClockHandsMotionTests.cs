/*
 * Checks that ClockHandsMotion spins the hands back over a rewind and then ticks forward again.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class ClockHandsMotionTests
{
    private static void Near(float want, float got) => Assert.InRange(got, want - 1e-3f, want + 1e-3f);

    [Fact]
    public void RewindsOverTheHoldThenTicksOn()
    {
        var h = new ClockHandsMotion();
        // At ten past ten the hour hand sits at 10 × 30 + 10 × 0.5 = 305 degrees.
        Near(305f, h.Hour);   // ten past ten
        h.Rewind(2f);
        // Rewind(2) runs 240 minutes back over 2 s, so 1 s in, 120 minutes back, the hour hand has
        // moved 60 degrees.
        h.Update(1f);
        Near(245f, h.Hour);   // halfway through 240 minutes back
        h.Update(1f);
        Near(185f, h.Hour);
        Near(60f, h.Minute);
        // After the rewind the minute hand moves 6 degrees, one minute, per second.
        h.Update(1f);
        Near(66f, h.Minute);
    }
}
