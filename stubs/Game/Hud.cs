// Stand-in for the game's run screen and feel: camera shake, controller haptics, the HUD's frenzy marker (under
// the HUD's bar), the spell overview (each player's spells with their icons), the theme colours, the red
// upgrades' detail rows, and the end screen (a row per player with their spells and the damage each dealt).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

/// <summary>Shakes the camera it sits on: the shake's offset fades over its duration.</summary>
public class CameraShaker : Singleton<CameraShaker>
{
    private float _amplitude, _frequency, _start, _until;
    private Vector3 _offset;

    public CameraShaker(IntPtr pointer) : base(pointer) { }

    public void StartScreenShake(float amplitude, float frequency, float duration, Vector3 position)
    {
        _amplitude = amplitude; _frequency = frequency; _start = Time.unscaledTime; _until = _start + duration;
    }

    private void LateUpdate()
    {
        transform.localPosition -= _offset;
        _offset = Vector3.zero;
        float now = Time.unscaledTime;
        if (now >= _until) return;
        float fade = (_until - now) / Math.Max(0.0001f, _until - _start), phase = (now - _start) * _frequency * 2f * Mathf.PI;
        _offset = new Vector3(Mathf.Sin(phase), Mathf.Cos(phase * 1.3f), 0f) * (_amplitude * fade);
        transform.localPosition += _offset;
    }
}

/// <summary>The controller's rumble (kept across scenes).</summary>
public class HapticsManager : SingletonPersistent<HapticsManager>
{
    internal float Intensity, Until;

    public HapticsManager(IntPtr pointer) : base(pointer) { }

    public void StartHapticFeedback(float intensity, float duration)
    {
        Intensity = Mathf.Clamp01(intensity);
        Until = Time.unscaledTime + duration;
    }
}

/// <summary>The party's frenzy on the HUD: kills fill it, and it shows ready once full.</summary>
public class FrenzyMarker : MonoBehaviour
{
    internal const int KillsToFill = 20;
    public static readonly int FrenzyActiveHash = Animator.StringToHash("FrenzyActive");
    public static readonly int FrenzyReadyHash = Animator.StringToHash("FrenzyReady");

    public GameObject frenzyUIDisplay;
    public Image frenzyCooldownIndicator;
    public Animator animator;

    public FrenzyMarker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        var run = Singleton<RunDirector>.Instance;
        if (run == null) return;
        float fill = Math.Min(1f, run.Kills / (float)KillsToFill);
        if (frenzyCooldownIndicator != null) frenzyCooldownIndicator.fillAmount = fill;
        if (animator != null) animator.SetBool(FrenzyReadyHash, fill >= 1f);
    }
}

/// <summary>The players' spells on the HUD, a row each with the spell's icon in its element.</summary>
public class GameplaySpellOverviewUI : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(GameplaySpellOverviewUI), nameof(Show));

    public GameplaySpellOverviewUI(IntPtr pointer) : base(pointer) { }

    /// <summary>The HUD redraws the overview each frame: every player's spells, as they stand now.</summary>
    private void LateUpdate()
    {
        var players = GameplayPlayerManager.Instance?.Identities;
        if (players == null) return;
        foreach (var player in players)
            if (player?.stats != null)
                foreach (var spell in player.stats.Equipped)
                    Show(player, spell, CharacterInfoDisplay.GetSpellData(spell)?.Configuration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(GameplayPlayerIdentity player, SpellType spell, SpellConfiguration configuration)
    {
        if (player == null || configuration == null) return;
        string name = $"Spell_{player.OwnerClientId}_{spell}";
        var row = transform.Find(name);
        if (row == null)
        {
            row = new GameObject(name).transform;
            row.SetParent(transform, false);
            row.gameObject.AddComponent<Image>();
        }
        row.GetComponent<Image>().sprite = configuration.IconContainer?.GetIcon(player.stats.GetElement(spell));
    }
}

/// <summary>The game's colours, among them one per element (a pair blends its two).</summary>
public class ThemeResource : UnityEngine.Object
{
    private static readonly Dictionary<ElementType, Color> Base = new()
    {
        [ElementType.None] = new Color(0.9f, 0.85f, 0.7f), [ElementType.Fire] = new Color(1f, 0.45f, 0.1f),
        [ElementType.Lightning] = new Color(0.55f, 0.75f, 1f), [ElementType.Acid] = new Color(0.45f, 0.95f, 0.2f),
        [ElementType.Ice] = new Color(0.6f, 0.95f, 1f), [ElementType.Dark] = new Color(0.45f, 0.15f, 0.75f),
    };

    public Color GetElementColor(ElementType element)
    {
        var parts = ElementEffectExecutor.Parts(element);
        if (parts.Count == 0) return Base.TryGetValue(element, out var c) ? c : Base[ElementType.None];
        Color sum = default;
        foreach (var (e, dbl) in parts) sum += Base[e] * (dbl ? 1.3f : 1f);
        return new Color(sum.r / parts.Count, sum.g / parts.Count, sum.b / parts.Count, 1f);
    }
}

/// <summary>A red upgrade's detail row: its description and how often it was picked.</summary>
public class SpellVariantEntry : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(SpellVariantEntry), nameof(Show));

    public LocalizeStringEvent variantShortDescription;
    public TMP_Text variantStacks;

    public SpellVariantEntry(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(SpellType spell, SpellVariant variant, int stacks)
    {
        var data = StoreItemDataRepository.Get(spell, variant);
        variantShortDescription.SetEntry(data.DescriptionEntry);
        variantStacks.SetText($"{stacks}x");
    }
}

// ---- the end screen ----

public class PlayerIdentification : Il2CppSystem.Object
{
    public CharacterId CharacterId;
    public ulong ClientId;
    public SkinId SkinId;
}

public class CachedSpellStat : Il2CppSystem.Object
{
    public SpellType Spell;
    internal ElementType Element;
    internal float DamageDealt;
}

public class PlayerData : Il2CppSystem.Object
{
    public PlayerIdentification PlayerIdentification;
    internal Il2Cpp.List<CachedSpellStat> Spells = new();
}

/// <summary>The damage each player's spells dealt this run.</summary>
internal static class RunStats
{
    private static readonly Dictionary<(ulong, SpellType), float> Dealt = new();

    internal static void Clear() => Dealt.Clear();

    internal static void Record(DamageInfo source, float lost)
    {
        if (source is PlayerSpellDamageInfo s && lost > 0f)
            Dealt[(s.OwnerClientId, s.Spell)] = Of(s.OwnerClientId, s.Spell) + lost;
    }

    internal static float Of(ulong client, SpellType spell) => Dealt.TryGetValue((client, spell), out var d) ? d : 0f;
}

/// <summary>A player's row: their character's name, then their spells.</summary>
public class CharacterEntry : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(CharacterEntry), nameof(Show));

    public CharacterEntry(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(PlayerData playerData)
    {
        EndScreen.Text(transform, "Name", GameScenes.Text($"Character_{(int)playerData.PlayerIdentification.CharacterId}"));
        GetComponentInChildren<SpellEntryGroup>().Show(playerData.Spells);
    }
}

public class SpellEntryGroup : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(SpellEntryGroup), nameof(Show));

    public SpellEntryGroup(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Il2Cpp.List<CachedSpellStat> spells)
    {
        foreach (var stat in spells)
        {
            var go = new GameObject($"SpellEntry_{stat.Spell}");
            go.transform.SetParent(transform, false);
            go.AddComponent<SpellEntry>().Show(stat);
        }
    }
}

/// <summary>One spell of a row: its icon, its title and the damage it dealt.</summary>
public class SpellEntry : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Show = StandInMethodInfo.For(typeof(SpellEntry), nameof(Show));

    public SpellEntry(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(CachedSpellStat stats)
    {
        var data = CharacterInfoDisplay.GetSpellData(stats.Spell);
        var icon = EndScreen.Child(transform, "Icon");
        (icon.GetComponent<Image>() ?? icon.AddComponent<Image>()).sprite = data?.Configuration?.IconContainer?.GetIcon(stats.Element);
        EndScreen.Text(transform, "Title", GameScenes.Text(data?.TitleEntry ?? stats.Spell.ToString()));
        EndScreen.Text(transform, "Damage", Mathf.RoundToInt(stats.DamageDealt).ToString());
    }
}

/// <summary>Shown when the run ends: a row per player who played it.</summary>
internal static class EndScreen
{
    internal static GameObject Child(Transform parent, string name)
    {
        var t = parent.Find(name);
        if (t != null) return t.gameObject;
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static void Text(Transform parent, string name, string text)
    {
        var go = Child(parent, name);
        (go.GetComponent<TextMeshProUGUI>() ?? go.AddComponent<TextMeshProUGUI>()).text = text;
    }

    internal static void Show(Transform screen)
    {
        screen.gameObject.SetActive(true);
        var ids = Singleton<GameplayPlayerManager>.Instance?.Identities;
        if (ids == null) return;
        foreach (var id in ids)
        {
            var data = new PlayerData
            {
                PlayerIdentification = new PlayerIdentification
                {
                    CharacterId = id.Character != null ? id.Character.Id : default, ClientId = id.OwnerClientId,
                    SkinId = id.SkinResource != null ? id.SkinResource.SkinId : default,
                },
            };
            foreach (var spell in id.stats.Equipped)
                data.Spells.Add(new CachedSpellStat { Spell = spell, Element = id.stats.GetElement(spell), DamageDealt = RunStats.Of(id.OwnerClientId, spell) });
            var row = Child(screen, $"CharacterEntry_{id.OwnerClientId}");
            Child(row.transform, "Spells").AddComponent<SpellEntryGroup>();
            row.AddComponent<CharacterEntry>().Show(data);
        }
    }
}
