using HarmonyLib;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Self-test scaffolding for the visual workstream: one spell per run. The first spell equipped in
/// a run becomes that run's only spell: every other spell and every spell card are refused from
/// then on.
/// </summary>
[HarmonyPatch]
internal static class OneSpellPatch
{
    /// <summary>
    /// Set only in Allow; nothing in this class clears it.
    /// </summary>
    private static SpellType? _first;
    /// <summary>
    /// Caps the refusal log at five lines.
    /// </summary>
    private static int _refused;

    [HarmonyPatch(typeof(SpellEquipper), nameof(SpellEquipper.EquipSpell), typeof(SpellType))]
    [HarmonyPrefix]
    private static bool ByType(SpellType spell) => Allow(spell);

    [HarmonyPatch(typeof(SpellEquipper), nameof(SpellEquipper.EquipSpell), typeof(SpellItem))]
    [HarmonyPrefix]
    private static bool ByItem()
    {
        // Before a first spell is chosen, spell cards pass and do not choose it.
        if (!_first.HasValue) return true;
        if (_refused++ < 5) ModLog.Info("Visual self-test: one spell only: a spell card refused.");
        // Returning false from a Harmony prefix skips EquipSpell.
        return false;
    }

    private static bool Allow(SpellType spell)
    {
        if (!_first.HasValue)
        {
            _first = spell;
            ModLog.Info($"Visual self-test: one spell only: {spell} is this run's spell; other spell cards are refused.");
            return true;
        }
        // Equipping the chosen spell again is always allowed.
        if (spell == _first.Value) return true;
        if (_refused++ < 5) ModLog.Info($"Visual self-test: one spell only: {spell} refused.");
        return false;
    }
}
