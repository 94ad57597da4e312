namespace SpellBrigadeHourglassMage.Spell;

// What a player-vs-player hit means for Borrowed Time. Keeping the classification here keeps
// it unit-testable.
public static class AllyRules
{
	public enum HitKind
	{
		None,    // not a hit we care about
		Bolt,    // the skinned player's bolt on the host spell
		Record,  // anyone else
	}

	// lost <= 0 covers dodged impacts; NaN and infinity are no hit either.
	public static HitKind Classify(bool fromPlayer, ulong source, ulong target,
		bool isHostSpell, bool sourceIsHoratio, bool cogsOwnHit, float lost)
	{
		// Hits not from a player, self-hits and hits flagged cogsOwnHit never count.
		if (!fromPlayer || source == target || cogsOwnHit) return HitKind.None;
		if (!(lost > 0f) || float.IsInfinity(lost)) return HitKind.None;
		// Bolt needs both the host spell and a skinned source; the host spell from anyone else is
		// a Record.
		return isHostSpell && sourceIsHoratio ? HitKind.Bolt : HitKind.Record;
	}
}
