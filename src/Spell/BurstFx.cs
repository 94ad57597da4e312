using System;
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The flash where a cog sticks or pops, and the shock ring that runs out from it and fades over
/// <see cref="WoundMath.RingTime"/> (<see cref="WoundMath.Ring"/>). The callers leave the ring out where the
/// game's spark burst already marks the spot. Both lie flat, turned to the camera's yaw like the stuck cogs,
/// and go with their own materials when the ring is done.
/// </summary>
internal static class BurstFx
{
    sealed class Burst
    {
        public GameObject Go;
        public Transform Flash, Ring;
        public Material FlashMat, RingMat;
        public Color Tint, Glow, RingTint;
        public float Born, Scale;
    }

    static readonly List<Burst> Live = new();
    /// <summary>Shared by every ring and never destroyed.</summary>
    static Mesh _ring;

    /// <summary>
    /// <paramref name="scale"/> is the ring's radius per unit of its growth (1 for a pop: out to RingTo metres);
    /// <paramref name="paid"/> flashes hot, for a pop that paid out. Dimmed by Intensity; nothing at 0.
    /// </summary>
    public static void Play(Vector3 at, float scale, bool paid, ElementColors look, bool withRing = true)
    {
        float k = SpellConfig.Intensity.Value;
        if (k <= 0f || look == null) return;
        try
        {
            var go = new GameObject("HourglassMage_Burst");
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(90f, StuckCog.CameraYaw(), 0f);
            var c = paid ? look.Hot : look.Base;
            var b = new Burst
            {
                Go = go, Born = Time.time, Scale = scale,
                Tint = ElementColorsGame.ToColor(c, Mathf.Min(1f, k)), Glow = ElementColorsGame.ToColor(c.Scale((paid ? 2f : 1f) * k)),
            };
            b.FlashMat = SpellMaterials.Glow("BurstFlash", b.Tint, b.Glow, 3005);
            b.Flash = Fx.Primitive(PrimitiveType.Quad, "Flash", go.transform, b.FlashMat).transform;
            if (withRing)
            {
                if (_ring == null)
                {
                    _ring = MeshBuild.New("HourglassMage_BurstRing");
                    MeshBuild.Fill(_ring, Shapes.Arc(0.85f, 1f, 1f, 64), 0.5f);
                }
                b.RingTint = ElementColorsGame.ToColor(look.Halo, Mathf.Min(1f, k));
                // The game's ring texture over the band once it is loaded; a plain ring until then.
                b.RingMat = Fx.TexturedMaterial("HourglassMage_BurstRing", SpellMaterials.GameTexture(SpellMaterials.ProgressRingTexture), b.RingTint, 3006);
                b.Ring = MeshBuild.Part(go.transform, "Ring", _ring, b.RingMat, Vector3.zero);
            }
            // Posed now, so a burst played after this frame's Tick never shows a frame at the quad's own size.
            Pose(b, 0f);
            Live.Add(b);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-burst", e, Time.unscaledTime, 30f); }
    }

    /// <summary>Ages every burst; one whose ring is done (or whose object a scene change took) is freed.</summary>
    public static void Tick(float now)
    {
        // Backwards, so RemoveAt does not skip the next burst.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            var b = Live[i];
            if (b.Go != null && now - b.Born < WoundMath.RingTime)
            {
                Pose(b, now - b.Born);
                continue;
            }
            if (b.FlashMat != null) UnityEngine.Object.Destroy(b.FlashMat);
            if (b.RingMat != null) UnityEngine.Object.Destroy(b.RingMat);
            if (b.Go != null) UnityEngine.Object.Destroy(b.Go);
            Live.RemoveAt(i);
        }
    }

    static void Pose(Burst b, float age)
    {
        var (size, alpha) = WoundMath.Ring(age);
        // The flash spans the ring's radius and fades faster, leaving the ring to run out alone.
        float s = b.Scale * size;
        b.Flash.localScale = new Vector3(s, s, s);
        SpellMaterials.SetGlow(b.FlashMat, b.Tint, b.Glow, alpha * alpha);
        if (b.Ring == null) return;
        b.Ring.localScale = new Vector3(s, s, s);
        Fx.SetColor(b.RingMat, new Color(b.RingTint.r, b.RingTint.g, b.RingTint.b, b.RingTint.a * alpha));
    }
}
