using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The Last Grain's state machine, with no Unity reference: available, active,
/// cooling down. The caller supplies the time.
/// </summary>
public sealed class LastGrainState
{
    /// <summary>
    /// Held by reference and read on every call, so edited settings apply to a running state.
    /// </summary>
    private readonly LastGrainSettings _s;

    /// <summary>Health at the previous observation; NaN before the first.</summary>
    private float _lastHealth = float.NaN;

    public LastGrainState(LastGrainSettings settings) => _s = settings;

    public GrainState State { get; private set; }

    /// <summary>The time at which the current state began.</summary>
    public float StateStart { get; private set; }

    /// <summary>
    /// Fires whenever <see cref="State"/> genuinely changes, unlike
    /// <c>Update</c>'s return value alone, which a repeated activation may
    /// also report.
    /// </summary>
    public event Action<GrainState>? Changed;

    /// <summary>Whether health is above zero and below the threshold fraction of maximum.</summary>
    public static bool IsBelowThreshold(float current, float max, float threshold) =>
        max > 0f && current > 0f && current / max < threshold;

    /// <summary>A real hit, against the previous observation.</summary>
    public static bool WasHit(float last, float current) =>
        !float.IsNaN(last) && current < last - 0.001f;

    /// <summary>
    /// One observation, every state-driven frame. Returns true on a change, so
    /// the caller can refresh the HUD only then.
    /// </summary>
    public bool Update(float currentHealth, float maxHealth, float now)
    {
        // Only a drop of more than 0.001 counts as a hit, and healing never does. The first
        // observation never counts, because the last health is NaN.
        bool hit = WasHit(_lastHealth, currentHealth);
        // Recorded before the switch, so health is tracked in every state.
        _lastHealth = currentHealth;

        switch (State)
        {
            case GrainState.Available:
                // Needs a fresh hit that lands below the threshold. Example: max 100, threshold
                // 0.30. A drop from 35 to 25 fires; staying at 25 does not; a drop to 0 does not.
                if (hit && IsBelowThreshold(currentHealth, maxHealth, _s.HpThreshold))
                    return Set(GrainState.Active, now);
                break;

            case GrainState.Active:
                // Death ends the field early. With Duration 0 it ends on the next Update.
                if (now - StateStart >= _s.Duration || currentHealth <= 0f)
                    return Set(GrainState.Cooldown, now);
                break;

            case GrainState.Cooldown:
                // At most one transition per call, so even a long gap passes through Cooldown.
                if (now - StateStart >= _s.Cooldown)
                    return Set(GrainState.Available, now);
                break;
        }

        return false;
    }

    /// <summary>0 when just used, 1 when ready.</summary>
    public float CooldownFill(float now) => State switch
    {
        GrainState.Available => 1.0f,
        GrainState.Active => 0.0f,
        _ => _s.Cooldown <= 0f
            ? 1.0f
            : Math.Clamp((now - StateStart) / _s.Cooldown, 0f, 1.0f),
    };

    /// <summary>Seconds left in the field; 0 when not active.</summary>
    public float ActiveRemaining(float now) => State == GrainState.Active
        ? Math.Max(0f, _s.Duration - (now - StateStart))
        : 0f;

    /// <summary>New run: reset to Available.</summary>
    public void Reset(float now) => Set(GrainState.Available, now);

    /// <summary>
    /// Starts the field without waiting for a hit, but only while it is available.
    /// Returns true when the state changed.
    /// </summary>
    public bool ForceActivate(float now) =>
        State == GrainState.Available && Set(GrainState.Active, now);

    /// <summary>
    /// Unconditional activation: unlike <see cref="ForceActivate"/> it restarts
    /// a field already running. Always returns true.
    /// </summary>
    public bool DebugActivate(float now)
    {
        if (State == GrainState.Active) StateStart = now;
        // Set reports no change here, and Changed does not fire for a restart.
        return Set(GrainState.Active, now) || true;
    }

    private bool Set(GrainState s, float now)
    {
        // StateStart is restamped even when the state stays the same.
        bool changed = State != s;
        State = s;
        StateStart = now;
        if (changed) Changed?.Invoke(s);
        return changed;
    }
}
