// Stand-in for the game's progression in a run: the party's level from experience, the level-up effect, and the
// stores a level-up offers (every fifth level the red store of spell upgrades): the store pauses the run
// (Time.timeScale 0) until a card is picked, the pick applies the card to the local player, and the run goes
// on. Also the store's items and their data (the item database the stores draw from, the data repository).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public class PartyLevelState : Il2CppSystem.Object
{
    public float CurrentExperience, RequiredExperience;
}

public class PartyLevelManager : NetworkSingleton<PartyLevelManager>
{
    private static readonly IntPtr NativeMethodInfoPtr_TryAddExperience = StandInMethodInfo.For(typeof(PartyLevelManager), nameof(TryAddExperience));

    private int _level = 1;
    private float _current;

    public PartyLevelManager(IntPtr pointer) : base(pointer) { }

    /// <summary>The experience from one level to the next.</summary>
    internal static float Required(int level) => 5f + 4f * (level - 1);

    /// <summary>The party gains more with its players' XPGain (percent, averaged).</summary>
    internal static float ExperienceFactor()
    {
        var ids = Singleton<GameplayPlayerManager>.Instance?.Identities;
        if (ids == null || ids.Count == 0) return 1f;
        float sum = 0f;
        foreach (var i in ids) sum += i.stats != null ? i.stats.GetCharacterValue(StatType.XPGain) : 0f;
        return 1f + sum / ids.Count / 100f;
    }

    public int GetLevel() => _level;

    public PartyLevelState GetState() => new() { CurrentExperience = _current, RequiredExperience = Required(_level) };

    /// <summary>Adds the experience; each level reached plays the level-up and offers a store.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddExperience(float experience)
    {
        if (!(experience > 0f)) return false;
        _current += experience;
        while (_current >= Required(_level))
        {
            _current -= Required(_level);
            _level++;
            FindObjectOfType<LevelUpEffectsTrigger>()?.Play();
            NetworkSingleton<StoreManager>.Instance?.OfferStoreToAllPlayers(_level % 5 == 0 ? StoreType.Red : StoreType.Normal);
        }
        return true;
    }
}

/// <summary>The level-up's burst and the players' "Levelup" banners.</summary>
public class LevelUpEffectsTrigger : MonoBehaviour
{
    private const float BannerSeconds = 2f;

    public ParticleSystem effect;
    private float _bannersUntil;

    public LevelUpEffectsTrigger(IntPtr pointer) : base(pointer) { }

    internal void Play()
    {
        effect?.Play();
        _bannersUntil = Time.time + BannerSeconds;
        Banners(true);
    }

    private void Update()
    {
        if (_bannersUntil > 0f && Time.time >= _bannersUntil) { _bannersUntil = 0f; Banners(false); }
    }

    private static void Banners(bool on)
    {
        var players = Singleton<GameplayPlayerManager>.Instance?.AlivePlayers;
        if (players == null) return;
        foreach (var p in players) p.transform.Find("Levelup")?.gameObject.SetActive(on);
    }
}

public class StoreItem : UnityEngine.Object
{
    public string TitleEntry;
    internal string DescriptionEntry;

    internal virtual string Title => TitleEntry;
    internal virtual void Apply(GameplayPlayerIdentity player) { }
}

/// <summary>A bonus in percent to one of the player's stats.</summary>
internal class StatItem : StoreItem
{
    internal StatType StatType;
    internal float Percent;

    internal override void Apply(GameplayPlayerIdentity player) => player.stats.AddBonus(StatType, Percent);
}

/// <summary>A new spell, or a level of one already equipped.</summary>
public class SpellItem : StoreItem
{
    internal SpellType Spell;

    internal override void Apply(GameplayPlayerIdentity player) => player.GetComponent<SpellEquipper>()?.EquipSpell(this);
}

/// <summary>An element for an equipped spell: a plain spell takes it, a single element pairs or doubles with it.</summary>
internal class ElementItem : StoreItem
{
    internal SpellType Spell;
    internal ElementType Element;

    internal override void Apply(GameplayPlayerIdentity player)
    {
        player.stats.AddElement(Spell, Element);
    }
}

public class SpellVariantData : UnityEngine.Object
{
    public SpellType Spell;
    public SpellVariant Variant;
    public string TitleEntry, DescriptionEntry;
}

/// <summary>A red upgrade of a spell: one more pick of its variant.</summary>
public class SpellVariantItem : StoreItem
{
    public SpellVariantData Data;

    internal override string Title => Data != null ? Data.TitleEntry : TitleEntry;
    internal override void Apply(GameplayPlayerIdentity player)
    {
        if (Data != null) player.stats.GetSpellVariants(Data.Spell).Add(Data.Variant);
    }
}

/// <summary>The data of every red upgrade, for the panels that describe them.</summary>
public static class StoreItemDataRepository
{
    internal static readonly Il2Cpp.List<SpellVariantData> All = new();

    public static Il2Cpp.List<SpellVariantData> Get() => All;

    /// <summary>The data of that upgrade of that spell; null when the game has none.</summary>
    public static SpellVariantData Get(SpellType spell, SpellVariant variant)
    {
        foreach (var d in All) if (d != null && d.Spell == spell && d.Variant == variant) return d;
        return null;
    }
}

/// <summary>What the stores can offer.</summary>
public class StoreItemDatabase : UnityEngine.Object
{
    public Il2Cpp.List<SpellVariantItem> spellVariantItems = new();
    internal readonly List<StoreItem> StatItems = new(), SpellItems = new();
    internal readonly List<ElementItem> ElementItems = new();
}

public class StoreInventoryGeneratorFactory : Il2CppSystem.Object
{
    private const int Cards = 3;
    public StoreItemDatabase storeItemDatabase;

    /// <summary>Up to three different cards: the normal store's stat cards, spells not yet equipped (up to four)
    /// and elements for equipped spells that can take one; the red store's upgrades of equipped spells.</summary>
    internal Il2Cpp.List<StoreItem> Generate(StoreType type, PlayerStats stats)
    {
        var db = storeItemDatabase;
        var equipped = stats.Equipped;
        var pool = new List<StoreItem>();
        if (type == StoreType.Red)
        {
            foreach (var v in db.spellVariantItems)
                if (v != null && v.Data != null && Contains(equipped, v.Data.Spell)) pool.Add(v);
        }
        else
        {
            pool.AddRange(db.StatItems);
            if (equipped.Count < 4)
                foreach (SpellItem s in db.SpellItems) if (!Contains(equipped, s.Spell)) pool.Add(s);
            foreach (var e in db.ElementItems)
                if (Contains(equipped, e.Spell) && TakesElement(stats.GetElement(e.Spell))) pool.Add(e);
        }
        var cards = new Il2Cpp.List<StoreItem>();
        while (cards.Count < Cards && pool.Count > 0)
        {
            int i = GameRandom.Next(pool.Count);
            cards.Add(pool[i]);
            pool.RemoveAt(i);
        }
        return cards;
    }

    private static bool Contains(IReadOnlyList<SpellType> list, SpellType spell)
    {
        foreach (var s in list) if (s == spell) return true;
        return false;
    }

    private static bool TakesElement(ElementType e)
    {
        if (e == ElementType.None) return true;
        var parts = ElementEffectExecutor.Parts(e);
        return parts.Count == 1 && !parts[0].Double;
    }
}

/// <summary>The run's stores, one after another: an offer opens the store panel and pauses the run; a pick
/// applies the card to the local player and closes it, and the run resumes once the store has left the screen.</summary>
public class StoreManager : NetworkSingleton<StoreManager>
{
    private const float ExitSeconds = 0.5f;

    public StoreInventoryGeneratorFactory storeInventoryGeneratorFactory;
    public Il2Cpp.List<StoreItem> itemsCurrentlyInStore = new();
    public bool IsShopPanelActive { get; private set; }
    public bool IsExitingStore { get; private set; }
    private readonly Queue<StoreType> _offers = new();
    private float _exitAt;

    public StoreManager(IntPtr pointer) : base(pointer) { }

    public void OfferStoreToAllPlayers(StoreType storeType) => _offers.Enqueue(storeType);

    private static GameplayPlayerIdentity Local()
    {
        var ids = Singleton<GameplayPlayerManager>.Instance?.Identities;
        if (ids != null) foreach (var i in ids) if (i != null && i.IsOwner) return i;
        return null;
    }

    private void Update()
    {
        if (IsExitingStore)
        {
            if (Time.unscaledTime < _exitAt) return;
            IsExitingStore = IsShopPanelActive = false;
            if (_offers.Count == 0) Time.timeScale = 1f;
        }
        while (!IsShopPanelActive && _offers.Count > 0) Open(_offers.Dequeue());
    }

    private void Open(StoreType type)
    {
        var player = Local();
        if (player == null || player.stats == null || storeInventoryGeneratorFactory == null) return;
        var items = storeInventoryGeneratorFactory.Generate(type, player.stats);
        if (items.Count == 0) return;
        itemsCurrentlyInStore = items;
        IsShopPanelActive = true;
        Time.timeScale = 0f;
        Singleton<StorePanel>.Instance?.Open(items, player);
    }

    public void ChooseShopItem(StoreItem item)
    {
        if (!IsShopPanelActive || IsExitingStore) return;
        var player = Local();
        if (item != null && player != null) item.Apply(player);
        IsExitingStore = true;
        _exitAt = Time.unscaledTime + ExitSeconds;
        itemsCurrentlyInStore = new Il2Cpp.List<StoreItem>();
        Singleton<StorePanel>.Instance?.Close();
    }
}

/// <summary>One card of the open store.</summary>
public class StoreCard : MonoBehaviour
{
    public StoreItem storeItem;

    public StoreCard(IntPtr pointer) : base(pointer) { }

    public void ConfirmChoice() => Singleton<StorePanel>.Instance?.Choose(this);
}

/// <summary>The store's screen: its cards, and the player's red upgrades in detail rows.</summary>
public class StorePanel : Singleton<StorePanel>
{
    public bool isOpen;
    public Il2Cpp.List<StoreCard> activeImprovementCards = new();
    public bool HasChosenCard { get; private set; }
    internal Transform Cards, Details;
    /// <summary>The detail row copied for each upgrade (inactive).</summary>
    internal SpellVariantEntry VariantRow;

    public StorePanel(IntPtr pointer) : base(pointer) { }

    internal void Open(Il2Cpp.List<StoreItem> items, GameplayPlayerIdentity player)
    {
        Close();
        isOpen = true;
        HasChosenCard = false;
        foreach (var item in items)
        {
            var go = new GameObject("StoreCard");
            go.transform.SetParent(Cards, false);
            var card = go.AddComponent<StoreCard>();
            card.storeItem = item;
            go.AddComponent<TextMeshProUGUI>().text = GameScenes.Text(item.Title);
            activeImprovementCards.Add(card);
        }
        foreach (var spell in player.stats.Equipped)
        {
            var stacks = new Dictionary<SpellVariant, int>();
            foreach (var v in player.stats.GetSpellVariants(spell)) stacks[v] = stacks.TryGetValue(v, out var n) ? n + 1 : 1;
            foreach (var (variant, n) in stacks)
            {
                var row = Instantiate(VariantRow.gameObject, Details, false);
                row.SetActive(true);
                row.GetComponent<SpellVariantEntry>().Show(spell, variant, n);
            }
        }
    }

    internal void Choose(StoreCard card)
    {
        if (!isOpen || HasChosenCard || card == null) return;
        HasChosenCard = true;
        NetworkSingleton<StoreManager>.Instance?.ChooseShopItem(card.storeItem);
    }

    /// <summary>Picks a card for the player (a random one); with none, the store just closes.</summary>
    public void ForceChoice()
    {
        if (!isOpen || HasChosenCard) return;
        if (activeImprovementCards.Count > 0) activeImprovementCards[GameRandom.Next(activeImprovementCards.Count)].ConfirmChoice();
        else NetworkSingleton<StoreManager>.Instance?.ChooseShopItem(null);
    }

    internal void Close()
    {
        isOpen = false;
        activeImprovementCards.Clear();
        foreach (var t in new[] { Cards, Details })
            for (int i = t.childCount - 1; i >= 0; i--) Destroy(t.GetChild(i).gameObject);
    }
}
