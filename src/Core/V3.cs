using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// A plain float vector for the Core readers, so that <see cref="HgmMesh"/> stays free of the
/// engine's types; the game layer copies <c>X/Y/Z</c> into a Vector3 where it needs one.
/// </summary>
public readonly struct V3
{
    public readonly float X, Y, Z;

    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static V3 Cross(V3 a, V3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>For the log lines, which write their numbers invariant.</summary>
    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
}
