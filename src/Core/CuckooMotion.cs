using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The cuckoo bird's timing: slide out, call, slide back in. Pure arithmetic
/// with no Unity reference, so it can be tested off-game.
/// </summary>
public sealed class CuckooMotion
{
    /// <summary>Seconds for the bird to slide out or back in.</summary>
    public const float SlideTime = 0.30f;
    /// <summary>The call's default length, seconds, used when no measured length is supplied.</summary>
    public const float CallTime = 1.2f;

    public const int Calls = 3;

    /// <summary>Whether the bird is out at all.</summary>
    public bool Visible => _t >= 0f;

    /// <summary>How far out the bird is, 0 tucked in to 1 showing.</summary>
    public float Out { get; private set; }

    /// <summary>Vertical bob while the bird calls.</summary>
    public float Bob { get; private set; }

    /// <param name="callTime">One call's length in seconds; at least 0.2.</param>
    public void Pop(float callTime = CallTime)
    {
        // The call length is taken only when the bird is hidden or sliding back in. A pop during
        // the slide out or the call keeps the current length.
        if (_t < 0f || _t > SlideTime + _callTime)
        {
            _callTime = Math.Max(callTime, 0.2f);
        }

        if (_t < 0f) { _t = 0f; return; }

        // A pop while calling restarts the call; a pop while sliding back in
        // turns the bird around from where it is.
        if (_t >= SlideTime && _t <= SlideTime + _callTime)
        {
            _t = SlideTime;
        }
        else if (_t > SlideTime + _callTime)
        {
            // Inverts EaseOut so the slide out resumes at the current Out. Example: Out 0.75 gives
            // x 0.5, so _t is 0.15.
            _t = (1f - MathF.Sqrt(Math.Max(0f, 1f - Out))) * SlideTime;
        }
    }

    public void Update(float dt)
    {
        if (_t < 0f) { Out = 0f; Bob = 0f; return; }

        // A paused frame (zero, negative or NaN dt) leaves the bird where it is.
        if (dt > 0f) _t += dt;
        // With the default call: 0.3 + 0.3 + 1.2 = 1.8 s.
        float total = SlideTime + SlideTime + _callTime;
        // -1 marks the bird as hidden.
        if (_t >= total) { _t = -1f; Out = 0f; Bob = 0f; return; }

        if (_t < SlideTime) Out = EaseOut(_t / SlideTime);
        else if (_t < SlideTime + _callTime) Out = 1f;
        else Out = 1f - EaseOut((_t - SlideTime - _callTime) / SlideTime);

        float u = _t - SlideTime;   // time along the call
        // About one bob per 0.4 s, at least one. A 1.2 s call gives 3 half-sine bobs, each peaking
        // at 25.
        float calls = MathF.Max(1f, MathF.Round(_callTime / 0.4f));
        Bob = u > 0f && u < _callTime ? 25f * MathF.Abs(MathF.Sin(u / _callTime * calls * MathF.PI)) : 0f;
    }

    private static float EaseOut(float x) { x = Math.Clamp(x, 0f, 1f); return 1f - (1f - x) * (1f - x); }

    /// <summary>
    /// Starts hidden.
    /// </summary>
    private float _t = -1f;
    private float _callTime = CallTime;
}
