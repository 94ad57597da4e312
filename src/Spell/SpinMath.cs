namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Measuring which way something in a picture spins: unwrap it around its
/// centre, find the angular shift between two frames, and compare that
/// with the body's own spin.
/// <para>
/// Everything here is plain arrays, so the host can test it with no
/// textures and no game.
/// </para>
/// </summary>
public static class SpinMath
{
    /// <summary>
    /// A grayscale image sampled around an ellipse: <paramref name="nAng"/>
    /// steps of angle, <paramref name="nRad"/> of radius between
    /// <paramref name="r0"/> and <paramref name="r1"/>, sampled
    /// nearest-neighbour, zero outside the frame.
    /// </summary>
    public static float[] Unwrap(float[] gray, int w, int h, float cx, float cy,
        float rx, float ry, float r0, float r1, int nAng, int nRad)
    {
        // Ring-major: the sample at ring r and angle step a sits at r * nAng + a.
        var v = new float[nAng * nRad];
        for (int r = 0; r < nRad; r++)
        {
            // A single ring is taken midway between r0 and r1, which also keeps nRad - 1 from
            // being zero.
            float rr = r0 + (r1 - r0) * (nRad == 1 ? 0.5f : r / (float)(nRad - 1));
            for (int a = 0; a < nAng; a++)
            {
                double th = 2 * System.Math.PI * a / nAng;
                // Angle 0 points along +x, growing toward +y. rx and ry stretch the radius into
                // the ellipse.
                int x = (int)System.Math.Round(cx + rx * rr * System.Math.Cos(th));
                int y = (int)System.Math.Round(cy + ry * rr * System.Math.Sin(th));
                v[r * nAng + a] = x < 0 || y < 0 || x >= w || y >= h ? 0 : gray[y * w + x];
            }
        }
        return v;
    }

    /// <summary>
    /// Best-matching angular shift between two unwrapped masks, in steps.
    /// Zero-mean per ring first, so changing brightness can't pull the
    /// match one way. Positive means <paramref name="b"/> is
    /// <paramref name="a"/> shifted forward by that many steps.
    /// </summary>
    public static (int shift, float corr) BestShift(float[] a, float[] b, int nAng, int maxShift)
    {
        int nR = a.Length / nAng;
        var ca = Centered(a, nAng, nR);
        var cb = Centered(b, nAng, nR);
        int best = 0;
        double bestCorr = double.NegativeInfinity;
        for (int s = -maxShift; s <= maxShift; s++)
        {
            double dot = 0, na = 0, nb = 0;
            for (int r = 0; r < nR; r++)
                for (int i = 0; i < nAng; i++)
                {
                    // b at i is compared with a at i - s. The double modulo keeps that index in
                    // range, so with 360 steps, i 2 and s 5 read index 357.
                    double x = ca[r * nAng + ((i - s) % nAng + nAng) % nAng];
                    double y = cb[r * nAng + i];
                    dot += x * y; na += x * x; nb += y * y;
                }
            // Rings with no variation score 0 instead of dividing by zero.
            double c = na > 0 && nb > 0 ? dot / System.Math.Sqrt(na * nb) : 0;
            // The test is strictly greater, so on a tie the most negative shift wins.
            if (c > bestCorr) { bestCorr = c; best = s; }
        }
        return (best, (float)bestCorr);
    }

    private static float[] Centered(float[] v, int nAng, int nRad)
    {
        var o = new float[v.Length];
        for (int r = 0; r < nRad; r++)
        {
            double mean = 0;
            for (int i = 0; i < nAng; i++) mean += v[r * nAng + i];
            mean /= nAng;
            for (int i = 0; i < nAng; i++) o[r * nAng + i] = (float)(v[r * nAng + i] - mean);
        }
        return o;
    }

    /// <summary>
    /// The verdict against what the body was told to do in the same shots:
    /// NONE when the layer barely turns, FAIL when it turns against the body,
    /// PASS when it turns with it.
    /// </summary>
    public static string Verdict(float bodyDegPerStep, float layerDegPerStep, float minDeg = 1.5f)
    {
        if (System.Math.Abs(layerDegPerStep) < minDeg) return "NONE";
        // A body turning 0 has sign 0, so any layer turning past minDeg then fails.
        if (System.Math.Sign(layerDegPerStep) != System.Math.Sign(bodyDegPerStep)) return "FAIL";
        return "PASS";
    }
}
