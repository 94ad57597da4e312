// Stand-in for the game's start-up and scene flow (no scene files: each scene builds its objects in code
// when it loads). The game asks for "MainMenu" when the engine starts, so it begins on the first frame,
// after the loader has loaded the plug-in; that first load boots the kept objects (network manager,
// local player with its save, music). "MainMenu" → Play solo → "Lobby" → ready → "Run"; the run part
// (its own files) builds "Run" through BuildRun and adds its kept objects through BootRun.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

public static partial class GameScenes
{
    public const string MainMenu = "MainMenu", Lobby = "Lobby", Run = "Run";
    internal const string Strings = "Localization_Strings";
    private static bool _booted;

#pragma warning disable CA2255 // the game's start: it runs once the engine module is loaded
    [ModuleInitializer]
    internal static void Start()
    {
        SceneManager.sceneLoaded += Loaded;
        SceneManager.LoadScene(MainMenu);
    }
#pragma warning restore CA2255

    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        if (!_booted) { _booted = true; Boot(); }
        switch (scene.name)
        {
            case MainMenu: BuildMainMenu(scene); break;
            case Lobby: BuildLobby(scene); break;
            case Run: BuildRun(scene); break;
        }
    }

    static partial void BuildMainMenu(Scene scene);
    static partial void BuildLobby(Scene scene);
    /// <summary>The run part: spawns the players from their skins' GameplayPrefab, the enemies, the HUD...</summary>
    static partial void BuildRun(Scene scene);
    /// <summary>The run part's kept objects and prefab lists, made once at boot after the others.</summary>
    static partial void BootRun();

    /// <summary>A kept object of the game, made at boot.</summary>
    internal static T Kept<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    /// <summary>The text of <paramref name="key"/> in the selected language; the key itself when the table lacks it
    /// (no key, no text).</summary>
    internal static string Text(string key) => key == null ? "" :
        LocalizationSettings.StringDatabase.GetTable(Strings)?.GetEntry(key)?.Value ?? key;

    /// <summary>The key of a skin's lock text: its name's key, marked locked ("Skin_X_1" → "Skin_Locked_X_1").</summary>
    internal static string LockKey(CharacterSkinResource skin) =>
        skin.NameEntry.StartsWith("Skin_") ? "Skin_Locked_" + skin.NameEntry.Substring(5) : skin.NameEntry + "_Locked";

    private static void Boot()
    {
        GameData.Load();
        var texts = LocalizationSettings.StringDatabase;
        texts.AddCollection(Strings);
        var table = texts.GetTable(Strings);
        foreach (var c in GameData.Vanilla)
        {
            table.AddEntry($"Character_{(int)c.Id}", c.name);
            foreach (var s in c.CharacterSkins)
            {
                table.AddEntry(s.NameEntry, $"{c.name} {(int)s.SkinId}");
                if (s.SkinId.IsPrestigeSkin()) table.AddEntry(LockKey(s), $"Prestige {c.name} once");
            }
        }
        foreach (var stat in System.Enum.GetValues<StatType>()) table.AddEntry($"Stat_{stat}", stat.ToString());

        var nm = Kept<NetworkManager>("NetworkManager");
        var prefabs = new NetworkPrefabsList { name = "DefaultNetworkPrefabs" };
        foreach (var s in GameData.VanillaSkins) prefabs.List.Add(new NetworkPrefab { Prefab = s.GameplayPrefab.gameObject });
        nm.NetworkConfig.Prefabs.NetworkPrefabsLists.Add(prefabs);
        Kept<LocalPlayer>("LocalPlayer");
        Kept<MusicSystem>("MusicSystem");
        BootRun();
    }
}
