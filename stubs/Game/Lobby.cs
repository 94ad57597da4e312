// Stand-in for the game's character select in the lobby: the grid of character buttons (bound to the
// characters in selection order when the lobby loads), the character panel with the character's info
// (name, starting spell, stat rows), the model previews (one per skin), and the outfit panel. The menus
// read the characters through the repositories and ask the availability checks, as a player's clicks make them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public class CharacterButton : MonoBehaviour
{
    internal CharacterResource Character;
    internal Image portrait;

    public CharacterButton(IntPtr pointer) : base(pointer) { }

    /// <summary>Shows <paramref name="character"/> (locked when unavailable); no character hides the button.</summary>
    internal void Bind(CharacterResource character)
    {
        Character = character;
        gameObject.SetActive(character != null);
        if (character != null)
            portrait.sprite = CharacterAvailabilityChecker.IsCharacterAvailable(character.Id) ? character.MainMenuPortrait : character.MainMenuLockedPortrait;
    }

    internal void Click()
    {
        if (Character != null) GetComponentInParent<CharacterSelector>(true).Select(Character.Id);
    }
}

public class CharacterSelector : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_InitializeCharacterButtons = StandInMethodInfo.For(typeof(CharacterSelector), nameof(InitializeCharacterButtons));

    /// <summary>The grid's buttons in order; the grid's other cells are free.</summary>
    public Il2Cpp.List<CharacterButton> characterButtons = new();
    internal CharacterPanel panel;

    public CharacterSelector(IntPtr pointer) : base(pointer) { }

    private void Start()
    {
        InitializeCharacterButtons();
        var player = SingletonPersistent<LocalPlayer>.Instance;
        panel.Display(player.GetSelectedCharacter(), player.GetSelectedSkin(), false);
    }

    /// <summary>Binds the buttons, in order, to the characters a player may see, in selection order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeCharacterButtons()
    {
        var characters = new List<CharacterResource>();
        foreach (var c in CharacterResourceRepository.GetWithoutTestCharacter()) if (c != null) characters.Add(c);
        characters = characters.OrderBy(c => c.CharacterSelectionOrder).ToList();
        for (int i = 0; i < characterButtons.Count; i++)
            characterButtons[i]?.Bind(i < characters.Count ? characters[i] : null);
    }

    internal void Select(CharacterId character)
    {
        if (!CharacterAvailabilityChecker.IsCharacterAvailable(character)) return;
        var player = SingletonPersistent<LocalPlayer>.Instance;
        player.SetSelectedCharacter(character);
        var manager = NetworkSingleton<MainMenuManager>.Instance;
        manager?.SyncCharacter();
        panel.Display(player.GetSelectedCharacter(), player.GetSelectedSkin(), manager != null && manager.IsLocalPlayerReady());
    }
}

/// <summary>The select screen: its grid and the picked character's info and model.</summary>
public class CharacterPanel : MonoBehaviour
{
    internal GameObject content;
    internal CharacterInfoDisplay info;
    internal CharacterModelVisualizer models;

    public CharacterPanel(IntPtr pointer) : base(pointer) { }

    public void Open() => content.SetActive(true);
    public void Close() => content.SetActive(false);

    public void Display(CharacterId characterId, SkinId skinId, bool isReady)
    {
        info.Display(characterId, skinId);
        models.Show(skinId, isReady);
    }
}

public partial class CharacterInfoDisplay : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Display = StandInMethodInfo.For(typeof(CharacterInfoDisplay), nameof(Display));

    public InitialSpellVisualizer spellVisualizer;
    internal CharacterUIVisualizer stats;
    internal TextMeshProUGUI title, description;

    public CharacterInfoDisplay(IntPtr pointer) : base(pointer) { }

    /// <summary>The character's name and description, the spell the skin starts with, and its stat rows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Display(CharacterId characterId, SkinId selectedSkin)
    {
        var character = CharacterResourceRepository.Get(characterId);
        if (character == null) return;
        title.text = GameScenes.Text($"Character_{(int)characterId}");
        description.text = GameScenes.Text($"Character_{(int)characterId}_Description");
        spellVisualizer.SetInitialSpell(GetSpellData(character.StartingSpell(selectedSkin)));
        stats.Visualize(character);
    }
}

public class InitialSpellVisualizer : MonoBehaviour
{
    internal TextMeshProUGUI title, description;
    internal Image icon;

    public InitialSpellVisualizer(IntPtr pointer) : base(pointer) { }

    public void SetInitialSpell(SpellData spellData)
    {
        title.text = spellData != null ? GameScenes.Text(spellData.TitleEntry) : "";
        description.text = spellData != null ? GameScenes.Text(spellData.DescriptionEntry) : "";
        icon.sprite = spellData?.Configuration?.IconContainer?.GetIcon(ElementType.None);
    }
}

public class CharacterUIVisualizer : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Visualize = StandInMethodInfo.For(typeof(CharacterUIVisualizer), nameof(Visualize));

    public GameObject statEntryPrefab;
    public Transform statEntryParent;

    public CharacterUIVisualizer(IntPtr pointer) : base(pointer) { }

    /// <summary>One row per starting stat of the character, in place of the rows shown before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Visualize(CharacterResource characterConfig)
    {
        for (int i = 0; i < statEntryParent.childCount; i++) Destroy(statEntryParent.GetChild(i).gameObject);
        foreach (var m in characterConfig.Modifiers)
            Instantiate(statEntryPrefab, statEntryParent).GetComponent<StatEntryPanel>().SetText($"Stat_{m.StatType}", $"{m.Value:+0.##;-0.##}");
    }
}

public class StatEntryPanel : MonoBehaviour
{
    internal TextMeshProUGUI label, value;

    public StatEntryPanel(IntPtr pointer) : base(pointer) { }

    public void SetText(string key, string text)
    {
        label.text = GameScenes.Text(key);
        value.text = text;
    }
}

public class MenuSkinVisual : MonoBehaviour
{
    public SkinId SkinId;

    public MenuSkinVisual(IntPtr pointer) : base(pointer) { }
}

public class CharacterModelVisualizer : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Awake = StandInMethodInfo.For(typeof(CharacterModelVisualizer), nameof(Awake));
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(CharacterModelVisualizer), nameof(Show));

    public Il2CppReferenceArray<MenuSkinVisual> CharacterSkinVisuals;
    public Il2Cpp.Dictionary<SkinId, MenuSkinVisual> characterModels;

    public CharacterModelVisualizer(IntPtr pointer) : base(pointer) { }

    /// <summary>The models by skin, from the visuals the scene holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        characterModels = new Il2Cpp.Dictionary<SkinId, MenuSkinVisual>();
        foreach (var v in CharacterSkinVisuals) if (v != null) characterModels[v.SkinId] = v;
    }

    /// <summary>Shows the skin's model alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(SkinId skinId, bool isReady)
    {
        foreach (var kv in characterModels) kv.Value.gameObject.SetActive(kv.Key == skinId);
    }
}

public class OutfitButton : MonoBehaviour
{
    public CharacterSkinResource characterSkin;
    internal TextMeshProUGUI label;

    public OutfitButton(IntPtr pointer) : base(pointer) { }

    internal void Bind(CharacterSkinResource skin)
    {
        characterSkin = skin;
        name = $"OutfitButton ({(int)skin.SkinId})";
        label.text = GameScenes.Text(CharacterAvailabilityChecker.IsSkinAvailable(skin.SkinId) ? skin.NameEntry : GameScenes.LockKey(skin));
    }
}

/// <summary>The selected character's skins, one button each.</summary>
public class OutfitSelector : MonoBehaviour
{
    internal GameObject buttonPrefab;
    internal CharacterPanel panel;
    private readonly List<OutfitButton> _buttons = new();

    public OutfitSelector(IntPtr pointer) : base(pointer) { }

    public static Il2Cpp.List<CharacterSkinResource> GetCharacterSkins()
    {
        var player = SingletonPersistent<LocalPlayer>.Instance;
        return player == null ? null : CharacterResourceRepository.Get(player.GetSelectedCharacter())?.CharacterSkins;
    }

    internal void Refresh()
    {
        foreach (var b in _buttons) Destroy(b.gameObject);
        _buttons.Clear();
        var skins = GetCharacterSkins();
        if (skins == null) return;
        foreach (var s in skins)
        {
            if (s == null) continue;
            var b = Instantiate(buttonPrefab, transform).GetComponent<OutfitButton>();
            b.Bind(s);
            _buttons.Add(b);
        }
    }

    public OutfitButton GetOutfitButton(SkinId skinId) => _buttons.FirstOrDefault(b => b.characterSkin.SkinId == skinId);

    /// <summary>Wears the skin when it is available: the player's pick, the lobby's and the preview follow.</summary>
    public void SelectOutfit(SkinId skinId)
    {
        if (!CharacterAvailabilityChecker.IsSkinAvailable(skinId)) return;
        var player = SingletonPersistent<LocalPlayer>.Instance;
        var character = player.GetSelectedCharacter();
        player.selectedSkinPerCharacter[character] = skinId;
        var manager = NetworkSingleton<MainMenuManager>.Instance;
        manager?.SyncCharacter(character, player.GetSelectedSkin(character));
        panel.Display(character, player.GetSelectedSkin(character), manager != null && manager.IsLocalPlayerReady());
    }
}

public class OutfitPanel : MonoBehaviour
{
    internal GameObject content;
    internal OutfitSelector selector;
    internal CharacterModelVisualizer models;

    public OutfitPanel(IntPtr pointer) : base(pointer) { }

    public void Open()
    {
        content.SetActive(true);
        selector.Refresh();
    }

    public void Close() => content.SetActive(false);

    /// <summary>The pointer over a skin's button: the preview shows that skin.</summary>
    public void OnHighlightStarted(SkinId skinId) => models.Show(skinId, false);
}
