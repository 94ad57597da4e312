namespace SpellBrigadeHourglassMage.Spell;

/// Accumulates a speed factor separately inside and outside, so the branch can be
/// confirmed on the same session. Where nothing was sampled outside, the reference
/// values taken inside stand in for it.
public sealed class SpeedSamples
{
    double _in, _out, _inRef;
    public int Inside { get; private set; }
    public int Outside { get; private set; }

    public void Add(bool inside, float factor, float reference)
    {
        // A non-finite factor or reference drops the whole sample, so counts and sums stay in
        // step.
        if (float.IsNaN(factor) || float.IsInfinity(factor) || float.IsNaN(reference) || float.IsInfinity(reference)) return;
        if (inside) { Inside++; _in += factor; _inRef += reference; }
        else { Outside++; _out += factor; }
    }

    public float InsideAverage => Inside > 0 ? (float)(_in / Inside) : float.NaN;

    /// <summary>
    /// With no outside samples, the mean of the inside references stands in. References 1.0 and 0.8
    /// give 0.9.
    /// </summary>
    public float OutsideAverage =>
        Outside > 0 ? (float)(_out / Outside) : Inside > 0 ? (float)(_inRef / Inside) : float.NaN;

    public bool OutsideIsReference => Outside == 0 && Inside > 0;

    /// <summary>
    /// PASS needs the inside average to be strictly lower; equal averages give FAIL.
    /// </summary>
    public string Verdict => Inside == 0 ? "SKIP" : InsideAverage < OutsideAverage ? "PASS" : "FAIL";

    /// <summary>Reset at the start of each test.</summary>
    public void Clear() { Inside = Outside = 0; _in = _out = _inRef = 0; }
}
