using System;
using static SpellBrigadeHourglassMage.Core.BrassTiming;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The game-style dial's curves over the bubble's life: it unfolds around the player with a
/// slight overshoot, its numerals fade in one after another, the rim flares as it settles, the
/// hands run from the moment of the save and race ahead while the bubble drains. Pure functions
/// of time, free of game types; the same curves the painted clock computes.
/// </summary>
public static class DialTiming
{
    /// <summary>Seconds to grow from nothing to full radius.</summary>
    public const float Unfold = 0.4f;
    /// <summary>Remaining seconds over which the dial drains away.</summary>
    public const float Outro = 1f;
    /// <summary>Seconds of the first fade-in.</summary>
    public const float FadeIn = 0.08f;
    /// <summary>Degrees a second.</summary>
    public const float MinuteSpeed = 150f, HourSpeed = 40f;

    /// <summary>Opacity: in over <see cref="FadeIn"/>, out with the outro.</summary>
    /// <param name="el">Seconds since the bubble opened.</param><param name="rem">Its remaining seconds.</param>
    public static float Fade(float el, float rem) => (1f - OutroProgress(rem)) * Clamp01(el / FadeIn);

    /// <summary>0..1, 1 once the dial is at full size.</summary>
    public static float UnfoldProgress(float el) => Clamp01(el / Unfold);

    /// <summary>0 until the last <see cref="Outro"/> seconds, then up to 1 at the end.</summary>
    public static float OutroProgress(float rem) => Clamp01(1f - rem / Outro);

    /// <summary>
    /// The drawn radius: eased out with an overshoot while unfolding, shrunk by up to 15% while
    /// draining, never quite zero.
    /// </summary>
    public static float Radius(float radius, float el, float rem) =>
        radius * Math.Max(0.01f, EaseOutBack(UnfoldProgress(el))) * (1f - 0.15f * OutroProgress(rem));

    /// <summary>The flare as the face finishes unfolding: 1 at that moment, then decaying (half after 0.1 s).</summary>
    public static float TickPulse(float el) => el > Unfold ? MathF.Exp(-(el - Unfold) * 7f) : 0f;

    /// <summary>Numeral <paramref name="i"/> (0 is the twelve) fades in between i/13 and (i+1)/13 of the unfold.</summary>
    public static float NumeralAlpha(int i, float el) => Clamp01(UnfoldProgress(el) * 13f - i);

    public static float MinuteAngle(float el, float rem) => -MinuteSpeed * HandTime(el, rem);

    /// <summary>The hour hand starts at six.</summary>
    public static float HourAngle(float el, float rem) => 180f - HourSpeed * HandTime(el, rem);

    /// <summary>The hands' clock: real time, plus a quadratic race over the outro.</summary>
    private static float HandTime(float el, float rem)
    {
        float drained = OutroProgress(rem);
        return el + 1.5f * drained * drained * Outro;
    }

    private static float EaseOutBack(float t)
    {
        t = Clamp01(t);
        const float s = 1.70158f;
        return 1f + (s + 1f) * MathF.Pow(t - 1f, 3) + s * MathF.Pow(t - 1f, 2);
    }
}
