using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game {
    /// <summary>
    /// Gives every enemy caught inside the dial's aura a gold rim: the rim-capable materials of its renderers (those carrying
    /// the game's <c>_DarkCorruption</c>/<c>_DarkGlow</c> rim properties) are cloned, the clones' rim glow is driven in gold,
    /// and the renderers' materials are swapped for them; the originals go back once the enemy leaves.
    /// The clones are ours alone, never the game's shared materials. Shaders without the rim properties stay as they are;
    /// an enemy that is (or becomes) corrupted keeps, or is handed back to, the game's own look.
    /// </summary>
    internal static class GoldRim {
        /// <summary>Hard cap on enemies carrying a rim (fields and mid-fade ones).</summary>
        public const int MaxEnemies = 24;

        const float FadeIn = 0.15f, FadeOut = 0.2f;
        const float MaxFactor = 0.7f;   // the rim's ceiling
        static readonly HashSet<string> NoEmission = new();

        /// <summary>The gold rim's glow color, pulsed with the field.</summary>
        static readonly UnityEngine.Color Gold = new UnityEngine.Color(1.1f, 0.8f, 0.25f, 1f);

        /// <summary>
        /// Original is the renderer's shared array taken at swap time. Rim runs parallel to it,
        /// with null where the original stays.
        /// </summary>
        sealed class Slot {
            public Renderer R = null!;
            public Il2CppReferenceArray<Material> Original = null!;
            public Material[] Rim = Array.Empty<Material>();
        }

        sealed class Lit {
            public GameObject Go = null!;
            public readonly List<Slot> Slots = new();
            public float Fade;
            public bool Inside;
        }

        /// <summary>
        /// Entries are keyed by the enemy's native pointer.
        /// </summary>
        static readonly Dictionary<nint, Lit> Live = new();
        static readonly HashSet<nint> Corrupted = new();
        static readonly HashSet<string> Skipped = new();
        static MaterialPropertyBlock? _mpb;
        static int _logged;
        static float _vanillaFactor = 1;

        public static int Count => Live.Count;
        public static int SkippedCorrupted, HandedBack;

        /// <summary>A standing enemy (preferring names containing <paramref name="prefer"/>) for the dial's gold pillar, or null.</summary>
        public static (Vector3 At, string Name)? Sample(string prefer) {
            (Vector3, string)? fallback = null;
            foreach (var l in Live.Values) {
                // Only enemies at least half faded in are offered, so one that is just appearing
                // or leaving is not picked.
                if (l.Go == null || !l.Go.activeInHierarchy || l.Fade < 0.5f) continue;
                // The sample point sits half a unit above the enemy's pivot.
                var here = (l.Go.transform.position + Vector3.up * 0.5f, l.Go.name);
                if (l.Go.name.Contains(prefer)) return here;
                fallback ??= here;
            }
            return fallback;
        }

        /// <summary>Each frame, with the enemies standing in the field and their scaled time step: draws the rim on the rest, fades out the ones that left.</summary>
        public static void Update(IList<Enemy> inside, float now, float dt) {
            // Any entry not seen in this frame's list stays Inside = false and starts fading out.
            foreach (var l in Live.Values) l.Inside = false;
            foreach (var e in inside) {
                if (e == null) continue;
                if (!Live.TryGetValue(e.Pointer, out var l)) {
                    // A new enemy is admitted only while Live, lit and fading ones alike, stays
                    // below MaxEnemies.
                    if (Live.Count >= MaxEnemies) continue;            // the rest get their rim on a later frame
                    if (IsCorrupted(e)) {
                        // Each corrupted enemy is counted and logged once; later frames skip it
                        // silently.
                        if (!Corrupted.Add(e.Pointer)) continue;               // already known to be corrupted: the game's look stays
                        SkippedCorrupted++;
                        ModLog.Info($"Gold rim: '{e.gameObject.name}' is corrupted; the game's corruption look stays.");
                        continue;
                    }
                    // An enemy that was corrupted but now reads clean gets a rim again.
                    Corrupted.Remove(e.Pointer);
                    l = Make(e);
                    if (l == null) continue;                                   // no rim-capable material: nothing to swap
                    Live[e.Pointer] = l;
                }
                l.Inside = true;
            }
            if (Live.Count == 0) return;
            // Sin runs from -1 to 1, so the pulse spans 0.75 to 1.0. One cycle takes 1 / 0.8 =
            // 1.25 s of the time passed as now.
            float pulse = 0.875f + 0.125f * Mathf.Sin(now * 0.8f * 2f * Mathf.PI);  // the field's gentle 0.75-1 breathing, so the enemies glow with it
            List<nint>? gone = null;
            foreach (var kv in Live) {
                var l = kv.Value;
                bool alive = l.Go != null && l.Go.activeInHierarchy;
                // Fading uses the scaled dt. At dt 0.016 the fade-in rises about 0.107 per frame
                // and is full after 0.15 s; the fade-out takes 0.2 s.
                l.Fade = (alive && l.Inside) ? Mathf.Min(1, l.Fade + dt / FadeIn) : Mathf.Max(0, l.Fade - dt / FadeOut);
                // A destroyed or inactive enemy is restored at once, whatever its fade. A live one
                // is restored only after it is outside and fully faded.
                if (!alive || (l.Fade <= 0 && !l.Inside)) {
                    Restore(l);
                    (gone ??= new List<nint>()).Add(kv.Key);
                    continue;
                }
                // Restoring here gives a live corruption back the game's own materials. Adding the
                // enemy to Corrupted keeps it from being re-rimmed on the next frame.
                if (AnyCorrupted(l)) {                                         // corrupted while slowed: hand it back to the game's look
                    Restore(l);
                    Corrupted.Add(kv.Key);
                    HandedBack++;
                    ModLog.Info($"Gold rim: '{(l.Go != null ? l.Go.name : "?")}' was corrupted while slowed; handed back to the game's corruption look.");
                    (gone ??= new List<nint>()).Add(kv.Key);
                    continue;
                }
                try { Apply(l, pulse); }
                catch (Exception e) { ModLog.ErrorThrottled("goldrim", e, Time.realtimeSinceStartup, 30f); }
            }
            // Removal waits until after the loop because removing from a dictionary while
            // enumerating it throws.
            if (gone != null) foreach (var ptr in gone) Live.Remove(ptr);
        }

        /// <summary>Restores everything and forgets it all.</summary>
        public static void Clear() {
            // Materials go back before the maps are emptied; otherwise renderers would keep clones
            // that are about to be destroyed.
            foreach (var l in Live.Values) Restore(l);
            Live.Clear();
            Corrupted.Clear();
        }

        static bool IsCorrupted(Enemy e) {
            foreach (var r in (e.visualsRoot != null ? e.visualsRoot : e.transform).GetComponentsInChildren<Renderer>(false))
                if (r != null && BlockCorrupted(r)) return true;
            return false;
        }

        static bool AnyCorrupted(Lit l) {
            foreach (var s in l.Slots)
                if (s.R != null && BlockCorrupted(s.R)) return true;
            return false;
        }

        /// <summary>Reads _DarkCorruption from the renderer's property block.</summary>
        static bool BlockCorrupted(Renderer r) {
            // One shared block is reused; GetPropertyBlock overwrites its contents on every read.
            _mpb ??= new MaterialPropertyBlock();
            r.GetPropertyBlock(_mpb);
            // Only a _DarkCorruption value set in the renderer's block counts, and only above
            // 0.01.
            bool c = _mpb.HasFloat(Props.Id("_DarkCorruption")) && _mpb.GetFloat(Props.Id("_DarkCorruption")) > 0.01f;
            if (c) ReadVanilla(r);
            return c;
        }

        // The first corrupted renderer's values (block first, material default second), logged once, so the game's actual
        // corruption defaults can be compared by eye.
        static bool _readVanilla;
        static void ReadVanilla(Renderer r) {
            if (_readVanilla) return;
            _readVanilla = true;
            try {
                float cf = _mpb!.GetFloat(Props.Id("_DarkCorruption"));
                var m = r.sharedMaterial;
                string P(string n) => !_mpb!.HasFloat(n)
                    ? (m != null && m.HasProperty(n) ? FormattableString.Invariant($"{m.GetFloat(n):0.###} (material)") : "none")
                    : FormattableString.Invariant($"{_mpb.GetFloat(n):0.###} (block)");
                string glow = m != null && m.HasProperty(Props.Id("_DarkGlow")) ? m.GetColor(Props.Id("_DarkGlow")) + " (material)" : "none";
                string smooth = m != null && m.HasProperty(Props.Id("_DarkSmoothstep")) ? m.GetVector(Props.Id("_DarkSmoothstep")) + " (material)" : "none";
                // Match its high point (capped at 1.5).
                if (cf > _vanillaFactor) _vanillaFactor = Mathf.Min(1.5f, cf);
                ModLog.Info($"Gold rim: the game's corruption on '{r.gameObject.name}': _DarkCorruption {cf:0.###} (block), _DarkGlow {glow}, " +
                    $"_DarkFresnelStrenght {P("_DarkFresnelStrenght")}, _DarkSmoothstep {smooth}, _FresnelStrength {P("_FresnelStrength")}; " +
                    $"the gold rim runs at factor {_vanillaFactor:0.###}.");
            } catch (Exception e) { ModLog.Info("Gold rim: couldn't read the game's corruption values (" + e.Message + ")."); }
        }

        /// <summary>Builds one enemy's rim: a clone of every rim-capable material on its renderers, swapped in. Null when there's no such one.</summary>
        static Lit? Make(Enemy e) {
            var root = e.visualsRoot != null ? e.visualsRoot : e.transform;
            var l = new Lit { Go = e.gameObject };
            foreach (var r in root.GetComponentsInChildren<Renderer>(false)) {
                if (r == null || !r.enabled) continue;
                // Only skinned and plain mesh renderers are rimmed; other renderer kinds keep
                // their materials.
                if (r.TryCast<SkinnedMeshRenderer>() == null && r.TryCast<MeshRenderer>() == null) continue;
                var mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                var rim = new Material[mats.Length];
                bool any = false;
                for (int i = 0; i < mats.Length; i++) {
                    var m = mats[i];
                    if (m == null) continue;
                    if (!m.HasProperty(Props.Id("_DarkCorruption")) || !m.HasProperty(Props.Id("_DarkGlow"))) {
                        if (m.shader != null && Skipped.Add(m.shader.name))
                            ModLog.Info($"Gold rim: shader '{m.shader.name}' (on '{e.gameObject.name}') has no rim; left as it is.");
                        continue;
                    }
                    // A material whose own _DarkCorruption is already raised is left alone, which
                    // catches corruption the block check misses.
                    if (m.GetFloat(Props.Id("_DarkCorruption")) > 0.01f) continue; // belt and braces: a material blind to the block reading
                    var cm = new Material(m) { name = m.name + "_HourglassGoldRim" };
                    cm.hideFlags = HideFlags.HideAndDontSave;                      // the originals belong to the game
                    // Paint the surface texture and emission into the clone's dark slots, so only the rim changes.
                    if (cm.HasProperty(Props.Id("_BaseMap")) && cm.HasProperty(Props.Id("_DarkColor"))) {
                        var tex = cm.GetTexture(Props.Id("_BaseMap"));
                        if (tex != null) cm.SetTexture(Props.Id("_DarkColor"), tex);
                    }
                    if (cm.HasProperty(Props.Id("_DarkEmmision"))) {
                        var em = cm.HasProperty(Props.Id("_EmissionMap")) ? cm.GetTexture(Props.Id("_EmissionMap")) : null;
                        cm.SetTexture(Props.Id("_DarkEmmision"), em != null ? em : Texture2D.blackTexture);
                        if (em == null && NoEmission.Add(e.gameObject.name))
                            ModLog.Info($"Gold rim: '{e.gameObject.name}' has no emission map; its rim adds no emission.");
                    }
                    // The clone starts with no rim so swapping it in shows no jump; Apply raises
                    // it by Fade.
                    cm.SetFloat(Props.Id("_DarkCorruption"), 0f);                   // starts off; Apply fades it in
                    rim[i] = cm;
                    any = true;
                }
                if (!any) continue;
                l.Slots.Add(new Slot { R = r, Original = mats, Rim = rim });
            }
            if (l.Slots.Count == 0) return null;
            foreach (var s in l.Slots) {
                var swapped = new Il2CppReferenceArray<Material>(s.Original.Length);
                // Rim entries are null where the original was kept, so the swapped array matches
                // the original slot for slot.
                for (int i = 0; i < swapped.Length; i++) swapped[i] = s.Rim[i] ?? s.Original[i];
                s.R.sharedMaterials = swapped;
            }
            // Only the first six rimmed enemies are logged.
            if (_logged++ < 6) ModLog.Info($"Gold rim on '{e.gameObject.name}': {l.Slots.Count} renderer(s), shader '{l.Slots[0].Original[0]?.shader?.name}'.");
            return l;
        }

        static void Apply(Lit l, float pulse) {
            _mpb ??= new MaterialPropertyBlock();
            // _vanillaFactor is never below 1, so this is always Fade × 0.7. For example, Fade 0.5
            // gives 0.35.
            float a = l.Fade * Mathf.Min(_vanillaFactor, MaxFactor);
            foreach (var s in l.Slots) {
                if (s.R == null) continue;
                s.R.GetPropertyBlock(_mpb);
                // While the game's hit flash is active on this renderer, the rim drops to 0 so the
                // flash shows unmixed.
                float f = _mpb.HasFloat(Props.Id("_HitFlash")) && _mpb.GetFloat(Props.Id("_HitFlash")) > 0.01f ? 0f : a;
                foreach (var m in s.Rim) {
                    if (m == null) continue;
                    m.SetFloat(Props.Id("_DarkCorruption"), f);
                    // Multiplying the color also scales its alpha, which runs from 0.75 to 1 with
                    // the pulse.
                    m.SetColor(Props.Id("_DarkGlow"), Gold * pulse);
                }
            }
        }

        /// <summary>Puts the original materials back (renderers still alive) and drops our rim materials.</summary>
        static void Restore(Lit l) {
            foreach (var s in l.Slots) {
                if (s.R != null) {
                    var cur = s.R.sharedMaterials;
                    if (cur != null) {
                        var back = new Il2CppReferenceArray<Material>(cur.Length);
                        for (int i = 0; i < cur.Length; i++) {
                            var rim = i < s.Rim.Length ? s.Rim[i] : null;
                            // A slot gets its original back only if it still holds our clone,
                            // matched by pointer. Anything else placed there since is kept.
                            back[i] = rim != null && cur[i] != null && cur[i].Pointer == rim.Pointer && i < s.Original.Length ? s.Original[i] : cur[i];
                        }
                        s.R.sharedMaterials = back;
                    }
                }
                // Clones are destroyed even when the renderer is gone; HideAndDontSave objects are
                // not unloaded for us.
                foreach (var m in s.Rim) if (m != null) UnityEngine.Object.Destroy(m);
            }
            // Emptying Slots makes a second Restore on the same entry do nothing.
            l.Slots.Clear();
        }
    }
}
