// Stand-in for the game's damage pipeline: the damage infos (a player's spell hit, an enemy's hit), the hitbox a
// hit lands on (crit roll, health, element effects), the health containers (enemies', players', structures'),
// death, and the damage numbers. Hitbox.Hit → HealthContainer.RemoveHealth (number shown there) → the element
// effects with the info's Damage; a player's health goes through RemoveHealthOnOwner on the owner's machine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using Unity.Netcode;
using UnityEngine;

public class DamageInfo : Il2CppSystem.Object
{
    public float Damage { get; set; }
    public ElementType Element { get; set; }
}

public class PlayerDamageInfo : DamageInfo
{
    public ulong OwnerClientId { get; set; }
}

/// <summary>A hit of a player's spell: its damage, element and crit from the caster's stats when given.</summary>
public class PlayerSpellDamageInfo : PlayerDamageInfo
{
    public SpellType Spell { get; set; }
    /// <summary>The cast's id; casts of the game leave it empty.</summary>
    public Il2CppSystem.Guid SpellId { get; set; }
    public float CriticalChance { get; set; }
    public float CriticalDamage { get; set; } = 1.5f;
    /// <summary>A child bolt of the Split red upgrade.</summary>
    public bool IsSplit { get; set; }

    public PlayerSpellDamageInfo(ulong ownerClientId, SpellType spell)
    {
        OwnerClientId = ownerClientId;
        Spell = spell;
    }

    public PlayerSpellDamageInfo(ulong ownerClientId, SpellType spell, IPlayerStats stats) : this(ownerClientId, spell)
    {
        if (stats == null) return;
        Damage = stats.GetSpellValue(spell, StatType.ProjectileDamage);
        Element = stats.GetElement(spell);
        CriticalChance = PlayerStats.CritChance;
    }
}

public class EnemyDamageInfo : DamageInfo
{
    /// <summary>The enemy that struck; null for other harm (hazards).</summary>
    public Enemy Attacker { get; set; }
}

/// <summary>Where a hit lands: the crit roll, the health, then the element effects.</summary>
public class Hitbox : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Hit = StandInMethodInfo.For(typeof(Hitbox), nameof(Hit));

    /// <summary>The active hitboxes; players' spells strike those that are not players'.</summary>
    internal static readonly List<Hitbox> Active = new();

    public HealthContainer HealthContainer { get; set; }

    public Hitbox(IntPtr pointer) : base(pointer) { }

    private void OnEnable() => Active.Add(this);
    private void OnDisable() => Active.Remove(this);

    /// <summary>A live enemy's or structure's hitbox.</summary>
    internal bool IsTarget => this != null && HealthContainer != null && HealthContainer is not PlayerHealthContainer && HealthContainer.CurrentHealth > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(DamageInfo damageInfo)
    {
        var hc = HealthContainer;
        if (damageInfo == null || hc == null || hc.CurrentHealth <= 0f || !hc.gameObject.activeInHierarchy) return;
        var spell = damageInfo as PlayerSpellDamageInfo;
        bool crit = spell != null && GameRandom.Next() < spell.CriticalChance;
        float amount = crit ? damageInfo.Damage * spell.CriticalDamage : damageInfo.Damage;
        if (hc is PlayerHealthContainer player) player.RemoveHealthOnOwner(amount, damageInfo);
        else hc.RemoveHealth(amount, damageInfo, crit);
        if (hc.CurrentHealth > 0f) hc.ElementEffectExecutor?.Execute(damageInfo.Damage, damageInfo, hc);
    }
}

public class HealthContainer : NetworkBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_RemoveHealth = StandInMethodInfo.For(typeof(HealthContainer), nameof(RemoveHealth));

    public float CurrentHealth { get; internal set; }
    public float MaxHealth { get; internal set; }
    public ElementEffectExecutor ElementEffectExecutor { get; internal set; }
    /// <summary>A loss (after reductions) and the death, for the object the health belongs to.</summary>
    internal event Action<float, DamageInfo> Damaged;
    internal event Action<DamageInfo> Died;

    public HealthContainer(IntPtr pointer) : base(pointer) { }

    internal void Fill(float max) => CurrentHealth = MaxHealth = max;

    /// <summary>Takes the health (more while acid poisons it), shows the number and dies at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealth(float amount, DamageInfo damageSource, bool isCritical)
    {
        if (CurrentHealth <= 0f || !(amount > 0f)) return;
        var acid = GetComponent<AcidEffectHandler>();
        if (acid != null) amount *= acid.DamageTakenFactor;
        float lost = Math.Min(CurrentHealth, amount);
        CurrentHealth -= lost;
        if (this is not PlayerHealthContainer)
            Singleton<DamagePopupManager>.Instance?.ShowDamage(amount, transform.position + Vector3.up * 2f, isCritical, DamagePopupType.Normal);
        RunStats.Record(damageSource, lost);
        Damaged?.Invoke(lost, damageSource);
        if (CurrentHealth <= 0f) { CurrentHealth = 0f; Died?.Invoke(damageSource); }
    }
}

public class EnemyHealthContainer : HealthContainer
{
    public bool IsBoss;

    public EnemyHealthContainer(IntPtr pointer) : base(pointer) { }
}

public class PlayerHealthContainer : HealthContainer
{
    private static readonly IntPtr NativeMethodInfoPtr_RemoveHealthOnOwner = StandInMethodInfo.For(typeof(PlayerHealthContainer), nameof(RemoveHealthOnOwner));

    public PlayerHealthContainer(IntPtr pointer) : base(pointer) { }

    /// <summary>A hit on this player, applied on the machine that owns the player (a remote owner applies its own).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealthOnOwner(float amount, DamageInfo damageSource)
    {
        if (!IsOwner) return;
        RemoveHealth(amount, damageSource, false);
        if (amount > 0f) FMODUnity.RuntimeManager.PlayOneShot("event:/SFX/Player/Player_Hurt", transform.position);
    }
}

/// <summary>The damage numbers over what was hit.</summary>
public class DamagePopupManager : Singleton<DamagePopupManager>
{
    private static readonly IntPtr NativeMethodInfoPtr_ShowDamage = StandInMethodInfo.For(typeof(DamagePopupManager), nameof(ShowDamage));

    /// <summary>The numbers shown, newest last (the last 200).</summary>
    internal static readonly List<(float Damage, Vector3 At, bool Critical, DamagePopupType Type)> Shown = new();

    public DamagePopupManager(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDamage(float damage, Vector3 position, bool isCritical, DamagePopupType popupType)
    {
        if (Shown.Count >= 200) Shown.RemoveAt(0);
        Shown.Add((MathF.Round(damage), position, isCritical, popupType));
    }
}

/// <summary>The run's dice: one seeded sequence, so a run plays the same each time.</summary>
internal static class GameRandom
{
    private static Random _rng = new(7);

    internal static void Reseed(int seed) => _rng = new Random(seed);
    /// <summary>0 ≤ x &lt; 1.</summary>
    internal static float Next() => (float)_rng.NextDouble();
    internal static int Next(int max) => _rng.Next(max);
}
