using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The end screen's name for the host spell.
///
/// The prefixes on CharacterEntry.Show(PlayerData) and SpellEntryGroup.Show count Drawing up while a row of Horatio's last run is being
/// shown, and the shared postfix counts it down again. SpellEntry.Show(CachedSpellStat)'s postfix renames the host spell's texts to
/// "Borrowed Time" only while Drawing is up, so a SpellEntry shown anywhere else is never touched.
/// </summary>
internal static class EndScreenHook
{
    /// <summary>
    /// This is a counter, not a flag, so nested or overlapping rows each undo only their own
    /// increment.
    /// </summary>
    public static int Drawing;
    private static int _logged;

    public static void Install(Harmony harmony)
    {
        var patched = new List<string>();
        try
        {
            if (Patch(harmony, AccessTools.Method(typeof(CharacterEntry), nameof(CharacterEntry.Show), new[] { typeof(PlayerData) }),
                "CharacterEntry.Show(PlayerData)", nameof(CharacterPrefix), nameof(Done)))
                patched.Add("CharacterEntry.Show");
            if (Patch(harmony, AccessTools.Method(typeof(SpellEntryGroup), nameof(SpellEntryGroup.Show), null),
                "SpellEntryGroup.Show", nameof(GroupPrefix), nameof(Done)))
                patched.Add("SpellEntryGroup.Show");
            if (Patch(harmony, AccessTools.Method(typeof(SpellEntry), nameof(SpellEntry.Show), new[] { typeof(CachedSpellStat) }),
                "SpellEntry.Show(CachedSpellStat)", null, nameof(EntryPostfix)))
                patched.Add("SpellEntry.Show");
        }
        catch (Exception e) { ModLog.Warn("Borrowed Time: end-screen hooks failed: " + e.Message); }
        ModLog.Info("Borrowed Time: end-screen hooks: " + (patched.Count == 0
            ? "none (the end screen shows the host spell)" : string.Join(", ", patched)) + ".");
    }

    private static bool Patch(Harmony harmony, MethodBase method, string label, string prefix, string postfix)
    {
        // A method that can't be patched safely is skipped.
        if (method == null || !NativeCode.CanPatch(method, label, out _)) return false;
        harmony.Patch(method,
            prefix is null ? null : new HarmonyMethod(AccessTools.Method(typeof(EndScreenHook), prefix)),
            postfix is null ? null : new HarmonyMethod(AccessTools.Method(typeof(EndScreenHook), postfix)));
        return true;
    }

    private static void CharacterPrefix(PlayerData playerData, out bool __state)
    {
        // Set false first, so an early return or an exception never makes Done decrement.
        __state = false;
        try
        {
            var pi = playerData?.PlayerIdentification;
            if (pi == null) return;
            // Without a NetworkManager, the local id reads as 0.
            ulong localId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
            __state = EndScreen.IsHoratioRow((int)pi.CharacterId, (int)Game.CharacterSetup.Id, pi.ClientId, localId,
                Horatios.LastRunHoratio, (int)pi.SkinId);
            if (__state) Drawing++;
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-end-char", e, Time.realtimeSinceStartup); }
    }
    private static void GroupPrefix(out bool __state) { __state = Horatios.LastRunHoratio; if (__state) Drawing++; }
    /// <summary>
    /// Decrements only when its own prefix incremented, and never below zero.
    /// </summary>
    private static void Done(bool __state) { if (__state && Drawing > 0) Drawing--; }

    // The host spell's texts get the title directly.
    private static void EntryPostfix(SpellEntry __instance, CachedSpellStat stats)
    {
        // Outside a Horatio row, or for any spell but the host one, the entry is left as the game
        // drew it.
        if (Drawing <= 0 || __instance == null || stats == null || stats.Spell != Horatios.Host) return;
        try
        {
            string title = SpellUi.HostTitleNow();
            int n = 0;
            foreach (var t in __instance.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t != null && EndScreen.ShouldRename(t.text, title, "Borrowed Time")) { t.text = "Borrowed Time"; n++; }
            }
            // Only the first three renames are logged.
            if (_logged++ < 3) ModLog.Info($"Borrowed Time: end screen: {stats.Spell} shown as Borrowed Time ({n} text(s), icon swapped).");
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-end-entry", e, Time.realtimeSinceStartup); }
    }
}
