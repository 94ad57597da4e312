// Stand-in for the game's players in a run: the player manager (identities, the players alive), a player's
// identity and stats (spell attributes whose base values the casts read, the character's bonuses, timed buffs,
// elements and red upgrades per spell), the body (health, motor, spell equipper) and the spells it casts by
// itself at its stats' rate, each cast a volley of pooled projectiles that fly at the nearest enemy and land
// through Hitbox.Hit; the buff applier.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using Unity.Netcode;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public interface IPlayerStats
{
    float GetSpellValue(SpellType spell, StatType stat);
    ElementType GetElement(SpellType spell);
}

public class Stat : Il2CppSystem.Object
{
    public StatType StatType;
    public float baseValue;
}

/// <summary>A spell's stats for one player; the casts read them through PlayerStats.GetSpellValue.</summary>
public class SpellAttributes : Il2CppSystem.Object
{
    public Il2Cpp.List<Stat> Stats = new();

    public Stat GetStat(StatType statType)
    {
        foreach (var s in Stats) if (s.StatType == statType) return s;
        return null;
    }

    /// <summary>Casts a second, damage and bolts a cast of each spell kind as it starts; every spell has
    /// Duration and ReloadSpeed 1 (multipliers).</summary>
    internal static SpellAttributes For(SpellType spell)
    {
        var (rate, damage, bolts) = spell switch
        {
            SpellType.Primary => (1.5f, 10f, 1f),
            SpellType.Orb => (1f, 20f, 1f),
            SpellType.MagicMissile => (0.8f, 8f, 3f),
            SpellType.WebLine => (0.7f, 15f, 2f),
            SpellType.Sawblade => (0.5f, 30f, 1f),
            _ => (1.2f, 12f, 1f),
        };
        var a = new SpellAttributes();
        foreach (var (type, value) in new[] { (StatType.SpreadsPerSecond, rate), (StatType.ProjectileDamage, damage),
                     (StatType.NumProjectiles, bolts), (StatType.Duration, 1f), (StatType.ReloadSpeed, 1f) })
            a.Stats.Add(new Stat { StatType = type, baseValue = value });
        return a;
    }
}

/// <summary>The red upgrade of the game's own spells.</summary>
internal static class Reds
{
    internal const SpellVariant Split = (SpellVariant)200;
}

public class PlayerStats : Il2CppSystem.Object, IPlayerStats
{
    internal const float CritChance = 0.05f;

    public Il2Cpp.Dictionary<SpellType, SpellAttributes> attributeForSpells = new();
    private readonly List<SpellType> _equipped = new();
    private readonly Dictionary<SpellType, ElementType> _elements = new();
    private readonly Dictionary<SpellType, Il2Cpp.List<SpellVariant>> _variants = new();
    /// <summary>The character's bonuses in percent points: its starting modifiers and the store's stat cards.</summary>
    private readonly Dictionary<StatType, float> _bonus = new();
    private readonly List<(StatType Stat, float Percent, float Until)> _buffs = new();

    internal PlayerStats(CharacterResource character)
    {
        if (character?.Modifiers != null)
            foreach (var m in character.Modifiers) AddBonus(m.StatType, m.Value);
    }

    internal void AddBonus(StatType stat, float percent) => _bonus[stat] = GetCharacterValue(stat) + percent;
    internal void AddBuff(StatType stat, float percent, float seconds) => _buffs.Add((stat, percent, Time.time + seconds));

    public float GetCharacterValue(StatType statType) => _bonus.TryGetValue(statType, out var v) ? v : 0f;

    private float Buffs(StatType stat)
    {
        _buffs.RemoveAll(b => b.Until <= Time.time);
        float sum = 0f;
        foreach (var b in _buffs) if (b.Stat == stat) sum += b.Percent;
        return sum;
    }

    /// <summary>The spell's base value with the character's bonus and the buffs on it (its bolts: the base value);
    /// a spell's Damage is the damage of its hits (its ProjectileDamage). 0 for a spell not equipped.</summary>
    public float GetSpellValue(SpellType spell, StatType stat)
    {
        if (stat == StatType.Damage) stat = StatType.ProjectileDamage;
        var s = attributeForSpells.TryGetValue(spell, out var a) ? a.GetStat(stat) : null;
        if (s == null) return 0f;
        if (stat == StatType.NumProjectiles) return s.baseValue;
        float percent = GetCharacterValue(stat) + Buffs(stat);
        return s.baseValue * Math.Max(0f, 1f + percent / 100f);
    }

    /// <summary>The spell's red upgrades, one entry a pick.</summary>
    public Il2Cpp.List<SpellVariant> GetSpellVariants(SpellType spell)
    {
        if (!_variants.TryGetValue(spell, out var list)) _variants[spell] = list = new Il2Cpp.List<SpellVariant>();
        return list;
    }

    internal int Stacks(SpellType spell, SpellVariant variant)
    {
        int n = 0;
        foreach (var v in GetSpellVariants(spell)) if (v == variant) n++;
        return n;
    }

    public ElementType GetElement(SpellType spell) => _elements.TryGetValue(spell, out var e) ? e : ElementType.None;

    internal void AddElement(SpellType spell, ElementType element) => _elements[spell] = ElementEffectExecutor.Combine(GetElement(spell), element);

    public Il2Cpp.List<SpellType> GetEquippedSpells()
    {
        var list = new Il2Cpp.List<SpellType>();
        foreach (var s in _equipped) list.Add(s);
        return list;
    }

    internal IReadOnlyList<SpellType> Equipped => _equipped;

    /// <summary>A new spell starts from its kind's attributes; an equipped one levels up (+20 % damage).</summary>
    internal void Equip(SpellType spell)
    {
        if (_equipped.Contains(spell)) { AddBonusTo(spell, StatType.ProjectileDamage, 0.2f); return; }
        _equipped.Add(spell);
        attributeForSpells[spell] = SpellAttributes.For(spell);
    }

    private void AddBonusTo(SpellType spell, StatType stat, float share)
    {
        var s = attributeForSpells[spell].GetStat(stat);
        if (s != null) s.baseValue *= 1f + share;
    }
}

public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    public Il2Cpp.List<GameplayPlayerIdentity> Identities { get; } = new();
    public Il2Cpp.List<GameplayPlayer> AlivePlayers { get; } = new();

    public GameplayPlayerManager(IntPtr pointer) : base(pointer) { }

    internal GameplayPlayerIdentity IdentityOf(ulong client)
    {
        foreach (var i in Identities) if (i != null && i.OwnerClientId == client) return i;
        return null;
    }
}

/// <summary>Who a player is in the run: character, skin, stats and the body it plays.</summary>
public class GameplayPlayerIdentity : NetworkBehaviour
{
    public PlayerStats stats;
    public NetworkObject currentGameplayPlayer;
    public CharacterResource Character { get; internal set; }
    public CharacterSkinResource SkinResource { get; internal set; }
    public IPlayerStats Stats => stats;

    public GameplayPlayerIdentity(IntPtr pointer) : base(pointer) { }
}

public class GameplayPlayer : NetworkBehaviour
{
    private const float RegenPerSecond = 5f;

    public PlayerHealthContainer HealthContainer { get; internal set; }
    public PlayerMotor PlayerMotor { get; internal set; }

    public GameplayPlayer(IntPtr pointer) : base(pointer) { }

    private void Start() => HealthContainer.Died += _ => Die();

    private void Update()
    {
        var hc = HealthContainer;
        if (hc.CurrentHealth > 0f) hc.CurrentHealth = Math.Min(hc.MaxHealth, hc.CurrentHealth + RegenPerSecond * Time.deltaTime);
    }

    private void Die()
    {
        Singleton<GameplayPlayerManager>.Instance?.AlivePlayers.Remove(this);
        gameObject.SetActive(false);
    }
}

public class PlayerMover : MonoBehaviour
{
    internal Vector2 Input;

    public PlayerMover(IntPtr pointer) : base(pointer) { }

    public void OverrideMoveInput(Vector2 input) => Input = input;
}

/// <summary>Walks the body on the ground plane from its mover's input (or a test's value) and tells the body's
/// animator whether it moves.</summary>
public class PlayerMotor : MonoBehaviour
{
    private const float Speed = 5f;
    private static readonly int IsMoving = Animator.StringToHash("IsMoving"), SpeedMultiplier = Animator.StringToHash("SpeedMultiplier");

    public PlayerMover mover;
    private Vector2? _testMove;

    public PlayerMotor(IntPtr pointer) : base(pointer) { }

    public void SetCurrentMoveValueForTests(Vector2 value) => _testMove = value;

    private void Update()
    {
        var move = _testMove ?? (mover != null ? mover.Input : Vector2.zero);
        if (move.sqrMagnitude > 1f) move = move / move.magnitude;
        bool moving = move.sqrMagnitude > 0.0001f;
        if (moving)
        {
            var dir = new Vector3(move.x, 0f, move.y);
            transform.position += dir * (Speed * Time.deltaTime);
            transform.rotation = Quaternion.LookRotation(dir);
        }
        var animator = GetComponentInChildren<Animator>();
        if (animator == null) return;
        animator.SetBool(IsMoving, moving);
        animator.SetFloat(SpeedMultiplier, 1f);
    }
}

/// <summary>A player's spells: equips them and casts each by itself, at its casts a second times its reload
/// speed, whenever an enemy is in reach.</summary>
public class SpellEquipper : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_EquipSpell = StandInMethodInfo.For(typeof(SpellEquipper), nameof(EquipSpell), new[] { typeof(SpellType) });
    private static readonly IntPtr NativeMethodInfoPtr_EquipSpell_1 = StandInMethodInfo.For(typeof(SpellEquipper), nameof(EquipSpell), new[] { typeof(SpellItem) });
    internal const float Reach = 16f;

    private Dictionary<SpellType, float> _next = new();

    public SpellEquipper(IntPtr pointer) : base(pointer) { }

    internal override void ResetEngineState() { base.ResetEngineState(); _next = new(); }

    private GameplayPlayerIdentity Identity => GetComponent<GameplayPlayerIdentity>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSpell(SpellType spell)
    {
        var identity = Identity;
        if (identity == null) return;
        identity.stats.Equip(spell);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSpell(SpellItem spellItem)
    {
        if (spellItem != null) EquipSpell(spellItem.Spell);
    }

    private void Update()
    {
        var identity = Identity;
        if (identity == null || !identity.IsOwner || Time.deltaTime <= 0f) return;
        var stats = identity.stats;
        foreach (var spell in stats.Equipped)
        {
            float rate = stats.GetSpellValue(spell, StatType.SpreadsPerSecond) * stats.GetSpellValue(spell, StatType.ReloadSpeed);
            if (rate <= 0f || Time.time < (_next.TryGetValue(spell, out var at) ? at : 0f)) continue;
            if (Cast(identity, spell)) _next[spell] = Time.time + 1f / rate;
        }
    }

    /// <summary>One volley at the nearest enemy in reach, its bolts fanned 12° apart; false with none in reach.</summary>
    private bool Cast(GameplayPlayerIdentity identity, SpellType spell)
    {
        Vector3 from = transform.position + Vector3.up;
        var target = PlayerProjectile.Nearest(from, Reach, null);
        var prefabs = CharacterInfoDisplay.GetSpellData(spell)?.Configuration?.PrefabContainer;
        if (target == null || prefabs == null) return false;
        var stats = identity.stats;
        var element = stats.GetElement(spell);
        var prefab = prefabs.GetPrefab(element) ?? prefabs.DefaultPrefab;
        if (prefab == null) return false;
        var aim = target.transform.position - from;
        aim.y = 0f;
        var facing = Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : transform.forward);
        int bolts = Math.Max(1, Mathf.RoundToInt(stats.GetSpellValue(spell, StatType.NumProjectiles)));
        for (int i = 0; i < bolts; i++)
        {
            var info = new PlayerSpellDamageInfo(identity.OwnerClientId, spell, stats);
            PlayerProjectile.Launch(prefab, from, Quaternion.Euler(0f, (i - (bolts - 1) / 2f) * 12f, 0f) * facing, info, stats, null);
        }
        return true;
    }
}

/// <summary>A spell's bolt: flies along its forward, lands on the first enemy or structure it reaches through
/// Hitbox.Hit (the Split red upgrade then throws two child bolts at ±45°) and goes back to its pool at the end.</summary>
public class PlayerProjectile : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_OnEnable = StandInMethodInfo.For(typeof(PlayerProjectile), nameof(OnEnable));
    private const float Speed = 14f, Life = 1.6f, Reach = 0.3f;
    private static readonly Dictionary<GameObject, Stack<PlayerProjectile>> Pools = new();

    public PlayerSpellDamageInfo DamageInfo { get; set; }
    private GameObject _prefab;
    private PlayerStats _stats;
    private Hitbox _ignore;
    private float _age;

    public PlayerProjectile(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => _age = 0f;

    /// <summary>A bolt of <paramref name="prefab"/> from its pool (enabled again) or a new one; its damage info is
    /// set right after it enables.</summary>
    internal static PlayerProjectile Launch(GameObject prefab, Vector3 at, Quaternion facing, PlayerSpellDamageInfo info, PlayerStats stats, Hitbox ignore)
    {
        PlayerProjectile p = null;
        if (Pools.TryGetValue(prefab, out var pool))
            while (p == null && pool.Count > 0) p = pool.Pop();
        if (p != null)
        {
            p.transform.SetPositionAndRotation(at, facing);
            p.gameObject.SetActive(true);
        }
        else
        {
            p = Instantiate(prefab).GetComponent<PlayerProjectile>();
            p.transform.SetPositionAndRotation(at, facing);
        }
        p._prefab = prefab;
        p.DamageInfo = info;
        p._stats = stats;
        p._ignore = ignore;
        return p;
    }

    /// <summary>The live enemy or structure hitbox nearest <paramref name="at"/> on the ground, within <paramref name="range"/>.</summary>
    internal static Hitbox Nearest(Vector3 at, float range, Hitbox except)
    {
        Hitbox best = null;
        float bestD = range * range;
        foreach (var hb in Hitbox.Active)
        {
            if (hb == except || !hb.IsTarget) continue;
            var d = hb.transform.position - at;
            d.y = 0f;
            if (d.sqrMagnitude < bestD) { bestD = d.sqrMagnitude; best = hb; }
        }
        return best;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        _age += dt;
        if (_age >= Life || DamageInfo == null) { Release(); return; }
        transform.position += transform.forward * (Speed * dt);
        var hit = Nearest(transform.position, Reach + 0.6f, _ignore);
        if (hit == null) return;
        var info = DamageInfo;
        hit.Hit(info);
        if (!info.IsSplit && _stats != null && _stats.Stacks(info.Spell, Reds.Split) > 0)
            foreach (float turn in new[] { -45f, 45f })
            {
                var child = new PlayerSpellDamageInfo(info.OwnerClientId, info.Spell, _stats) { Element = info.Element, IsSplit = true };
                Launch(_prefab, transform.position, Quaternion.Euler(0f, turn, 0f) * transform.rotation, child, _stats, hit);
            }
        Release();
    }

    private void Release()
    {
        gameObject.SetActive(false);
        if (_prefab == null) { Destroy(gameObject); return; }
        if (!Pools.TryGetValue(_prefab, out var pool)) Pools[_prefab] = pool = new Stack<PlayerProjectile>();
        pool.Push(this);
    }
}

/// <summary>The game's timed stat buffs (its fire-rate buff is ReloadSpeed).</summary>
public class BuffApplier : MonoBehaviour
{
    public BuffApplier(IntPtr pointer) : base(pointer) { }

    public void ApplyStatBuff(ulong clientId, StatType statType, float percent, float duration)
    {
        var identity = Singleton<GameplayPlayerManager>.Instance?.IdentityOf(clientId);
        identity?.stats?.AddBuff(statType, percent, duration);
    }
}
