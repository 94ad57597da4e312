using System;

namespace SpellBrigadeHourglassMage.Spell;

// Size math of a cog wound: its size grows step by step up to a cap, and tick damage, crit
// bonus, blast radius and fill follow that size. Pure and unit-testable.
public static class CogSize
{
	// The ceiling: the base maximum plus the per-pick bonus for each pick, up to maxPicks.
	public static int Max(int sizeMax, int picks, int perPick, int maxPicks)
	{
		// sizeMax 3, perPick 2, picks 5, maxPicks 3 gives 3 + 2 × 3 = 9.
		return Math.Max(1, sizeMax) + Math.Max(0, perPick) * Math.Max(0, Math.Min(picks, Math.Max(0, maxPicks)));
	}

	public static int Grow(int size, int max)
	{
		// Sizes below 1 count as 1, so growing from 0 gives 2; a size already past max drops to
		// max.
		return Math.Min(Math.Max(1, max), Math.Max(1, size) + 1);
	}

	// A per-level scale from 1, growing by perLevel for each level past from, capped at max.
	public static float LevelScale(int level, int from, float perLevel, float max = 1.7f)
	{
		// Level 5 from 2 at 0.1 per level gives 1.3, never above max.
		return Math.Min(Math.Max(1f, max), 1f + Math.Max(0f, perLevel) * Math.Max(0, level - from));
	}

	// The tick damage multiplier for a size: perStep more for each step above size 1.
	public static float TickMultiplier(int size, float perStep)
	{
		return 1f + Math.Max(0f, perStep) * Math.Max(0, size - 1);
	}

	// The banked damage in ticks of tickDamage, rounded, between 1 and the cap.
	public static int BankedTicks(float damage, float tickDamage, int cap)
	{
		if (tickDamage <= 0f) return 1;
		// Math.Round rounds halves to even: 25 over 10 gives 2, not 3.
		var ticks = (int)Math.Round(damage / tickDamage);
		return Math.Max(1, Math.Min(Math.Max(1, cap), ticks));
	}

	// A flat crit chance bonus per step above size 1.
	public static float CritBonus(int size, float perStep)
	{
		return Math.Max(0f, perStep) * Math.Max(0, size - 1);
	}

	// Blast radius: the base plus perStep for each step above size 1.
	public static float Radius(int size, float radiusBase, float perStep)
	{
		return Math.Max(0f, radiusBase) + Math.Max(0f, perStep) * Math.Max(0, size - 1);
	}

	// A size down to the 0..1 fill the aura effects expect: 0 at size 1, 1 at the ceiling.
	public static float Fill(int size, int visualMax)
	{
		// visualMax 5 with size 3 gives 0.5.
		return visualMax <= 1 ? 1f : Math.Max(0f, Math.Min(1f, (size - 1f) / (visualMax - 1f)));
	}

	// An additive effect chance in the game's conventions: values above 1.5 are treated as
	// percentages. Never clamped.
	public static float AddChance(float gameChance, float bonus) =>
		gameChance > 1.5f ? gameChance + bonus * 100f : gameChance + bonus;
}
