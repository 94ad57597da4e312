using System.IO;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

[Collection("Game")]
public class StartupTests
{
    /// <summary>J1: the loader calls Load; the log, the config with every entry, the assets, the patch
    /// groups and the runners.</summary>
    [Fact]
    public void LoadWritesLogAndConfigAndStartsTheRunners()
    {
        Game.Start();
        var log = Game.Log;
        Assert.Contains("STEP  Load: done", log);
        foreach (var group in new[] { "RepositoryPatches", "NetworkSetup", "MenuPatches", "LobbyPatches", "SavePatches", "SkinLocks" })
            Assert.Contains("Load: patching " + group, log);
        Assert.DoesNotContain("Patch group", log);
        var cfg = File.ReadAllText(Game.ConfigFile);
        Assert.Contains("Radius = 7.8", cfg);
        Assert.Contains("[BorrowedTime.Wound]", cfg);
        Assert.Contains("Model:", log);
        Assert.Contains("Localization:", log);
    }
}
