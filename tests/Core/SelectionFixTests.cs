/*
 * Checks SelectionFix, which decides what the selection screen shows for the mod's character and
 * skins depending on whether they are ready and usable.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class SelectionFixTests
{
    [Fact]
    public void CharacterStandsOnlyOnceReady()
    {
        // The mod's character is returned only when ready; otherwise, and for any other stored
        // character, the second argument comes back.
        Assert.Equal(Ids.CharacterId, SelectionFix.Character(Ids.CharacterId, 15, true));
        Assert.Equal(15, SelectionFix.Character(Ids.CharacterId, 15, false));
        Assert.Equal(3, SelectionFix.Character(7, 3, true));
    }

    [Fact]
    public void SkinIsTheStoredOneWhileUsableElseTheDefault()
    {
        // For another character the stored skin comes back; for the mod's character the third
        // argument is used while the check passes, and Ids.SkinId is used when the check fails or
        // when that skin equals the stored one.
        Assert.Equal(117, SelectionFix.Skin(7, 117, Ids.CandleSkinId, _ => true));
        Assert.Equal(Ids.CandleSkinId, SelectionFix.Skin(Ids.CharacterId, 117, Ids.CandleSkinId, _ => true));
        Assert.Equal(Ids.SkinId, SelectionFix.Skin(Ids.CharacterId, 117, Ids.CandleSkinId, _ => false));
        Assert.Equal(Ids.SkinId, SelectionFix.Skin(Ids.CharacterId, 117, 117, _ => true));
    }

    [Fact]
    public void AvailabilityFollowsReadinessForOursOnly()
    {
        // For the mod's character the answer follows the third argument, while for others it
        // follows the second.
        Assert.False(SelectionFix.CharacterAvailable(Ids.CharacterId, true, false));
        Assert.True(SelectionFix.CharacterAvailable(Ids.CharacterId, false, true));
        Assert.False(SelectionFix.CharacterAvailable(7, false, true));
        // The mod's skin counts as available only when both the readiness flag and the check pass;
        // another skin follows the second argument.
        Assert.False(SelectionFix.SkinAvailable(Ids.CandleSkinId, true, false, _ => true));
        Assert.False(SelectionFix.SkinAvailable(Ids.CandleSkinId, true, true, _ => false));
        Assert.True(SelectionFix.SkinAvailable(Ids.CandleSkinId, false, true, _ => true));
        Assert.True(SelectionFix.SkinAvailable(117, true, false, _ => false));
    }
}
