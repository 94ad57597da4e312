namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The bubble's plain numbers, kept free of Unity and game types so tests can drive them.
/// </summary>
public static class BubbleMath
{
    /// <summary>Whether a point on the ground plane lies within the circle around the centre.</summary>
    public static bool IsInside(float cx, float cz, float px, float pz, float radius)
    {
        float dx = px - cx;
        float dz = pz - cz;
        // Squared compare with no square root. A point exactly on the edge counts as inside.
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>Moves from the previous value toward the current one by the given share.</summary>
    public static float Slowed(float prev, float cur, float speedMultiplier) => prev + (cur - prev) * speedMultiplier;

    /// <summary>Where a threshold of 0..1 sits on a bar centred on 0.</summary>
    public static float MarkerX(float threshold, float barWidth = 1100f) => -barWidth / 2f + barWidth * threshold;
}
