namespace SpellBrigadeHourglassMage.Spell;

/// Camera shake, cut back to rarefy the rattle.
///
/// Intensity is not capped here. Only the rate moves: a shake closer than MinGap to the
/// last allowed one is skipped.
public sealed class ShakeGate
{
    public float MinGap { get; }
    public int Allowed { get; private set; }
    public int Skipped { get; private set; }
    /// <summary>
    /// Negative infinity lets the very first shake pass for any finite MinGap.
    /// </summary>
    float _last = float.NegativeInfinity;

    public ShakeGate(float minGap) => MinGap = minGap;

    public bool TryShake(float now)
    {
        // A skipped shake does not move _last. With MinGap 0.5 and shakes at 0, 0.2, 0.4 and 0.6,
        // only 0 and 0.6 pass.
        if (now - _last < MinGap) { Skipped++; return false; }
        _last = now;
        Allowed++;
        return true;
    }
}
