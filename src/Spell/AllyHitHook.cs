/*
 * Relays friendly-fire health loss on this machine to the host's ally cogs. Install finds the
 * exact (float, DamageInfo) overload and lets NativeCode.CanPatch vet it. Only then does it attach
 * Prefix and Postfix, and Installed records that success. Prefix saves the health before the call
 * in __state, and Postfix measures the loss, classifies it through AllyRules, throttles Record
 * hits and sends the result through CogSync.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>Watches the health a player loses on their own machine and relays friendly-fire hits,
/// as AllyRules classifies them, to the host's ally cogs.</summary>
internal static class AllyHitHook
{
    /// <summary>
    /// Used both in log lines and as the name passed to NativeCode.CanPatch.
    /// </summary>
    private const string Label = "PlayerHealthContainer.RemoveHealthOnOwner(float, DamageInfo) [ally cogs]";
    public static bool Installed { get; private set; }

    public static void Install(Harmony harmony)
    {
        try
        {
            // DeclaredOnly keeps the lookup to a method declared on PlayerHealthContainer itself,
            // and the parameter array selects the (float, DamageInfo) overload.
            var m = typeof(PlayerHealthContainer).GetMethod("RemoveHealthOnOwner",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly,
                null, new[] { typeof(float), typeof(DamageInfo) }, null);
            if (m == null || !NativeCode.CanPatch(m, Label, out string proof))
            {
                ModLog.Warn("Borrowed Time: not patching PlayerHealthContainer.RemoveHealthOnOwner(float, DamageInfo) [ally cogs]; no friendly-fire cogs.");
                return;
            }
            harmony.Patch(m,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AllyHitHook), nameof(Prefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AllyHitHook), nameof(Postfix))));
            Installed = true;
            ModLog.Info($"Borrowed Time: friendly-fire cog hook on {Label} ({proof}).");
        }
        catch (Exception e) { ModLog.Warn($"Borrowed Time: could not patch {Label} ({e.Message}); no friendly-fire cogs."); }
    }

    /// <summary>
    /// Maps a source client id to the Time.time of its last accepted Record hit; nothing here ever
    /// removes entries.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastRecord = new();
    /// <summary>
    /// Counts Postfix runs that reach the log line, so only the first five are written.
    /// </summary>
    private static int _logged;

    private static void Prefix(PlayerHealthContainer __instance, out float __state)
    {
        // A negative state tells Postfix to do nothing; it is replaced by real health only when
        // ally cogs are on and a Horatio exists.
        __state = -1f;
        try
        {
            if (__instance != null && SpellConfig.AllyCog.Value && Horatios.Count > 0)
                __state = __instance.CurrentHealth;
        }
        catch { __state = -1f; }
    }

    private static void Postfix(PlayerHealthContainer __instance, DamageInfo damageSource, float __state)
    {
        if (__state < 0 || __instance == null || damageSource == null) return;
        try
        {
            // For example, 80 health before and 65 after gives 15 lost; the negated comparison
            // below also rejects NaN.
            float lost = __state - __instance.CurrentHealth;
            if (!(lost > 0f)) return;
            // Damage not caused by a player yields null and is ignored; the spell cast below may
            // be null for player damage that isn't a spell.
            PlayerDamageInfo info = damageSource.TryCast<PlayerDamageInfo>();
            if (info == null) return;
            PlayerSpellDamageInfo spell = damageSource.TryCast<PlayerSpellDamageInfo>();
            ulong source = info.OwnerClientId, target = __instance.OwnerClientId;
            // Marks hits made by the Horatio spell itself.
            bool own = spell != null && spell.Spell == Horatios.Host;

            var kind = AllyRules.Classify(true, source, target, own, Horatios.IsHoratio(source),
                                          WoundSystem.IsWoundHit(spell), lost);

            if (_logged++ < 5) ModLog.Info(FormattableString.Invariant($"Borrowed Time: friendly fire on this player: {lost:0.#} from client {source} ({(spell != null ? spell.Spell.ToString() : "no spell")}) -> {kind}."));
            if (kind == AllyRules.HitKind.None) return;

            float t = UnityEngine.Time.time;
            if (kind == AllyRules.HitKind.Record)
            {
                // One source records at most once per tenth of a second.
                if (LastRecord.TryGetValue(source, out float last) && t - last < 0.1f) return;
                // Only accepted hits update the time. With hits at 10.00, 10.05 and 10.12, the
                // second is dropped and the third passes.
                LastRecord[source] = t;
            }
            // The final flag is true only for Bolt hits.
            CogSync.SendAllyHit(target, source, lost, info.Element, kind == AllyRules.HitKind.Bolt);
        }
        catch (Exception e)
        {
            // Throttled under its own key with a 30-second window, measured in unscaled real time.
            ModLog.ErrorThrottled("bt-ally-hook", e, UnityEngine.Time.realtimeSinceStartup, 30f);
        }
    }
}
