using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>The burns a cog's tick procs set. The game deals their ticks later, from the fire handler's own update,
/// long after WoundSystem.Paying is over; while such a tick runs, Active is set, so it counts as the mod's own hit
/// (DamageHook records no tick for it, ProcSync forwards what it sets off).</summary>
internal static class DotGuard
{
    /// <summary>Fire handlers burning from a cog, by pointer, and until when.</summary>
    private static readonly Dictionary<nint, float> CogBurns = new();
    private static int _depth;

    public static bool Active => _depth > 0;

    public static void Install(Harmony harmony)
    {
        const string without = "the burns cogs set feed the cogs";
        DamageHook.Patch(harmony, typeof(FireEffectHandler), "Burn", new[] { typeof(FireEffectConfig) }, typeof(DotGuard), nameof(BurnPrefix), null, without);
        DamageHook.Patch(harmony, typeof(FireEffectHandler), "Update", Type.EmptyTypes, typeof(DotGuard), nameof(TickPrefix), nameof(TickPostfix), without);
    }

    /// <summary>A burn set while a wound pays is the cog's, for its burns' length; a player's own burn takes the
    /// handler back.</summary>
    private static void BurnPrefix(FireEffectHandler __instance, FireEffectConfig config)
    {
        if (__instance == null || config == null) return;
        if (WoundSystem.Paying) CogBurns[__instance.Pointer] = Time.time + config.NumberOfBurns * config.SecondsBetweenBurns + 0.1f;
        else CogBurns.Remove(__instance.Pointer);
    }

    private static void TickPrefix(FireEffectHandler __instance, out bool __state)
    {
        __state = CogBurns.Count > 0 && __instance != null && CogBurns.TryGetValue(__instance.Pointer, out var until) && Time.time <= until;
        if (__state) _depth++;
    }

    private static void TickPostfix(bool __state) { if (__state) _depth--; }

    /// <summary>Once a host frame: a depth left by a tick that threw is dropped, and so are the burns that ended
    /// (removing while enumerating a Dictionary is allowed since .NET Core 3.0).</summary>
    public static void EndFrame()
    {
        _depth = 0;
        float now = Time.time;
        foreach (var kv in CogBurns) if (kv.Value < now) CogBurns.Remove(kv.Key);
    }
}
