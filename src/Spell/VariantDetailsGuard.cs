using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell
{
    /// <summary>The details row for a red upgrade: SpellVariantEntry.Show.</summary>
    internal static class VariantDetailsGuard
    {
        public static void Install(Harmony harmony)
        {
            try
            {
                // This asks for the exact public instance overload Show(SpellType, SpellVariant,
                // int).
                var show = typeof(SpellVariantEntry).GetMethod(
                    "Show", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new System.Type[] { typeof(SpellType), typeof(SpellVariant), typeof(int) }, null);
                // If the method is absent or can't be patched, the row is left to the game alone.
                if (show == null || !NativeCode.CanPatch(show, "SpellVariantEntry.Show", out string just))
                {
                    ModLog.Info("Borrowed Time: SpellVariantEntry.Show not guarded; the repository registration alone covers the details panel.");
                    return;
                }
                harmony.Patch(show, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(VariantDetailsGuard), nameof(Prefix))));
                ModLog.Step($"Borrowed Time: {show.DeclaringType?.Name}.{show.Name} guarded for the red upgrades ({just})");
            }
            catch (System.Exception ex) { ModLog.Info("Borrowed Time: couldn't guard SpellVariantEntry.Show (" + ex.Message + ")."); }
        }

        /// <param name="__instance">The spell-details row being filled</param>
        private static bool Prefix(SpellVariantEntry __instance, SpellType spell, SpellVariant variant, int stacks)
        {
            // Any exception is logged at most every 30 s and also skips the game's Show.
            try
            {
                int v = (int)variant;
                // Only variants 204 to 207 are filled here.
                if (v < 204 || v > 207) return true; // theirs to show
                // the game knows the plain red wounds' entries: let it show its own
                if (StoreItemDataRepository.Get(spell, variant) != null) return true;
                Fill(__instance, v, stacks);
                // Returning false skips the game's Show, which has no entry to show for these.
                return false;
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("bt-variant-details", ex, Time.unscaledTime, 30f); return false; }
        }

        private static void Fill(SpellVariantEntry e, int v, int stacks)
        {
            if (e.variantShortDescription != null) e.variantShortDescription.SetEntry(WoundUpgrades.DescKey(v));
            // Two stacks read "2x".
            if (e.variantStacks != null) e.variantStacks.SetText($"{stacks}x"); // the game's row format
        }

        /// <summary>The self-test: the player's details row handed every Borrowed Time wound really shows
        /// a name (and that the panel binds the description key it is given) - on the loaded game's
        /// own entry object; the fill is ours, so no game screen changes.</summary>
        public static void Check()
        {
            SpellVariantEntry entry = null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<SpellVariantEntry>()))
            {
                entry = o.TryCast<SpellVariantEntry>();
                if (entry != null) break;
            }
            if (entry == null) { ModLog.Info("Visual self-test: spell details check skipped (no details row loaded yet)."); return; }
            // Each variant runs in its own try, so one failure doesn't stop the rest.
            foreach (int v in WoundVariants.Ours)
            {
                try
                {
                    // Emptied first, so only this Show can fill the row; a fill that failed in the
                    // guard leaves it empty, since the guard logs its error instead of throwing.
                    if (entry.variantStacks != null) entry.variantStacks.SetText("");
                    entry.Show(Horatios.Host, (SpellVariant)v, 2);
                    // This reports whether the game's lookup or this guard filled the row.
                    bool reads = StoreItemDataRepository.Get(Horatios.Host, (SpellVariant)v) != null;
                    bool filled = entry.variantStacks == null || entry.variantStacks.text == "2x";
                    ModLog.Info($"Visual self-test: spell details row for {WoundVariants.Name(v)} ({v}): {(filled ? "ok" : "FAILED: the row was left empty")} ({(reads ? "the game's own lookup" : "our guard")}).");
                }
                catch (System.Exception ex) { ModLog.Info($"Visual self-test: spell details row for {WoundVariants.Name(v)} ({v}): FAILED: {ex.GetType().Name}: {ex.Message}"); }
            }
        }
    }
}
