namespace SpellBrigadeHourglassMage.Spell;

/// <summary>Guards for playing a game sound: sane positions and a minimum gap per event.</summary>
public static class SoundGate
{
    /// <summary>True when every value is a real number of sane size.</summary>
    public static bool Finite(float x, float y, float z)
        => !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z)
        && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z)
        && System.Math.Abs(x) < 1e6f && System.Math.Abs(y) < 1e6f && System.Math.Abs(z) < 1e6f;

    /// <summary>
    /// A per-event gate: false if the last play was less than <paramref name="minGap"/> ago, else records
    /// <paramref name="now"/> in <paramref name="last"/>. A clock that jumped backwards is not a gap to wait out.
    /// </summary>
    public static bool Allow(ref float last, float now, float minGap)
    {
        // A play is refused only inside the gap going forward. A clock behind last passes and
        // resets it. With last 5 and gap 0.05, now 5.03 is refused, while now 2 plays and sets
        // last to 2.
        if (now - last < minGap && now >= last) return false;
        last = now;
        return true;
    }
}
