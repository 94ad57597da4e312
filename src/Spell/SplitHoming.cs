using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

/// Pure aim math for homing splits.
///
/// Y = 0 faces +Z, Y = +90 faces +X.
public static class SplitHoming
{
    /// <param name="fwdX">Spell's current X facing component.</param>
    /// <param name="fwdZ">Spell's current Z facing component.</param>
    /// <param name="fromX">Spell's world x.</param>
    /// <param name="fromZ">Spell's world z.</param>
    /// <param name="vanillaAngle">
    /// The unmodified Y delta. Only matters for choosing between several candidates.
    /// </param>
    /// <param name="targets">
    /// Live enemies to consider. Filtering is the caller's decision.
    /// </param>
    /// <param name="maxTurn">
    /// Reject anything that would turn the spell further than this,
    /// measured from vanillaAngle.
    /// Example: if vanillaAngle = +70 and only a target at -60 exists,
    /// the turn needed is 130, which exceeds 90 and is rejected.
    /// null means "no override" and the spell keeps its own angle.
    /// </param>
    public static float? Angle(
        float fwdX, float fwdZ, float fromX, float fromZ,
        float vanillaAngle, IEnumerable<(float x, float z)> targets,
        float maxTurn = 90f)
    {
        // Candidates are compared as turns relative to the spell's current facing, not as world
        // yaws.
        float current = Yaw(fwdX, fwdZ);
        float? bestAngle = null;
        float bestCost = float.MaxValue;

        foreach ((float tx, float tz) in targets)
        {
            // A squared length under 0.01 means anything nearer than 0.1 units is skipped below.
            float dx = tx - fromX, dz = tz - fromZ;
            // Too close to yaw meaningfully. Without this a target
            // touching the spell would produce a garbage angle.
            if (dx * dx + dz * dz < 0.01f) continue;

            float absolute = Yaw(dx, dz);
            // The relative turn is what gets returned, wrapped into -180..180.
            float delta = Wrap(absolute - current);
            // Cost is the distance from the vanilla turn, not from straight ahead. With delta 30
            // and vanillaAngle 70, cost is 40.
            float cost = Math.Abs(Wrap(delta - vanillaAngle));
            // Because the test is >=, on a tie the target seen first wins.
            if (cost > maxTurn || cost >= bestCost) continue;

            bestCost = cost;
            bestAngle = delta;
        }
        // Null when there are no targets, or every one was too close or turned too far.
        return bestAngle;
    }

    /// <summary>
    /// Yaw in degrees from a direction vector: yaw = atan2(x, z).
    /// </summary>
    public static float Yaw(float x, float z)
        => (float)(Math.Atan2(x, z) * 180.0 / Math.PI);

    public static float Wrap(float a)
    {
        // In C#, % keeps the sign of the dividend, so -370 becomes -10. 270 then becomes -90.
        a %= 360f;
        if (a > 180f) a -= 360f;
        if (a < -180f) a += 360f;
        return a;
    }
}
