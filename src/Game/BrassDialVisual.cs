/*
 * Draws an hourglass-clock effect over a circular zone: tinted ground discs, a brass frame with
 * markers, a rotating hand with a fading wedge, a shockwave, flashes and optional particles. The
 * constructor builds the whole object tree once and leaves it hidden. Show is called each frame
 * with the cast's elapsed and remaining time, and every size, colour and angle comes from
 * BrassTiming curves of those two values. Ended adds a world-space glow to a static list, and the
 * owner must call the static TickFlashes every frame to draw and expire those glows. Hide stops
 * the particles, and Destroy removes the tree.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage;
using SpellBrigadeHourglassMage.Spell;

namespace SpellBrigadeHourglassMage.Game
{
    // The brass clock drawn over the zone: a sepia-tinted disc, a painted
    // frame with twelve markers, a hand with a trailing wedge, sand
    // particles, a shockwave and flashes. With the shrine border on, the
    // frame pieces are hidden and the shrine draws around the same clock.
    internal sealed class BrassDialVisual : IGrainVisual
    {
        /// <summary>
        /// Extrusion depth shared by the frame, markers, hand, counterweight and hub prisms.
        /// </summary>
        private const float Thick = 0.003f;

        /// <summary>
        /// Non-null only when the ShrineBorder option is on and ShrineVisual was built without
        /// throwing. Show, Ended, Hide, Destroy and the Local setter all forward to it.
        /// </summary>
        private readonly ShrineVisual _border;
        /// <summary>
        /// Owns every piece built here. Alive tests it, and Destroy destroys it.
        /// </summary>
        private readonly UnityEngine.GameObject _root;
        /// <summary>
        /// Rotated 90° about X so meshes built in the XY plane lie flat. Its geometry is built at
        /// unit radius and is scaled uniformly to the dial radius in Show.
        /// </summary>
        private readonly Transform _dial;
        /// <summary>
        /// Ground discs parented to the root rather than the dial, so they can stay at full zone
        /// radius while the dial grows.
        /// </summary>
        private readonly SoftDiscMesh _sepiaDisc, _warmDisc, _toneDisc;
        private readonly Material _sepia, _warm, _tone, _edge, _wedge, _shock, _flash;
        private readonly Material _lightBand, _shadeBand, _warmGold;
        private readonly Transform _sepiaT, _warmT, _toneT, _edgeT, _handPivot,
            _shockT, _flashT;
        // The fx prefab: orbit + suck + burst + tick + sparkles, re-aimed every frame.
        private readonly UnityEngine.GameObject _fx;
        /// <summary>
        /// Any of these can be null: the bundle may be missing, a child may not be found, or
        /// particles may be switched off. Every use is therefore null-checked.
        /// </summary>
        private readonly ParticleSystem _orbit, _suck, _burst, _tick, _sparkles;
        /// <summary>
        /// Base emission rates captured once, so Show multiplies the original value each frame
        /// instead of compounding its own changes.
        /// </summary>
        private readonly float _orbitRate, _suckRate, _sparkleRate;
        /// <summary>
        /// Set once per cast when elapsed first reaches 0.3 s, so the impact burst, shake and
        /// rumble fire a single time.
        /// </summary>
        private bool _impactDone;
        /// <summary>
        /// Count of ticks already fired this cast; Show fires ticks until it matches
        /// BrassTiming.Ticks.
        /// </summary>
        private int _ticksDone;
        /// <summary>
        /// True from the first Show of a cast until Hide or a detected restart.
        /// </summary>
        private bool _playing;
        private Vector3 _lastPos;
        /// <summary>
        /// Previous frame's elapsed value, compared with the current one to detect a restarted
        /// cast.
        /// </summary>
        private float _lastT;

        /// <summary>
        /// These statics are shared by every instance and created lazily, once each.
        /// </summary>
        private static Material _endFlashMat;
        private static Material _particleTemplate;
        /// <summary>
        /// Marks that the template lookup has run, so a failed lookup is not retried.
        /// </summary>
        private static bool _searchedTemplate;
        private static Texture2D _noisyDisc, _ringTex, _softDisc;

        /// <summary>
        /// The setter pushes the flag into the border so both visuals treat the cast the same way.
        /// </summary>
        public bool Local { get => _local; set { _local = value; if (_border != null) _border.Local = value; } }
        public bool Alive => _root != null;
        private bool _local = true;

        private static readonly Color Sepia = new Color(1f, 0.86f, 0.62f, 1f);
        private static readonly Color Warm = new Color(0.06f, 0.04f, 0f, 1f);
        private static readonly Color SepiaTone = new Color(0.6f, 0.5f, 0.36f, 1f);
        private static readonly Color EdgeTint = new Color(1f, 0.8f, 0.38f, 1f);
        // The painted brass frame colours.
        private static readonly Color Outline = new Color(0.24f, 0.12f, 0.03f, 1f);
        private static readonly Color Brass = new Color(0.93f, 0.72f, 0.28f, 1f);
        private static readonly Color Light = new Color(1f, 0.95f, 0.75f, 1f);
        private static readonly Color Shade = new Color(0.35f, 0.18f, 0.05f, 1f);
        private static readonly Color WarmGold = new Color(0.95f, 0.62f, 0.18f, 1f);
        private static readonly Color FlashCol = new Color(1f, 0.95f, 0.75f, 1f);
        // One lightweight glow per ended cast, dropped at world position; it
        // does not share the live field transform.
        private static readonly List<(Vector3 pos, float start, float intensity)> EndFlashes =
            new List<(Vector3, float, float)>();
        /// <summary>
        /// Grows to the largest number of simultaneous end flashes and never shrinks; quads beyond
        /// the live count are hidden.
        /// </summary>
        private static readonly List<Transform> FlashPool = new List<Transform>();

        public BrassDialVisual()
        {
            _root = new UnityEngine.GameObject("HourglassMage_LastGrainBrass");
            _dial = new UnityEngine.GameObject("Dial").transform;
            _dial.SetParent(_root.transform, false);
            _dial.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // Render queues 3000 to 3010 set the draw order of the layers: sepia, warm and tone
            // discs, edge, frame, bands, wedge, shock, flash.
            _sepia = ParticleMat("BrassSepia", null, true, 3000, false);
            _sepiaDisc = new SoftDiscMesh("HourglassMage_BrassSepiaDisc", 0.03f);
            _sepiaT = FlatDisc("Sepia", _sepiaDisc, _sepia, 0.02f);
            // Set to white so the sepia disc's tint comes only from the vertex colours that Show
            // rewrites.
            SetCol(_sepia, Color.white);

            _warm = ParticleMat("BrassWarm", null, false, 3001, false);
            _warmDisc = new SoftDiscMesh("HourglassMage_BrassWarmDisc", 0.03f);
            // The two colours differ only in alpha, the second being fully transparent, which
            // gives a soft-edged overlay.
            _warmDisc.SetColors(Color.white, new Color(1f, 1f, 1f, 0f));
            _warmT = FlatDisc("Warm", _warmDisc, _warm, 0.019f);

            // The tone layer is the only one using the alpha-blend branch of ParticleMat, on the
            // noise texture.
            _tone = ParticleMat("BrassTone", NoisyDisc(), false, 3001, true);
            _toneDisc = new SoftDiscMesh("HourglassMage_BrassToneDisc", 0.03f);
            _toneDisc.SetColors(Color.white, new Color(1f, 1f, 1f, 0f));
            _toneT = FlatDisc("Tone", _toneDisc, _tone, 0.021f);

            // Tries two texture names for the glow. If Glow returns null, it falls back to a plain
            // textured material.
            _edge = GameVfx.Glow("BrassEdge", GameVfx.Texture("MagicCircleEdge") ?? GameVfx.Texture("ps_circle_soft_outline"), EdgeTint, EdgeTint, 3002, true)
                ?? Fx.TexturedMaterial("HourglassMage_BrassEdge", GameVfx.Texture("ps_circle_soft_outline"), EdgeTint, 3002);
            Mesh edgeMesh = MeshBuild.New("Brass_Edge");
            // The UV radii 0.31 to 0.41 map the ring onto a thin circular band around the centre
            // of the texture.
            RadialRing(edgeMesh, 0.95f, 1.02f, 0.31f, 0.41f, 96);
            _edgeT = MeshBuild.Part(_dial, "Edge", edgeMesh, _edge, new Vector3(0f, 0f, -0.005f));

            Material frameMat = SpellMaterials.Sawblade("BrassFrame", 3003);
            Material outlineMat = Fx.TexturedMaterial("HourglassMage_BrassOutline", null, Outline, 3003);
            _lightBand = Fx.TexturedMaterial("HourglassMage_BrassLight", null, new Color(Light.r, Light.g, Light.b, 0.18f), 3004);
            _shadeBand = Fx.TexturedMaterial("HourglassMage_BrassShade", null, new Color(Shade.r, Shade.g, Shade.b, 0.35f), 3004);
            // With frameR 0.98 and halfW 0.0275, the frame band spans 0.9525 to 1.0075. The
            // outline adds 0.009 on each side, spanning 0.9435 to 1.0165.
            float frameR = 0.98f;
            float halfW = 0.0275f;
            Flat("FrameOutline", Shapes.Arc(frameR - halfW - 0.009f, frameR + halfW + 0.009f, 1f, 96), outlineMat, 0.0025f);
            Material baseMat = Fx.TexturedMaterial("HourglassMage_BrassBase", null, new Color(0.72f, 0.5f, 0.2f, 1f), 3003);
            Flat("FrameBase", Shapes.Arc(frameR - halfW, frameR + halfW, 1f, 96), baseMat, 0.002f);
            Solid("Frame", Solids.Tube(frameR + halfW, frameR - halfW, Thick, 96), frameMat, frameR - halfW, frameR + halfW);
            _warmGold = Fx.TexturedMaterial("HourglassMage_BrassWarmGold", null, new Color(WarmGold.r, WarmGold.g, WarmGold.b, 0.22f), 3004);
            // The negative z puts this band above the solid frame, because the dial's local +z
            // points world-down after its 90° X rotation.
            Flat("FrameWarm", Shapes.Arc(frameR - halfW, frameR + halfW, 1f, 96), _warmGold, -0.002f);
            // Light and shade each cover a quarter turn. With starts of 0.75 and 0.25 turns, they
            // sit on opposite sides of the frame.
            Flat("FrameLight", ArcFrom(frameR - halfW, frameR + halfW, 0.75f, 0.25f), _lightBand, -0.0025f);
            Flat("FrameShade", ArcFrom(frameR - halfW, frameR + halfW, 0.25f, 0.25f), _shadeBand, -0.0025f);
            Flat("InnerOutline", Shapes.Arc(0.79f, 0.81f, 1f, 96), outlineMat, 0.0025f);
            Solid("InnerRing", Solids.Tube(0.806f, 0.794f, 0.0018f, 96), frameMat, 0.794f, 0.806f);

            // Twelve markers, every third one longer.
            for (int m = 0; m < 12; m++)
            {
                bool major = m % 3 == 0;
                float len = major ? 0.29f : 0.17f;
                float width = major ? 0.156f : 0.096f;
                List<(float, float)> marker = Lozenge(0.955f, len, width);
                Transform slot = new UnityEngine.GameObject($"Marker{m}").transform;
                slot.SetParent(_dial, false);
                // Each slot turns a further −30°, so the twelve markers cover 360°.
                slot.localRotation = Quaternion.Euler(0f, 0f, -30f * m);
                // The outline is the marker grown by 0.009 and extruded thinner. It is drawn
                // behind the marker body.
                Solid($"MarkerOutline{m}", Solids.Prism(Grow(marker, 0.009f), 0.0015f), outlineMat, 0.955f - len, 0.955f, slot, 0.0009f);
                Solid($"Marker{m}", Solids.Prism(marker, Thick), frameMat, 0.955f - len, 0.955f, slot);
            }

            _handPivot = new UnityEngine.GameObject("HandPivot").transform;
            _handPivot.SetParent(_dial, false);
            _wedge = ParticleMat("BrassWedge", null, false, 3005, false);
            Mesh wedgeMesh = MeshBuild.New("Brass_Wedge");
            // The wedge sweeps 40° in 24 steps, out to radius 0.76, the same length as the hand.
            GradientWedge(wedgeMesh, 0.04f, 0.76f, 40f, 24);
            MeshBuild.Part(_handPivot, "Wedge", wedgeMesh, _wedge, new Vector3(0f, 0f, -0.0005f));
            List<(float, float)> hand = HandShape(0.76f);
            Solid("HandOutline", Solids.Prism(Grow(hand, 0.006f), 0.0015f), outlineMat, 0f, 0.76f, _handPivot, 0.0009f);
            Solid("Hand", Solids.Prism(hand, Thick), frameMat, 0f, 0.76f, _handPivot);
            // The counterweight ring is centred at y −0.1216. The hand's tail is at −0.16 × 0.76 +
            // 0.04 = −0.0816, so the ring sits 0.04 beyond the tail.
            Solids.Mesh counterweight = Solids.Tube(0.05f, 0.026f, Thick, 32);
            Offset(counterweight, 0f, -0.1216f);
            Solid("Counterweight", counterweight, frameMat, 0.026f, 0.05f, _handPivot);
            Solid("Hub", Solids.Disc(0.035f, 0.0036f, 16), frameMat, 0f, 0.035f, _handPivot);

            // The generated RingTex is the last resort if neither game texture is found.
            Texture2D shockTex = GameVfx.Texture("ps_circle_soft_outline") ?? GameVfx.Texture("ps_circle_soft") ?? RingTex();
            _shock = ParticleMat("BrassShock", shockTex, false, 3006, false);
            _shockT = FlatQuad("Shock", _shock, 2f, 0.03f);
            _flash = ParticleMat("BrassFlash", GameVfx.Texture("ps_circle_soft") ?? SoftDisc(), false, 3010, false);
            // Parented to the root, but Show sets its world position and rotation every frame.
            _flashT = Fx.Primitive(PrimitiveType.Quad, "Flash", _root.transform, _flash).transform;

            // Any exception is logged and construction continues with whichever emitters were
            // assigned before the failure.
            if (VfxBundle.Ready && VfxBundle.Dial != null)
            {
                try
                {
                    _fx = VfxBundle.Spawn(VfxBundle.Dial, _root.transform, null);
                    // Every child of the spawned prefab except the one named "FX" is deactivated.
                    for (int i = 0; i < _fx.transform.childCount; i++)
                    {
                        Transform child = _fx.transform.GetChild(i);
                        if (child.name != "FX")
                            child.gameObject.SetActive(false);
                    }
                    Transform fxRoot = _fx.transform.Find("FX");
                    // Returns null when either the FX node or the named child is missing.
                    ParticleSystem Emitter(string n) => fxRoot?.Find(n)?.GetComponent<ParticleSystem>();
                    _orbit = Emitter("SandOrbit");
                    _suck = Emitter("OutroSuck");
                    _burst = Emitter("UnfoldBurst");
                    _tick = Emitter("TickFlash");
                    _sparkles = Emitter("RimSparkles");

                    Color sandCol = new Color(0.95f, 0.78f, 0.42f, 1f);
                    // Each renderer gets its own copy of its material, so tinting it does not
                    // change the bundle's shared material.
                    foreach (ParticleSystem ps in new[] { _orbit, _suck, _burst, _tick, _sparkles })
                    {
                        ParticleSystemRenderer psr = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                        if (psr == null || psr.sharedMaterial == null)
                            continue;
                        Material mat = new Material(psr.sharedMaterial) { name = "HourglassMage_Brass_" + ps.gameObject.name };
                        mat.hideFlags = HideFlags.HideAndDontSave;
                        if (mat.HasProperty(Props.Id("_BaseColor")))
                            mat.SetColor(Props.Id("_BaseColor"), sandCol);
                        psr.sharedMaterial = mat;
                    }
                    if (_burst != null)
                    {
                        ParticleSystem.MainModule main = _burst.main;
                        // Halves the burst's particle cap, with a floor of 1. For example, 100
                        // becomes 50, and 1 becomes 0, which is raised back to 1.
                        main.maxParticles = Math.Max(1, main.maxParticles / 2);
                    }
                    _orbitRate = _orbit != null ? _orbit.emission.rateOverTimeMultiplier : 0f;
                    _suckRate = _suck != null ? _suck.emission.rateOverTimeMultiplier : 0f;
                    _sparkleRate = _sparkles != null ? _sparkles.emission.rateOverTimeMultiplier : 0f;
                }
                catch (Exception ex)
                {
                    ModLog.ErrorThrottled("brass-fx", ex, Time.realtimeSinceStartup, 30f);
                }
            }

            // With particles off, the spawned prefab is destroyed and every emitter reference is
            // cleared. The else-if below is then skipped, so the code-built orbit is not created
            // either.
            if (!ModConfig.DialParticles.Value)
            {
                List<string> removed = new List<string>();
                foreach (ParticleSystem ps in new[] { _orbit, _suck, _burst, _tick, _sparkles })
                {
                    if (ps != null)
                        removed.Add(ps.gameObject.name);
                }
                if (_fx != null)
                    UnityEngine.Object.Destroy(_fx);
                _fx = null;
                _sparkles = null;
                _orbit = _suck = _burst = _tick = null;
                ModLog.InfoOnce("dial-particles-off", "Last Grain: no particle emitters inside the zone (removed: "
                    + (removed.Count > 0 ? string.Join(", ", removed) : "none")
                    + ", and the code sand orbit isn't made).");
            }
            else if (_orbit == null)
            {
                // Fallback orbit built in code when the bundle did not provide one. Its fixed base
                // rate of 30 replaces the captured rate.
                _orbit = Fx.Sand(_root.transform, "BrassSandOrbit", 1f, 30f, 0f, 0.14f, new Color(0.95f, 0.78f, 0.42f, 1f),
                    ParticleSystemShapeType.Circle, 1.2f, 0.1f);
                _orbitRate = 30f;
            }

            // With the shrine border on, only the outer frame layers and the edge ring are hidden.
            // The inner ring, markers, hand and discs stay visible. If ShrineVisual throws,
            // nothing is hidden and the brass frame remains.
            if (ModConfig.ShrineBorder.Value)
            {
                try
                {
                    _border = new ShrineVisual(true);
                    foreach (string part in new[] { "FrameOutline", "FrameBase", "Frame", "FrameWarm", "FrameLight", "FrameShade", "Edge" })
                    {
                        Transform t = _dial.Find(part);
                        if (t != null)
                            t.gameObject.SetActive(false);
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Error("Shrine border failed (" + ex.Message + "); the brass frame stays.");
                    _border = null;
                }
            }

            // Stops and clears all emitters so nothing plays before the first Show, then leaves
            // the root inactive.
            StopFx();
            _root.SetActive(false);
            ModLog.InfoOnce("brass-dial",
                $"Last Grain dial: BrassSepia (painted frame {(frameMat != null && frameMat.shader != null ? frameMat.shader.name : "none")}, "
                + $"sepia {(_sepia != null && _sepia.shader != null ? _sepia.shader.name : "none")}, sand {(_fx != null ? "bundle" : "code")}).");
        }

        /// <summary>
        /// The first call of a cast starts the one-shot effects. Later calls only update
        /// transforms, colours and emission rates from the timing curves.
        /// </summary>
        public void Show(Vector3 pos, float radius, float elapsed, float remaining, float now)
        {
            if (!_root.activeSelf)
                _root.SetActive(true);
            _border?.Show(pos, radius, elapsed, remaining, now);
            _lastPos = pos;
            float total = elapsed + remaining;
            // A non-local cast is drawn at 80% of the configured intensity.
            float intensity = ModConfig.BubbleIntensity.Value * (Local ? 1f : 0.8f);
            float scale = BrassTiming.Scale(elapsed, remaining);
            float fade = BrassTiming.Fade(remaining) * intensity;
            float sepiaAmount = BrassTiming.Sepia(elapsed, remaining);
            float darken = BrassTiming.Darken(elapsed);
            _root.transform.position = pos;

            // The cast restarted: reset the one-shot state.
            if (_playing && elapsed < _lastT - 0.05f)
            {
                StopFx();
                _playing = false;
            }
            _lastT = elapsed;
            if (!_playing)
            {
                _playing = true;
                _impactDone = false;
                _ticksDone = 0;
                _suck?.Play();
                GrainFeel.Activation(pos, Local);
                if (Local)
                    GrainFeel.Snapshot(true);
            }

            // The scale is floored at 0.0001 so the transform never gets a zero scale. The dial is
            // hidden anyway while scale is at or below 0.001.
            float dialR = radius * Mathf.Max(0.0001f, scale);
            _dial.localScale = new Vector3(dialR, dialR, dialR);
            _dial.gameObject.SetActive(scale > 0.001f);

            // During the first 0.3 s, before the impact, the ground discs cover the full zone
            // radius while the dial itself is still growing.
            float discR = elapsed < 0.3f ? radius : dialR;
            _sepiaT.localScale = new Vector3(discR * 2f, discR * 2f, 1f);
            _warmT.localScale = _sepiaT.localScale;
            _toneT.localScale = _sepiaT.localScale;

            // Normalised so a SepiaStrength of 0.7 gives 1. For example, 0.35 gives 0.5.
            float strength = ModConfig.SepiaStrength.Value / 0.7f;
            Color tint = Color.Lerp(new Color(1f - darken, 1f - darken, 1f - darken, 1f), Sepia, sepiaAmount);
            // At sepiaAmount 0, the mix is 1 when darkening is active and 0 otherwise, giving a
            // pure grey darken. At sepiaAmount 1, it is 0.32 × strength. Both are scaled by the
            // fade and clamped to 0–1.
            float sepiaMix = Mathf.Clamp01(Mathf.Lerp(darken > 0f ? 1f : 0f, 0.32f * strength, sepiaAmount) * BrassTiming.Fade(remaining));
            Color sepiaCol = Color.Lerp(Color.white, tint, sepiaMix);
            _sepiaDisc.SetColors(new Color(sepiaCol.r, sepiaCol.g, sepiaCol.b, 1f), Color.white);
            // A mix near zero leaves the disc almost white, which the multiply blend turns into no
            // visible change, so the disc is switched off.
            _sepiaT.gameObject.SetActive(sepiaMix > 0.002f);
            SetCol(_warm, new Color(Warm.r, Warm.g, Warm.b, 0.35f * sepiaAmount * strength * BrassTiming.Fade(remaining)));
            SetCol(_tone, new Color(SepiaTone.r, SepiaTone.g, SepiaTone.b,
                Mathf.Clamp01(0.35f * strength * sepiaAmount * BrassTiming.Fade(remaining))));

            // A base glow of 0.12 plus the pulse, all scaled by the fade, so the edge fades out
            // with everything else.
            float edgeGlow = (0.12f + BrassTiming.EdgePulse(elapsed, total)) * fade;
            GameVfx.SetGlow(_edge, EdgeTint, EdgeTint, edgeGlow);
            // When the edge material lacks that emission property, the glow value is written into
            // the colour alpha instead.
            if (_edge != null && !_edge.HasProperty(Props.Id("_EmmisionColor")))
                SetCol(_edge, new Color(EdgeTint.r, EdgeTint.g, EdgeTint.b, edgeGlow));
            // Turns the edge ring 10° per second of the clock time, independent of the cast's
            // timing.
            _edgeT.localRotation = Quaternion.Euler(0f, 0f, now * 10f);
            // The angle is negated, like the marker rotations, so the hand advances in the same
            // direction the markers are laid out.
            _handPivot.localRotation = Quaternion.Euler(0f, 0f, -BrassTiming.HandAngle(elapsed, remaining));
            SetCol(_wedge, new Color(1f, 0.85f, 0.45f, fade));
            SetCol(_lightBand, new Color(Light.r, Light.g, Light.b, 0.18f * fade));
            SetCol(_warmGold, new Color(WarmGold.r, WarmGold.g, WarmGold.b, 0.22f * fade));
            SetCol(_shadeBand, new Color(Shade.r, Shade.g, Shade.b, 0.35f * fade));

            // The impact happens once per cast at 0.3 s. The intro suck stops emitting, and the
            // burst, orbit and sparkles start.
            if (!_impactDone && elapsed >= 0.3f)
            {
                _impactDone = true;
                _suck?.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _burst?.Play();
                _orbit?.Play();
                _sparkles?.Play();
                GrainFeel.Shake(0.4f, 25f, 0.3f, pos, Local);
                GrainFeel.Rumble(0.5f, 0.15f, Local);
            }

            float flash = BrassTiming.Flash(elapsed);
            _flashT.gameObject.SetActive(flash > 0f);
            if (flash > 0f)
            {
                // The flash quad floats 2 units above the zone and faces the main camera. Its size
                // grows from 1.2 to 2.4 as the flash value falls from 1 to 0.
                _flashT.position = pos + Vector3.up * 2f;
                Camera cam = Camera.main;
                if (cam != null)
                    _flashT.rotation = cam.transform.rotation;
                float size = 1.2f + 1.2f * (1f - flash);
                _flashT.localScale = new Vector3(size, size, 1f);
                SetCol(_flash, new Color(FlashCol.r, FlashCol.g, FlashCol.b, flash));
            }

            (float shockR, float shockA) = BrassTiming.Shock(elapsed);
            _shockT.gameObject.SetActive(shockA > 0f);
            if (shockA > 0f)
            {
                // The shock radius is in zone-radius units. The quad's side is its diameter, 2 ×
                // radius × shockR.
                _shockT.localScale = new Vector3(radius * shockR * 2f, radius * shockR * 2f, 1f);
                SetCol(_shock, new Color(1f, 0.88f, 0.55f, shockA * 0.8f));
            }

            int ticks = BrassTiming.Ticks(elapsed, total);
            // Fires every tick not yet played, so ticks that fall inside a single long frame are
            // not lost.
            while (_ticksDone < ticks)
            {
                _ticksDone++;
                GrainFeel.Tick(pos, Local, BrassTiming.FinalTick(remaining));
                _tick?.Play();
            }

            // Emission rates scale with radius / 6. With the code orbit's base of 30, a fade of 1,
            // no release and radius 6, the rate is 30 × 0.4 = 12. The orbit dies off as release
            // approaches 1.
            float release = BrassTiming.ReleaseProgress(remaining);
            Radius(_orbit, 0.45f * dialR);
            Rate(_orbit, _orbitRate * 0.4f * fade * (1f - release) * radius / 6f);
            Radius(_suck, 0.5f * (elapsed < 0.3f ? radius : dialR));
            // The suck emitter starts again once the release phase begins, if it is not already
            // playing.
            if (release > 0f && _suck != null && !_suck.isPlaying)
                _suck.Play();
            Rate(_suck, _suckRate * 0.5f * radius / 6f);
            Radius(_sparkles, 0.97f * dialR);
            Rate(_sparkles, _sparkleRate * 0.5f * fade * radius / 6f);
            Radius(_burst, 0.15f * radius);
            Radius(_tick, dialR);
        }

        /// <summary>
        /// Does not hide the dial. The end glow is queued at a world position, so it keeps drawing
        /// through TickFlashes even after Hide.
        /// </summary>
        public void Ended(Vector3 pos)
        {
            GrainFeel.End(pos, Local);
            GrainFeel.Shake(0.3f, 25f, 0.25f, pos, Local);
            if (Local)
                GrainFeel.Snapshot(false);
            EndFlashes.Add((pos + Vector3.up * 2f, Time.time, Local ? 1f : 0.8f));
            _border?.Ended(pos);
        }

        public void Hide()
        {
            // The border is hidden before the null check on the root, so the border hides even
            // when the root is gone.
            _border?.Hide();
            if (_root == null)
                return;
            if (_playing)
            {
                // The camera snapshot is turned off only if a cast was actually playing, which
                // pairs it with the one turned on in Show.
                StopFx();
                _playing = false;
                if (Local)
                    GrainFeel.Snapshot(false);
            }
            if (_root.activeSelf)
                _root.SetActive(false);
        }

        /// <summary>
        /// The static end-flash pool and its materials are not touched here; they outlive every
        /// instance.
        /// </summary>
        public void Destroy()
        {
            _border?.Destroy();
            if (_root != null)
                UnityEngine.Object.Destroy(_root);
        }

        private void StopFx()
        {
            foreach (ParticleSystem ps in new[] { _orbit, _suck, _burst, _tick, _sparkles })
            {
                if (ps != null)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Shared across all instances and must be driven once per frame with the current
        /// Time.time.
        /// </summary>
        public static void TickFlashes(float now)
        {
            // With no live flashes, every pooled quad is hidden and the material is not created.
            if (EndFlashes.Count == 0)
            {
                foreach (Transform t in FlashPool)
                {
                    if (t != null && t.gameObject.activeSelf)
                        t.gameObject.SetActive(false);
                }
                return;
            }

            _endFlashMat ??= ParticleMat("BrassEndFlash", GameVfx.Texture("ps_circle_soft") ?? SoftDisc(), false, 3010, false);
            // Each new quad gets its own material copy and survives scene loads.
            while (FlashPool.Count < EndFlashes.Count)
            {
                // Each quad has its own copy, so each flash fades on its own.
                UnityEngine.GameObject go = Fx.Primitive(PrimitiveType.Quad, "HourglassMage_EndFlash", null, _endFlashMat != null ? new Material(_endFlashMat) : null);
                UnityEngine.Object.DontDestroyOnLoad(go);
                FlashPool.Add(go.transform);
            }

            Camera cam = Camera.main;
            // Runs back to front so removals do not shift entries still to be checked. After
            // pruning, flash i is drawn by pool quad i.
            for (int i = EndFlashes.Count - 1; i >= 0; i--)
            {
                if (now - EndFlashes[i].start > 0.2f)
                    EndFlashes.RemoveAt(i);
            }
            for (int i = 0; i < FlashPool.Count; i++)
            {
                Transform t = FlashPool[i];
                if (t == null)
                    continue;
                if (i >= EndFlashes.Count)
                {
                    t.gameObject.SetActive(false);
                    continue;
                }
                (Vector3 flashPos, float start, float intensity) = EndFlashes[i];
                // For example, 0.1 s after the start, progress is 0.5, the size is 2.2 and the
                // alpha is 0.5 × intensity.
                float progress = (now - start) / 0.2f;
                t.gameObject.SetActive(true);
                t.position = flashPos;
                if (cam != null)
                    t.rotation = cam.transform.rotation;
                float size = 1.4f + 1.6f * progress;
                t.localScale = new Vector3(size, size, 1f);
                // Writes to the quad's own material copy, so each flash fades on its own.
                SetCol(_endFlashMat != null ? t.GetComponent<MeshRenderer>().sharedMaterial : null, new Color(FlashCol.r, FlashCol.g, FlashCol.b, (1f - progress) * intensity));
            }
        }

        /// <summary>
        /// Culling is turned off where the shader allows it, so the disc shows from either side.
        /// The scale set here is overwritten every frame by Show.
        /// </summary>
        private Transform FlatDisc(string name, SoftDiscMesh disc, Material m, float y)
        {
            if (m != null && m.HasProperty(Props.Id("_Cull")))
                m.SetFloat(Props.Id("_Cull"), 0f);
            Transform t = MeshBuild.Part(_root.transform, name, disc.Mesh, m, new Vector3(0f, y, 0f));
            t.localRotation = Quaternion.Euler(90f, 0f, 0f);
            t.localScale = new Vector3(2f, 2f, 1f);
            return t;
        }

        private Transform FlatQuad(string name, Material m, float size, float y)
        {
            UnityEngine.GameObject go = Fx.Primitive(PrimitiveType.Quad, name, _root.transform, m);
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            go.transform.localScale = new Vector3(size, size, 1f);
            return go.transform;
        }

        /// <summary>
        /// Fills a flat 2D shape into a mesh and places it on the dial, or on the given parent, at
        /// depth z.
        /// </summary>
        private Transform Flat(string name, (float[], int[]) shape, Material m, float z, Transform parent = null)
        {
            Mesh mesh = MeshBuild.New("Brass_" + name);
            MeshBuild.Fill(mesh, shape, 1f);
            return MeshBuild.Part(parent ?? _dial, name, mesh, m, new Vector3(0f, 0f, z));
        }

        /// <summary>
        /// Builds a painted mesh from an extruded solid, passing its inner and outer radii, and
        /// attaches it at depth z.
        /// </summary>
        private void Solid(string name, Solids.Mesh s, Material m, float inner, float outer, Transform parent = null, float z = 0f)
        {
            Mesh mesh = MeshBuild.Painted("Brass_" + name, s, inner, outer, 0.0015f);
            MeshBuild.Part(parent ?? _dial, name, mesh, m, new Vector3(0f, 0f, z));
        }

        /// <summary>
        /// Builds a ring strip of segs quads. Vertex pair i sits at angle 2πi/segs measured from +y
        /// towards +x. The last pair repeats the first position, so the seam has its own UVs. Each
        /// quad is triangles (a, b, d) and (a, d, c).
        /// </summary>
        private static void RadialRing(Mesh mesh, float r0, float r1, float t0, float t1, int segs)
        {
            var verts = new Il2CppStructArray<Vector3>((segs + 1) * 2);
            var uvs = new Il2CppStructArray<Vector2>((segs + 1) * 2);
            var tris = new Il2CppStructArray<int>(segs * 6);
            for (int i = 0; i <= segs; i++)
            {
                float ang = i * Mathf.PI * 2f / segs;
                float s = Mathf.Sin(ang);
                float c = Mathf.Cos(ang);
                verts[i * 2] = new Vector3(s * r0, c * r0, 0f);
                verts[i * 2 + 1] = new Vector3(s * r1, c * r1, 0f);
                // UVs map the ring onto a circle of radius t0 to t1 around the texture centre.
                uvs[i * 2] = new Vector2(0.5f + s * t0, 0.5f + c * t0);
                uvs[i * 2 + 1] = new Vector2(0.5f + s * t1, 0.5f + c * t1);
            }
            for (int i = 0; i < segs; i++)
            {
                int a = i * 2;
                int b = a + 1;
                int c = a + 2;
                int d = a + 3;
                tris[i * 6] = a;
                tris[i * 6 + 1] = b;
                tris[i * 6 + 2] = d;
                tris[i * 6 + 3] = a;
                tris[i * 6 + 4] = d;
                tris[i * 6 + 5] = c;
            }
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
        }

        // The hand's trailing wedge: brightest at the hand, fading out across the sweep.
        private static void GradientWedge(Mesh mesh, float r0, float r1, float degrees, int segs)
        {
            var verts = new Il2CppStructArray<Vector3>((segs + 1) * 2);
            var cols = new Il2CppStructArray<Color32>((segs + 1) * 2);
            var uvs = new Il2CppStructArray<Vector2>((segs + 1) * 2);
            var tris = new Il2CppStructArray<int>(segs * 6);
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                float ang = t * degrees * Mathf.Deg2Rad;
                float s = Mathf.Sin(ang);
                float c = Mathf.Cos(ang);
                // The outer alpha is 63.75 × (1 − t)². It is 64 at the hand, 16 halfway and 0 at
                // the end. The inner vertices get a third of that.
                byte alpha = (byte)Mathf.RoundToInt(63.75f * (1f - t) * (1f - t));
                verts[i * 2] = new Vector3(s * r0, c * r0, 0f);
                verts[i * 2 + 1] = new Vector3(s * r1, c * r1, 0f);
                cols[i * 2] = new Color32(255, 255, 255, (byte)(alpha / 3));
                cols[i * 2 + 1] = new Color32(255, 255, 255, alpha);
                // Every UV points at the texture centre, so the material's texture adds one
                // uniform sample and the shape comes from the vertex alpha.
                uvs[i * 2] = new Vector2(0.5f, 0.5f);
                uvs[i * 2 + 1] = new Vector2(0.5f, 0.5f);
            }
            for (int i = 0; i < segs; i++)
            {
                int a = i * 2;
                int b = a + 1;
                int c = a + 2;
                int d = a + 3;
                tris[i * 6] = a;
                tris[i * 6 + 1] = b;
                tris[i * 6 + 2] = d;
                tris[i * 6 + 3] = a;
                tris[i * 6 + 4] = d;
                tris[i * 6 + 5] = c;
            }
            mesh.vertices = verts;
            mesh.colors32 = cols;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Rotates an arc by −2π × start, with start given in turns. The points are stored as
        /// interleaved x, y pairs.
        /// </summary>
        private static (float[], int[]) ArcFrom(float inner, float outer, float start, float fraction)
        {
            (float[] pts, int[] idx) = Shapes.Arc(inner, outer, fraction, 96);
            double ang = -Math.PI * 2.0 * start;
            float c = (float)Math.Cos(ang);
            float s = (float)Math.Sin(ang);
            for (int i = 0; i < pts.Length; i += 2)
            {
                float x = pts[i];
                float y = pts[i + 1];
                pts[i] = x * c - y * s;
                pts[i + 1] = x * s + y * c;
            }
            return (pts, idx);
        }

        /// <summary>
        /// A five-point marker: a flat top at outer, straight sides for the first 55% of len, then
        /// a point at outer − len. For a major marker, it spans 0.955 down to 0.665.
        /// </summary>
        private static List<(float, float)> Lozenge(float outer, float len, float w)
        {
            return new List<(float, float)>
            {
                (-w / 2f, outer),
                (w / 2f, outer),
                (w / 2f, outer - 0.55f * len),
                (0f, outer - len),
                (-w / 2f, outer - 0.55f * len),
            };
        }

        /// <summary>
        /// The tail sits at −0.16L + 0.04, and the shaft narrows from half-width 0.015 to 0.0075 at
        /// 0.7L. Barbs at 0.8L reach ±0.05, and the tip is at L.
        /// </summary>
        private static List<(float, float)> HandShape(float L)
        {
            return new List<(float, float)>
            {
                (-0.015f, -0.16f * L + 0.04f),
                (0.015f, -0.16f * L + 0.04f),
                (0.0075f, 0.7f * L),
                (0.05f, 0.8f * L),
                (0f, L),
                (-0.05f, 0.8f * L),
                (-0.0075f, 0.7f * L),
            };
        }

        // Pushes every vertex away from the centroid by d.
        private static List<(float, float)> Grow(List<(float, float)> poly, float d)
        {
            // The centre is the plain average of the vertices, not the area centroid. A vertex
            // lying on it is left in place to avoid dividing by zero.
            float cx = 0f;
            float cy = 0f;
            foreach ((float x, float y) in poly)
            {
                cx += x / poly.Count;
                cy += y / poly.Count;
            }
            var grown = new List<(float, float)>();
            foreach ((float x, float y) in poly)
            {
                float dx = x - cx;
                float dy = y - cy;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                grown.Add(len < 1e-06f ? (x, y) : (x + dx / len * d, y + dy / len * d));
            }
            return grown;
        }

        /// <summary>
        /// Positions are stored as flat x, y, z triples. Only x and y are shifted.
        /// </summary>
        private static void Offset(Solids.Mesh m, float dx, float dy)
        {
            for (int i = 0; i < m.Pos.Count; i += 3)
            {
                m.Pos[i] += dx;
                m.Pos[i + 1] += dy;
            }
        }

        /// <summary>
        /// Null materials are ignored. Both colour property names are written when present, so
        /// either shader family picks up the colour.
        /// </summary>
        private static void SetCol(Material m, Color c)
        {
            if (m == null)
                return;
            if (m.HasProperty(Props.Id("_BaseColor")))
                m.SetColor(Props.Id("_BaseColor"), c);
            if (m.HasProperty(Props.Id("_Color")))
                m.SetColor(Props.Id("_Color"), c);
        }

        /// <summary>
        /// Radius is floored at 0.01, and null emitters are skipped.
        /// </summary>
        private static void Radius(ParticleSystem ps, float r)
        {
            if (ps == null)
                return;
            var shape = ps.shape;
            shape.radius = Mathf.Max(0.01f, r);
        }

        /// <summary>
        /// Negative rates are clamped to zero.
        /// </summary>
        private static void Rate(ParticleSystem ps, float rate)
        {
            if (ps == null)
                return;
            var emission = ps.emission;
            emission.rateOverTimeMultiplier = Mathf.Max(0f, rate);
        }

        /// <summary>
        /// Reports one of three states: the template was found, the search has not run yet, or the
        /// search failed and the fallback is in use.
        /// </summary>
        public static string TemplateInfo()
        {
            if (_particleTemplate != null)
                return $"dial template '{_particleTemplate.name}' shader '{(_particleTemplate.shader != null ? _particleTemplate.shader.name : "none")}' queue {_particleTemplate.renderQueue}";
            if (!_searchedTemplate)
                return "dial template: not made yet";
            return "dial template: fallback tint";
        }

        // Clones the game's URP particle material when it is available and sets
        // its blend mode; without it, falls back to a plain tinted material.
        private static Material ParticleMat(string name, Texture tex, bool multiply, int queue, bool alphaBlend = false)
        {
            if (!_searchedTemplate)
            {
                _searchedTemplate = true;
                _particleTemplate = Fx.GlowCardMaterial("HourglassMage_BrassTemplate", null, Color.white, 3000);
                if (_particleTemplate != null && _particleTemplate.shader != null
                    && _particleTemplate.shader.name != "Universal Render Pipeline/Particles/Unlit")
                    _particleTemplate = null;
                ModLog.Info("Last Grain brass: particle template "
                    + (_particleTemplate != null ? _particleTemplate.name : "not found (sepia falls back to a translucent tint)") + ".");
            }
            if (_particleTemplate == null)
                return Fx.TexturedMaterial("HourglassMage_" + name, tex as Texture2D,
                    multiply ? new Color(0.45f, 0.32f, 0.15f, 0.25f) : Color.white, queue);

            Material mat = new Material(_particleTemplate) { name = "HourglassMage_" + name };
            mat.hideFlags = HideFlags.HideAndDontSave;
            // A null texture is replaced with the white texture, so the base map never samples
            // nothing.
            mat.SetTexture(Props.Id("_BaseMap"), tex != null ? tex : Texture2D.whiteTexture);
            mat.SetFloat(Props.Id("_Surface"), 1f);
            mat.SetFloat(Props.Id("_ZWrite"), 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (alphaBlend)
            {
                mat.SetFloat(Props.Id("_Blend"), 0f);
                mat.SetFloat(Props.Id("_SrcBlend"), 5f);
                mat.SetFloat(Props.Id("_DstBlend"), 10f);
                mat.DisableKeyword("_ALPHAMODULATE_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else if (multiply)
            {
                mat.SetFloat(Props.Id("_Blend"), 3f);
                mat.SetFloat(Props.Id("_SrcBlend"), 2f);
                mat.SetFloat(Props.Id("_DstBlend"), 0f);
                mat.EnableKeyword("_ALPHAMODULATE_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else
            {
                mat.SetFloat(Props.Id("_Blend"), 2f);
                mat.SetFloat(Props.Id("_SrcBlend"), 5f);
                mat.SetFloat(Props.Id("_DstBlend"), 1f);
                mat.DisableKeyword("_ALPHAMODULATE_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            mat.renderQueue = queue;
            return mat;
        }

        // A soft-edged disc with mottled value noise in its alpha.
        private static Texture2D NoisyDisc()
        {
            if (_noisyDisc != null)
                return _noisyDisc;
            System.Random rng = new System.Random(23);
            float[] grid = new float[81];
            for (int i = 0; i < grid.Length; i++)
                grid[i] = (float)rng.NextDouble();

            float G(int x, int y) => grid[y % 9 * 9 + x % 9];
            float Noise(float x, float y)
            {
                int ix = (int)x;
                int iy = (int)y;
                float fx = x - ix;
                float fy = y - iy;
                // Smoothstep weights, which remove visible creases at the grid cell edges.
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                return Mathf.Lerp(Mathf.Lerp(G(ix, iy), G(ix + 1, iy), fx),
                    Mathf.Lerp(G(ix, iy + 1), G(ix + 1, iy + 1), fx), fy);
            }

            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "HourglassMage_NoisyDisc" };
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Il2CppStructArray<Color32>(65536);
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Two octaves of noise, weighted 0.65 and 0.35, with different scales and
                    // offsets.
                    float n = 0.65f * Noise(x / 32f, y / 32f) + 0.35f * Noise(x / 11f + 3f, y / 11f + 5f);
                    // The alpha falls to zero across the outer 3% of the radius and is modulated
                    // between 0.7 and 1.0 by the noise. At r = 0.985, the edge factor is 0.5.
                    float a = Mathf.Clamp01((1f - r) / 0.03f) * (0.7f + 0.3f * n);
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return _noisyDisc = tex;
        }

        private static Texture2D RingTex()
        {
            if (_ringTex != null)
                return _ringTex;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "HourglassMage_Ring" };
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Il2CppStructArray<Color32>(16384);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Brightness peaks at r = 0.9 and falls linearly to zero at 0.8 and 1.0. At r
                    // = 0.95, the value is 0.5, stored as 127.
                    byte g = (byte)(Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.1f) * 255f);
                    px[y * 128 + x] = new Color32(g, g, g, g);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return _ringTex = tex;
        }

        private static Texture2D SoftDisc()
        {
            if (_softDisc != null)
                return _softDisc;
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "HourglassMage_SoftDisc" };
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Il2CppStructArray<Color32>(65536);
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The same 3% edge falloff as the noisy disc, with no noise.
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01((1f - r) / 0.03f) * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return _softDisc = tex;
        }
    }
}
