/*
 * Checks SkinUnlocks: which skins unlock at which rank and prestige, which stored skin is worn,
 * and which skin carries Borrowed Time.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class SkinUnlocksTests
{
    [Theory]
    [InlineData(Ids.PocketWatchSkinId, 2, 0, false, false)]
    [InlineData(Ids.PocketWatchSkinId, 3, 0, false, true)]
    [InlineData(Ids.CandleSkinId, 5, 0, false, false)]
    [InlineData(Ids.CandleSkinId, 6, 0, false, true)]
    [InlineData(Ids.CandleSkinId, 1, 1, false, true)]
    [InlineData(Ids.CuckooSkinId, 99, 0, false, false)]
    [InlineData(Ids.CuckooSkinId, 1, 1, false, true)]
    [InlineData(Ids.CuckooSkinId, 1, 0, true, true)]
    [InlineData(Ids.SkinId, 1, 0, false, true)]
    [InlineData(117, 1, 0, false, true)]
    public void LocksByRankAndPrestige(int skin, int rank, int prestige, bool all, bool open) =>
        Assert.Equal(open, SkinUnlocks.IsUnlocked(skin, rank, prestige, all));

    [Fact]
    public void WearsTheStoredBodyOnlyIfOursEnabledAndUnlocked()
    {
        // The stored skin is worn only when both checks pass and it is one of the mod's skins;
        // otherwise Ids.SkinId is worn.
        Assert.Equal(Ids.CandleSkinId, SkinUnlocks.Wearable(Ids.CandleSkinId, _ => true, _ => true));
        Assert.Equal(Ids.SkinId, SkinUnlocks.Wearable(Ids.CandleSkinId, _ => false, _ => true));
        Assert.Equal(Ids.SkinId, SkinUnlocks.Wearable(Ids.CandleSkinId, _ => true, _ => false));
        Assert.Equal(Ids.SkinId, SkinUnlocks.Wearable(117, _ => true, _ => true));
    }

    [Fact]
    public void OnlyThePrestigeBodyLacksBorrowedTime()
    {
        Assert.False(SkinUnlocks.HoldsBorrowedTime(Ids.CuckooSkinId));
        Assert.True(SkinUnlocks.HoldsBorrowedTime(Ids.CandleSkinId));
    }
}
