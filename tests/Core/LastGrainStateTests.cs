/*
 * Checks LastGrainState: a fresh hit that drops health below the threshold opens the field, it
 * stays Active for the duration, then cools down back to Available, and each change fires Changed
 * and makes Update return true.
 */
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class LastGrainStateTests
{
    /// <summary>
    /// Seeds health at 50 of 100 at time 0, then opens the field at time 1 with a hit down to 25.
    /// </summary>
    static LastGrainState Active(out List<GrainState> changes)
    {
        var s = new LastGrainState(new LastGrainSettings());
        var seen = changes = new List<GrainState>();
        s.Changed += seen.Add;
        s.Update(50f, 100f, 0f);
        s.Update(25f, 100f, 1f);
        return s;
    }

    [Fact]
    public void OpensOnlyOnAFreshHitBelowTheThreshold()
    {
        var s = new LastGrainState(new LastGrainSettings());
        // Update needs a previous health to compare with, so the first reading can never count as
        // a hit.
        Assert.False(s.Update(20f, 100f, 0f));   // first look: no hit
        Assert.False(s.Update(20f, 100f, 1f));   // staying below is no hit
        Assert.False(s.Update(40f, 100f, 2f));   // healing
        Assert.False(s.Update(35f, 100f, 3f));   // a hit above the threshold
        Assert.True(s.Update(25f, 100f, 4f));
        Assert.Equal(GrainState.Active, s.State);
        Assert.Equal(4f, s.StateStart);

        var dead = new LastGrainState(new LastGrainSettings());
        dead.Update(50f, 100f, 0f);
        // A hit that leaves 0 health does not open the field.
        Assert.False(dead.Update(0f, 100f, 1f));  // a killing hit opens nothing
    }

    [Fact]
    public void EndsAfterDurationThenCoolsDownBackToAvailable()
    {
        var s = Active(out var changes);
        Assert.False(s.Update(25f, 100f, 6.9f));
        // Active from time 1 and ending at 7 means a 6 s duration, so 0.1 s is left at 6.9.
        Assert.Equal(0.1f, s.ActiveRemaining(6.9f), 3);
        Assert.True(s.Update(25f, 100f, 7f));
        Assert.Equal(GrainState.Cooldown, s.State);
        // The cooldown from 7 is half done at 29.5, so it lasts 45 s and ends at 52, where the
        // state returns to Available.
        Assert.Equal(0.5f, s.CooldownFill(29.5f), 3);
        Assert.False(s.Update(10f, 100f, 51.9f));  // a hit in cooldown opens nothing
        Assert.True(s.Update(10f, 100f, 52f));
        Assert.Equal(GrainState.Available, s.State);
        Assert.Equal(new[] { GrainState.Active, GrainState.Cooldown, GrainState.Available }, changes);
    }

    [Fact]
    public void DeathEndsTheFieldEarly()
    {
        var s = Active(out _);
        Assert.True(s.Update(0f, 100f, 2f));
        Assert.Equal(GrainState.Cooldown, s.State);
    }

    [Fact]
    public void LongGapPassesThroughCooldown()
    {
        var s = Active(out _);
        // A single update far past both the duration and the cooldown only moves one step on, to
        // Cooldown.
        s.Update(25f, 100f, 1000f);
        Assert.Equal(GrainState.Cooldown, s.State);
    }

    [Fact]
    public void DebugActivateRestartsARunningFieldSilently()
    {
        var s = Active(out var changes);
        // Restarting an open field resets its start time but fires no second Changed event.
        Assert.True(s.DebugActivate(3f));
        Assert.Equal(3f, s.StateStart);
        Assert.Single(changes);
    }
}
