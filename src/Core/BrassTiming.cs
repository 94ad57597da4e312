namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The timings of the cast's effects: when the brass pops in, what the vignette, the flash and
/// the shockwave do over time, and when the dial ticks.  Pure functions of time, free of game types.
/// </summary>
public static class BrassTiming
{
    /// <summary>Seconds from the cast until the effects land.</summary>
    public const float Impact = 0.30f;
    /// <summary>The brass scale-pop goes from nothing to its size over this.</summary>
    public const float PopTime = 0.35f;
    /// <summary>The sepia fades in over this after impact.</summary>
    public const float SepiaFadeIn = 0.08f;
    /// <summary>One dial tick every this many seconds from <see cref="Impact"/> on.</summary>
    public const float TickEvery = 1f;
    /// <summary>Degrees the hand turns per tick.</summary>
    public const float TickStep = 30f;
    /// <summary>The hand goes from one step to the next over this many seconds.</summary>
    public const float TickEase = 0.25f;
    /// <summary>Seconds of remaining time over which the effects release.</summary>
    public const float Release = 1.0f;
    /// <summary>Remaining seconds within which the dial rings its closing ticks.</summary>
    public const float FinalTicks = 3f;

    /// <summary>How long the flash at impact lasts.</summary>
    public const float FlashTime = 0.15f;

    /// <summary>How long the shockwave lasts after impact.</summary>
    public const float ShockTime = 0.40f;

    /// <summary>Clamps to 0..1.</summary>
    public static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

    /// <summary>Cubic ease-out.</summary>
    public static float EaseOut(float t)
    {
        t = Clamp01(t);
        return 1f - (1f - t) * (1f - t) * (1f - t);
    }

    /// <summary>Cubic ease-in.</summary>
    public static float EaseIn(float t)
    {
        t = Clamp01(t);
        return t * t * t;
    }

    /// <summary>Overshoots, then settles at 1.</summary>
    public static float BackOut(float t)
    {
        t = Clamp01(t);
        float u = t - 1f;
        // BackOut(0) = 1 - 2.9 + 1.9 = 0 and BackOut(1) = 1. It peaks at about 1.12 near t = 0.56.
        return 1f + 2.9f * u * u * u + 1.9f * u * u;
    }

    /// <summary>How far the release has gone, 0..1, as the remaining time runs out.</summary>
    public static float ReleaseProgress(float rem) => Clamp01(1f - rem / Release);

    /// <summary>Brass scale over the cast: 0 until impact, then popped in, then shrunk away as
    /// the remaining time runs out.</summary>
    /// <param name="t">Seconds since the cast.</param><param name="rem">The spell's remaining seconds.</param>
    public static float Scale(float t, float rem)
    {
        if (t < Impact) return 0f;
        float p = BackOut((t - Impact) / PopTime);
        // E.g. fully popped with rem 0.5: release 0.5, EaseIn gives 0.125, so the scale is 0.875.
        return System.Math.Max(0f, p * (1f - EaseIn(ReleaseProgress(rem))));
    }

    /// <summary>The vignette's sepia over the cast: eased in at impact, eased out with the release.</summary>
    /// <param name="rem">The spell's remaining seconds.</param>
    public static float Sepia(float t, float rem) => Clamp01((t - Impact) / SepiaFadeIn) * Fade(rem);

    /// <summary>The sepia's strength over the release: from 1 down to 0.6.</summary>
    public static float Fade(float rem) => 1f - EaseIn(ReleaseProgress(rem)) * 0.4f;

    /// <summary>A darkening that eases in up to impact, then fades out over <see cref="SepiaFadeIn"/>.</summary>
    public static float Darken(float t)
    {
        // Peaks at 0.18 exactly at impact from both sides, and is 0 from Impact + 0.08 on.
        if (t < Impact) return 0.18f * EaseOut(t / Impact);
        return 0.18f * (1f - Clamp01((t - Impact) / SepiaFadeIn));
    }

    /// <summary>How many ticks have struck by <paramref name="t"/>, capped so the last one comes
    /// at least a tick before the end.</summary>
    /// <param name="duration">The spell's whole length in seconds.</param>
    public static int Ticks(float t, float duration)
    {
        // E.g. duration 5: (5 - 1 - 0.3) / 1 = 3.7, capped at 3, so ticks fall at 1.3, 2.3 and
        // 3.3. A duration under 1.3 gives no ticks. The 1e-4 keeps a time landing exactly on a
        // tick from rounding down.
        int cap = System.Math.Max(0, (int)System.Math.Floor((duration - TickEvery - Impact) / TickEvery + 1e-4));
        // The first tick comes at Impact + TickEvery, not at impact.
        int ticks = (int)System.Math.Floor((t - Impact) / TickEvery + 1e-4);
        if (ticks < 1) return 0;
        return System.Math.Min(ticks, cap);
    }

    /// <summary>Seconds since the last tick; infinity before the first.</summary>
    public static float SinceTick(float t, float duration)
    {
        int n = Ticks(t, duration);
        // Once the cap is reached, this keeps growing from the last allowed tick.
        return n == 0 ? float.PositiveInfinity : t - (Impact + n * TickEvery);
    }

    /// <summary>The hand's angle: one <see cref="TickStep"/> back per tick with an overshoot,
    /// then spinning away with the release.</summary>
    public static float HandAngle(float t, float rem)
    {
        // Recovers the full length on the assumption that rem counts down as t counts up.
        float duration = t + rem;
        int ticks = Ticks(t, duration);
        float angle = 0f;
        if (ticks > 0)
        {
            float since = SinceTick(t, duration);
            // E.g. two ticks with the ease done: -30 - 30 = -60°, so the hand turns backwards.
            angle = -TickStep * (ticks - 1) - TickStep * BackOut(since / TickEase);
        }
        float p = ReleaseProgress(rem);
        // The release adds up to two full turns, growing with the square of progress.
        return angle - 720f * p * p;
    }

    /// <summary>The rim's pulse: strongest at each tick, then quickly decaying; 0 before the first tick.</summary>
    public static float EdgePulse(float t, float duration)
    {
        float since = SinceTick(t, duration);
        // The peak equals TickEase, 0.25, and by 0.25 s after a tick it has decayed to about
        // 0.026.
        return float.IsInfinity(since) ? 0f : TickEase * System.MathF.Exp(-9f * since);
    }

    /// <summary>The flash at impact: full the instant it lands, gone <see cref="FlashTime"/> later.</summary>
    public static float Flash(float t) => t < Impact ? 0f : 1f - Clamp01((t - Impact) / FlashTime);

    /// <summary>The shockwave over the <see cref="ShockTime"/> after impact: how far it has gone,
    /// and how much of it is still held; both 0 outside that time.</summary>
    /// <param name="t">Since the cast.</param>
    public static (float Departure, float Hold) Shock(float t)
    {
        if (t < Impact || t > Impact + ShockTime) return (0f, 0f);
        float p = (t - Impact) / ShockTime;
        // Departure runs from 0.15 to 1.10 while Hold falls from 1 to 0.
        return (0.15f + 0.95f * EaseOut(p), 1f - p);
    }

    /// <summary>True before impact.</summary>
    public static bool Anticipating(float t) => t < Impact;

    /// <summary>True inside the last few seconds, when the dial rings its closing ticks.</summary>
    public static bool FinalTick(float rem) => rem <= FinalTicks + 1e-4f;
}
