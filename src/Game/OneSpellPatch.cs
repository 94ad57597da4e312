using HarmonyLib;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Scaffolding for the visual self-test: one spell per run. The first spell equipped in
/// a run becomes that run's only spell: every other spell and every spell card are refused from
/// then on.
/// </summary>
[HarmonyPatch]
internal static class OneSpellPatch
{
    /// <summary>
    /// Set in Allow; cleared when a new run begins.
    /// </summary>
    private static SpellType? _first;
    /// <summary>
    /// The player manager of the run <see cref="_first"/> belongs to: a new manager means a new run.
    /// </summary>
    private static nint _run;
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
        NewRun();
        // Before a first spell is chosen, spell cards pass and do not choose it.
        if (!_first.HasValue) return true;
        if (_refused++ < 5) ModLog.Info("Visual self-test: one spell only: a spell card refused.");
        // Returning false from a Harmony prefix skips EquipSpell.
        return false;
    }

    private static bool Allow(SpellType spell)
    {
        NewRun();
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

    // A new run chooses its spell again.
    private static void NewRun()
    {
        var mgr = GameplayPlayerManager.Instance;
        nint run = mgr != null ? mgr.Pointer : 0;
        if (run != _run) { _first = null; _run = run; }
    }
}
