using System;

namespace SpellBrigadeHourglassMage.Spell;

/// Decides what to do with a projectile's look.
public static class LookRules
{
    /// <summary>
    /// Restore is only chosen for a look that had the cog; a look that never had it is left alone.
    /// </summary>
    public enum Action { Leave, MakeCog, Restore }

    /// A host spell owned by Horatio gets the cog; one that had the cog before and no
    /// longer qualifies gets its look back.
    public static Action Decide(bool hostSpell, bool ownerIsHoratio, bool hadCogLook)
        => hostSpell && ownerIsHoratio ? Action.MakeCog
         : hadCogLook ? Action.Restore
         : Action.Leave;
}
