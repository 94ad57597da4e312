using System;
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>The cog trails the blades — vanilla's own spinning
/// sawblade trail (its 'Trail' TrailRenderer), tinted to the element, plus a copy of the
/// blades' own spark particles as the gears turn.</summary>
internal static class BoltTrail
{
    const string Prefix = "HourglassMage_BoltTrail_";
    static readonly Dictionary<int, (GameObject Trail, GameObject Sparks)> Templates = new();
    static int _logged;

    /// <summary>How small the sparks read next to the blades, per the playtest ("the
    /// sparks are way too big compared to the blades").</summary>
    public const float SparkSize = 0.5f;

    const float BladeRadius = 0.98f;     // vanilla blade radius
    static readonly Dictionary<nint, float> SparkVanillaScale = new();  // vanilla particle scale, measured from unscaled sparks
    static readonly Dictionary<nint, (float, float, float, float)> SparkVanilla = new();  // vanilla size min/max, speed min/max
    static int _fitLogged;

    /// <summary>Shows the element's trail set on the bolt (made on first use, keyed by
    /// the element), hides the other sets and clears the shown set's trails.</summary>
    public static void Show(Transform bolt, ElementType element, ElementColors colours,
        Dictionary<int, GameObject> made)
    {
        // Only one element's set is visible at a time; every other set on the bolt is hidden
        // first.
        int key = (int)element;
        foreach (var kv in made)
            if (kv.Value != null && kv.Key != key && kv.Value.activeSelf)
                kv.Value.SetActive(false);
        // A destroyed set compares equal to null under Unity's rules, so it is rebuilt and stored
        // again under the same key.
        if (!made.TryGetValue(key, out var set) || set == null)
        {
            set = Make(bolt, element, colours);
            made[key] = set;
        }
        if (!set.activeSelf)
        {
            set.SetActive(true);
        }
        // Clearing after activation means the set never draws a streak from wherever the bolt last
        // flew.
        foreach (var tr in set.GetComponentsInChildren<TrailRenderer>(true))
        {
            tr.Clear();
        }
    }

    /// <summary>Flying cogs are reused through the game's projectile pool, trail and all:
    /// clear every active set's trails so stale wakes don't hang behind the bolt.</summary>
    public static void Clear(Dictionary<int, GameObject> made)
    {
        foreach (var kv in made)
        {
            if (kv.Value == null || !kv.Value.activeSelf)
            {
                continue;
            }
            foreach (var tr in kv.Value.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.Clear();
            }
        }
    }

    /// <summary>Hides every trail set on the bolt.</summary>
    public static void Hide(Dictionary<int, GameObject> made)
    {
        foreach (var kv in made)
            if (kv.Value != null && kv.Value.activeSelf)
                kv.Value.SetActive(false);
    }

    static GameObject Make(Transform bolt, ElementType element, ElementColors colours)
    {
        var set = new GameObject(Prefix + (int)element);
        set.transform.SetParent(bolt, false);
        (GameObject trail, GameObject sparks) = Template(element);
        // The element's colour is applied only to elements that are not split, not None and not
        // gold; those keep the vanilla colours.
        bool tint = !ElementLook.Split((int)element).HasValue
            && element != ElementType.None && !colours.IsGold;
        try
        {
            if (trail != null)
            {
                var tr = UnityEngine.Object.Instantiate(trail, set.transform, false);
                tr.name = "Trail";
                tr.transform.localPosition = Vector3.zero;
                // Width scales with the bolt size and tapers to nothing.
                Strip(tr);
                foreach (var r in tr.GetComponentsInChildren<TrailRenderer>(true))
                {
                    // With a multiplier of 1, startWidth and endWidth are absolute widths. For
                    // example, BoltSize 0.5 gives a 0.55-wide trail that tapers to nothing over
                    // 0.4 s.
                    r.widthMultiplier = 1f;
                    r.startWidth = 1.1f * SpellConfig.BoltSize.Value;
                    r.endWidth = 0f;
                    r.time = 0.4f;
                    if (tint)
                    {
                        Tint(r, colours.Trail);
                    }
                    // This must come after the width and tint steps. Soften reads the tinted
                    // shared material, replaces it and narrows startWidth to 0.8 × BoltSize.
                    if (SpellConfig.SoftTrail.Value)
                    {
                        Soften(r, colours);
                    }
                }
            }
            if (sparks != null)
            {
                // The cog radius is half the visual diameter. For example, BoltSize 1 ×
                // BoltVisualScale 1.5 / 2 gives a radius of 0.75.
                CogSparks(set.transform, element, colours, SpellConfig.BoltSize.Value * SpellConfig.BoltVisualScale.Value / 2f);
            }
        }
        catch (Exception e)
        {
            // On failure the set is still returned, possibly empty or partial, and Show stores it,
            // so it is not rebuilt for this bolt.
            ModLog.ErrorThrottled("bt-trail", e, Time.unscaledTime, 30f);
        }
        // Only the first 10 builds are logged.
        if (_logged++ < 10)
        {
            ModLog.Info($"Borrowed Time: bolt trail for {element}: " +
                (trail != null ? $"Sawblade '{trail.transform.root.name}' Trail" : "no trail") + ", " +
                (sparks != null ? "Ps_SparksLoop" : "no sparks") + (tint ? ", tinted " + colours.Name : "") + ".");
        }
        return set;
    }

    /// <summary>The source prefab's Trail and Ps_SparksLoop, looked up once per element
    /// (split elements ask for their own prefab, the rest for the default's); null where
    /// unavailable.</summary>
    static (GameObject Trail, GameObject Sparks) Template(ElementType element)
    {
        // One template per element.
        int k = (int)element;
        // Failed lookups are cached as (null, null) too, so a missing source is searched for once
        // per element.
        if (Templates.TryGetValue(k, out var t))
        {
            return t;
        }
        t = (null, null);
        try
        {
            var source = CharacterInfoDisplay.GetSpellData(SpellType.AutoBallista)?.Configuration;
            var container = source != null ? source.PrefabContainer : null;
            if (container != null)
            {
                // None (0) never counts as split. Split elements use their own prefab, and every
                // other element uses the None prefab.
                bool split = k != 0 && ElementLook.Split(k).HasValue;
                GameObject prefab = null;
                try
                {
                    // A throw here is swallowed so the default prefab below can still be used.
                    prefab = container.GetPrefab(split ? element : ElementType.None);
                }
                catch (Exception) { }
                // No prefab for the element: the default one.
                prefab ??= container.DefaultPrefab;
                if (prefab != null)
                {
                    t = (Find(prefab.transform, "Trail"), Find(prefab.transform, "Ps_SparksLoop"));
                }
            }
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("bt-trail-src", "Borrowed Time: the Sawblade's trail isn't reachable (" + e.Message + "); the cog flies without one.");
        }
        Templates[k] = t;
        return t;
    }

    /// <summary>The vanilla spark particles, instanced centred on the parent; mirrored
    /// flips them on x. They simulate in local space, are fitted to the cog's
    /// <paramref name="radius"/> (<see cref="FitSparks"/>) and tinted to the element.
    /// Null where the source can't be reached (the cog then spins without sparks).</summary>
    public static GameObject CogSparks(Transform parent, ElementType element, ElementColors colours,
        float radius, bool mirrored = false)
    {
        var template = Template(element).Sparks;
        if (template == null)
        {
            return null;
        }
        try
        {
            var go = UnityEngine.Object.Instantiate(template, parent, false);
            go.name = "Sparks";
            go.transform.localPosition = Vector3.zero;
            Strip(go);
            // Scale (mirrored or not) before fitting: radius and rates are parent-relative.
            go.transform.localScale = new Vector3(mirrored ? -1f : 1f, 1f, 1f);
            foreach (var t in go.GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
            {
                t.main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.Local;  // the sparks ride along with the cog
                // A fresh copy holds the vanilla values; an entry left at its address by a destroyed one must not stand in for them.
                SparkVanilla.Remove(t.Pointer);
            }
            // The template's world x scale is passed in as the measured vanilla scale; FitSparks
            // stores it against this copy.
            FitSparks(go, radius, template.transform.lossyScale.x);
            // The element's spark colour (None, split pairs and gold keep the vanilla look).
            if (!ElementLook.Split((int)element).HasValue && element != ElementType.None
                && !colours.IsGold)
            {
                foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Tint(r, colours.Spark);
                }
            }
            return go;
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("bt-sparks", e, Time.unscaledTime, 30f);
            return null;
        }
    }

    /// <summary>Keeps the sparks oriented with the blades (called on the cog's spin ticks).
    /// Local scale is left alone, so mirrored sparks stay mirrored.</summary>
    public static void FollowSpin(GameObject s, Transform spin)
    {
        if (s == null || spin == null)
        {
            return;
        }
        // Only rotation is copied, so the mirror sign set in localScale survives.
        s.transform.rotation = spin.rotation;
    }

    /// <summary>Sets sizes and speeds to their vanilla values times a factor each. The
    /// vanilla values are read once per particle system and memoized by its pointer, so a
    /// second call never scales them twice.</summary>
    static void Scale(ParticleSystem ps, float size, float speed)
    {
        var main = ps.main;
        // The values are keyed by native pointer and read only the first time. Later calls always
        // multiply those first values, never the current ones.
        if (!SparkVanilla.TryGetValue(ps.Pointer, out var v))
        {
            var s = main.startSize;
            var sp = main.startSpeed;
            // A single constant is stored as min = max.
            v = s.mode == ParticleSystemCurveMode.TwoConstants ? (s.constantMin, s.constantMax, 0f, 0f) : (s.constant, s.constant, 0f, 0f);
            v = sp.mode == ParticleSystemCurveMode.TwoConstants ? (v.Item1, v.Item2, sp.constantMin, sp.constantMax) : (v.Item1, v.Item2, sp.constant, sp.constant);
            SparkVanilla[ps.Pointer] = v;
        }
        var sz = main.startSize;
        // Both ranges are forced to TwoConstants so the scaled min and max take effect. For
        // example, vanilla size 0.2–0.4 at factor 0.5 becomes 0.1–0.2.
        sz.mode = ParticleSystemCurveMode.TwoConstants;
        sz.constantMin = v.Item1 * size;
        sz.constantMax = v.Item2 * size;
        main.startSize = sz;
        var sv = main.startSpeed;
        sv.mode = ParticleSystemCurveMode.TwoConstants;
        sv.constantMin = v.Item3 * speed;
        sv.constantMax = v.Item4 * speed;
        main.startSpeed = sv;
    }

    /// <summary>Rescales cog sparks to a blade radius: sizes by the measured vanilla scale
    /// times the radius ratio and <see cref="SparkSize"/>, speeds and noise by the ratio,
    /// the shape radius to the cog's, emission at 10/s. The parent's scale is undone,
    /// keeping the x sign of a mirrored copy.</summary>
    public static void FitSparks(GameObject s, float radius, float vanillaScale = -1f)
    {
        if (s == null)
        {
            return;
        }
        // A positive value records a new measurement. Otherwise an earlier measurement for this
        // object is reused, or the default 1.084 is used.
        if (vanillaScale > 0f)
        {
            SparkVanillaScale[s.Pointer] = vanillaScale;
        }
        else if (!SparkVanillaScale.TryGetValue(s.Pointer, out vanillaScale))
        {
            // No measurement: the authored sparks' usual scale.
            vanillaScale = 1.084f;
        }
        var container = s.transform.parent;
        // Dividing by the parent's world x scale leaves the sparks at a world scale of about 1; a
        // parent at scale 2 gives a local scale of 0.5. The 0.0001 floor avoids dividing by zero.
        float worldScale = container != null ? Mathf.Max(0.0001f, container.lossyScale.x) : 1f;
        float sign = s.transform.localScale.x < 0f ? -1f : 1f;
        s.transform.localScale = new Vector3(sign, 1f, 1f) / worldScale;
        // ratio is the radius relative to the vanilla blade. A radius of 0.49 gives ratio 0.5, so
        // sizes become 1.084 × 0.5 × 0.5 ≈ 0.27 times vanilla.
        float ratio = radius / BladeRadius;
        foreach (var ps in s.GetComponentsInChildren<ParticleSystem>(true))
        {
            // main is a handle to the live module, so the log below shows the values after Scale.
            var main = ps.main;
            Scale(ps, vanillaScale * ratio * SparkSize, ratio);
            if (_fitLogged++ < 6)
            {
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: sparks '{ps.gameObject.name}' fitted to a {radius:0.##} m cog: size {main.startSize.constantMin:0.###}-{main.startSize.constantMax:0.###} m, speed {main.startSpeed.constantMin:0.###}-{main.startSpeed.constantMax:0.###} m/s, world scale {ps.transform.lossyScale.x:0.###}."));
            }
            // The world scale was undone above, so this radius is effectively in world units and
            // matches the cog.
            ps.shape.radius = radius;
            // A steady flow rather than distinct swarms.
            ps.emission.rateOverTimeMultiplier = 10f;
            // Noise follows the cog's scale, where the module allows it.
            try { ps.noise.strengthMultiplier = ratio; } catch (Exception) { }
        }
    }

    /// <summary>A one-off burst of the source prefab's Ps_DespawnEffect particles where a
    /// glyph popped, sized to <paramref name="radius"/> like the cog sparks (sizes keep
    /// SparkSize's ratio, speeds ride along). The template is cached per element; false
    /// when the source can't be reached.</summary>
    static readonly Dictionary<int, GameObject> SparkTemplates = new();

    public static bool SparkBurst(Vector3 at, ElementType element, int count, float radius = 0.5f)
    {
        try
        {
            int k = (int)element;
            // A null template is cached as well, so an unreachable source is looked up once per
            // element.
            if (!SparkTemplates.TryGetValue(k, out var template))
            {
                var container = CharacterInfoDisplay.GetSpellData(SpellType.AutoBallista)?.Configuration?.PrefabContainer;
                bool split = k != 0 && ElementLook.Split(k).HasValue;
                GameObject prefab = null;
                try
                {
                    prefab = container != null ? container.GetPrefab(split ? element : ElementType.None) : null;
                }
                catch (Exception) { }
                prefab ??= container != null ? container.DefaultPrefab : null;
                template = prefab != null ? Find(prefab.transform, "Ps_DespawnEffect") : null;
                SparkTemplates[k] = template;
            }
            if (template == null)
            {
                return false;
            }
            // The burst is created unparented at a world position; it is not attached to any bolt.
            var go = UnityEngine.Object.Instantiate(template);
            go.name = "HourglassMage_PopSparks";
            go.transform.position = at;
            go.transform.localScale = Vector3.one;
            Strip(go);
            float ratio = radius / BladeRadius;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Unlike FitSparks, no measured vanilla scale is applied. The default radius 0.5
                // gives ratio ≈ 0.51 and sizes ≈ 0.26 times vanilla.
                Scale(ps, ratio * SparkSize, ratio);
                // A burst is scaled once, so its memo goes at once rather than outliving it.
                SparkVanilla.Remove(ps.Pointer);
                ps.shape.radius = 0.2f * ratio;  // shape scaled with the burst
                // Play then Emit puts out exactly count particles at once. The object is destroyed
                // 1.5 s later.
                ps.Play();
                ps.Emit(count);
            }
            UnityEngine.Object.Destroy(go, 1.5f);
            return true;
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("bt-popsparks", e, Time.unscaledTime, 60f);
            return false;
        }
    }

    /// <summary>
    /// Depth-first search that checks the root itself first; the first match in that order wins.
    /// </summary>
    static GameObject Find(Transform t, string name)
    {
        if (t.name == name)
            return t.gameObject;
        for (int i = 0; i < t.childCount; i++)
        {
            var f = Find(t.GetChild(i), name);
            if (f != null)
                return f;
        }
        return null;
    }

    /// <summary>Strips scripts from a template copy so the copy does nothing but
    /// render.</summary>
    static void Strip(GameObject go)
    {
        // Destroy is deferred to the end of the frame, so the scripts are still present during the
        // frame the copy is made.
        foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (m != null)
                UnityEngine.Object.Destroy(m);
        }
    }

    /// <summary>The trails' "soft material" (playtest): the host material's texture in
    /// the element's trail colour at half alpha, on a slightly thinner trail.</summary>
    static void Soften(TrailRenderer tr, ElementColors colours)
    {
        var host = tr.sharedMaterial;
        Texture2D tex = null;
        if (host != null && host.HasProperty(Props.Id("_MainTex")))
        {
            tex = host.GetTexture(Props.Id("_MainTex"))?.TryCast<Texture2D>();
        }
        var rgb = colours.Trail.Normalized(1f);
        // Queue 3000 is Unity's transparent queue. If no material comes back, the trail keeps its
        // tinted material and its 1.1 width.
        var mat = Fx.TexturedMaterial("HourglassMage_SoftTrail", tex,
            new Color(rgb.R, rgb.G, rgb.B, 0.50f), 3000);
        if (mat == null)
            return;
        tr.material = mat;
        tr.startWidth = 0.8f * SpellConfig.BoltSize.Value;
    }

    static readonly string[] TintColours = { "_Color", "_color", "_BaseColor" };
    static readonly string[] TintEmission = { "_EmissionColor", "_EmmisionColor" };

    /// <summary>Material copies at the element's colour, mapped by the host's instance id
    /// and colour: the host's other users keep their own colour.</summary>
    static readonly Dictionary<(int, float, float, float), Material> Tinted = new();

    static void Tint(Renderer r, Rgb c)
    {
        var m = r.sharedMaterial;
        if (m == null)
            return;
        // The colour is part of the key, so one host material tinted to two elements gives two
        // separate copies.
        var key = (m.GetInstanceID(), c.R, c.G, c.B);
        if (Tinted.TryGetValue(key, out var made) && made != null)
        {
            r.sharedMaterial = made;
            return;
        }
        var own = new Material(m) { name = m.name + "_HourglassMage" };
        // The copy is kept out of the hierarchy and scene saves.
        own.hideFlags = HideFlags.HideAndDontSave;
        var n = c.Normalized(1f);
        foreach (string prop in TintColours)
            if (own.HasProperty(Props.Id(prop)))
            {
                var old = own.GetColor(Props.Id(prop));
                float peak = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
                // Each channel becomes the normalized colour times the old colour's brightest
                // channel, keeping the old alpha. For example, peak 0.8 with (1, 0.5, 0) gives
                // (0.8, 0.4, 0).
                own.SetColor(Props.Id(prop), new Color(n.R * peak, n.G * peak, n.B * peak, old.a));
            }
        // Both emission property names are tried, and whichever the material has is rewritten.
        foreach (string prop in TintEmission)
            if (own.HasProperty(Props.Id(prop)))
            {
                var old = own.GetColor(Props.Id(prop));
                float peak = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
                own.SetColor(Props.Id(prop), new Color(n.R * peak, n.G * peak, n.B * peak, old.a));
            }
        Tinted[key] = own;
        r.sharedMaterial = own;
    }
}
