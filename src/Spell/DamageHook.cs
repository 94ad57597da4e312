using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>The hit hook Borrowed Time runs on. A Horatio's host-spell bolt that lands on an enemy sticks or grows
/// a cog (Hitbox.Hit), and whatever health a wounded enemy loses is recorded on its wound (HealthContainer.RemoveHealth),
/// except the mod's own hits, which would otherwise feed the cog that dealt them.</summary>
internal static class DamageHook
{
    /// <summary>False when the bolt hook was refused: then no cog ever sticks.</summary>
    public static bool Installed { get; private set; }

    /// <summary>The health loss running now (whose health, by what, how much), for DamagePopupSync: the game shows its
    /// number while it takes the health.</summary>
    public static HealthContainer Target { get; private set; }
    public static DamageInfo Info { get; private set; }
    public static float Amount { get; private set; }

    /// <summary>When each owner's cast was last counted, for CoopRules.CastFromHit.</summary>
    private static readonly Dictionary<ulong, float> LastCast = new();

    public static void Install(Harmony harmony)
    {
        Installed = Patch(harmony, typeof(Hitbox), "Hit", new[] { typeof(DamageInfo) }, typeof(DamageHook),
            nameof(HitPrefix), nameof(HitPostfix), "no cogs stick");
        Patch(harmony, typeof(HealthContainer), "RemoveHealth", new[] { typeof(float), typeof(DamageInfo), typeof(bool) },
            typeof(DamageHook), nameof(LossPrefix), nameof(LossPostfix), "wounds record no hits");
    }

    /// <summary>One patch on the exact overload declared on <paramref name="type"/>, refused when its native code is
    /// not its own (NativeCode.CanPatch); <paramref name="without"/> tells the log what is lost then. Shared by the
    /// guards, DamagePopupSync and ProjectileLook.</summary>
    internal static bool Patch(Harmony harmony, Type type, string name, Type[] args, Type hooks, string prefix, string postfix, string without)
    {
        var label = type.Name + "." + name;
        try
        {
            var m = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, args, null);
            if (m == null || !NativeCode.CanPatch(m, label, out var why))
            {
                ModLog.Warn($"Borrowed Time: not patching {label}; {without}.");
                return false;
            }
            harmony.Patch(m, prefix: prefix != null ? new HarmonyMethod(AccessTools.Method(hooks, prefix)) : null,
                postfix: postfix != null ? new HarmonyMethod(AccessTools.Method(hooks, postfix)) : null);
            ModLog.Info($"Borrowed Time: hooked {label} ({why}).");
            return true;
        }
        catch (Exception e) { ModLog.Warn($"Borrowed Time: could not patch {label} ({e.Message}); {without}."); return false; }
    }

    /// <summary>The mod's own hit: a wound's strike (tagged), anything struck while a wound pays, or a burn tick a cog
    /// set (DotGuard). ProcSync's ModHit, plus the tag.</summary>
    public static bool ModHit(DamageInfo d) =>
        WoundSystem.Paying || DotGuard.Active || WoundSystem.IsWoundHit(d?.TryCast<PlayerSpellDamageInfo>());

    /// <summary>The hit as a Horatio's host-spell bolt, or null for anything else.</summary>
    public static PlayerSpellDamageInfo Bolt(DamageInfo d)
    {
        var s = d?.TryCast<PlayerSpellDamageInfo>();
        return s != null && s.Spell == Horatios.Host && Horatios.IsHoratio(s.OwnerClientId) && !ModHit(d) ? s : null;
    }

    /// <summary>Before the game takes the health: the bolt's own hit is scaled by its element's factor
    /// (ElementScalesBoltHit), so its burn and chain scale too, and a child bolt of the Split red by SplitBoltScale.
    /// A bounce of the game's Lightning chain already carries the scaled hit.</summary>
    private static void HitPrefix(DamageInfo damageInfo, out float __state)
    {
        __state = float.NaN;
        try
        {
            var bolt = Bolt(damageInfo);
            if (bolt == null || CogHitGuard.Chaining) return;
            __state = bolt.Damage;
            float split = bolt.IsSplit ? SpellConfig.SplitBoltScale.Value : 1f;
            bolt.Damage *= split * BoltScale.HitFactor(SpellConfig.ElementScalesBoltHit.Value, true, WoundSystem.ElementFactor(bolt.Element));
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-damage-bolt", e, Time.realtimeSinceStartup); }
    }

    /// <summary>After the hit, on the host: the cog. It sticks only now, so a bolt that plants a fresh cog does not
    /// record its own damage into it, while a bolt into an existing cog both grows it and records (as AllyWounds).
    /// The first bolt of a cast starts the cast (WoundUpgrades.OnCast).</summary>
    private static void HitPostfix(Hitbox __instance, DamageInfo damageInfo, float __state)
    {
        try
        {
            var bolt = Bolt(damageInfo);
            if (bolt == null) return;
            // The damage goes back, in case the projectile keeps its damage info for its next target.
            if (!float.IsNaN(__state)) bolt.Damage = __state;
            var hc = __instance != null ? __instance.HealthContainer : null;
            // Teammates' cogs are AllyHitHook's.
            if (!WoundSystem.IsHost || hc == null || hc.TryCast<PlayerHealthContainer>() != null) return;
            ulong owner = bolt.OwnerClientId;
            float now = Time.time;
            if (CogHitGuard.Chaining)
            {
                // Its bounces only add ticks to wounds, unless LightningBouncesStick.
                if (SpellConfig.LightningBouncesStick.Value) WoundSystem.OnCogHit(hc, owner, now, bolt.Element);
                else CogHitGuard.Hits++;
                return;
            }
            float? last = LastCast.TryGetValue(owner, out var at) ? at : null;
            if (CoopRules.CastFromHit(last, now, CastWindow(owner)))
            {
                LastCast[owner] = now;
                var body = Horatios.Get(owner)?.currentGameplayPlayer;
                WoundUpgrades.OnCast(owner, body != null ? body.transform.position : hc.transform.position, bolt.Element, ElementColorsGame.For(bolt.Element));
            }
            // A Split child's cog is scaled; below 1 it throws no bounce.
            WoundSystem.OnCogHit(hc, owner, now, bolt.Element, directHit: true, scale: bolt.IsSplit ? SpellConfig.SplitBoltScale.Value : 1f);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-damage-cog", e, Time.realtimeSinceStartup); }
    }

    /// <summary>Half the owner's cast interval (its spell's casts a second, else the configured Cooldown): one cast's
    /// bolts land within it, the next cast's do not.</summary>
    private static float CastWindow(ulong owner)
    {
        var stats = Horatios.Get(owner)?.stats;
        float rate = stats != null ? stats.GetSpellValue(Horatios.Host, StatType.SpreadsPerSecond) : 0f;
        return 0.5f * (rate > 0f ? 1f / rate : SpellConfig.Cooldown.Value);
    }

    private static void LossPrefix(HealthContainer __instance, float __0, DamageInfo damageSource, out float __state)
    {
        __state = -1f;
        try
        {
            if (__instance == null) return;
            __state = __instance.CurrentHealth;
            (Target, Info, Amount) = (__instance, damageSource, __0);
        }
        catch { __state = -1f; }
    }

    /// <summary>The loss across the game's call, on the host: a corrupted enemy's damage to another enemy goes to its
    /// own wound (Dark), and a wounded enemy's loss is recorded, or counted as suppressed when it is the mod's own.</summary>
    private static void LossPostfix(HealthContainer __instance, DamageInfo damageSource, float __state)
    {
        (Target, Info, Amount) = (null, null, 0f);
        if (__state < 0f || damageSource == null || !WoundSystem.IsHost) return;
        try
        {
            float lost = __state - __instance.CurrentHealth;
            if (!(lost > 0f)) return;
            var foe = damageSource.TryCast<EnemyDamageInfo>();
            if (foe?.Attacker != null && __instance.TryCast<PlayerHealthContainer>() == null)
                WoundSystem.OnEnemyDealtDamage(foe.Attacker.NetworkObjectId, lost);
            if (!WoundSystem.HasWound(__instance)) return;
            if (ModHit(damageSource)) { WoundSystem.OnSuppressed(__instance, DotGuard.Active ? "burn" : damageSource.Element.ToString()); return; }
            var player = damageSource.TryCast<PlayerDamageInfo>();
            var spell = damageSource.TryCast<PlayerSpellDamageInfo>();
            // One source is a player's spell (or their other damage); anything else goes by its own object.
            long source = player != null ? (long)player.OwnerClientId << 16 | (spell != null ? (long)spell.Spell & 0xFFFF : 0xFFFF) : damageSource.Pointer.ToInt64();
            string kind = spell != null ? spell.Spell.ToString() : player != null ? "player" : foe != null ? "enemy" : "other";
            WoundSystem.OnDamage(__instance, lost, source, kind, player?.OwnerClientId);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-damage-record", e, Time.realtimeSinceStartup); }
    }
}
