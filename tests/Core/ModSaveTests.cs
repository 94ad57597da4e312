/*
 * Checks ModSave's save-and-load round trip through a temp file, its defaults for a missing or
 * broken save, and how the stored vanilla character is chosen.
 */
using System;
using System.IO;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class ModSaveTests
{
    [Fact]
    public void SavesThroughATempFileAndLoadsBack()
    {
        string dir = Path.Combine(Path.GetTempPath(), "modsave-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "sub", "save.json");
        try
        {
            // The first save runs with no existing file at the target and its folder not yet
            // created.
            new ModSave { Rank = 2 }.Save(path);   // first save: no target yet
            new ModSave { SelectedSkin = 1002, Rank = 5, RankProgress = 0.25f, Prestige = 1, HasRank = true, Selected = true, VanillaFallbackCharacter = 3 }.Save(path);
            var back = ModSave.Load(path);
            Assert.Equal((1002, 5, 0.25f, 1, true, true, 3),
                (back.SelectedSkin, back.Rank, back.RankProgress, back.Prestige, back.HasRank, back.Selected, back.VanillaFallbackCharacter));
            // The write goes through a .tmp file, which must be gone once the save finishes.
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MissingOrBrokenSaveGivesDefaults()
    {
        // A missing file loads the defaults, which use Ids.SkinId as the skin.
        Assert.Equal(Ids.SkinId, ModSave.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")).SelectedSkin);
        // Truncated JSON and a JSON null both give defaults: Rank 1 and vanilla character 15.
        Assert.Equal(1, ModSave.FromJson("{\"Rank\": ").Rank);
        Assert.Equal(15, ModSave.FromJson("null").VanillaFallbackCharacter);
    }

    [Fact]
    public void VanillaSelectionReplacesOnlyOurCharacter()
    {
        // A selection that is not the mod's character is kept; the mod's character is replaced by
        // the fallback, and 17 or −1 as the fallback give 15.
        Assert.Equal(4, ModSave.VanillaSelection(4, 9));
        Assert.Equal(9, ModSave.VanillaSelection(Ids.CharacterId, 9));
        Assert.Equal(15, ModSave.VanillaSelection(Ids.CharacterId, 17));
        Assert.Equal(15, ModSave.VanillaSelection(Ids.CharacterId, -1));
    }
}
