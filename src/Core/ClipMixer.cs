using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The own rig's clip clocks and weights: Idle always, Run faded in while moving, and one
/// one-shot (Flip or Select) cross-faded over both. Pure arithmetic with no Unity reference, so
/// it can be tested off-game.
/// </summary>
public sealed class ClipMixer
{
    /// <summary>Seconds for the run to fade fully in or out.</summary>
    public const float RunFade = 0.2f;

    /// <summary>Seconds the one-shot takes to fade in at its start and out at its end.</summary>
    public float FlipBlend = 0.15f;

    /// <summary>Seconds into the idle loop; it keeps growing, and the sampler wraps it.</summary>
    public float IdleTime { get; private set; }
    public float RunTime { get; private set; }
    /// <summary>How much of the run shows over the idle, 0..1.</summary>
    public float RunWeight { get; private set; }
    /// <summary>Seconds into the one-shot; -1 when none plays.</summary>
    public float FlipTime { get; private set; } = -1f;

    private bool _held;

    /// <summary>Starts the one-shot from its beginning, also over one still playing or held.</summary>
    public void PlayFlip()
    {
        FlipTime = 0f;
        _held = false;
    }

    /// <summary>
    /// Freezes the one-shot at <paramref name="seconds"/>, fully shown, for a still. A negative
    /// time lets it go: it plays on from there to its end.
    /// </summary>
    public void HoldFlip(float seconds)
    {
        _held = seconds >= 0f;
        if (_held) FlipTime = seconds;
    }

    /// <param name="speed">The Animator's speed multiplier, which the run's pace follows.</param>
    /// <param name="shotLen">The one-shot's length; it ends on reaching it (0 ends it at once).</param>
    public void Advance(float dt, bool running, float speed, float shotLen)
    {
        // A paused frame (zero, negative or NaN dt) moves nothing.
        if (!(dt > 0f)) return;
        IdleTime += dt;
        RunTime += dt * Math.Max(0f, speed);
        RunWeight = Math.Clamp(RunWeight + (running ? dt : -dt) / RunFade, 0f, 1f);
        if (FlipTime >= 0f && !_held)
        {
            FlipTime += dt;
            if (FlipTime >= shotLen) FlipTime = -1f;
        }
    }

    /// <summary>Puts the run's clock at the Animator's phase, so the feet land with its steps.</summary>
    public void SyncRun(float t) => RunTime = t;

    public void SyncIdle(float t) => IdleTime = t;

    /// <summary>
    /// How much of the one-shot shows over the loops: 0 when none plays, 1 while held, otherwise
    /// ramped up over <see cref="FlipBlend"/> after its start and down over it before its end.
    /// </summary>
    public float FlipWeight(float len)
    {
        if (FlipTime < 0f) return 0f;
        if (_held || !(FlipBlend > 0f)) return 1f;
        return Math.Clamp(Math.Min(FlipTime, len - FlipTime) / FlipBlend, 0f, 1f);
    }
}
