using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Horizontal velocity and acceleration from successive positions.
///
/// <para>Velocity is differenced from positions and smoothed; acceleration is
/// the slope of the smoothed velocity, smoothed again, so noise is filtered
/// before it is differenced a second time.</para>
/// </summary>
public sealed class MotionTracker
{
    /// <summary>
    /// Time constants in seconds. The blend is 1 - exp(-dt/τ): at 60 fps the velocity blend is
    /// about 0.34.
    /// </summary>
    public const float VelocitySmoothing = 0.04f;
    public const float AccelSmoothing = 0.05f;

    /// <summary>A single step faster than this is a teleport or a respawn, not velocity.</summary>
    public const float TeleportSpeed = 20f;

    private bool _has;
    private float _px, _pz;
    private float _vx, _vz;

    public float AccelX { get; private set; }
    public float AccelZ { get; private set; }

    /// <returns>false while the tracker is warming up: no trustworthy motion reading yet.</returns>
    public bool Update(float x, float z, float dt)
    {
        // A zero, negative or NaN dt skips the sample without moving the stored position.
        if (!(dt > 0f)) return _has;
        // The first sample only seeds the position.
        if (!_has) { Reset(x, z); return false; }

        float vx = (x - _px) / dt, vz = (z - _pz) / dt;
        _px = x; _pz = z;

        // Compared squared to avoid a root. Reset re-seeds at the new position with velocity and
        // acceleration zeroed.
        if (vx * vx + vz * vz > TeleportSpeed * TeleportSpeed) { Reset(x, z); return false; }

        float a = 1f - MathF.Exp(-dt / VelocitySmoothing);
        float nvx = _vx + (vx - _vx) * a, nvz = _vz + (vz - _vz) * a;

        // Differenced from the previous smoothed velocity before it is replaced.
        float rawX = (nvx - _vx) / dt, rawZ = (nvz - _vz) / dt;
        _vx = nvx; _vz = nvz;

        float b = 1f - MathF.Exp(-dt / AccelSmoothing);
        AccelX += (rawX - AccelX) * b;
        AccelZ += (rawZ - AccelZ) * b;
        return true;
    }

    public void Reset(float x, float z) =>
        (_has, _px, _pz, _vx, _vz, AccelX, AccelZ) = (true, x, z, 0f, 0f, 0f, 0f);

    /// <summary>No subject: the next sample warms the tracker again rather than differencing against a stale position.</summary>
    public void Clear() => _has = false;
}
