using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The head's lean from the body's acceleration: per axis, a unit-mass damped spring pulled
/// toward <see cref="Gain"/> times the acceleration, against it, as a heavy top on a base lags a
/// push. Pure arithmetic with no Unity reference, so it can be tested off-game.
/// </summary>
public sealed class HeadSpring
{
    /// <summary>Longest integration step; stiff settings stay stable through a long frame.</summary>
    public const float MaxStep = 1f / 120f;

    public float Stiffness = 90f;
    public float Damping = 9f;
    /// <summary>Degrees of lean per m/s² of acceleration.</summary>
    public float Gain = 0.35f;
    /// <summary>Largest lean in degrees, in any direction.</summary>
    public float MaxTilt = 4f;

    /// <summary>Degrees the top leans forward (negative: back) and to the right (negative: left).</summary>
    public float TiltForward { get; private set; }
    public float TiltRight { get; private set; }

    private float _vForward, _vRight;

    /// <param name="accelForward">m/s² along the figure's forward.</param>
    /// <param name="accelRight">m/s² along the figure's right.</param>
    public void Step(float dt, float accelForward, float accelRight)
    {
        if (!(dt > 0f)) return;
        // A frame longer than eight steps is taken as eight: a hitch, not motion to follow.
        int steps = Math.Min(8, (int)MathF.Ceiling(dt / MaxStep));
        float h = Math.Min(dt, 8 * MaxStep) / steps;
        float goalF = -Gain * accelForward, goalR = -Gain * accelRight;
        for (int i = 0; i < steps; i++)
        {
            // Semi-implicit Euler: the velocity first, then the lean with the new velocity.
            _vForward += (Stiffness * (goalF - TiltForward) - Damping * _vForward) * h;
            _vRight += (Stiffness * (goalR - TiltRight) - Damping * _vRight) * h;
            TiltForward += _vForward * h;
            TiltRight += _vRight * h;
            float lean = MathF.Sqrt(TiltForward * TiltForward + TiltRight * TiltRight);
            float cap = Math.Max(0f, MaxTilt);
            if (lean > cap)
            {
                // The rim meets the body: the lean stops at the cap and loses its swing.
                float k = cap / lean;
                TiltForward *= k;
                TiltRight *= k;
                _vForward = _vRight = 0f;
            }
        }
    }

    /// <summary>Upright and at rest.</summary>
    public void Reset() => TiltForward = TiltRight = _vForward = _vRight = 0f;
}
