using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Tuning for the Last Grain: when it triggers, how long the field lasts,
/// its recharge, its radius and how strongly it slows.
/// </summary>
public sealed class LastGrainSettings
{
    /// <summary>Earlier defaults, kept for comparison with saved settings.</summary>
    public const float OldDefaultRadius = 6.0f;

    /// <summary>
    /// Current defaults are Duration 6 and Radius 7.8, against 4 and 6 here. With SlowFactor 0.7,
    /// SpeedMultiplier is 0.3. EnemySpeed(0.7, 0.5) is 1 - 0.35 = 0.65.
    /// </summary>
    public const float OldDefaultDuration = 4.0f;

    /// <summary>Fraction of speed taken away from enemies inside the field.</summary>
    public float SlowFactor = 0.7f;

    /// <summary>The speed multiplier inside the field: <c>1 - SlowFactor</c>, clamped to [0.01, 1].</summary>
    public float SpeedMultiplier => Math.Clamp(1.0f - SlowFactor, 0.01f, 1.0f);

    /// <summary>A charge fills when health falls below this fraction of maximum.</summary>
    public float HpThreshold = 0.30f;

    /// <summary>Field lifetime, seconds.</summary>
    public float Duration = 6.0f;

    /// <summary>Recharge after the field, seconds.</summary>
    public float Cooldown = 45.0f;

    /// <summary>Slow-field radius.</summary>
    public float Radius = 7.8f;

    /// <summary>
    /// The speed multiplier for an enemy whose resistance cancels part of the
    /// slow: the slow it still feels is <c>(1 - resistance) * slowFactor</c>,
    /// clamped to [0, 0.99].
    /// </summary>
    public static float EnemySpeed(float slowFactor, float resistance) =>
        1f - Math.Clamp((1f - resistance) * slowFactor, 0f, 0.99f);
}
