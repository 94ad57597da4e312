/*
 * Checks SearchGate, which limits each key to three tries per scene, with waits of 10 s and then
 * 30 s between them.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class SearchGateTests
{
    [Fact]
    public void ThreeTriesPerKeySpacedByTheWaits()
    {
        var g = new SearchGate();
        Assert.True(g.Allow("a", 1, 0f));
        Assert.False(g.Allow("a", 1, 9.9f));   // a refusal records nothing
        Assert.True(g.Allow("b", 1, 9.9f));    // keys are separate
        // The second try needs 10 s after the first, and the third needs 30 s after the second, at
        // 40.
        Assert.True(g.Allow("a", 1, 10f));
        Assert.False(g.Allow("a", 1, 39.9f));
        Assert.True(g.Allow("a", 1, 40f));
        // After three tries the key is closed for that scene, however long the wait.
        Assert.False(g.Allow("a", 1, 1e9f));
    }

    [Fact]
    public void ANewSceneStartsTheKeyAfresh()
    {
        var g = new SearchGate();
        g.Allow("a", 1, 0f);
        // A different scene number gives the same key a fresh set of tries.
        Assert.True(g.Allow("a", 2, 1f));
    }
}
