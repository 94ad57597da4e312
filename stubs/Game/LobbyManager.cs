// Stand-in for the game's lobby session: the availability checks, the lobby manager (each player's character
// and skin, ready states) and the ready button; when every player is ready the run starts (the network as
// host for a solo game, then the "Run" scene).
// Also the lobby scene's build.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public static class CharacterAvailabilityChecker
{
    private static readonly IntPtr NativeMethodInfoPtr_IsCharacterAvailable = StandInMethodInfo.For(typeof(CharacterAvailabilityChecker), nameof(IsCharacterAvailable));
    private static readonly IntPtr NativeMethodInfoPtr_IsSkinAvailable = StandInMethodInfo.For(typeof(CharacterAvailabilityChecker), nameof(IsSkinAvailable));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCharacterAvailable(CharacterId character) =>
        CharacterResourceRepository.Get(character) is { } c && !c.Disabled && !c.IsComingSoon && !c.IsTestCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsSkinAvailable(SkinId skin) =>
        CharacterSkinResourceRepository.Get(skin) is { } s && !s.IsLockedByProgression();
}

public class MainMenuManager : NetworkSingleton<MainMenuManager>
{
    private static readonly IntPtr NativeMethodInfoPtr_SyncCharacter = StandInMethodInfo.For(typeof(MainMenuManager), nameof(SyncCharacter), Type.EmptyTypes);
    private static readonly IntPtr NativeMethodInfoPtr_SyncCharacter_1 = StandInMethodInfo.For(typeof(MainMenuManager), nameof(SyncCharacter), new[] { typeof(CharacterId), typeof(SkinId) });

    private readonly Dictionary<ulong, (CharacterId Character, SkinId Skin, bool Ready)> _players = new();

    public bool IsInitialized { get; private set; }

    public MainMenuManager(IntPtr pointer) : base(pointer) { }

    private static ulong Local => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : NetworkManager.ServerClientId;

    private void Start()
    {
        SyncCharacter();
        SetModifiersOnServer();
        IsInitialized = true;
    }

    /// <summary>Sends the local player's pick, as the player's getters give it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCharacter()
    {
        var player = SingletonPersistent<LocalPlayer>.Instance;
        SyncCharacter(player.GetSelectedCharacter(), player.GetSelectedSkin());
    }

    /// <summary>The lobby takes the pick; the music follows the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCharacter(CharacterId characterId, SkinId skinId)
    {
        _players.TryGetValue(Local, out var was);
        _players[Local] = (characterId, skinId, was.Ready);
        var character = CharacterResourceRepository.Get(characterId);
        SingletonPersistent<MusicSystem>.Instance?.SetCharacter(character != null ? character.name : ((int)characterId).ToString());
    }

    public bool IsLocalPlayerReady() => _players.TryGetValue(Local, out var p) && p.Ready;

    /// <summary>Sends the local player's covenants to the host; the run reads them from the local player (the
    /// host's own), so the lobby keeps no copy.</summary>
    public void SetModifiersOnServer() { }

    internal void SetReady(bool ready)
    {
        _players.TryGetValue(Local, out var p);
        _players[Local] = (p.Character, p.Skin, ready);
        foreach (var q in _players.Values) if (!q.Ready) return;
        StartRun();
    }

    /// <summary>Everyone is ready: the game is saved as a run in progress, the network starts and the run loads.</summary>
    private void StartRun()
    {
        var player = SingletonPersistent<LocalPlayer>.Instance;
        player.RunInProgress = true;
        player.Save();
        var nm = NetworkManager.Singleton;
        if (!nm.IsListening) nm.StartHost();
        SceneManager.LoadScene(GameScenes.Run);
    }
}

public class MainMenuReadyButton : MonoBehaviour
{
    internal CharacterPanel panel;

    public MainMenuReadyButton(IntPtr pointer) : base(pointer) { }

    public void SetIsReady(bool isReady)
    {
        var manager = NetworkSingleton<MainMenuManager>.Instance;
        if (manager == null) return;
        var player = SingletonPersistent<LocalPlayer>.Instance;
        panel.Display(player.GetSelectedCharacter(), player.GetSelectedSkin(), isReady);
        manager.SetReady(isReady);
    }
}

public static partial class GameScenes
{
    /// <summary>A child object of <paramref name="parent"/>, with a component of type T.</summary>
    private static T Part<T>(Transform parent, string name) where T : Component => Bodies.Child(parent, name).AddComponent<T>();

    /// <summary>The lobby's prefabs (assets): a stat row and an outfit button.</summary>
    private static GameObject _statRow, _outfitButton;

    /// <summary>The lobby as the scene holds it: made inactive, woken once whole. The grid has a button for
    /// each vanilla character and three free cells.</summary>
    static partial void BuildLobby(Scene scene)
    {
        var player = SingletonPersistent<LocalPlayer>.Instance;
        if (player.RunInProgress) { player.RunInProgress = false; player.Save(); }

        var preview = new GameObject("CharacterPreview");
        preview.SetActive(false);
        var models = preview.AddComponent<CharacterModelVisualizer>();
        var visuals = new List<MenuSkinVisual>();
        foreach (var skin in GameData.VanillaSkins)
        {
            var model = UnityEngine.Object.Instantiate(skin.GameplayPrefab.transform.Find("Visuals").gameObject, preview.transform);
            model.name = $"VisualForMenu_{skin.name}";
            model.SetActive(false);
            var visual = model.AddComponent<MenuSkinVisual>();
            visual.SkinId = skin.SkinId;
            visuals.Add(visual);
        }
        models.CharacterSkinVisuals = new Il2CppReferenceArray<MenuSkinVisual>(visuals.ToArray());

        var ui = new GameObject("LobbyCanvas");
        ui.SetActive(false);
        var panel = ui.AddComponent<CharacterPanel>();
        panel.models = models;
        panel.content = Bodies.Child(ui.transform, "CharacterSelect");
        panel.content.SetActive(false);
        var selector = ui.AddComponent<CharacterSelector>();
        selector.panel = panel;
        var grid = Bodies.Child(panel.content.transform, "Grid").transform;
        for (int i = 0; i < GameData.Characters + 3; i++)
        {
            if (i >= GameData.Characters) { Bodies.Child(grid, "CharacterSelectButton (Empty)"); continue; }
            var button = Part<CharacterButton>(grid, "CharacterSelectButton");
            button.portrait = button.gameObject.AddComponent<Image>();
            selector.characterButtons.Add(button);
        }

        panel.info = Part<CharacterInfoDisplay>(ui.transform, "CharacterInfo");
        panel.info.title = Part<TextMeshProUGUI>(panel.info.transform, "Name");
        panel.info.description = Part<TextMeshProUGUI>(panel.info.transform, "Description");
        var spell = panel.info.spellVisualizer = Part<InitialSpellVisualizer>(panel.info.transform, "Spell");
        spell.title = Part<TextMeshProUGUI>(spell.transform, "Title");
        spell.description = Part<TextMeshProUGUI>(spell.transform, "Description");
        spell.icon = Part<Image>(spell.transform, "Icon");
        var stats = panel.info.stats = Part<CharacterUIVisualizer>(panel.info.transform, "Stats");
        stats.statEntryParent = Bodies.Child(stats.transform, "Entries").transform;
        if (_statRow == null)
        {
            _statRow = Bodies.Asset("StatEntry");
            var entry = _statRow.AddComponent<StatEntryPanel>();
            entry.label = Part<TextMeshProUGUI>(_statRow.transform, "Label");
            entry.value = Part<TextMeshProUGUI>(_statRow.transform, "Value");
        }
        stats.statEntryPrefab = _statRow;

        var outfits = Part<OutfitPanel>(ui.transform, "OutfitPanel");
        outfits.models = models;
        outfits.content = Bodies.Child(outfits.transform, "Outfits");
        outfits.content.SetActive(false);
        outfits.selector = Part<OutfitSelector>(outfits.content.transform, "OutfitSelector");
        outfits.selector.panel = panel;
        if (_outfitButton == null)
        {
            _outfitButton = Bodies.Asset("OutfitButton");
            _outfitButton.AddComponent<OutfitButton>().label = Part<TextMeshProUGUI>(_outfitButton.transform, "Label");
        }
        outfits.selector.buttonPrefab = _outfitButton;

        Part<MainMenuReadyButton>(ui.transform, "ReadyButton").panel = panel;
        new GameObject("MainMenuManager").AddComponent<MainMenuManager>();
        preview.SetActive(true);
        ui.SetActive(true);
    }
}
