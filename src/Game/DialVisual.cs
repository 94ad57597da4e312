using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// One dial, built either from the bundle prefab or procedurally. It starts inactive; Show drives
/// it each frame, Hide stops and hides it, and Destroy frees it.
/// </summary>
internal sealed class DialVisual : IGrainVisual
{
    private readonly GameObject _root;
    private readonly Part _ground, _rim, _ticks, _gear;
    private readonly Transform _minute, _hour;
    private readonly Material _minuteMat, _hourMat;
    private readonly ParticleSystem _sparkles;
    private bool _playing;

    // A part's transform and its renderer material.
    private sealed class Part { public Transform T; public Material M; }

    private static Color Col(Rgba c) => new(c.R, c.G, c.B, c.A);

    // Effects the bundle carries (rate- or radius-driven);
    // null → the procedural dial supplies its own equivalents.
    private readonly ParticleSystem _orbit, _burst, _tick, _suck;

    /// <summary>
    /// Unity's null comparison treats a destroyed root as null, so this turns false once the root
    /// is destroyed.
    /// </summary>
    public bool Alive => _root != null;

    // The resolved palette, and one renderable part per element the palette carries a channel
    // for. No part may be outside these channels: what the palette says must be what is seen.
    private readonly DialPalette _p = DialPalette.Get(ModConfig.DialPalette.Value);
    private readonly Part[] _numerals = new Part[12];
    private readonly List<(Transform pivot, Material mat, float angle, bool minute, int index)> _smears = new();
    // The bundle effects' own material copies.
    private readonly List<Material> _fxMats = new();

    // The prefab's declared effect rates, scaled each frame.
    private readonly float _sparkleRate, _orbitRate, _suckRate;

    /// <summary>
    /// Only the bundle constructor sets this. On the fallback path _orbit, _burst, _tick and _suck
    /// stay null, which Radius and Rate tolerate.
    /// </summary>
    private readonly bool _fromBundle;
    private bool _burstDone, _tickDone, _suckOn;

    /// <param name="prefab">The bundle's "LastGrainDial" (every creation mints its own instance).</param>
    public DialVisual(UnityEngine.GameObject prefab)
    {
        _fromBundle = true;
        _root = VfxBundle.Spawn(prefab, null, n => n switch
        {
            // The ground quad and rim ring carry no textures of their own; substitute the
            // game's circles for those two slots.
            "Ground" => GameVfx.Texture("ps_circle_innerfade_light"),
            "Rim" => GameVfx.Texture("MagicCircleEdge"),
            _ => null   // "Ticks", every numeral, both smears, both hands: already textured
        });

        Part Find(string n)
        {
            var t = Child(_root.transform, n);
            var r = t.GetComponent<MeshRenderer>();
            return new Part { T = t, M = r.sharedMaterial };
        }

        _root.name = "HourglassMage_LastGrainDial";

        _ground = Find("Ground");
        _rim = Find("Rim");
        _ticks = Find("Ticks");
        for (int n = 0; n < 12; n++) _numerals[n] = Find($"Num{n}");

        // Each smear has its own pivot; the angular offsets grow with the smear's index.
        for (int n = 1; n <= 3; n++)
        {
            var a = FindHand($"MinuteSmear{n}", out var ams);
            // Offsets in degrees: minute smears 8, 16, 24; hour smears 6, 12, 18.
            _smears.Add((a, ams, n * 8f, true, n));
            var h = FindHand($"HourSmear{n}", out var hms);
            _smears.Add((h, hms, n * 6f, false, n));
        }
        _hour = FindHand("Hour", out _hourMat);
        _minute = FindHand("Minute", out _minuteMat);
        _gear = Find("Gear");

        var fx = Child(_root.transform, "FX");
        _sparkles = Child(fx, "RimSparkles").GetComponent<ParticleSystem>();
        _orbit = Child(fx, "SandOrbit").GetComponent<ParticleSystem>();
        _burst = Child(fx, "UnfoldBurst").GetComponent<ParticleSystem>();
        _tick = Child(fx, "TickFlash").GetComponent<ParticleSystem>();
        _suck = Child(fx, "OutroSuck").GetComponent<ParticleSystem>();
        // Authored rates are read once here because Show overwrites the multiplier every frame;
        // reading it later would compound the scaling.
        _sparkleRate = _sparkles.emission.rateOverTimeMultiplier;

        // Each particle system gets its own copy of its material so the palette's
        // particle colour can be applied without touching the shared asset.
        foreach (var ps in new[] { _sparkles, _orbit, _burst, _tick, _suck })
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null || r.sharedMaterial == null) continue;
            var own = new Material(r.sharedMaterial) { name = "HourglassMage_" + ps.gameObject.name };
            own.hideFlags = HideFlags.HideAndDontSave;
            // The bright flashes use a brightened particle colour; the sand keeps its tint.
            var c = ReferenceEquals(ps, _burst) || ReferenceEquals(ps, _suck)
                ? new Color(Mathf.Min(1f, _p.Particles.R * 1.6f), Mathf.Min(1f, _p.Particles.G * 1.6f),
                            Mathf.Min(1f, _p.Particles.B * 1.6f), 1f)
                : Col(_p.Particles);
            // Only _BaseColor is set, so a material without it keeps its authored colour.
            if (own.HasProperty(Props.Id("_BaseColor"))) own.SetColor(Props.Id("_BaseColor"), c);
            r.sharedMaterial = own;
            _fxMats.Add(own);
        }
        // Show multiplies the orbit rate by _p.Orbit; when that is above 1, the particle cap is
        // raised to 1200.
        if (_p.Orbit > 1f) { var orbitMain = _orbit.main; orbitMain.maxParticles = 1200; }

        _orbitRate = _orbit.emission.rateOverTimeMultiplier;
        _suckRate = _suck.emission.rateOverTimeMultiplier;

        // Stops and clears anything the prefab started, so nothing emits before the first Show,
        // and the one-shot flags start cleared.
        StopAll();

        _root.SetActive(false);
    }

    // A missing part means the bundle is out of date: fail rather than render a
    // partly blank dial.
    private static Transform Child(Transform root, string name)
    {
        // Transform.Find with a plain name looks only at direct children, so every part must sit
        // directly under the root and every effect directly under "FX".
        var t = root.Find(name);
        if (t == null)
            throw new System.InvalidOperationException("bundle dial has no part '" + name + "'");
        return t;
    }

    private void StopAll()
    {
        foreach (var ps in new[] { _sparkles, _orbit, _burst, _tick, _suck })
            if (ps != null)
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _burstDone = _tickDone = _suckOn = false;
    }

    private static void Radius(ParticleSystem ps, float r)
    {
        if (ps == null) return;
        var shape = ps.shape;
        // The floor keeps the shape radius positive even when realRadius is zero or negative.
        shape.radius = Mathf.Max(0.01f, r);
    }

    private static void Rate(ParticleSystem ps, float rate)
    {
        if (ps == null) return;
        var emission = ps.emission;
        emission.rateOverTimeMultiplier = rate;
    }

    /// <summary>
    /// Procedural fallback, used when no bundle prefab is available.
    /// </summary>
    public DialVisual()
    {
        _root = new GameObject("HourglassMage_LastGrainDial");

        // Render queues 3001 to 3008 fix the layering: ground first, smears under the hands, gear
        // last. The height steps in Show keep the same order.
        _ground = Quad("Ground", GameVfx.Texture("ps_circle_innerfade_light") ?? GameVfx.Texture("ps_circle_soft"),
                       VioletTint, VioletGlow, 3001);
        _rim = Quad("Rim", GameVfx.Texture("MagicCircleEdge") ?? GameVfx.Texture("ps_circle_soft_outline"),
                    VioletTint, VioletGlow, 3002, edge: true);
        _ticks = Quad("Ticks", TextureFiles.Texture("DialTicks.png", true, TextureWrapMode.Clamp), GoldTint, GoldGlow, 3003);
        for (int i = 0; i < 12; i++)
            _numerals[i] = Quad($"Num{i}", TextureFiles.Texture($"DialNum{(i == 0 ? 12 : i):00}.png", true, TextureWrapMode.Clamp),
                                GoldTint, GoldGlow, 3004);

        // Each smear lives under its own pivot so it can be rotated like a hand.
        for (int i = 1; i <= 3; i++)
        {
            var m = Hand($"MinuteSmear{i}", "DialHandMinute.png", VioletTint, VioletGlow, 3005, out var ams);
            _smears.Add((m, ams, i * 8f, true, i));
            var h = Hand($"HourSmear{i}", "DialHandHour.png", VioletTint, VioletGlow, 3005, out var hms);
            _smears.Add((h, hms, i * 6f, false, i));
        }
        _hour = Hand("Hour", "DialHandHour.png", GoldTint, GoldGlow, 3006, out _hourMat);
        _minute = Hand("Minute", "DialHandMinute.png", GoldTint, GoldGlow, 3007, out _minuteMat);
        _gear = Quad("Gear", TextureFiles.Texture("DialGear.png", true, TextureWrapMode.Clamp), GoldTint, GoldGlow, 3008);

        // Gold rim sparkles; radius and rate are set per frame in Show.
        _sparkles = Fx.Sand(_root.transform, "RimSparkles", 1f, 8f, 0, 0.22f, Fx.Gold,
                            ParticleSystemShapeType.Circle, 0.35f, 0f);

        _root.SetActive(false);
    }

    /// <summary>A flat world quad with a glow material.</summary>
    private Part Quad(string name, Texture tex, Color tint, Color glow, int queue, bool edge = false)
    {
        var mat = GameVfx.Glow("Dial" + name, tex, tint, glow, queue, edge);
        var go = Fx.Primitive(PrimitiveType.Quad, name, _root.transform, mat);
        // A 90° turn about X lays the quad flat with its visible face up.
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        return new Part { T = go.transform, M = mat };
    }

    /// <summary>
    /// A hand: a quad under a pivot at the dial's centre; SizeHand sizes and offsets it.
    /// </summary>
    private Transform Hand(string name, string file, Color tint, Color glow, int queue, out Material mat)
    {
        var pivot = new GameObject(name + "Pivot").transform;
        pivot.SetParent(_root.transform, false);
        mat = GameVfx.Glow("Dial" + name, TextureFiles.Texture(file, true, TextureWrapMode.Clamp), tint, glow, queue);
        Fx.Primitive(PrimitiveType.Quad, name, pivot, mat).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        return pivot;
    }

    /// <summary>
    /// The body's local Y runs along the pivot's +Z after the quad's 90° X turn, so length lies
    /// along +Z and width is length × aspect. The z offset puts the point at pivotFromBottom of the
    /// length on the pivot. For the minute hand, 0.075 gives an offset of 0.425 × length, so its
    /// tail reaches 0.075 × length behind the centre.
    /// </summary>
    private static void SizeHand(Transform pivot, float length, float aspect, float pivotFromBottom, float y)
    {
        // Relies on the body being the pivot's first child.
        var body = pivot.GetChild(0);
        body.localScale = new Vector3(length * aspect, length, 1f);
        body.localPosition = new Vector3(0f, y, (0.5f - pivotFromBottom) * length);
    }

    // `elapsed`/`remaining` in the cast timeline; the radius scales every part.
    public void Show(Vector3 pos, float radius, float elapsed, float remaining, float now)
    {
        if (!_root.activeSelf) _root.SetActive(true);
        if (!_playing)
        {
            _sparkles.Play();
            _orbit?.Play();
            _playing = true;
        }

        var intensity = ModConfig.BubbleIntensity.Value;
        var fade = DialTiming.Fade(elapsed, remaining) * intensity;
        float unfold = DialTiming.UnfoldProgress(elapsed);
        float outro = DialTiming.OutroProgress(remaining);
        float realRadius = DialTiming.Radius(radius, elapsed, remaining);
        float tickPulse = DialTiming.TickPulse(elapsed);
        // Hands reach full alpha once unfold reaches 0.5.
        float handAlpha = Mathf.Clamp01(unfold * 2f) * fade;

        _root.transform.position = pos;
        Place(_ground, 0.05f, realRadius * 2.05f, 0f);
        // Dividing by 0.7 makes a FaceOpacity of 0.7 give the palette's full face value; 0.35
        // gives half.
        GameVfx.SetGlow(_ground.M, Col(_p.FaceTint), Col(_p.FaceGlow),
                        _p.Face * ModConfig.FaceOpacity.Value / 0.7f * fade);

        // The rim pulses gently and flares on the tick.
        float rimPulse = 0.7f + 0.2f * Mathf.Sin(now * 4f) + 0.6f * tickPulse;
        Place(_rim, 0.06f, realRadius * 2.12f * (1f + 0.03f * tickPulse), 0f);
        GameVfx.SetGlow(_rim.M, Col(_p.RimTint), Col(_p.RimGlow) * rimPulse,
                        Mathf.Clamp01(rimPulse) * fade * _p.Rim);

        Place(_ticks, 0.07f, realRadius * 2f, 0f);
        GameVfx.SetGlow(_ticks.M, Col(_p.MarkTint), Col(_p.MarkGlow),
                        Mathf.Clamp01(unfold * 1.5f) * fade * _p.Ticks);

        const float deg = Mathf.Deg2Rad;
        float glyph = realRadius * 0.17f;
        for (int i = 0; i < 12; i++)
        {
            // Sin on X and cos on Z put index 0 (the 12) at +Z and index 3 at +X, on a ring at
            // 0.66 of the radius.
            float a = i * 30f * deg;                   // clockwise from +Z
            var n = _numerals[i];
            n.T.localPosition = new Vector3(Mathf.Sin(a) * realRadius * 0.66f, 0.08f,
                                            Mathf.Cos(a) * realRadius * 0.66f);
            n.T.localScale = new Vector3(glyph, glyph, 1f);
            GameVfx.SetGlow(n.M, Col(_p.NumTint), Col(_p.NumGlow),
                            DialTiming.NumeralAlpha(i, elapsed) * fade * _p.Nums);
        }

        float minAngle = DialTiming.MinuteAngle(elapsed, remaining);
        float hourAngle = DialTiming.HourAngle(elapsed, remaining);
        SizeHand(_minute, realRadius * 0.84f, 0.15f, 0.075f, 0.11f);
        SizeHand(_hour, realRadius * 0.56f, 0.25f, 0.125f, 0.12f);
        // Positive yaw turns +Z toward +X, the same clockwise sense as the numerals.
        _minute.localRotation = Quaternion.Euler(0f, minAngle, 0f);
        _hour.localRotation = Quaternion.Euler(0f, hourAngle, 0f);
        GameVfx.SetGlow(_minuteMat, Col(_p.HandTint), Col(_p.HandGlow), handAlpha * _p.Hands);
        GameVfx.SetGlow(_hourMat, Col(_p.HandTint), Col(_p.HandGlow), handAlpha * _p.Hands);

        // Smears trail their hand by a small angle that widens during the outro.
        foreach (var s in _smears)
        {
            if (s.minute) SizeHand(s.pivot, realRadius * 0.84f, 0.15f, 0.075f, 0.1f);
            else SizeHand(s.pivot, realRadius * 0.56f, 0.25f, 0.125f, 0.1f);
            // The offset triples by the end of the outro: the second minute smear sits 16° off at
            // outro 0 and 48° at outro 1.
            s.pivot.localRotation = Quaternion.Euler(0f, (s.minute ? minAngle : hourAngle) + s.angle * (1f + 2f * outro), 0f);
            // Alpha falls with index: 0.33, 0.21 and 0.09 of handAlpha for smears 1 to 3.
            GameVfx.SetGlow(s.mat, Col(_p.SmearTint), Col(_p.SmearGlow), (0.45f - 0.12f * s.index) * handAlpha * _p.Smears);
        }

        Place(_gear, 0.13f, realRadius * 0.15f, -now * 90f);
        GameVfx.SetGlow(_gear.M, Col(_p.HandTint), Col(_p.HandGlow), handAlpha * _p.Gear);

        if (_fromBundle)
        {
            // The prefab's rates are authored for radius 6 at full intensity.
            Radius(_sparkles, 0.97f * realRadius);
            Radius(_orbit, 0.85f * realRadius);
            Radius(_burst, 0.15f * realRadius);
            Radius(_tick, realRadius);
            Radius(_suck, realRadius);
            Rate(_sparkles, _sparkleRate * fade * radius / 6f * _p.Sparkle);
            // The cube thins the orbit early: at outro 0.5 it runs at 0.125 of its rate.
            Rate(_orbit, _orbitRate * fade * Mathf.Pow(1f - outro, 3) * radius / 6f * _p.Orbit);
            // This rate ignores fade and palette, and emission stops once outro reaches 0.95.
            Rate(_suck, outro < 0.95f ? _suckRate * radius / 6f : 0f);

            // Only StopAll clears these flags, so each effect fires once between a first Show and
            // the next Hide.
            if (!_burstDone) { _burst?.Play(); _burstDone = true; }  // one-shot at unfold
            if (!_tickDone && elapsed > 0.4f) { _tick?.Play(); _tickDone = true; }
            if (!_suckOn && outro > 0f) { _suck?.Play(); _suckOn = true; }
            return;
        }

        // Fallback particle system: radius and rate are pushed every frame.
        var shape = _sparkles.shape;
        shape.radius = realRadius * 0.95f;
        _sparkles.transform.localPosition = new Vector3(0f, 0.15f, 0f);
        var emission = _sparkles.emission;
        // Assigning rateOverTime replaces the curve with a constant: 8 per second at radius 6 and
        // full fade, plus 30 per unit of tickPulse.
        emission.rateOverTime = 8f * radius / 6f * fade + 30f * tickPulse;
    }

    private static void Place(Part p, float y, float size, float yaw)
    {
        p.T.localPosition = new Vector3(0f, y, 0f);
        p.T.localScale = new Vector3(size, size, 1f);
        p.T.localRotation = Quaternion.Euler(90f, yaw, 0f);
    }

    public void Hide()
    {
        if (_root == null) return;
        if (_playing)
        {
            if (_fromBundle) StopAll();
            else _sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _playing = false;
        }
        if (_root.activeSelf) _root.SetActive(false);
    }

    public void Destroy()
    {
        // Every material the dial holds is its own copy (HideAndDontSave), which destroying the
        // root leaves behind.
        var own = new List<Material>(_fxMats) { _ground.M, _rim.M, _ticks.M, _gear.M, _minuteMat, _hourMat };
        foreach (var n in _numerals) own.Add(n.M);
        foreach (var s in _smears) own.Add(s.mat);
        foreach (var m in own) if (m != null) Object.Destroy(m);
        if (_root != null) Object.Destroy(_root);
    }

    /// <summary>
    /// These only seed the fallback materials; Show recolours every part from the palette each
    /// frame.
    /// </summary>
    private static readonly Color VioletTint = new(0.62f, 0.35f, 1f, 1f);
    private static readonly Color VioletGlow = new(1.1f, 0.35f, 3.2f, 1f);
    private static readonly Color GoldTint = new(1f, 0.8f, 0.35f, 1f);
    private static readonly Color GoldGlow = new(2.6f, 1.5f, 0.35f, 1f);

    /// <summary>A hand or smear pivot of the bundled dial, by authored name, with its material.</summary>
    private Transform FindHand(string n, out Material m)
    {
        var t = Child(_root.transform, n + "Pivot");
        m = t.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial;
        return t;
    }
}
