using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// The Last Grain bubble drawn as a clock: a translucent face that unfolds around the player over
/// the first 0.4s with a slight ease-out-back overshoot, a gold rim, twelve numerals, two sweeping
/// hands with fading violet smears behind them, a spinning gear at the centre and gold sparkles
/// around the rim. Everything is destroyed with the bubble.
/// </summary>
internal sealed class ClockVisual : IGrainVisual
{
    private const float Unfold = 0.4f;          // seconds to grow from nothing to full radius
    /// <summary>
    /// Seconds of remaining time over which the bubble fades. For example, remaining 0.25 gives
    /// drained 0.75 and a quarter of full alpha.
    /// </summary>
    private const float Outro = 1f;
    private const int Smears = 4;               // fading copies of each hand
    private const float MinuteSpeed = 150f;     // degrees/s
    private const float HourSpeed = 40f;        // degrees/s

    private sealed class Part
    {
        public Transform T;
        public Material M;
    }

    private readonly GameObject _root;
    private readonly Part _face, _rim;
    private readonly Part[] _numerals = new Part[12];
    private readonly List<(Transform T, Material M, float Trail, bool Minute)> _smears = new();
    private readonly Transform _minutePivot, _hourPivot;
    private readonly Material _minuteMat, _hourMat;
    private readonly Part _gear;
    private readonly ParticleSystem _sparkles;
    private bool _playing;

    public ClockVisual()
    {
        _root = new GameObject("HourglassMage_LastGrainClock");
        _face = Quad("Face", "ClockFace.png", 3001);
        _rim = Quad("Rim", "ClockRim.png", 3004);
        for (int i = 0; i < 12; i++)          // Numeral12.png at the top, then Numeral01..11
            _numerals[i] = Quad($"Numeral{i}", $"Numeral{(i == 0 ? 12 : i):00}.png", 3003);
        for (int s = 1; s <= Smears; s++)
        {
            var min = Hand($"MinuteSmear{s}", "HandMinute.png", 3002, out var mMat);
            // Smear s sits s×7° behind the minute hand and s×5° behind the hour hand, opposite to
            // the direction they sweep.
            _smears.Add((min, mMat, s * 7f, true));
            var hr = Hand($"HourSmear{s}", "HandHour.png", 3002, out var hMat);
            _smears.Add((hr, hMat, s * 5f, false));
        }
        // Render queues set the draw order: face 3001, smears 3002, numerals 3003, rim 3004, hour
        // 3005, minute 3006, gear 3007.
        _hourPivot = Hand("Hour", "HandHour.png", 3005, out _hourMat);
        _minutePivot = Hand("Minute", "HandMinute.png", 3006, out _minuteMat);
        _gear = Quad("Gear", "ClockGear.png", 3007);
        _sparkles = Fx.Sand(_root.transform, "RimSparkles", 1f, 8f, 0f, 0.25f,
                            Fx.Gold, shape: ParticleSystemShapeType.Circle,
                            lifetime: 0.35f, speed: 0f);
        _root.SetActive(false);
    }

    /// <summary>
    /// Unity's null comparison treats a destroyed object as null, so this turns false once Destroy
    /// has taken effect.
    /// </summary>
    public bool Alive => _root != null;

    private Part Quad(string name, string file, int queue)
    {
        var mat = Fx.TexturedMaterial("HourglassMage_Clock_" + name, TextureFiles.Texture(file, true, TextureWrapMode.Clamp), Color.white, queue);
        var go = Fx.Primitive(PrimitiveType.Quad, name, _root.transform, mat);
        // This lays the quad flat in the horizontal plane, so its length runs along the parent's
        // Z.
        go.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        return new Part { T = go.transform, M = mat };
    }

    private Transform Hand(string name, string file, int queue, out Material mat)
    {
        var pivot = new GameObject(name + "Pivot").transform;
        pivot.SetParent(_root.transform, false);
        mat = Fx.TexturedMaterial("HourglassMage_Clock_" + name, TextureFiles.Texture(file, true, TextureWrapMode.Clamp), Color.white, queue);
        var go = Fx.Primitive(PrimitiveType.Quad, name, pivot, mat);
        go.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        return pivot;
    }

    /// <summary>Size the hand child under a pivot and push it along the pivot's local Z so the pivot
    /// (the hand's rotation centre) lands at its art's rotation point.</summary>
    private static void SizeHand(Transform pivot, float length, float aspect, float pivotFromBottom, float y)
    {
        var quad = pivot.GetChild(0);
        quad.localScale = new Vector3(length * aspect, length, 1f);
        // pivotFromBottom is a fraction of the length. With 0.075 and length 1, the quad's centre
        // sits 0.425 ahead of the pivot.
        quad.localPosition = new Vector3(0f, y, (0.5f - pivotFromBottom) * length);
    }

    /// <summary>Per-frame update of the bubble at the given position and radius.</summary>
    public void Show(Vector3 pos, float radius, float elapsed, float remaining, float now)
    {
        if (!_root.activeSelf) _root.SetActive(true);
        if (!_playing) { _sparkles.Play(); _playing = true; }

        float vis = ModConfig.BubbleIntensity.Value, face = ModConfig.FaceOpacity.Value;
        float achieved = Mathf.Clamp01(elapsed / Unfold);                 // 1 once the bubble is at full size
        float drained = Mathf.Clamp01(1f - remaining / Outro);
        // Fades in over the first 0.08s; elapsed 0.04 gives half alpha.
        float alpha = (1f - drained) * Mathf.Clamp01(elapsed / 0.08f) * vis;
        // The 0.01 floor keeps the scale above zero at the first frame. The bubble shrinks by up
        // to 15% as it drains.
        float r = radius * Mathf.Max(0.01f, Fx.EaseOutBack(achieved)) * (1f - 0.15f * drained);

        _root.transform.position = pos;

        // Heights rise layer by layer (face 0.05 up to sparkles 0.15), so the flat quads never
        // share a height.
        _face.T.localPosition = new Vector3(0f, 0.05f, 0f);
        _face.T.localScale = new Vector3(r * 2f, r * 2f, 1f);
        Fx.SetColor(_face.M, new Color(1f, 1f, 1f, face * alpha));

        // The rim swells a little as the face finishes unfolding, then settles into a slow shimmer.
        float settle = elapsed > Unfold ? Mathf.Exp(-(elapsed - Unfold) * 7f) : 0f;
        // 0.1s after unfolding, settle is exp(-0.7) ≈ 0.50, which adds 0.3 to the glow.
        float rimGlow = 0.55f + 0.2f * Mathf.Sin(now * 4f) + 0.6f * settle;
        _rim.T.localPosition = new Vector3(0f, 0.07f, 0f);
        _rim.T.localScale = new Vector3(r * 2.1f * (1f + 0.04f * settle), r * 2.1f * (1f + 0.04f * settle), 1f);
        Fx.SetColor(_rim.M, new Color(1f, 1f, 1f, Mathf.Clamp01(rimGlow) * alpha));

        // Twelve numerals around the inside of the rim, fading in one after another as the face unfolds.
        float scale = r * 0.13f;
        for (int i = 0; i < 12; i++)
        {
            // Angle 0 points along +Z, so numeral 12 is at the top and 3 is at +X.
            float a = i * 30f * Mathf.Deg2Rad;
            var part = _numerals[i];
            float reach = r * 0.7f;
            part.T.localPosition = new Vector3(Mathf.Sin(a) * reach, 0.08f, Mathf.Cos(a) * reach);
            // This keeps the numeral art's 220:160 width-to-height ratio.
            part.T.localScale = new Vector3(scale * 220f / 160f, scale, 1f);
            // Numeral i fades in between i/13 and (i+1)/13 of the unfold; numeral 6, for example,
            // appears between 0.46 and 0.54.
            float appear = Mathf.Clamp01(achieved * 13f - i);
            Fx.SetColor(part.M, new Color(1f, 1f, 1f, appear * alpha));
        }

        // The hands run from the moment of the save and race ahead while the bubble drains.
        float t = elapsed + 1.5f * drained * drained * Outro;
        float minuteAngle = -MinuteSpeed * t;
        float hourAngle = 180f - HourSpeed * t;

        // Minute hand: longer and thinner.  Hour hand: shorter, a little fatter.
        SizeHand(_minutePivot, r * 0.86f, 0.15f, 0.075f, 0.1f);
        SizeHand(_hourPivot, r * 0.58f, 0.25f, 0.125f, 0.11f);
        _minutePivot.localRotation = Quaternion.Euler(0, minuteAngle, 0);
        _hourPivot.localRotation = Quaternion.Euler(0, hourAngle, 0);
        Fx.SetColor(_minuteMat, new Color(1f, 1f, 1f, Mathf.Clamp01(achieved * 2f) * alpha));
        Fx.SetColor(_hourMat, new Color(1f, 1f, 1f, Mathf.Clamp01(achieved * 2f) * alpha));

        // Violet smears trail each hand, spreading out further as the bubble drains.
        foreach (var (sm, mat, trail, isMinute) in _smears)
        {
            if (sm == null) continue;
            if (isMinute) SizeHand(sm, r * 0.86f, 0.15f, 0.075f, 0.09f);
            else SizeHand(sm, r * 0.58f, 0.25f, 0.125f, 0.09f);
            // Smear offsets grow up to three times as the bubble drains.
            float spread = 1f + 2f * drained;
            sm.localRotation = Quaternion.Euler(0, (isMinute ? minuteAngle : hourAngle) + trail * spread, 0);
            // This recovers s, so smear 1 has alpha 0.25 and smear 4 has 0.04 before fading.
            int smear = Mathf.RoundToInt(trail / (isMinute ? 7f : 5f));
            Fx.SetColor(mat, new Color(0.75f, 0.5f, 1f, (0.32f - 0.07f * smear) * Mathf.Clamp01(achieved * 2f) * alpha));
        }

        // The gear at the spindle, spinning steadily.
        _gear.T.localPosition = new Vector3(0f, 0.13f, 0f);
        _gear.T.localScale = new Vector3(r * 0.17f, r * 0.17f, 1f);
        _gear.T.localRotation = Quaternion.Euler(90f, -now * 90f, 0);
        Fx.SetColor(_gear.M, new Color(1f, 1f, 1f, Mathf.Clamp01(achieved * 2f) * alpha));

        var shape = _sparkles.shape;
        shape.radius = r * 0.92f;
        _sparkles.transform.localPosition = new Vector3(0f, 0.15f, 0f);
        var emission = _sparkles.emission;
        // This works out to radius × alpha + 30 × settle. Radius 4 at full alpha gives 4 glints
        // per second.
        emission.rateOverTime = 6f * radius / 6f * alpha + 30f * settle;   // glints flare as the rim settles
    }

    public void Hide()
    {
        if (_root == null) return;
        // Clearing removes sparkles still alive, and resetting _playing lets the next Show restart
        // the emission.
        if (_playing) { _sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _playing = false; }
        if (_root.activeSelf) _root.SetActive(false);
    }

    public void Destroy()
    {
        if (_root != null) Object.Destroy(_root);
    }
}
