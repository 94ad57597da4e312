using System;
using System.Reflection;
using HarmonyLib;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>Last Grain: the cheat-death save, hooked as a prefix on
/// PlayerHealthContainer.RemoveHealthOnOwner(float, DamageInfo).</summary>
internal static partial class CheatDeathHook
{
    public static readonly CheatDeath Save = new();
    public static nint LocalHealth;
    public static bool Installed { get; private set; }
    public static int Blocked { get; private set; }

    private const string Label = "PlayerHealthContainer.RemoveHealthOnOwner(float, DamageInfo)";

    public static void Install(Harmony harmony)
    {
        try
        {
            // Restricting the search to declared members with exact parameter types keeps other
            // overloads and inherited methods from matching.
            var m = typeof(PlayerHealthContainer).GetMethod(
                "RemoveHealthOnOwner",
                BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(float), typeof(DamageInfo) }, null);
            // When the method is missing or cannot be patched, Installed stays false and runs have
            // no save.
            if (m is null || !NativeCode.CanPatch(m, Label, out var reason))
            {
                ModLog.Warn($"Last Grain: not patching {Label}; no cheat-death save.");
                return;
            }
            harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(CheatDeathHook), nameof(Prefix))));
            Installed = true;
            ModLog.Info($"Last Grain: cheat-death save hook on {Label} ({reason}).");
        }
        catch (Exception e) { ModLog.Warn($"Last Grain: could not patch {Label} ({e.Message}); no cheat-death save."); }
    }

    /// <summary>
    /// Values are copied, not bound, so config changes apply only after calling this again.
    /// </summary>
    public static void Configure()
    {
        Save.Enabled = ModConfig.CheatDeath.Value;
        Save.Cooldown = ModConfig.CheatDeathCooldown.Value;
        Save.Immunity = ModConfig.CheatDeathImmunity.Value;
    }

    /// <summary>
    /// Only the local character's container is saved (LocalHealth, set each frame by
    /// LastGrainSystem). A blocked hit deals nothing; a saved one leaves one life and asks the
    /// Last Grain to open the bubble on its next update.
    /// </summary>
    private static void Prefix(PlayerHealthContainer __instance, ref float __0)
    {
        if (LocalHealth == 0 || __instance == null || __instance.Pointer != LocalHealth) return;
        var result = Save.OnDamage(ref __0, __instance.CurrentHealth, UnityEngine.Time.time, oneHitCurse: false);
        if (result == SaveResult.Block) Blocked++;
        else if (result == SaveResult.Saved)
        {
            LastGrainSystem.SaveRequest = true;
            ModLog.Info($"Last Grain: cheat-death save (save {Save.Saves}); the hit leaves {__0:0.#} damage.");
        }
    }
}
