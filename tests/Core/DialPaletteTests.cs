using System;
using System.Linq;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class DialPaletteTests
{
    [Fact]
    public void EachNameHasItsOwnPalette()
    {
        var all = Enum.GetValues<DialPaletteName>().Select(DialPalette.Get).ToArray();
        Assert.Equal(6, all.Distinct().Count());
        var min = DialPalette.Get(DialPaletteName.Minimal);
        Assert.Equal(0f, min.Face + min.Ticks + min.Nums + min.Smears + min.Gear);
        Assert.True(min.Rim > 0f && min.Hands > 0f);
        Assert.True(DialPalette.Get(DialPaletteName.SandVortex).Orbit > 1f);
        var classic = DialPalette.Get(DialPaletteName.Classic).FaceTint;
        Assert.True(classic.B > classic.R);   // violet
    }
}
