using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SpellBrigadeHourglassMage.Core;
using StandInHost;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>J2–J6: the character, the select screen, the lobby rules, the texts, the save split.</summary>
[Collection("Game")]
public class MenuJobsTests
{
    private static LocalPlayer Player => SingletonPersistent<LocalPlayer>.Instance;
    private static string ModSaveFile => Path.Combine(Game.Bepin, "config", "SpellBrigadeHourglassMage", "save.json");

    private static List<T> Items<T>(Il2CppSystem.Collections.Generic.List<T> list)
    {
        var items = new List<T>();
        foreach (var item in list) items.Add(item);
        return items;
    }

    /// <summary>From wherever the game is to the lobby.</summary>
    private static void ToLobby()
    {
        Game.Start();
        if (Game.Scene == "Run") { Host.EndRun(); Assert.True(Host.LeaveEndScreen()); }
        if (Game.Scene == "MainMenu") Assert.True(Host.ClickPlaySolo());
        Assert.True(Game.Until(() => Game.Scene == "Lobby" && Object.FindObjectOfType<OutfitPanel>() != null));
    }

    /// <summary>The game's local player made anew, as at the game's start: it loads the save.</summary>
    private static LocalPlayer Reload()
    {
        Object.Destroy(Player.gameObject);
        Game.Frames(1);
        new GameObject("LocalPlayer").AddComponent<LocalPlayer>();
        return Player;
    }

    /// <summary>Horatio on file in the plug-in's save (selected, at this rank and skin), then loaded.</summary>
    private static LocalPlayer LoadWith(int rank, int prestige, int skin = 1000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModSaveFile)!);
        File.WriteAllText(ModSaveFile, JsonSerializer.Serialize(new
            { Selected = true, HasRank = true, Rank = rank, RankProgress = 0.5f, Prestige = prestige, SelectedSkin = skin }));
        return Reload();
    }

    /// <summary>J2: CharacterId 1000 with its skins, portraits, emotes, passive and spells; a network prefab
    /// per skin under its seed's FNV-1a hash, re-seeded when a game prefab holds it; a skin switched off is not built.</summary>
    [Fact]
    public void CharacterJoinsTheRepositoriesAndTheNetwork()
    {
        ToLobby();
        var res = CharacterResourceRepository.Get((CharacterId)1000);
        var skins = Items(res.CharacterSkins);
        Assert.Contains(res, Items(CharacterResourceRepository.Get()));
        Assert.Equal(new[] { 1000, 1001, 1002, 1003 }, skins.Select(s => (int)s.SkinId));
        Assert.All(skins, s => Assert.Same(s, CharacterSkinResourceRepository.Get(s.SkinId)));
        Assert.All(skins, s => Assert.Equal("HourglassMage_Portrait", s.PortraitImage.name));
        Assert.Equal("HourglassMage_Portrait", res.MainMenuPortrait.name);
        Assert.Equal(new[] { "HourglassMage_EmoteHappy", "HourglassMage_EmoteExcited" },
            Items(res.EmoteContainer.emotes).Select(e => e.Icon.name).Where(n => n.StartsWith("HourglassMage")));
        var passive = Assert.Single(Items(res.Modifiers));
        Assert.Equal((StatType.XPGain, 3f), (passive.StatType, passive.Value));
        Assert.Equal((SpellType.Orb, (SpellType)26), (res.InitialSpell, res.InitialPrestigeSpell));
        Assert.True(SkinIdExtensions.PrestigeSkins.Contains((SkinId)1003));
        foreach (var s in skins)
            Assert.Contains((s.GameplayPrefab.gameObject, Ids.Fnv1a(Ids.HashSeedFor(s.GameplayPrefab.name))), Host.AddedNetworkPrefabs);

        // The game makes its NetworkManager anew, and one of its prefabs holds the Sandglass seed's hash.
        var sand = skins[0].GameplayPrefab;
        var seed = Ids.HashSeedFor(sand.name);
        var rival = new GameObject("GamePrefab");
        rival.AddComponent<NetworkObject>().GlobalObjectIdHash = Ids.Fnv1a(seed);
        var lists = NetworkManager.Singleton.NetworkConfig.Prefabs.NetworkPrefabsLists;
        var list = new NetworkPrefabsList();
        list.List.Add(new NetworkPrefab { Prefab = rival });
        lists.Add(list);
        Object.Destroy(NetworkManager.Singleton.gameObject);
        Game.Frames(1);
        var kept = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(kept);
        kept.AddComponent<NetworkManager>().NetworkConfig.Prefabs.NetworkPrefabsLists = lists;
        try
        {
            Game.Frames(2);
            Assert.Contains((sand.gameObject, Ids.Fnv1a(seed + "#1")), Host.AddedNetworkPrefabs);
        }
        finally
        {
            lists.Remove(list);
            sand.GlobalObjectIdHash = Ids.Fnv1a(seed);
            Object.Destroy(rival);
        }

        var folder = Game.Launch("[Model]\nCandleSkin = false\n", 30);
        Assert.Contains("skins Sandglass 1000, PocketWatch 1001, Cuckoo 1003,",
            File.ReadAllText(Path.Combine(folder, "BepInEx", "SpellBrigadeHourglassMage.log")));
    }

    /// <summary>J3: Horatio's button in the grid, his trait row, a preview model per skin and the select hop
    /// (the Cuckoo's bird comes out when his preview is picked).</summary>
    [Fact]
    public void SelectScreenShowsTheCharacter()
    {
        ToLobby();
        Assert.Single(Items(Object.FindObjectOfType<CharacterSelector>().characterButtons), b => b.name == "CharacterSelectButton (Hourglass)");
        Assert.True(Host.ClickCharacter(1000));
        var row = Object.FindObjectOfType<CharacterUIVisualizer>().statEntryParent.GetChild(0);
        Assert.Equal("HourglassMage_LastGrainTrait", row.name);
        Assert.StartsWith("<b>Last Grain</b>: a hit", row.GetComponentInChildren<TextMeshProUGUI>().text);
        var models = Object.FindObjectOfType<CharacterModelVisualizer>().characterModels;
        foreach (var skin in new[] { 1000, 1001, 1002, 1003 })
            Assert.Contains(models[(SkinId)skin].GetComponentsInChildren<Transform>(true), t => t.name == "HourglassModel");

        var bird = models[(SkinId)1003].GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "CuckooBird");
        Assert.True(Host.ClickOutfit(1003));
        Assert.True(Game.Until(() => !bird.enabled, 300));
        Assert.True(Host.ClickOutfit(1000) && Host.ClickOutfit(1003));
        Assert.True(Game.Until(() => bird.enabled, 30));
    }

    /// <summary>J4 and its rules: Horatio valid, available and kept as the stored pick; his skins open by rank
    /// and prestige as he has them on file (or all with Debug.UnlockAllSkins), a stored skin no longer open
    /// answered as the Sandglass; the music plays for him under the IllusionMage's name.</summary>
    [Fact]
    public void LobbyRulesFollowRankAndPrestige()
    {
        ToLobby();
        Assert.True(Host.ClickCharacter(0));
        Assert.Equal("Wizard00", Host.MusicTheme);
        Assert.True(Host.ClickCharacter(1000));
        Assert.Equal("IllusionMage", Host.MusicTheme);
        Assert.Equal((CharacterId)1000, Player.GetSelectedCharacter());
        try
        {
            // open: the last of 1001..1003 that the rank and prestige open (1000: none).
            foreach (var (rank, prestige, open) in new[] { (1, 0, 1000), (3, 0, 1001), (6, 0, 1002), (1, 1, 1003) })
            {
                LoadWith(rank, prestige);
                foreach (var skin in new[] { 1001, 1002, 1003 })
                {
                    Assert.True(Host.ClickOutfit(1000) && Host.ClickOutfit(skin));
                    Assert.Equal(skin <= open ? skin : 1000, (int)Player.GetSelectedSkin());
                }
            }
            LoadWith(1, 0);
            ModConfig.UnlockAllSkins.Value = true;
            Assert.True(Host.ClickOutfit(1003));
            Assert.Equal(1003, (int)Player.GetSelectedSkin());
            ModConfig.UnlockAllSkins.Value = false;
            Assert.Equal(1000, (int)Player.GetSelectedSkin());
        }
        finally
        {
            ModConfig.UnlockAllSkins.Value = false;
            LoadWith(1, 0);
        }
    }

    /// <summary>J5: the texts in Localization_Strings, and in the new locale's table after a locale change.</summary>
    [Fact]
    public void TextsFillTheStringTableOfEachLocale()
    {
        Game.Start();
        var texts = Texts.Entries(ModConfig.Settings());
        var first = LocalizationSettings.SelectedLocale;
        try
        {
            foreach (var code in new[] { "en", "fr" })
            {
                LocalizationSettings.SelectedLocale = Locale.CreateLocale(code);
                var table = LocalizationSettings.StringDatabase.GetTable("Localization_Strings");
                Assert.True(Game.Until(() => table.GetEntry("Character_1000")?.Value == "Horatio", 120));
                Assert.All(texts, t => Assert.Equal(t.Text, table.GetEntry(t.Key)?.Value));
            }
        }
        finally { LocalizationSettings.SelectedLocale = first; }
    }

    /// <summary>J6: the game saves: Horatio's selection, rank and skin go to BepInEx/config/&lt;Root&gt;/save.json,
    /// the game's own save holds the fallback character and nothing of his; loading puts him back.</summary>
    [Fact]
    public void SaveSplitsAndLoadRestores()
    {
        ToLobby();
        try
        {
            LoadWith(6, 0, 1002);
            Assert.True(Host.ClickCharacter(1000) && Host.ClickOutfit(1001));
            Assert.True(Host.ClickReady());
            Assert.True(Game.Until(() => Game.Scene == "Run"));

            var mod = JsonDocument.Parse(File.ReadAllText(ModSaveFile)).RootElement;
            Assert.Equal((true, 6, 0.5f, 1001), (mod.GetProperty("Selected").GetBoolean(), mod.GetProperty("Rank").GetInt32(),
                mod.GetProperty("RankProgress").GetSingle(), mod.GetProperty("SelectedSkin").GetInt32()));
            var game = JsonDocument.Parse(File.ReadAllText(Host.GameSaveFile)).RootElement;
            Assert.Equal(15, game.GetProperty("SelectedCharacter").GetInt32());
            Assert.DoesNotContain("1000", game.GetProperty("Ranks").EnumerateObject().Select(p => p.Name));
            Assert.DoesNotContain("1000", game.GetProperty("Skins").EnumerateObject().Select(p => p.Name));

            ToLobby();
            var player = Reload();
            Assert.Equal(((CharacterId)1000, (SkinId)1001), (player.GetSelectedCharacter(), player.GetSelectedSkin()));
            var rank = player.GetCharacterRankManager().GetOrCreateProgressForCharacter((CharacterId)1000);
            Assert.Equal((6, 0.5f), (rank.CurrentRank, rank.ProgressTowardsNextRank));
        }
        finally { LoadWith(1, 0); }
    }
}
