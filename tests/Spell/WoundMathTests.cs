using SpellBrigadeHourglassMage.Spell;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Spell;

public class WoundMathTests
{
    /// <summary>The DotMode texts: TicksPlusPop's small hits stay flat, GrowingTicks' and TicksOnly's grow
    /// +20 % a counted tick, PopOnly has none.</summary>
    [Fact]
    public void DotModesGrowOrStayAsTheirTextsSay()
    {
        Assert.Equal(10f, WoundMath.DotDamage(WoundDotMode.TicksPlusPop, 100f, 0.1f, 5), 3);
        Assert.Equal(20f, WoundMath.DotDamage(WoundDotMode.GrowingTicks, 100f, 0.1f, 5), 3);
        Assert.Equal(20f, WoundMath.DotDamage(WoundDotMode.TicksOnly, 100f, 0.1f, 5), 3);
        Assert.Equal(0f, WoundMath.DotDamage(WoundDotMode.PopOnly, 100f, 0.1f, 5));
    }
}
