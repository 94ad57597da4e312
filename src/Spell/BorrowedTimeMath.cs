/*
 * Pure float helpers turn a cooldown into shots per second, scale a value by a stat's ratio to its
 * base, and turn elapsed time into a clamped 0..1 progress.
 */
namespace SpellBrigadeHourglassMage.Spell;

// Fire rate, stat scaling and progress helpers for Borrowed Time.
public static class BorrowedTimeMath
{
	/// <summary>
	/// A 4-second cooldown gives 0.25 shots per second, and 0.01 or less gives 100.
	/// </summary>
	public static float FireRateFor(float cooldownSeconds) =>
		!(cooldownSeconds <= 0.01f) ? 1f / cooldownSeconds : 100f;

	public static float ScaleByStat(float baseValue, float statNow, float statBase)
	{
		if (statBase <= 0f || statNow <= 0f || statNow != statNow || statBase != statBase)
			return baseValue;
		return baseValue * (statNow / statBase);
	}

	public static float Progress(float now, float start, float duration)
	{
		if (duration <= 0f) return 1f;
		var p = (now - start) / duration;
		return p < 0f ? 0f : (p > 1f ? 1f : p);
	}
}
