/*
 * Checks that Texts.Entries yields every localisation key once, with the Last Grain settings
 * written into the trait text.
 */
using System.Linq;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class TextsTests
{
    [Fact]
    public void EntriesCarryEveryKeyOnceWithTheTuningFolded()
    {
        var s = new LastGrainSettings { HpThreshold = 0.25f, Radius = 2.5f, Duration = 3f, Cooldown = 12.6f, SlowFactor = 0.5f };
        var map = Texts.Entries(s).ToDictionary(e => e.Key, e => e.Text);   // throws on a repeated key
        Assert.Equal("Horatio", map["Character_1000"]);
        Assert.Equal("Cuckoo Clock", map["Skin_HourglassMage_3"]);
        Assert.Equal("Reach rank 6 as Horatio", map["Skin_Locked_HourglassMage_2"]);
        Assert.Contains("below 25% health", map["Character_1000_Description"]);
        // The settings show up as percentages and rounded numbers: 0.25 becomes 25%, a SlowFactor
        // of 0.5 becomes 50% slower, and a 12.6 s cooldown reads 13 s.
        Assert.Equal("<b>Last Grain</b>: a hit that drops you below 25% health opens a 2.5 m bubble for 3 s. "
            + "Enemies inside move, shoot and fire projectiles 50% slower. Recharges in 13 s.", map[Texts.TraitKey]);
    }
}
