using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Unity.Netcode;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Petrified enemies and breakable props, registered as each one enables, so nothing is searched
/// for by type. Entries whose owner has been destroyed are pruned.
/// </summary>
static class StructureRegistry
{
    /// <summary>What is registered. The owner is what the spell holds; the rest is routing.</summary>
    public sealed class Entry
    {
        public Behaviour Owner;
        public HealthContainer Health;
        public bool Petrified;   // registered from a petrified enemy rather than a prop
    }

    /// <summary>
    /// Counts successful patches; each Patch call adds at most one.
    /// </summary>
    static int _hooks;

    /// <summary>True once the enemy AND the prop enabling are patched: the registry answers by hook.</summary>
    public static bool Hooked => _hooks == 2;

    /// <summary>Iterate only; never keep it: an entry's owner can be destroyed at any time.</summary>
    public static IEnumerable<Entry> All => Known.Values;

    public static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(PetrifiedEnemy), nameof(PetrifiedOnEnable));
        Patch(harmony, typeof(BreakableProp), nameof(PropOnEnable));
        ModLog.Info(Hooked
            ? "Borrowed Time: statues and structures tracked as they appear (no searches by type)."
            : "Borrowed Time: statue/structure hooks missing; they are searched for once a second instead.");
    }

    static void Patch(Harmony harmony, Type type, string postfix)
    {
        var label = type.Name + ".OnEnable";
        try
        {
            var method = type.GetMethod("OnEnable",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            // A missing or unpatchable method is skipped without a log, leaving Hooked false.
            if (method == null || !NativeCode.CanPatch(method, label, out _)) return;
            harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(StructureRegistry),
                postfix)));
            // Counted only after Harmony accepted the patch.
            _hooks++;
        }
        catch (Exception e)
        {
            ModLog.Warn($"Borrowed Time: could not patch {label} ({e.Message}).");
        }
    }

    static void PetrifiedOnEnable(PetrifiedEnemy __instance) => Add(__instance, true);
    static void PropOnEnable(BreakableProp __instance) => Add(__instance, false);

    static void Add(Behaviour b, bool petrified)
    {
        try
        {
            // Unity's overloaded null check also rejects an already destroyed object.
            if (b == null) return;
            // Bounds growth: past 4000 entries the destroyed owners are dropped first. Live ones
            // stay, so the count can remain above 4000.
            if (Known.Count > 4000) Prune();
            // Keyed by native pointer, so an object enabled again replaces its entry instead of
            // duplicating it. Health is left unset here.
            Known[b.Pointer] = new Entry { Owner = b, Petrified = petrified };
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("bt-structures", e, Time.realtimeSinceStartup, 30f);
        }
    }

    /// <summary>Entries whose owner has since been destroyed are dropped.</summary>
    public static void Prune()
    {
        List<IntPtr> dead = null;
        foreach (var p in Known)
            if (p.Value.Owner == null) (dead ??= new()).Add(p.Key);
        // Removed after the loop, since the dictionary cannot change while it is enumerated.
        if (dead != null) foreach (var p in dead) Known.Remove(p);
    }

    static readonly Dictionary<IntPtr, Entry> Known = new();
}
