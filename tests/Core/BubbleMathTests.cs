/*
 * Checks the bubble's ground-plane inside test, the slowed-step interpolation and where the
 * threshold marker sits on a centred bar.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class BubbleMathTests
{
    [Fact]
    public void InsideOnTheGroundPlaneWithTheEdgeIncluded()
    {
        // Offsets of 3 and 4 from the centre give a distance of exactly 5, on the edge, which
        // counts as inside; 4.1 puts the point past it.
        Assert.True(BubbleMath.IsInside(1f, 1f, 4f, 5f, 5f));
        Assert.False(BubbleMath.IsInside(1f, 1f, 4f, 5.1f, 5f));
    }

    [Fact]
    public void SlowedStepsTheShareOfTheWay() =>
        Assert.Equal(3f, BubbleMath.Slowed(2f, 6f, 0.25f));

    [Fact]
    public void MarkerSitsAtTheThresholdOnACentredBar() =>
        Assert.Equal(-200f, BubbleMath.MarkerX(0.3f, 1000f), 3);
}
