using System;
using System.Collections.Generic;
using UnityEngine;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The cog wound into a surface, or still riding an enemy.
///
/// It spins, grows and glows while it is stuck, and pops and shrinks away when its wearer is gone.
/// </summary>
sealed class StuckCog
{
    readonly GameObject _root;
    readonly Transform _face;
    readonly CogVisual _cog;
    readonly Material _halo;
    readonly GameObject _haloGo;
    readonly GameObject _sparks;
    readonly ElementColors _look;
    float _angle;
    float _born;
    /// <summary>
    /// Starts 10 s in the past, so a fresh cog is not treated as just hit.
    /// </summary>
    float _hitAt = -10f;

    /// <summary>The moment the pop began; -1 until it does.</summary>
    float _popAt = -1f;
    float _sparkRadius;

    Vector3 _popFrom;
    float _popScale;

    StuckCog(Transform parent, Vector3 worldPos, ElementType element, ElementColors look)
    {
        _look = look;
        _born = Time.time;

        _root = new GameObject("HourglassMage_StuckCog");
        if (parent != null)
            _root.transform.SetParent(parent, true);
        _root.transform.position = worldPos;

        _face = new GameObject("Face").transform;
        _face.SetParent(_root.transform, false);

        _cog = new CogVisual(_face, "Cog");
        _cog.SetElement(element, look);
        // HalfDepth is per unit of radius: a radius of 0.5 with 0.06 gives a half thickness of
        // 0.03.
        _halfDepth = _cog.HalfDepth;

        _halo = SpellMaterials.Halo("StuckCogHalo", Color.black, 2995);
        _haloGo = Fx.Primitive(PrimitiveType.Quad, "Halo", _face, _halo);
        _haloGo.transform.localPosition = new Vector3(0f, 0f, 0.05f);
        _haloGo.transform.localScale = new Vector3(2.8f, 2.8f, 1f);
        // Hidden until Update finds a visible halo strength.
        _haloGo.SetActive(false);

        // The sparks are built for the minimum radius; Update refits them once the size moves away
        // from it.
        _sparkRadius = SpellConfig.StuckSizeMin.Value / 2f;
        _sparks = BoltTrail.CogSparks(_root.transform, element, look, _sparkRadius, false);

        // A zero-length first tick sets the facing and scale before the first frame, with no spin
        // since dt is 0.
        Update(0f, Time.time, 0f);
    }

    /// <summary>The Object, worst case: nothing when it cannot be built.</summary>
    public static StuckCog Create(Transform parent, Vector3 worldPos, ElementType element, ElementColors look)
    {
        // Callers must handle null; construction errors are logged at most once per 30 s.
        try { return new StuckCog(parent, worldPos, element, look); }
        catch (Exception e) { ModLog.ErrorThrottled("bt-stuckcog", e, Time.unscaledTime, 30f); return null; }
    }

    public Vector3 Position => _root != null ? _root.transform.position : Vector3.zero;

    /// <summary>Where the visual's cog IS, or the root's position when it has none.</summary>
    public Vector3 Centre => _cog.Root != null ? _cog.Root.position : Position;

    /// <summary>The visual itself.</summary>
    public CogVisual Visual => _cog;

    public GameObject SparksObject => _sparks;
    public void Hit() => _hitAt = Time.time;

    /// <summary>The radius it stands at right now; needs Update to have run this frame.</summary>
    public float Radius => _face != null ? _face.localScale.x : SpellConfig.StuckSizeMin.Value / 2f;

    /// <summary>Half its thickness at its current radius.</summary>
    public float HalfThickness => Radius * _halfDepth;

    /// <summary>The <see cref="HalfThickness"/> of a freshly stuck cog.</summary>
    public static float FreshHalfThickness => SpellConfig.StuckSizeMin.Value / 2f * 0.06f;

    readonly float _halfDepth;

    /// <summary>
    /// Per frame. <paramref name="fill"/> 0 fresh .. 1 near collapse; <paramref name="now"/> scaled seconds.
    /// <paramref name="at"/> moves the cog there first.
    /// </summary>
    public void Update(float fill, float now, float dt, Vector3? at = null)
    {
        // Once popped, TickPopping moves and scales the cog, so this method leaves it alone.
        if (_root == null || _popAt >= 0f) return;

        if (at != null) _root.transform.position = at.Value;
        Face();

        _angle = (_angle + WoundMath.SpinFor(fill) * VisualSelfTest.SpinScale * dt) % 360f;

        var pulse = WoundMath.Pulse(now - _hitAt);
        var squash = WoundMath.Squash(now - _born);   // 0->1, an object's own growth
        // The configured sizes are diameters; halving gives the radius, which is the value Radius
        // reads back from localScale.x.
        var size = WoundMath.Size(fill, SpellConfig.StuckSizeMin.Value, SpellConfig.StuckSizeMax.Value) / 2f
                   * pulse * squash;
        _face.localScale = new Vector3(size, size, size);

        float intensity = SpellConfig.Intensity.Value;
        _cog.Tick(fill, now, _angle, intensity);
        BoltTrail.FollowSpin(_sparks, _cog.Spin);

        // The sparks are fitted to the radius they were built for; refit them when it changes.
        if (_sparks != null && Mathf.Abs(size - _sparkRadius) > 0.03f)
        {
            _sparkRadius = size;
            BoltTrail.FitSparks(_sparks, size, -1f);
        }

        float h = WoundMath.Halo(fill, now) * intensity;
        if (_haloGo != null)
        {
            _haloGo.SetActive(h > 0.01f && !VisualSelfTest.HideHalos);
            var c = _look.Halo;
            // Colour is scaled by the strength and written only while the halo shows.
            if (h > 0.01f) SpellMaterials.SetColor(_halo, new Color(c.R * h, c.G * h, c.B * h, h));
        }
    }

    /// <summary>Back under a surface, at the root of a new body.</summary>
    public void Reparent(Transform parent, Vector3 worldPos)
    {
        if (_root == null) return;
        _root.transform.SetParent(parent, true);
        _root.transform.position = worldPos;
        // Restarting the birth time makes the squash grow the cog in again on its new body.
        _born = Time.time;
    }

    /// <summary>
    /// The wearer is gone: free, shoot off and shrink to nothing. The object lives on until it does.
    /// </summary>
    public void Pop()
    {
        if (_root == null || _popAt >= 0f) return;
        _popAt = Time.time;
        // Unparented, keeping its world position, so it is not destroyed or carried along with its
        // wearer.
        _root.transform.SetParent(null, true);
        _popFrom = _root.transform.position;
        _popScale = _face.localScale.x;
        if (_sparks != null) _sparks.SetActive(false);
        Popping.Add(this);
    }

    public void Vanish()
    {
        _cog.Destroy();
        if (_root != null) UnityEngine.Object.Destroy(_root);
    }

    /// <summary>Drives every popping cog: up and out with a spin, shrinking to nothing.</summary>
    public static void TickPopping(float now)
    {
        // Backwards, so RemoveAt does not skip the next cog.
        for (int i = Popping.Count - 1; i >= 0; i--)
        {
            var c = Popping[i];
            float t = now - c._popAt;
            // A pop lasts 0.45 s; a root destroyed elsewhere also ends it.
            if (c._root == null || t >= 0.45f)
            {
                c.Vanish();
                Popping.RemoveAt(i);
                continue;
            }
            var (rise, drift, shrink) = WoundMath.Pop(t);
            c.Face();
            c._root.transform.position = c._popFrom + Vector3.up * rise + c._face.right * drift;
            c._angle = (c._angle + 900f * Time.deltaTime) % 360f;
            c._cog.Tick(1f, now, c._angle, 1f);
            // Shrink is clamped to 5% of the starting scale, so the cog never reaches zero scale
            // before it vanishes.
            float s = c._popScale * Mathf.Max(0.05f, shrink);
            c._face.localScale = new Vector3(s, s, s);
        }
    }

    public static void DestroyAll()
    {
        // Only popping cogs are listed here; stuck ones are destroyed by whoever holds them.
        foreach (var c in Popping) c.Vanish();
        Popping.Clear();
    }

    void Face()
    {
        // The camera's yaw, so the face reads the same way up from every angle.
        _face.rotation = Quaternion.Euler(90f, CameraYaw(), 0f);
    }

    public static float CameraYaw()
    {
        // Cached per frame, so Camera.main is read once per frame however many cogs face it; with
        // no main camera the yaw is 0.
        int frame = Time.frameCount;
        if (frame == _yawFrame) return _yaw;
        _yawFrame = frame;
        var cam = Camera.main;
        _yaw = cam != null ? cam.transform.eulerAngles.y : 0f;
        return _yaw;
    }
    static int _yawFrame = -1;
    static float _yaw;

    static readonly List<StuckCog> Popping = new();
}
