using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The face's two hands: they tick one minute a second, run back on a rewind and sweep an hour
/// ahead on a show, then tick on from wherever that left them. Pure arithmetic with no Unity
/// reference, so it can be tested off-game.
/// </summary>
public sealed class ClockHandsMotion
{
    /// <summary>The time the face starts at, in minutes: ten past ten.</summary>
    public const float StartMinutes = 610f;
    /// <summary>Real seconds per minute tick.</summary>
    public const float TickEvery = 1f;
    /// <summary>Minutes turned back per second of a rewind, on average: two turns of the minute hand.</summary>
    public const float RewindRate = 120f;
    /// <summary>Minutes a show sweeps ahead.</summary>
    public const float ShowMinutes = 60f;

    private float _minutes = StartMinutes;
    private float _tick;
    // The running sweep: from _from, _by minutes over _length seconds; _at is -1 when none runs.
    private float _from, _by, _length, _at = -1f;

    /// <summary>The minute hand's angle, clockwise degrees from twelve, 0..360.</summary>
    public float Minute => Wrap(_minutes * 6f);
    /// <summary>The hour hand's angle, clockwise degrees from twelve, 0..360.</summary>
    public float Hour => Wrap(_minutes * 0.5f);

    /// <summary>Runs the hands back over <paramref name="seconds"/>, easing in and out.</summary>
    public void Rewind(float seconds) => Sweep(seconds, -RewindRate * Math.Max(0f, seconds));

    /// <summary>Sweeps the hands an hour ahead over <paramref name="seconds"/>.</summary>
    public void Show(float seconds) => Sweep(seconds, ShowMinutes);

    public void Update(float dt)
    {
        // A paused frame (zero, negative or NaN dt) moves nothing.
        if (!(dt > 0f)) return;
        if (_at >= 0f)
        {
            _at += dt;
            float u = Math.Min(1f, _at / _length);
            _minutes = _from + _by * u * u * (3f - 2f * u);
            if (u < 1f) return;
            // Back on a whole minute, so the ticks land on the marks again.
            _minutes = MathF.Round(_minutes);
            _at = -1f;
            _tick = 0f;
            return;
        }
        _tick += dt;
        while (_tick >= TickEvery) { _tick -= TickEvery; _minutes += 1f; }
    }

    private void Sweep(float seconds, float by)
    {
        // A sweep over a sweep starts from where the hands are.
        _from = _minutes;
        _by = by;
        _length = Math.Max(seconds, 0.1f);
        _at = 0f;
    }

    private static float Wrap(float degrees) => (degrees % 360f + 360f) % 360f;
}
