/*
 * Draws a ring-shaped shrine on the ground. It has a ring of jittered stone plates with shading
 * and rim overlays, a glowing gap ring, an outer edge band, an optional copy of the game's magic
 * wall, and, when enabled, twelve tick marks and a turning hand. The constructor builds every part
 * once under a hidden root that survives scene loads, and meshes and the band texture are shared
 * by all instances. Show is called each frame with elapsed and remaining time; it grows the parts
 * in, drives glow from a pulse and tick flashes, and turns the hand. Ended starts a close-out that
 * the static TickEnding must advance each frame; Show cancels it, and Hide leaves it running.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;

namespace SpellBrigadeHourglassMage.Game
{
    /// <summary>
    /// One instance per shrine. The border variant starts its growth Intro seconds late, makes no
    /// GrainFeel calls and never builds strokes.
    /// </summary>
    internal sealed class ShrineVisual : IGrainVisual
    {
        /// <summary>
        /// Several channels exceed 1; Color does not clamp them, so these tints can be brighter
        /// than white wherever the shader passes them through.
        /// </summary>
        private static readonly Color StoneTint = new Color(2.5f, 1.85f, 1f);
        private static readonly Color OwnTint = new Color(0.82f, 0.73f, 0.56f);
        private static readonly Color RimGold = new Color(3.2f, 2.1f, 0.42f);
        private static readonly Color GapTint = new Color(1f, 0.78f, 0.35f);
        private static readonly Color GapGlow = new Color(1.2f, 0.94f, 0.42f);
        private static readonly Color EdgeTint = new Color(1f, 0.8f, 0.36f);
        private static readonly Color EdgeGlow = new Color(2.2f, 1.45f, 0.25f);
        private static readonly Color WallGold1 = new Color(3f, 2.05f, 0.4f);
        private static readonly Color WallGold2 = new Color(1f, 0.68f, 0.1f);
        private static readonly Color CoreTint = new Color(1f, 0.84f, 0.52f);
        private static readonly Color CoreGlow = new Color(0.6f, 0.42f, 0.12f);
        private static readonly Color HaloTint = new Color(1f, 0.74f, 0.25f);
        private static readonly Color HaloGlow = new Color(3f, 2f, 0.4f);
        /// <summary>
        /// UV centres of the albedo windows sampled by plates on the game material, cycled by plate
        /// index (p % 4) and jittered slightly per plate.
        /// </summary>
        private static readonly Vector2[] StoneWindows =
        {
            new Vector2(0.40f, 0.63f), new Vector2(0.69f, 0.55f),
            new Vector2(0.42f, 0.35f), new Vector2(0.70f, 0.38f),
        };

        /// <summary>
        /// Fractions across a plate's angular span, one vertex column each. Index 3 (0.50) is the
        /// column that notched plates pull inward.
        /// </summary>
        private static readonly float[] Cols = { 0f, 0.04f, 0.42f, 0.50f, 0.58f, 0.96f, 1f };
        /// <summary>
        /// Radial fractions from PlateIn outward. Shading keys its bands on these exact values, so
        /// changing one moves or removes a band.
        /// </summary>
        private static readonly float[] Rows = { 0f, 0.07f, 0.16f, 0.78f, 0.85f, 0.90f, 0.94f, 1f };
        /// <summary>
        /// 24 plates give a 15° pitch per slot.
        /// </summary>
        private const int Plates = 24;
        /// <summary>
        /// Inner and outer plate radii in units of the shrine radius; Layout scales them by the
        /// real radius.
        /// </summary>
        private const float PlateIn = 0.958f;
        private const float PlateOut = 1.024f;
        /// <summary>
        /// Size of the albedo window a plate samples, in UV units.
        /// </summary>
        private const float WinU = 0.13f;
        private const float WinV = 0.045f;
        // The game's magic wall — MagicCircleVfxWall.fbx, scale-1 vertex radius 1.025,
        // height 0.891.
        private const float WallMeshRadius = 1.025f;
        private const float WallMeshHeight = 0.891f;
        /// <summary>
        /// For radius 4, Layout sets the wall scale to 0.95·4/1.025 ≈ 3.71, which puts the mesh's
        /// 1.025 rim at 3.8 (0.95·radius). Its height becomes 0.35 world units at full growth,
        /// independent of radius.
        /// </summary>
        private const float WallRadius = 0.95f;
        private const float WallHeight = 0.35f;
        /// <summary>
        /// Seconds for the grow-in, and for the close-out run by TickEnding.
        /// </summary>
        private const float Intro = 0.3f;
        private const float EndTime = 0.5f;
        private const float HandLen = 0.62f;
        private const float HandWidth = 0.2f;
        private const float HubAt = 0.11f;

        /// <summary>
        /// Built by the first constructor that needs them and then reused. _edgeMesh keeps the
        /// radius-dependent widths computed on that first build.
        /// </summary>
        private static Mesh _gameUvPlates, _ownUvPlates, _shadeMesh, _rimMesh, _gapMesh, _edgeMesh;
        private static Texture2D _band;
        /// <summary>
        /// Static, so the part report is logged once per process rather than once per shrine.
        /// </summary>
        private static bool _loggedParts;
        private readonly bool _border;

        private readonly GameObject _root;
        private readonly Transform _plates, _shade, _rim, _gap, _edge, _wall, _hand, _ticks;
        private readonly Material _plateMat, _shadeMat, _rimMat, _gapMat, _edgeMat, _wallMat;
        private readonly Material _tickMat, _tickHalo, _handMat, _handHalo;
        /// <summary>
        /// True once the start feedback has fired for the current run. A rewind or Hide clears it,
        /// and the next Show fires the feedback again.
        /// </summary>
        private bool _playing;
        private bool _loggedWall;
        // Tick notes are clock beats: scrubbing back re-arms them.
        private int _ticksDone;
        /// <summary>
        /// Last elapsed time seen by Show, used to detect a rewind.
        /// </summary>
        private float _lastT;
        /// <summary>
        /// A non-local shrine runs at 0.8 of the configured intensity and never touches the
        /// snapshot.
        /// </summary>
        public bool Local = true;
        /// <summary>
        /// _radius is kept for TickEnding, which gets no radius of its own. A negative _endAt means
        /// no close-out is running.
        /// </summary>
        private float _radius = 1f, _endAt = -1f;
        /// <summary>
        /// Starting far in the past makes the tick flash exp(-(now+10)·6) effectively zero until
        /// the first tick fires.
        /// </summary>
        private float _tickAt = -10f;

        /// <summary>
        /// Stacks the flat layers by height offset and render queue: edge 0.025/2499, gap
        /// 0.020/2501, plates 0.035, shade 0.040/2503, rim 0.045/2504, strokes 2505–2508, wall
        /// 3002. Any part whose material can't be made is left out, and its transform stays null.
        /// Every later step checks for that null.
        /// </summary>
        public ShrineVisual(bool border = false)
        {
            _border = border;
            _root = new GameObject(border ? "HourglassMage_LastGrainBorder" : "HourglassMage_LastGrainShrine");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            if (_band == null) _band = Band();
            _gapMat = GameVfx.Glow("ShrineGap", _band, GapTint, GapGlow, 2501, false);
            // 0.938–1.039 spans slightly past the plates (0.958–1.024), so the gap glow shows on
            // both sides of them.
            if (_gapMesh == null) _gapMesh = Annulus(0.938f, 1.039f);
            if (_gapMat != null)
                _gap = MeshBuild.Part(_root.transform, "Gap", _gapMesh, _gapMat, new Vector3(0f, 0.020f, 0f));

            // Plates use a copy of the game's MagicCircle material only when both the material and
            // its _BaseMap texture are found. The copy samples small windows of that albedo
            // through the game-UV mesh. Otherwise a file texture is used with plain 0–1 UVs per
            // plate. Two cached meshes exist because the UVs differ.
            Material game = GameVfx.FindMaterial("Shader Graphs/MagicCircle", "MagicCircle_");
            Texture gameAlbedo = game != null && game.HasProperty(Props.Id("_BaseMap"))
                ? game.GetTexture(Props.Id("_BaseMap")) : null;
            string platesFrom;
            if (game != null && gameAlbedo != null)
            {
                _plateMat = new Material(game) { name = "HourglassMage_ShrinePlates", hideFlags = HideFlags.HideAndDontSave };
                SetColor(_plateMat, "_BaseColor", StoneTint);
                SetColor(_plateMat, "_Color", StoneTint);
                // Emission and the intensity override are zeroed so the copy shows only the tinted
                // albedo.
                SetColor(_plateMat, "_EmissionColor", Color.black);
                SetFloat(_plateMat, "_IntensityOverWrite", 0f);
                if (_gameUvPlates == null) _gameUvPlates = PlateGrid("HourglassMage_ShrinePlates", true, out _);
                _plates = MeshBuild.Part(_root.transform, "Plates", _gameUvPlates, _plateMat, new Vector3(0f, 0.035f, 0f));
                platesFrom = "the game's MagicCircle material, albedo '" + gameAlbedo.name + "' from memory";
            }
            else
            {
                _plateMat = Fx.TexturedMaterial("HourglassMage_ShrinePlatesFallback",
                    TextureFiles.Texture("ShrinePlate.png", true, TextureWrapMode.Clamp), OwnTint, 2000);
                if (_ownUvPlates == null) _ownUvPlates = PlateGrid("HourglassMage_ShrinePlatesOwn", false, out _);
                _plates = MeshBuild.Part(_root.transform, "Plates", _ownUvPlates, _plateMat, new Vector3(0f, 0.035f, 0f));
                platesFrom = "FALLBACK ShrinePlate.png (no MagicCircle material or albedo in memory)";
            }

            // Same plate geometry, but coloured per vertex by Shading and drawn with an untextured
            // white material whose alpha Show sets to grow.
            if (_shadeMesh == null) _shadeMesh = PlateGrid("HourglassMage_ShrineShade", false, out _, Shading);
            _shadeMat = Fx.TexturedMaterial("HourglassMage_ShrineShade", null, Color.white, 2503);
            if (_shadeMat != null)
                _shade = MeshBuild.Part(_root.transform, "Shade", _shadeMesh, _shadeMat, new Vector3(0f, 0.040f, 0f));

            // Rim colours come from Rim. The mesh is always built, but it is only attached when
            // ShrinePlateRim is enabled.
            if (_rimMesh == null) _rimMesh = PlateGrid("HourglassMage_ShrineRim", false, out _, Rim);
            _rimMat = Fx.TexturedMaterial("HourglassMage_ShrineRim", null, RimGold, 2504);
            // The rim sits at 0.045, just above the shade at 0.040.
            if (_rimMat != null && ModConfig.ShrinePlateRim.Value)
                _rim = MeshBuild.Part(_root.transform, "Rim", _rimMesh, _rimMat, new Vector3(0f, 0.045f, 0f));

            _edgeMat = GameVfx.Glow("ShrineEdge", GameVfx.Texture("MagicCircleEdge"), EdgeTint, EdgeGlow, 2499, true);
            // Radius is clamped to at least 1 and offsets are divided by it, because Layout later
            // multiplies by the radius. For radius 5 the edge runs from 1.034 to 1.084 in local
            // units, which is 5.17 to 5.42 in the world: a 0.05 gap and a 0.25-wide band.
            float radius = Mathf.Max(1f, ModConfig.Radius.Value);
            float edgeIn = PlateOut + 0.05f / radius;
            if (_edgeMesh == null) _edgeMesh = BandRing(edgeIn, edgeIn + 0.25f / radius, 0.31f, 0.41f);
            if (_edgeMat != null)
                _edge = MeshBuild.Part(_root.transform, "Edge", _edgeMesh, _edgeMat, new Vector3(0f, 0.025f, 0f));

            // The wall appears only when both the game mesh and the MagicCone material are found,
            // and it is recoloured gold on its own material copy.
            Mesh wallMesh = GameVfx.FindMesh("MagicCircleVfxWall");
            Material cone = GameVfx.FindMaterial("Shader Graphs/MagicCone", "MagicCircleVfxWall");
            if (wallMesh != null && cone != null)
            {
                _wallMat = new Material(cone) { name = "HourglassMage_ShrineWall", hideFlags = HideFlags.HideAndDontSave };
                SetColor(_wallMat, "_Color1", WallGold1);
                SetColor(_wallMat, "_Color2", WallGold2);
                _wallMat.renderQueue = 3002;
                _wall = MeshBuild.Part(_root.transform, "Wall", wallMesh, _wallMat, Vector3.zero);
            }
            // Twelve marks, 30° apart. Each mark is a halo quad with a stroke quad just above it,
            // and the hand uses the same layering. Halo materials may be null; FlatQuad then skips
            // that layer.
            if (!border && ModConfig.ShrineStrokes.Value)
            {
                _tickHalo = GameVfx.Glow("ShrineTickHalo", TextureFiles.Texture("ShrineTickGlow.png", true, TextureWrapMode.Clamp), HaloTint, HaloGlow, 2505, false);
                _tickMat = GameVfx.Glow("ShrineTick", TextureFiles.Texture("ShrineTick.png", true, TextureWrapMode.Clamp), CoreTint, CoreGlow, 2506, false);
                _handHalo = GameVfx.Glow("ShrineHandHalo", TextureFiles.Texture("ShrineHandGlow.png", true, TextureWrapMode.Clamp), HaloTint, HaloGlow, 2507, false);
                _handMat = GameVfx.Glow("ShrineHand", TextureFiles.Texture("ShrineHand.png", true, TextureWrapMode.Clamp), CoreTint, CoreGlow, 2508, false);
                if (_tickMat != null)
                {
                    _ticks = new GameObject("Ticks").transform;
                    _ticks.SetParent(_root.transform, false);
                    for (var i = 0; i < 12; i++)
                    {
                        var mark = new GameObject("Tick" + i).transform;
                        mark.SetParent(_ticks, false);
                        mark.localRotation = Quaternion.Euler(0f, i * 30f, 0f);
                        FlatQuad(mark, "Halo", _tickHalo, 0.055f);
                        FlatQuad(mark, "Stroke", _tickMat, 0.065f);
                    }
                }
                if (_handMat != null)
                {
                    _hand = new GameObject("Hand").transform;
                    _hand.SetParent(_root.transform, false);
                    FlatQuad(_hand, "Halo", _handHalo, 0.075f);
                    FlatQuad(_hand, "Stroke", _handMat, 0.085f);
                }
            }
            if (!_loggedParts)
            {
                _loggedParts = true;
                ModLog.Info($"Last Grain shrine {(border ? "border (around the brass dial)" : "(alone)")}: plates"
                    + $" {platesFrom}, shading {(_shade != null ? "yes" : "MISSING")}, "
                    + $"rim {(_rim != null ? "yes" : "MISSING")}, gap glow {(_gap != null ? "yes" : "MISSING")}, edge {(_edge != null ? "yes" : "MISSING")}, "
                    + $"wall {(_wall != null ? "game MagicCone" : "MISSING")}, strokes {(_ticks != null ? "yes" : "no")}.");
            }
            // Stays hidden until the first Show.
            _root.SetActive(false);
        }

        public bool Alive => _root != null;

        /// <summary>
        /// end is elapsed plus remaining, i.e. the run's total length. It drives the hand's turn,
        /// while remaining itself goes to FinalTick.
        /// </summary>
        public void Show(Vector3 pos, float radius, float elapsed, float remaining, float now)
        {
            if (_root == null) return;
            // A Show that arrives during the close-out cancels it and resumes normal drawing.
            if (_endAt >= 0f) CancelEnd();
            if (!_root.activeSelf) _root.SetActive(true);

            float t = elapsed, total = remaining;
            float end = t + total;
            _root.transform.position = pos;
            _radius = radius;

            // Going back more than 0.05 s counts as a restart. For example, _lastT 2.0 and t 1.9
            // restarts, but t 1.97 does not. A restart re-fires the start feedback and re-arms the
            // ticks.
            if (_playing && t < _lastT - 0.05f) _playing = false;
            _lastT = t;
            if (!_playing)
            {
                _playing = true;
                _ticksDone = 0;
                if (!_border)
                {
                    GrainFeel.Activation(pos, Local);
                    GrainFeel.Shake(0.3f, 25f, 0.25f, pos, Local);
                    if (Local) GrainFeel.Snapshot(true);
                }
            }
            // Catches up one step at a time, so if several ticks passed in one frame each still
            // fires its feedback once. Every tick also restarts the flash.
            int ticks = BrassTiming.Ticks(t, end);
            while (_ticksDone < ticks)
            {
                _ticksDone++;
                _tickAt = now;
                if (!_border) GrainFeel.Tick(pos, Local, BrassTiming.FinalTick(total));
            }

            float a = ModConfig.BubbleIntensity.Value * (Local ? 1f : 0.8f);
            // The normal shrine eases in over 0 to 0.3 s, and the border over 0.3 to 0.6 s. The
            // root is switched off whenever grow is at or below 0.001.
            float grow = _border ? BrassTiming.EaseOut((t - Intro) / Intro) : BrassTiming.EaseOut(t / Intro);
            _root.SetActive(grow > 0.001f);
            Layout(radius, grow, 1f);
            // The flash decays as exp(-6·seconds since the tick): about 0.55 after 0.1 s and 0.05
            // after 0.5 s.
            float tick = Mathf.Exp(-(now - _tickAt) * 6f);
            // A one-second pulse between 0 and 1.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f);
            GameVfx.SetGlow(_gapMat, GapTint, GapGlow, (0.45f + 0.35f * pulse + 0.2f * tick) * grow * a);
            // A one-shot boost over the first Intro seconds of the part's own window, falling
            // linearly from 1 to 0. At t = 0.15 on the normal shrine, swell is 0.5, which adds 2
            // to the rim factor.
            float windowed = t - (_border ? Intro : 0f);
            float swell = windowed >= 0 && windowed < Intro ? 1f - windowed / Intro : 0f;
            Fx.SetColor(_rimMat, RimGold * ((0.55f + 0.45f * pulse + 0.6f * tick + 4f * swell) * grow * a));
            Fx.SetColor(_shadeMat, new Color(1f, 1f, 1f, grow));
            GameVfx.SetGlow(_edgeMat, EdgeTint, EdgeGlow, (0.35f + 0.06f * pulse + 0.12f * tick + 1.2f * swell) * grow * a);
            SetFloat(_wallMat, "_alpha", grow * a);
            GameVfx.SetGlow(_tickHalo, HaloTint, HaloGlow, (0.45f + 0.25f * pulse + 0.3f * tick) * grow * a);
            GameVfx.SetGlow(_tickMat, CoreTint, CoreGlow, grow * a);
            GameVfx.SetGlow(_handHalo, HaloTint, HaloGlow, (0.55f + 0.25f * pulse) * grow * a);
            GameVfx.SetGlow(_handMat, CoreTint, CoreGlow, grow * a);
            if (_hand != null)
                _hand.localRotation = Quaternion.Euler(0f, -360f * Mathf.Clamp01(t / Mathf.Max(0.01f, end)), 0f);

            // A one-time per-instance diagnostic, taken once the wall should have grown in.
            if (!_loggedWall && t > 0.8f)
            {
                _loggedWall = true;
                var r = _wall != null ? _wall.GetComponent<MeshRenderer>() : null;
                ModLog.Info(r == null
                    ? "Last Grain shrine wall: not built (the game's MagicCircleVfxWall mesh or MagicCone material wasn't in memory)."
                    : $"Last Grain shrine wall: renderer enabled {r.enabled}, active {r.gameObject.activeInHierarchy}, " +
                      $"bounds {r.bounds.center} size {r.bounds.size}, " +
                      $"queue {(_wallMat != null ? _wallMat.renderQueue : -1)}, " +
                      $"_alpha {(_wallMat != null && _wallMat.HasProperty(Props.Id("_alpha")) ? _wallMat.GetFloat(Props.Id("_alpha")) : -1f):0.##}.");
            }
        }

        /// <summary>
        /// wall is the close factor from TickEnding and is 1 from Show. The flat layers grow from
        /// 0.92 to 1.0 of the radius; their Y scale stays 1.
        /// </summary>
        private void Layout(float radius, float grow, float wall)
        {
            float plateScale = radius * (0.92f + 0.08f * grow);
            foreach (var t in new[] { _plates, _shade, _rim, _gap, _edge })
                if (t != null) t.localScale = new Vector3(plateScale, 1f, plateScale);
            if (_wall != null)
            {
                float wallScale = WallRadius * radius / WallMeshRadius;
                _wall.localScale = new Vector3(wallScale,
                    Mathf.Max(0.001f, WallHeight / WallMeshHeight * grow * wall), wallScale);
            }
            // Every third mark (0, 3, 6, 9) is major: twice as long and starting further in (0.74
            // versus 0.80 of the radius). The marks appear one after another as grow rises. Mark 0
            // reaches full size at grow 0.625 and mark 11 at (1+0.55)/1.6 ≈ 0.97.
            if (_ticks != null)
            {
                for (var i = 0; i < _ticks.childCount; i++)
                {
                    var mark = _ticks.GetChild(i);
                    bool major = i % 3 == 0;
                    float len = (major ? 0.24f : 0.12f) * radius;
                    float width = 0.135f * radius;
                    float show = Mathf.Clamp01(grow * 1.6f - i * 0.05f);
                    float inner = (0.86f - (major ? 0.12f : 0.06f)) * radius;
                    for (var k = 0; k < mark.childCount; k++)
                    {
                        var layer = mark.GetChild(k);
                        layer.localPosition = new Vector3(0f, layer.localPosition.y, inner);
                        // The quads lie flat, so their Y scale runs outward along the mark.
                        layer.localScale = new Vector3(width * show, len * show, 1f);
                    }
                }
            }
            if (_hand != null)
            {
                float len = HandLen * radius * grow;
                for (var k = 0; k < _hand.childCount; k++)
                {
                    var layer = _hand.GetChild(k);
                    // Centred at 0.39 of its length, the hand spans from -0.11·len to 0.89·len, so
                    // a short tail crosses the centre.
                    layer.localPosition = new Vector3(0f, layer.localPosition.y, len * 0.39f);
                    layer.localScale = new Vector3(HandWidth * radius, Mathf.Max(0.001f, len), 1f);
                }
            }
        }

        /// <summary>
        /// Fires the end feedback unless this is the border, then registers the close-out. The
        /// Contains check keeps a repeated Ended from adding the shrine twice.
        /// </summary>
        public void Ended(Vector3 pos)
        {
            if (!_border)
            {
                GrainFeel.End(pos, Local);
                GrainFeel.Shake(0.3f, 25f, 0.25f, pos, Local);
                if (Local) GrainFeel.Snapshot(false);
            }
            _endAt = Time.time;
            if (!Ending.Contains(this)) Ending.Add(this);
        }

        /// <summary>
        /// Restores the snapshot only if a local run was playing. During a close-out it returns
        /// before deactivating, so TickEnding can finish.
        /// </summary>
        public void Hide()
        {
            if (_root == null) return;
            if (_playing)
            {
                _playing = false;
                if (Local && !_border) GrainFeel.Snapshot(false);
            }
            if (_endAt >= 0f) return;                   // the end animation owns the shrine; don't cut it
            if (_root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// Leaves the Ending list first so TickEnding stops touching this shrine. The shared static
        /// meshes and band texture are kept for other instances.
        /// </summary>
        public void Destroy()
        {
            Ending.Remove(this);
            // The materials are this shrine's own copies (HideAndDontSave), which destroying the
            // root leaves behind.
            foreach (var m in new[] { _plateMat, _shadeMat, _rimMat, _gapMat, _edgeMat, _wallMat })
                if (m != null) UnityEngine.Object.Destroy(m);
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private void CancelEnd()
        {
            _endAt = -1f;
            Ending.Remove(this);
        }

        /// <summary>
        /// Shrines currently in their close-out, advanced by TickEnding.
        /// </summary>
        private static readonly List<ShrineVisual> Ending = new List<ShrineVisual>();

        /// <summary>
        /// Must run every frame while shrines are closing. It walks backwards so RemoveAt doesn't
        /// skip entries. u goes from 0 to 1 over EndTime, and at 1 the shrine is hidden and
        /// removed.
        /// </summary>
        public static void TickEnding(float now)
        {
            for (var i = Ending.Count - 1; i >= 0; i--)
            {
                var s = Ending[i];
                if (s._root == null) { Ending.RemoveAt(i); continue; }
                float u = (now - s._endAt) / EndTime;
                if (u >= 1f) { s._endAt = -1f; s._root.SetActive(false); Ending.RemoveAt(i); continue; }
                if (!s._root.activeSelf) s._root.SetActive(true);
                float a = ModConfig.BubbleIntensity.Value * (s.Local ? 1f : 0.8f);
                // The wall collapses over the first half of the close-out (u/0.5 reaches 1 at 0.25
                // s). Layout runs at grow 1, so the plates, ticks and hand keep full size.
                float close = 1f - BrassTiming.EaseOut(u / 0.5f);
                s.Layout(s._radius, 1f, close);
                // Rises to 1 at u = 0.15, then falls to 0 at u = 1. At u = 0.5 it is 1 - 0.35/0.85
                // ≈ 0.59.
                float flash = u < 0.15f ? u / 0.15f : 1f - (u - 0.15f) / 0.85f;
                Fx.SetColor(s._rimMat, RimGold * ((1f + 2.5f * flash) * (1f - u) * a));
                Fx.SetColor(s._shadeMat, new Color(1f, 1f, 1f, 1f - u));
                GameVfx.SetGlow(s._gapMat, Color.white, GapGlow * 2f, Mathf.Clamp01(0.6f + 0.4f * flash) * (1f - u) * a);
                GameVfx.SetGlow(s._edgeMat, Color.Lerp(EdgeTint, Color.white, 0.5f), EdgeGlow * 2f, Mathf.Clamp01(0.5f + 0.4f * flash) * (1f - u * u) * a);
                GameVfx.SetGlow(s._tickHalo, HaloTint, HaloGlow, (0.6f + 0.4f * flash) * (1f - u) * a);
                GameVfx.SetGlow(s._tickMat, CoreTint, CoreGlow, (1f - u) * a);
                GameVfx.SetGlow(s._handHalo, HaloTint, HaloGlow, (1f - u) * a);
                GameVfx.SetGlow(s._handMat, CoreTint, CoreGlow, (1f - u) * a);
                SetFloat(s._wallMat, "_alpha", close * a);
                // Holds at 1 until u = 0.7, then squashes the plates' Y scale down to 0.001 by the
                // end.
                float drop = u < 0.7f ? 1f : 1f - (u - 0.7f) / 0.3f;
                if (s._plates != null)
                    s._plates.localScale = new Vector3(s._plates.localScale.x, Mathf.Max(0.001f, drop), s._plates.localScale.z);
            }
        }

        /// <summary>
        /// p is the plate index, b the plate's random shear (-0.1 to 0.1), u the column fraction
        /// and v the row fraction. Dark bands sit at the inner row (alpha 70) and outer row (80),
        /// with softer bands near each end. A light line sits at row 0.85 (alpha 120), and the side
        /// columns are dark. The remaining vertices tint by shear: shear 0.06 gives warm white at
        /// alpha 15, shear -0.06 gives black at alpha 15.
        /// </summary>
        private static Color32 Shading(int p, float b, float u, float v)
        {
            if (v <= 0.0001f) return new Color32(60, 36, 10, 70);
            if (v < 0.1f) return new Color32(60, 36, 10, 30);
            if (Math.Abs(v - 0.85f) < 0.03f) return new Color32(255, 246, 214, 120);
            if (v > 0.99f) return new Color32(60, 36, 10, 80);
            if (v > 0.88f) return new Color32(60, 36, 10, 35);
            if (u < 0.05f || u > 0.95f) return new Color32(60, 36, 10, 25);
            return b < 0f ? new Color32(0, 0, 0, (byte)(-b * 255f)) : new Color32(255, 240, 200, (byte)(b * 255f));
        }

        private static Color32 Rim(int p, float b, float u, float v)
        {
            // Mostly an outline: the bands at both ends of each plate and its vertical edges.
            bool onEdge = v <= 0.0001f || v >= 0.9999f || u <= 0.0001f || u >= 0.9999f;
            return new Color32(255, 255, 255, (byte)(onEdge ? 255 : 0));
        }

        /// <summary>
        /// Builds 24 plates, each a 7×8 vertex grid stored column by column (index c·h + r), which
        /// the triangle loop depends on. The fixed seed and the fixed order of draws (taken even
        /// when gameUv is false) give every mesh built here the same layout. That is why the shade
        /// and rim meshes line up vertex for vertex with the plates.
        /// </summary>
        private static Mesh PlateGrid(string name, bool gameUv, out int vertices,
            Func<int, float, float, float, Color32> colour = null)
        {
            var rng = new System.Random(1907);
            int w = Cols.Length, h = Rows.Length;
            int total = Plates * w * h;
            var verts = new Il2CppStructArray<Vector3>(total);
            var norms = new Il2CppStructArray<Vector3>(total);
            var tans = new Il2CppStructArray<Vector4>(total);
            var uvs = new Il2CppStructArray<Vector2>(total);
            var cols = colour == null ? null : new Il2CppStructArray<Color32>(total);
            var tris = new Il2CppStructArray<int>(Plates * (w - 1) * (h - 1) * 6);
            const float pitch = 360f / Plates;
            int vi = 0, ti = 0;
            for (int p = 0; p < Plates; p++)
            {
                // The plates chip with uneven segment jitter.
                float seg = 0.76f * (1f + (float)(rng.NextDouble() * 0.5 - 0.25));
                float center = p * pitch + pitch / 2f + (float)(rng.NextDouble() * 2 - 1);
                float shear = (float)(rng.NextDouble() * 0.2 - 0.1);
                var window = StoneWindows[p % StoneWindows.Length]
                    + new Vector2((float)(rng.NextDouble() * 0.04 - 0.02), (float)(rng.NextDouble() * 0.03 - 0.015));
                float a0 = center - pitch * seg / 2f, a1 = center + pitch * seg / 2f;
                // Every third plate has its middle column pulled in to 0.9976. There height tops
                // out at (0.9976-0.958)/0.066 = 0.6, so the texture is cut short rather than
                // squeezed.
                bool notched = p % 3 == 0;
                int baseVi = vi;
                for (int c = 0; c < w; c++)
                {
                    float sin = Mathf.Sin((a0 + (a1 - a0) * Cols[c]) * Mathf.Deg2Rad);
                    float cos = Mathf.Cos((a0 + (a1 - a0) * Cols[c]) * Mathf.Deg2Rad);
                    float kink = notched && c == 3 ? 0.9976f : PlateOut;
                    // The tangent points the same way the vertices fan, along every Cols boundary.
                    var tan = new Vector4(cos, 0f, -sin, 1f);
                    for (int r = 0; r < h; r++)
                    {
                        float u = PlateIn + (kink - PlateIn) * Rows[r], height = (u - PlateIn) / (PlateOut - PlateIn);
                        verts[vi] = new Vector3(sin * u, 0f, cos * u);
                        // Game UVs map the plate into a WinU×WinV window around its jittered
                        // StoneWindow centre. Own UVs run 0–1 across and outward.
                        uvs[vi] = gameUv
                            ? new Vector2(window.x + (Cols[c] - 0.5f) * WinU, window.y + (height - 0.5f) * WinV)
                            : new Vector2(Cols[c], height);
                        norms[vi] = Vector3.up;
                        tans[vi] = tan;
                        if (cols != null) cols[vi] = colour(p, shear, Cols[c], Rows[r]);
                        vi++;
                    }
                }
                for (int c = 0; c < w - 1; c++)
                    for (int r = 0; r < h - 1; r++)
                    {
                        // Two triangles per grid cell; both keep the winding v0, v1, v2.
                        int v0 = baseVi + c * h + r, v1 = v0 + 1, v2 = v0 + h, v3 = v2 + 1;
                        tris[ti++] = v0; tris[ti++] = v1; tris[ti++] = v2;
                        tris[ti++] = v2; tris[ti++] = v1; tris[ti++] = v3;
                    }
            }
            var mesh = MeshBuild.New(name);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.tangents = tans;
            mesh.uv = uvs;
            if (cols != null) mesh.colors32 = cols;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            vertices = vi;
            return mesh;
        }

        /// <summary>
        /// Lays the quad flat in the parent's XZ plane at height y, and skips the layer when its
        /// material is missing.
        /// </summary>
        private static void FlatQuad(Transform parent, string name, Material m, float y)
        {
            if (m == null) return;
            var quad = Fx.Primitive(PrimitiveType.Quad, name, parent, m);
            quad.transform.localPosition = new Vector3(0f, y, 0f);
            quad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }

        /// <summary>
        /// Properties the shader lacks, and null materials, are skipped silently, so one call works
        /// across the different shaders.
        /// </summary>
        private static void SetFloat(Material m, string p, float v)
        {
            if (m != null && m.HasProperty(Props.Id(p))) m.SetFloat(Props.Id(p), v);
        }

        private static void SetColor(Material m, string p, Color c)
        {
            if (m != null && m.HasProperty(Props.Id(p))) m.SetColor(Props.Id(p), c);
        }

        /// <summary>
        /// 96 segments, with the seam vertex duplicated so U runs 0 to 1 around the ring. V is 0 on
        /// the inner edge and 1 on the outer, so the Band texture's profile peaks midway across the
        /// ring.
        /// </summary>
        private static Mesh Annulus(float r0, float r1)
        {
            const int segs = 96;
            var v = new Il2CppStructArray<Vector3>((segs + 1) * 2);
            var u = new Il2CppStructArray<Vector2>((segs + 1) * 2);
            var t = new Il2CppStructArray<int>(segs * 6);
            for (var i = 0; i <= segs; i++)
            {
                float a = Mathf.PI * 2f * i / segs;
                float sin = Mathf.Sin(a), cos = Mathf.Cos(a);
                v[i * 2] = new Vector3(sin * r0, 0f, cos * r0);
                v[i * 2 + 1] = new Vector3(sin * r1, 0f, cos * r1);
                u[i * 2] = new Vector2((float)i / segs, 0f);
                u[i * 2 + 1] = new Vector2((float)i / segs, 1f);
            }
            int j = 0;
            for (var i = 0; i < segs; i++)
            {
                int k = i * 2;
                t[j++] = k; t[j++] = k + 1; t[j++] = k + 2;
                t[j++] = k + 2; t[j++] = k + 1; t[j++] = k + 3;
            }
            var mesh = MeshBuild.New("HourglassMage_ShrineGap");
            mesh.vertices = v;
            mesh.uv = u;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// UVs map a polar ring of the texture, between radii t0 and t1 around its centre, onto the
        /// mesh. This follows a circular texture's band around the loop.
        /// </summary>
        private static Mesh BandRing(float r0, float r1, float t0, float t1)
        {
            const int segs = 128;
            var v = new Il2CppStructArray<Vector3>((segs + 1) * 2);
            var u = new Il2CppStructArray<Vector2>((segs + 1) * 2);
            var t = new Il2CppStructArray<int>(segs * 6);
            for (var i = 0; i <= segs; i++)
            {
                float a = Mathf.PI * 2f * i / segs;
                float sin = Mathf.Sin(a), cos = Mathf.Cos(a);
                v[i * 2] = new Vector3(sin * r0, 0f, cos * r0);
                v[i * 2 + 1] = new Vector3(sin * r1, 0f, cos * r1);
                u[i * 2] = new Vector2(0.5f + sin * t0, 0.5f + cos * t0);
                u[i * 2 + 1] = new Vector2(0.5f + sin * t1, 0.5f + cos * t1);
            }
            int j = 0;
            for (var i = 0; i < segs; i++)
            {
                int k = i * 2;
                t[j++] = k; t[j++] = k + 1; t[j++] = k + 2;
                t[j++] = k + 2; t[j++] = k + 1; t[j++] = k + 3;
            }
            var mesh = MeshBuild.New("HourglassMage_ShrineEdge");
            mesh.vertices = v;
            mesh.uv = u;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A 4×64 white texture whose alpha follows (1-q²)² along its height. It is about 0 at both
        /// ends (q ≈ ±0.98) and about 255 at the middle.
        /// </summary>
        private static Texture2D Band()
        {
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false)
            {
                name = "HourglassMage_ShrineBand",
            };
            var pixels = new Il2CppStructArray<Color32>(256);
            for (int i = 0; i < 64; i++)
            {
                float q = (i + 0.5f) / 64f * 2f - 1f;
                byte a = (byte)(255f * Mathf.Clamp01(1f - q * q) * Mathf.Clamp01(1f - q * q));
                for (int k = 0; k < 4; k++)
                    pixels[i * 4 + k] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(pixels);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
    }
}
