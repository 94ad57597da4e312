/*
 * Checks MotionTracker, which derives acceleration from positions sampled each frame, skips bad
 * steps and resets on teleports.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class MotionTrackerTests
{
    const float Dt = 1f / 60f;

    [Fact]
    public void WarmsUpOnTheFirstSampleAndSkipsBadSteps()
    {
        var m = new MotionTracker();
        // The first sample only seeds the position, so Update returns false.
        Assert.False(m.Update(0f, 0f, Dt));
        Assert.True(m.Update(5f, 0f, 0f));     // skipped: position kept
        Assert.True(m.Update(0f, 0f, Dt));
        Assert.Equal(0f, m.AccelX);
        m.Clear();
        // After Clear the next sample seeds again, just like the first one.
        Assert.False(m.Update(0f, 0f, Dt));
    }

    [Fact]
    public void StartingToMoveAcceleratesAlongTheMotion()
    {
        var m = new MotionTracker();
        m.Update(0f, 0f, Dt);
        Assert.True(m.Update(5f * Dt, 0f, Dt));
        // Going from rest to 5 units per second along x gives a positive AccelX and none along z.
        Assert.True(m.AccelX > 0f);
        Assert.Equal(0f, m.AccelZ);
    }

    [Fact]
    public void ATeleportResetsInsteadOfCountingAsMotion()
    {
        var m = new MotionTracker();
        m.Update(0f, 0f, Dt);
        m.Update(5f * Dt, 0f, Dt);
        // Jumping to x 10 in a single frame is treated as a teleport: the tracker resets and
        // reports false with no acceleration.
        Assert.False(m.Update(10f, 0f, Dt));
        Assert.Equal(0f, m.AccelX);
        Assert.True(m.Update(10f, 0f, Dt));    // seeded at the new place
        Assert.Equal(0f, m.AccelX);
    }
}
