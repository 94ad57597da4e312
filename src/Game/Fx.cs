/*
 * Builds the mod's materials, particle emitters and primitives from shaders it looks up by name
 * and caches in static fields. Sand draws with ParticleMaterial, which is built by
 * TexturedMaterial, which depends on Unlit, so a missing unlit shader leaves every one of them
 * without a material. GlowCardMaterial prefers the URP particle shader and otherwise falls back to
 * TexturedMaterial with a clamped colour. Each material is flagged HideAndDontSave, so whoever
 * holds it must destroy it.
 */
using System;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Particles, materials and primitives for the mod's visuals.
/// </summary>
internal static class Fx
{
    private static Shader _unlit;

    /// <summary>A shader for unlit textured quads, probed once and held: bubble frames,
    /// flipbook sheets, and other flat effect sheets the game's bundles don't carry.</summary>
    public static Shader Unlit()
    {
        if (_unlit != null) return _unlit;
        // The names are tried in order and the first shader found is cached and returned.
        foreach (var name in new[] { "UI/Default", "Sprites/Default", "Universal Render Pipeline/Unlit" })
        {
            var s = Shader.Find(name);
            if (s == null) continue;
            ModLog.Info("Bubble visuals use shader '" + name + "'.");
            return _unlit = s;
        }

        // Nothing is cached on failure, so each later call searches again; the warning key keeps
        // the log to one message.
        ModLog.WarnOnce("shader", "No unlit shader found for the bubble visuals.");
        return null;
    }

    public static readonly Color Violet = new(0.70f, 0.40f, 1f, 1f);
    public static readonly Color Gold = new(1f, 0.84f, 0.43f, 1f);

    /// <summary>An unlit textured material.</summary>
    public static Material TexturedMaterial(string name, Texture2D tex, Color color, int queue = 3000)
    {
        var shader = Unlit();
        // Callers get null rather than a material and must allow for it, as Sand and Primitive do.
        if (shader == null) return null;
        var m = new Material(shader) { name = name };
        m.hideFlags = HideFlags.HideAndDontSave;
        if (tex != null) m.SetTexture(Props.Id("_MainTex"), tex);
        // Both colour properties are checked so the same call serves built-in and URP shaders.
        if (m.HasProperty(Props.Id("_Color"))) m.SetColor(Props.Id("_Color"), color);
        if (m.HasProperty(Props.Id("_BaseColor"))) m.SetColor(Props.Id("_BaseColor"), color);
        m.renderQueue = queue;
        return m;
    }

    // URP's particle unlit shader, looked up once; without it glow cards fall back
    // to the textured material.
    private static Shader _particleUnlit;
    private static bool _searchedParticleUnlit;

    public static Material GlowCardMaterial(string name, Texture2D tex, Color color, int queue)
    {
        // The flag records that the lookup ran, so a missing shader is searched for and logged
        // once rather than on every card.
        if (!_searchedParticleUnlit)
        {
            _searchedParticleUnlit = true;
            _particleUnlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            ModLog.Info(_particleUnlit != null
                            ? "Glow cards use 'Universal Render Pipeline/Particles/Unlit'."
                            : "URP Particles/Unlit not in the build; glow cards use the UI shader.");
        }
        // HDR glow colours lose their brightness here: a glow of (2.6, 1.5, 0.35) becomes (1, 1,
        // 0.35).
        if (_particleUnlit == null) return TexturedMaterial(name, tex, Clamp(color), queue);

        var m = new Material(_particleUnlit) { name = name };
        m.hideFlags = HideFlags.HideAndDontSave;
        if (tex != null)
        {
            if (m.HasProperty(Props.Id("_BaseMap"))) m.SetTexture(Props.Id("_BaseMap"), tex);
            if (m.HasProperty(Props.Id("_MainTex"))) m.SetTexture(Props.Id("_MainTex"), tex);
        }
        if (m.HasProperty(Props.Id("_Surface"))) m.SetFloat(Props.Id("_Surface"), 1f);    // transparent
        if (m.HasProperty(Props.Id("_Blend")))
            m.SetFloat(Props.Id("_Blend"), 0f);                  // alpha blend
        if (m.HasProperty(Props.Id("_SrcBlend")))
            m.SetFloat(Props.Id("_SrcBlend"), 5f);               // SrcAlpha
        if (m.HasProperty(Props.Id("_DstBlend")))
            m.SetFloat(Props.Id("_DstBlend"), 10f);              // OneMinusSrcAlpha
        if (m.HasProperty(Props.Id("_ZWrite"))) m.SetFloat(Props.Id("_ZWrite"), 0f);
        if (m.HasProperty(Props.Id("_Cull"))) m.SetFloat(Props.Id("_Cull"), 0f);
        // Setting _Surface from script does not switch the shader variant; the keyword is what
        // turns transparency on.
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        if (m.HasProperty(Props.Id("_AlphaClip"))) m.SetFloat(Props.Id("_AlphaClip"), 1f);
        // With alpha clipping on, texels whose alpha is below 0.05 are discarded rather than
        // blended.
        if (m.HasProperty(Props.Id("_Cutoff"))) m.SetFloat(Props.Id("_Cutoff"), 0.05f);
        m.EnableKeyword("_ALPHATEST_ON");
        m.renderQueue = queue;
        SetColor(m, Clamp(color));
        return m;
    }

    /// <summary>
    /// Each channel, alpha included, is limited to 0..1.
    /// </summary>
    public static Color Clamp(Color c) => new(
        Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));

    public static void SetColor(Material m, Color c)
    {
        if (m == null) return;
        if (m.HasProperty(Props.Id("_Color"))) m.SetColor(Props.Id("_Color"), c);
        if (m.HasProperty(Props.Id("_BaseColor"))) m.SetColor(Props.Id("_BaseColor"), c);
    }


    private static Material _particleMaterial;
    private static bool _searchedParticle;

    // The mod's own grain material for particles, built once.
    public static Material ParticleMaterial()
    {
        // Once the build has been tried, its result, even null, is returned as it is; a failed
        // build is not retried.
        if (_particleMaterial != null || _searchedParticle) return _particleMaterial;
        _searchedParticle = true;
        _particleMaterial = TexturedMaterial("HourglassMage_Grain", TextureFiles.Texture("Grain.png", true, TextureWrapMode.Clamp), Color.white, 3010);
        ModLog.Info("Particles use the mod's own grain material (" + (_particleMaterial != null ? "ok" : "MISSING") + ").");
        return _particleMaterial;
    }

    /// <summary>A looping sand emitter under <paramref name="parent"/>, drawn with the
    /// mod's grain material.</summary>
    public static ParticleSystem Sand(Transform parent, string name, float radius, float rate, float gravity,
                                      float size, Color color, ParticleSystemShapeType shape, float lifetime = 1.2f,
                                      float speed = 0.25f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // A circle shape emits in its local XY plane; turning 90° about X lays the ring flat on
        // the ground.
        if (shape == ParticleSystemShapeType.Circle) go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        // A new system starts playing; it must be stopped before its duration can be set.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        // The emitter stays idle until the caller plays it, as DialVisual.Show does on its first
        // frame.
        main.playOnAwake = false;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size);
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        main.gravityModifier = gravity;
        main.maxParticles = 400;
        // World space keeps emitted grains where they were born when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.enabled = true;
        // This rate is the initial one per second; the dial's fallback path overwrites it every
        // frame.
        emission.rateOverTime = rate;

        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = shape;
        sh.radius = radius;

        // Use the mod's own grain material.
        var r = go.GetComponent<ParticleSystemRenderer>();
        var mine = ParticleMaterial();
        // Without a grain material the renderer keeps the material it was created with.
        if (r != null && mine != null) r.sharedMaterial = mine;

        return ps;
    }

    /// <summary>A collider-free, shadowless primitive.</summary>
    public static GameObject Primitive(PrimitiveType type, string name, Transform parent, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        var c = go.GetComponent<Collider>();
        // Removing the collider keeps the visual out of physics queries and raycasts.
        if (c != null) UnityEngine.Object.Destroy(c);
        go.transform.SetParent(parent, false);
        var r = go.GetComponent<MeshRenderer>();
        if (mat != null) r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    /// <summary>The ease-out-back curve.</summary>
    public static float EaseOutBack(float t)
    {
        // The input is clamped first, so f(0) = 0 and f(1) = 1; between them the curve overshoots,
        // e.g. t = 0.8 gives 1 + 2.70158·(−0.008) + 1.70158·0.04 ≈ 1.047.
        t = Mathf.Clamp01(t);
        const float s = 1.70158f;
        return 1f + (s + 1f) * MathF.Pow(t - 1f, 3) + s * MathF.Pow(t - 1f, 2);
    }
}
