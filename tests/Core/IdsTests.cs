/*
 * Checks the 32-bit FNV-1a hash and the reseeding PickFreeHash built on it.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class IdsTests
{
    [Fact]
    public void Fnv1aMatchesTheStandardVectors()
    {
        // The empty string hashes to FNV-1a's 32-bit offset basis.
        Assert.Equal(0x811C9DC5u, Ids.Fnv1a(""));
        Assert.Equal(0xE40C292Cu, Ids.Fnv1a("a"));
        Assert.Equal(0xBF9CF968u, Ids.Fnv1a("foobar"));
    }

    [Fact]
    public void PickFreeHashReseedsPastTakenHashes()
    {
        Assert.Equal(Ids.Fnv1a("s"), Ids.PickFreeHash(new uint[0], "s"));
        // With "s" and "s#1" taken, the next seed tried, "s#2", is returned.
        Assert.Equal(Ids.Fnv1a("s#2"), Ids.PickFreeHash(new[] { Ids.Fnv1a("s"), Ids.Fnv1a("s#1") }, "s"));
    }
}
