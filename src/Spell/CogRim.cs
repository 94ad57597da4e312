using System;

namespace SpellBrigadeHourglassMage.Spell;

// Pure geometry and colour math of the jagged cog. The colour constants are provisional and
// meant to be recalibrated in game.
public static class CogRim
{
	public const float TipCut = 0.6f;
	public const float RimDim = 0.8f;
	public const float RimFlicker = 0.4f;
	public const float FlickerHz = 6f;
	public const float WarmLerp = 0.65f;
	public const float WarmAlpha = 1.1f;
	public const float WarmGlow = 1.8f;
	public const float CoolGlow = 0.6f;
	public const float MaxAlpha = 0.85f;
	public const float CoolAlpha = 1.25f;
	public const float CapMax = 0.86f;

	// Outer per-angle-bin maximum radius of any vertex in a point set: the polar boundary.
	// Empty bins take the larger value of the nearest occupied bin on either side, then a
	// 3-bin binomial smooth that never drops a bin below min(own, max(neighbours)).
	public static float[] Outline(float[] xy, int bins)
	{
		// xy holds interleaved x, y pairs; an odd trailing value is ignored. bins must be positive
		// once there is a point.
		var raw = new float[bins];
		for (int i = 0; i + 1 < xy.Length; i += 2)
		{
			var dx = xy[i];
			var dy = xy[i + 1];
			// Atan2 returns -π..π; dividing by 2π, adding 1 and taking % 1 maps it to 0..1, so
			// -π/2 lands at 0.75. The last % bins folds a result of exactly bins back to 0.
			var bin = (int)((MathF.Atan2(dy, dx) / (2f * MathF.PI) + 1f) % 1f * bins) % bins;
			var distance = MathF.Sqrt(dx * dx + dy * dy);
			if (distance > raw[bin]) raw[bin] = distance;
		}

		// Fill empty bins from the nearest occupied bin on either side.
		for (int i = 0; i < bins; i++)
		{
			// A bin at zero counts as empty; with no points at all every bin stays 0.
			if (raw[i] <= 0f)
			{
				float left = 0f, right = 0f;
				for (int d = 1; d < bins && (left <= 0f || right <= 0f); d++)
				{
					if (left <= 0f) left = raw[(i - d + bins) % bins];
					if (right <= 0f) right = raw[(i + d) % bins];
				}

				raw[i] = Math.Max(left, right);
			}
		}
		var smooth = new float[bins];
		for (int i = 0; i < bins; i++)
		{
			var a = raw[(i - 1 + bins) % bins];
			var b = raw[i];
			var c = raw[(i + 1) % bins];
			smooth[i] = 0.25f * a + 0.5f * b + 0.25f * c;
			// The floor keeps a bin beside a peak from sagging: a=4, b=4, c=0 blends to 3 but
			// stays 4.
			smooth[i] = Math.Max(smooth[i], Math.Min(b, Math.Max(a, c)));
		}

		return smooth;
	}

	// Marks the entries whose radius reaches min + TipCut * (max - min) of the set's radial
	// range, grown by grow steps on either side. A set with almost no radial range marks
	// every entry.
	public static bool[] Tips(float[] r, int grow = 1)
	{
		var count = r.Length;
		var tips = new bool[count];
		if (count == 0) return tips;
		var lo = float.MaxValue;
		var hi = 0f;
		foreach (var value in r)
		{
			lo = Math.Min(lo, value);
			hi = Math.Max(hi, value);
		}

		// A spread under 0.05 marks every entry.
		if (hi - lo < 0.05f)
		{
			for (int i = 0; i < count; i++) tips[i] = true;
			return tips;
		}

		// Radii from 1 to 2 give a threshold of 1.6.
		var threshold = lo + TipCut * (hi - lo);
		var raw = new bool[count];
		for (int i = 0; i < count; i++) raw[i] = r[i] >= threshold;
		for (int i = 0; i < count; i++)
		{
			if (!raw[i]) continue;
			// The double modulo wraps negative indices, so tips grow across the seam at 0.
			for (int d = -grow; d <= grow; d++) tips[((i + d) % count + count) % count] = true;
		}

		return tips;
	}

	// Alpha of a fill level, dimmed by the noise level.
	public static float Strength(float fill, float noise)
	{
		var f = fill < 0f ? 0f : (fill > 1f ? 1f : fill);
		// 0.85 at fill 0 up to 1.0 at fill 1, before dimming.
		return Math.Clamp(MaxAlpha + 0.15f * f * f, 0f, 1f) * Dim(noise);
	}

	// High noise dims the rim by up to RimDim; low noise leaves it intact (never brightens).
	public static float Dim(float noise)
	{
		var driver = Math.Clamp((Math.Clamp(noise, 0f, 1f) - 0.5f) * 2.5f, -1f, 1f);
		// Noise 0.1 or below gives 1, 0.5 gives 0.6, 0.9 or above gives 0.2.
		return 1f - RimDim * (0.5f + 0.5f * driver);
	}

	// Per-cog flicker factor for the bloom, signed about neutral.
	public static float Flicker(float noise, float amount)
	{
		var driver = Math.Clamp((Math.Clamp(noise, 0f, 1f) - 0.5f) * 2.5f, -1f, 1f);
		// With amount 0.4 the factor runs from 0.6 to 1.4.
		return 1f + amount * driver;
	}

	// The rendered tip colour per element id. Null for unresolved elements.
	public static Rgb? RenderedTip(int element) => element switch
	{
		3 => new Rgb(0.2f, 0.62f, 1f),
		10 => new Rgb(0.55f, 0.88f, 1f),
		1 => new Rgb(1f, 0.45f, 0.12f),
		15 => new Rgb(0.53f, 0.25f, 0.9f),
		5 => new Rgb(0.9f, 0.6f, 0.55f),
		4 => new Rgb(0.12f, 0.42f, 1f),
		18 => new Rgb(0.42f, 0.3f, 1f),
		20 => new Rgb(0.4f, 0.45f, 1f),
		16 => new Rgb(0.62f, 0.35f, 1f),
		101 or 102 => new Rgb(0.55f, 0.24f, 0.06f),
		103 or 104 => new Rgb(0.62f, 0.92f, 0.72f),
		105 => new Rgb(0.9f, 0.22f, 0.04f),
		110 => new Rgb(1f, 0.3f, 0.08f),
		108 => new Rgb(0.3f, 0.62f, 1f),
		113 => new Rgb(0.35f, 0.72f, 1f),
		115 => new Rgb(0.55f, 0.32f, 0.12f),
		_ => null,
	};

	// Warm oranges are lerped toward a light orange and flagged warm; bright yellow-greens
	// are pushed toward green; dark blues are lightened; everything else passes through.
	public static (Rgb Color, bool Warm) Tint(Rgb c)
	{
		// Checked before the yellow-green rule, so a colour matching both is treated as warm.
		if (c.R >= 0.9f && c.B < 0.4f && c.G < 0.95f && c.G >= 0.2f)
		{
			var warmed = c.Lerp(new Rgb(1f, 0.92f, 0.6f), WarmLerp);
			return (new Rgb(Math.Min(1f, warmed.R), Math.Min(1f, warmed.G), Math.Min(1f, warmed.B)), true);
		}

		if (c.G >= 0.8f && c.R >= 0.45f && c.B < 0.35f)
			return (c.Lerp(new Rgb(0.15f, 1f, 0.3f), 0.85f), false);

		// Rec. 709 luma weights.
		var luma = 0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B;
		return (luma < 0.3f && c.B >= c.R && c.B >= c.G
			? c.Lerp(new Rgb(0.55f, 0.85f, 1f), 0.5f)
			: c, false);
	}
}
