using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The flame's life: a constant flicker, a sway, and flares on demand. Pure
/// arithmetic with no Unity reference, so it can be tested off-game.
/// </summary>
public sealed class FlameMotion
{
    /// <summary>Peak scale of a flare.</summary>
    public const float FlareScale = 1.2f;
    /// <summary>Ramp-in and ramp-out of a flare, seconds.</summary>
    public const float FlareIn = 0.20f;
    public const float FlareOut = 0.50f;
    /// <summary>The frame sheet's layout: four columns by two rows.</summary>
    public const int Columns = 4, Rows = 2, InnerOffset = 3;
    /// <summary>
    /// Eight frames at 12 fps loop every 0.667 s.
    /// </summary>
    public const float Fps = 12f;

    private float _t;
    private float _flareLeft;
    private float _flareAge = -1f;

    public float ScaleX { get; private set; } = 1f;
    public float ScaleY { get; private set; } = 1f;
    /// <summary>How far into a flare the flame is, 0 to 1.</summary>
    public float FlareAmount { get; private set; }

    /// <summary>
    /// The sheet frame to show <paramref name="ahead"/> frames after whatever
    /// <see cref="Update"/> last advanced to - zero is now - wrapping over all
    /// frames of the sheet.
    /// </summary>
    public int Frame(int ahead = 0)
    {
        const int n = Columns * Rows;
        // The double modulo keeps a negative ahead in range: frame 1 with ahead -3 gives (-2 % 8 +
        // 8) % 8 = 6.
        return (((int)(_t * Fps) + ahead) % n + n) % n;
    }

    /// <summary>
    /// Where a frame of the sheet sits, as a UV offset, Unity way up (<c>v=0</c>
    /// is the BOTTOM). Row 0 is the sheet's TOP.
    /// </summary>
    public static (float x, float y) FrameOffset(int frame) =>
        (frame % Columns / (float)Columns, 1.0f - (frame / Columns + 1) / (float)Rows);

    /// <summary>
    /// Starts a flare from the beginning: it ramps in, holds for at least
    /// <see cref="FlareIn"/> seconds in total, then fades over <see cref="FlareOut"/>.
    /// </summary>
    public void Flare(float seconds)
    {
        // Example: Flare(0.1) holds 0.2 s, then fades over 0.5 s, for 0.7 s in all.
        _flareLeft = Math.Max(seconds, FlareIn);
        _flareAge = 0f;
    }

    public void Update(float dt)
    {
        if (!(dt > 0f)) dt = 0f;   // NaN and negatives step nothing
        _t += dt;

        if (_flareAge >= 0f)
        {
            _flareAge += dt;
            // Rises over FlareIn. The down ramp stays at 1 until _flareLeft, then falls to 0 over
            // FlareOut. The smaller of the two wins.
            float up = Math.Min(1f, _flareAge / FlareIn);
            float down = _flareAge <= _flareLeft ? 1f
                : Math.Max(0f, 1f - (_flareAge - _flareLeft) / FlareOut);
            FlareAmount = Smooth(Math.Min(up, down));
            // -1 marks no flare running.
            if (_flareAge > _flareLeft + FlareOut) _flareAge = -1f;
        }
        else FlareAmount = 0f;

        float breath = MathF.Sin(_t * 11.3f) * 0.5f + MathF.Sin(_t * 17.9f + 1.3f) * 0.3f
            + MathF.Sin(_t * 5.1f + 0.4f) * 0.2f;                            // ~ -1..1, never still
        float tilt = MathF.Sin(_t * 7.7f + 2.1f) * 0.6f + MathF.Sin(_t * 13.1f) * 0.4f;
        // Runs from 1 with no flare to 1.2 at a full flare.
        float swell = 1f + (FlareScale - 1f) * FlareAmount;

        // Height varies more than width: a real flame is long and thinner at its
        // reach, and uniform scaling reads as breathing rather than burning.
        ScaleY = swell * (1f + 0.12f * breath);
        // In opposite phase to height: the multiplier spans 0.94 to 1.06, against 0.88 to 1.12 for
        // height.
        ScaleX = swell * (1f - 0.06f * breath);
        SwayX = 6f * tilt;
        SwayZ = 5f * MathF.Sin(_t * 3.3f + 0.7f);
    }

    /// <summary>Sway of the flame about its pivot.</summary>
    public float SwayX { get; private set; }
    public float SwayZ { get; private set; }

    /// <summary>
    /// Smooth(0.5) is 0.5, with zero slope at 0 and 1.
    /// </summary>
    private static float Smooth(float x) => x * x * (3f - 2f * x);   // ease in, ease out
}
