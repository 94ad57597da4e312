namespace SpellBrigadeHourglassMage.Spell;

// Whether the final Borrowed Time tick is finished early: always, or only once the fill is
// near full.
public static class TickFinish
{
	public const float NearFull = 0.7f;
	public const float FreezeChance = 0.08f;

	public static bool Unlocked(TickFinishMode mode, float fill) => Unlocked(mode, fill, NearFull);

	public static bool Unlocked(TickFinishMode mode, float fill, float nearFull)
	{
		// Fill exactly at the threshold unlocks; modes other than Always and NearFull never do.
		return mode == TickFinishMode.Always
			|| (mode == TickFinishMode.NearFull && fill >= nearFull);
	}
}
