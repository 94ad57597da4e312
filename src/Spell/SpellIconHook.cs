using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Shows the mod's own spell icon where the run UI asks the host spell's icon
/// container for one. The swap happens only while the run screen is drawing
/// (EndScreenHook.Drawing) or while the local player's overview is showing,
/// and only for the host spell's own container. The overview patch keeps a
/// second player's Orb showing its own icon.
/// </summary>
internal static class SpellIconHook
{
    /// <summary>
    /// Pointer of the host spell's icon container, or zero until the first successful lookup.
    /// Nothing here clears it once set.
    /// </summary>
    private static nint _orbIcons;
    /// <summary>
    /// While above zero, the overview path in GetIconPostfix is closed. EndFrame forces it back to
    /// zero every frame.
    /// </summary>
    private static int _otherPlayer;
    private static bool _loggedSwap;

    /// <summary>End of the frame: a second player's overview must never meet a stale flag.</summary>
    public static void EndFrame() => _otherPlayer = 0;

    /// <summary>
    /// Another player's overview closes the icon swap while it shows: the count goes up, and the
    /// flag tells the postfix to take it down again.
    /// </summary>
    private static void OverviewPrefix(GameplayPlayerIdentity __0, out bool __state)
    {
        __state = __0 != null && !__0.IsOwner;
        if (__state) _otherPlayer++;
    }

    /// <summary>
    /// Undoes the other-player count of Show's prefix when that prefix left
    /// its flag set.
    /// </summary>
    private static void OverviewPostfix(bool __state)
    {
        // The count is never taken below zero, even when EndFrame already reset it while a Show
        // was still running.
        if (__state && _otherPlayer > 0) _otherPlayer--;
    }

    public static void Install(Harmony harmony)
    {
        var applied = new System.Collections.Generic.List<string>();
        try
        {
            var icon = AccessTools.Method(typeof(SpellIconContainer), nameof(SpellIconContainer.GetIcon),
                new[] { typeof(ElementType) });
            if (Patch(harmony, icon, "SpellIconContainer.GetIcon(ElementType)", null, nameof(GetIconPostfix)))
                applied.Add("SpellIconContainer.GetIcon(ElementType) [postfix]");
            else
            {
                ModLog.Warn("Borrowed Time: HUD and store keep the host spell's icons (GetIcon not patched).");
                // The overview patch only changes _otherPlayer, which only GetIconPostfix reads,
                // so it is pointless without that postfix.
                return;
            }

            var overview = AccessTools.Method(typeof(GameplaySpellOverviewUI), nameof(GameplaySpellOverviewUI.Show),
                new[] { typeof(GameplayPlayerIdentity), typeof(SpellType), typeof(SpellConfiguration) });
            if (Patch(harmony, overview, "GameplaySpellOverviewUI.Show(player, spell, configuration)",
                "OverviewPrefix", "OverviewPostfix"))
                applied.Add("GameplaySpellOverviewUI.Show [prefix+postfix: other players keep their Orb icon]");
            else
                ModLog.Warn("Borrowed Time: GameplaySpellOverviewUI.Show not patched; another player's "
                    + "Orb may show Borrowed Time's icon there.");
        }
        catch (Exception ex) { ModLog.Warn("Borrowed Time: icon hooks failed: " + ex.Message); }

        ModLog.Info("Borrowed Time: in-run icon hooks attached: "
            + (applied.Count == 0 ? "none" : string.Join("; ", applied)) + ".");
    }

    private static bool Patch(Harmony harmony, System.Reflection.MethodBase method, string label,
        string prefix, string postfix)
    {
        // The method is null when no overload with these exact parameter types exists.
        if (method == null || !NativeCode.CanPatch(method, label, out var why))
        {
            ModLog.Warn("Borrowed Time: not patching " + label + ".");
            return false;
        }
        harmony.Patch(method,
            prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(SpellIconHook), prefix)),
            postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(SpellIconHook), postfix)));
        ModLog.Step($"Borrowed Time: patched {label} ({why})");
        return true;
    }

    private static void GetIconPostfix(SpellIconContainer __instance, ElementType element, ref Sprite __result)
    {
        try
        {
            // The host spell's container is answered with the mod's icon only
            // while the run screen draws, while the local player's overview is
            // up with no other player's overview open, or while a live
            // hourglass crystal plays; anything else keeps the host's icon.
            if (!(
                EndScreenHook.Drawing > 0
                || (_otherPlayer == 0 && Horatios.LocalHoratio != null)
                || HostHourglassCrystal.Showing?.isPlaying == true
                ) || __instance == null || !Horatios.Active
                || !IsHostIcons(__instance)) return;
            var mine = SpellBrigadeHourglassMage.Game.SpellIcons.Container(__instance);
            // Compared by native pointer, since two interop wrappers can stand for the same
            // object. The same container would only hand back the host's icon again.
            if (mine == null || mine.Pointer == __instance.Pointer) return;
            var icon = mine.GetIcon(element);
            // A missing mod icon keeps the host's icon rather than blanking the slot.
            if (icon == null) return;
            __result = icon;
            if (!_loggedSwap)
            {
                _loggedSwap = true;
                ModLog.Info($"Borrowed Time: showing its own icon for {Horatios.Host} ({element}) in the run UI.");
            }
        }
        catch (Exception ex) { ModLog.ErrorThrottled("bt-icon", ex, Time.realtimeSinceStartup); }
    }

    /// <summary>
    /// Whether the container is the one the host spell's configuration names.
    /// That container's pointer is cached after the first successful lookup.
    /// </summary>
    private static bool IsHostIcons(SpellIconContainer c)
    {
        // Only a non-null lookup is cached; a failed lookup is tried again on the next call.
        if (_orbIcons == IntPtr.Zero)
        {
            var icons = CharacterInfoDisplay.GetSpellData(Horatios.Host)?.Configuration?.IconContainer;
            if (icons == null) return false;
            _orbIcons = icons.Pointer;
        }
        return c.Pointer == _orbIcons;
    }
}
