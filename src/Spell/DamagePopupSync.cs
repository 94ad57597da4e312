using System;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>Damage numbers for co-op clients. The game shows a number on each machine for the hits that machine
/// simulates; the cogs' own hits happen on the host alone, so the host sends the numbers it shows for them (and, with
/// ClientDamageNumbers All, for the bolts) and a client with the mod shows them through the game's own popups.</summary>
internal static class DamagePopupSync
{
    public static void Install(Harmony harmony) =>
        DamageHook.Patch(harmony, typeof(DamagePopupManager), "ShowDamage",
            new[] { typeof(float), typeof(Vector3), typeof(bool), typeof(DamagePopupType) },
            typeof(DamagePopupSync), nameof(Prefix), null, "clients see no damage numbers of the cogs");

    /// <summary>The host shows a number: the health loss it belongs to (DamageHook) says on whom, whose and whether it
    /// was the mod's own (hostOnly).</summary>
    private static void Prefix(float damage, bool isCritical, DamagePopupType popupType)
    {
        var hc = DamageHook.Target;
        var info = DamageHook.Info;
        if (hc == null || info == null || !WoundSystem.IsHost || !CogSync.HasClients) return;
        try
        {
            bool hostOnly = DamageHook.ModHit(info);
            if (!PopupRules.Send(SpellConfig.ClientDamageNumbersSetting.Value, hostOnly, DamageHook.Bolt(info) != null)) return;
            var enemy = WoundSystem.EnemyOf(hc);
            if (enemy == null) return;
            var player = info.TryCast<PlayerDamageInfo>();
            CogSync.HostDamage(CogSync.NetId(enemy), player != null ? player.OwnerClientId : 0UL, damage, DamageHook.Amount,
                info.Element, isCritical, (byte)popupType, hostOnly);
            ModLog.InfoOnce("bt-popup-sent", "Borrowed Time: first damage number sent to clients.");
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-popup-send", e, Time.realtimeSinceStartup); }
    }

    /// <summary>A client: the host's number over its own copy of the enemy (the Damage event's Radius), crit from
    /// flag bit 0, the popup type from Fill.</summary>
    public static void Show(CogEvent e, Transform enemy)
    {
        if (enemy == null || !(e.Radius > 0f)) return;
        try
        {
            var popups = Singleton<DamagePopupManager>.Instance;
            if (popups == null) return;
            popups.ShowDamage(e.Radius, enemy.position, (e.Flags & 1) != 0, (DamagePopupType)e.Fill);
            ModLog.InfoOnce("bt-popup-shown", "Borrowed Time: first damage number from the host shown.");
        }
        catch (Exception ex) { ModLog.ErrorThrottled("bt-popup-show", ex, Time.realtimeSinceStartup); }
    }
}
