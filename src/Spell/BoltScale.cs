using System;

namespace SpellBrigadeHourglassMage.Spell;

// Scale factors applied to the skinned player's own bolt hits.
public static class BoltScale
{
	// The element factor for an own-bolt hit when enabled; 1 otherwise or for a NaN or
	// negative factor.
	public static float HitFactor(bool enabled, bool ownBoltHit, float elementFactor)
	{
		if (!enabled || !ownBoltHit) return 1f;
		// A zero factor passes through, so an own bolt hit can be scaled to nothing.
		return float.IsNaN(elementFactor) || elementFactor < 0f ? 1f : elementFactor;
	}

	// Rebases a scale factor by the wound share (clamped to 0..1): a share of 0 leaves the
	// factor as is, a share of 1 brings it to 1. A factor at or under zero is returned
	// unchanged.
	public static float Rebased(float oldFactor, float woundShare)
	{
		if (oldFactor <= 0f) return oldFactor;
		var share = Math.Max(0f, Math.Min(1f, woundShare));
		// Harmonic blend: factor 0.5 with share 0.5 gives 1 / (1 + 0.5) = 0.667.
		return 1f / ((1f - share) / oldFactor + share);
	}
}
