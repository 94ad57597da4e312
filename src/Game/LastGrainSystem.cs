using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using UnityEngine.InputSystem;
using SpellBrigadeHourglassMage.Core;

namespace SpellBrigadeHourglassMage.Game
{
    internal static class LastGrainSystem
    {
        // All Last Grain state lives here: one tracked entry per client, its grain machine, its slowed
        // enemies and its bubble visual. The keys are client ids and nothing in here assumes the local one.
        private sealed class Tracked
        {
            public readonly LastGrainState State;
            public GameplayPlayer Player;
            public IGrainVisual Bubble;
            public bool Local;
            public bool Seen;
            public ulong Id;
            public Vector3 LastPos;                 // where the bubble was last shown, for its ending
            /// <summary>
            /// Each tracked client owns a distinct token, so two bubbles covering one enemy keep
            /// separate slow stacks and removing one leaves the other in place.
            /// </summary>
            public readonly Il2CppSystem.Object Token = new Il2CppSystem.Object();   // which buff owns each slow
            public readonly Membership<nint> Slowed = new Membership<nint>();
            public readonly Dictionary<nint, NetworkBehaviourWithSlowDown> Refs = new Dictionary<nint, NetworkBehaviourWithSlowDown>();
            public Tracked(LastGrainSettings s) { State = new LastGrainState(s); }
        }

        private static readonly Dictionary<ulong, Tracked> Players = new Dictionary<ulong, Tracked>();
        /// <summary>
        /// Shared by all tracked clients, keyed by the enemy's native pointer.
        /// </summary>
        private static readonly Dictionary<nint, NetworkBehaviourWithSlowDown[]> SlowablesByEnemy = new Dictionary<nint, NetworkBehaviourWithSlowDown[]>();
        private static LastGrainSettings _settings = new LastGrainSettings();
        // World centres of every live bubble this frame. The enemy marking loop reads this instead of asking
        // the grain state.
        public static readonly List<Vector2> ActiveCenters = new List<Vector2>();
        public static float Radius => _settings.Radius;
        // The local player's tracked state, or null on a client this system has not seen.
        public static LastGrainState LocalState { get; private set; }
        public static float SpeedMultiplier => _settings.SpeedMultiplier;
        // Fired once per Last Grain as it ends, with whose bubble it was and where that bubble stopped.
        public static event Action<ulong, Vector3> LastGrainEnded;

        /// <summary>
        /// Shared by all bubbles, so an enemy inside two bubbles gets one effect.
        /// </summary>
        private static readonly Membership<nint> Marked = new Membership<nint>();
        private static readonly List<nint> SlowBuf = new List<nint>();
        private static readonly List<nint> MarkBuf = new List<nint>();
        private static readonly Dictionary<nint, Enemy> MarkByPtr = new Dictionary<nint, Enemy>();
        private static readonly List<Enemy> LitBuf = new List<Enemy>();
        // The "FeetMotes" child of each effect, looked up once.
        private static readonly Dictionary<nint, Transform> FeetOf = new Dictionary<nint, Transform>();
        private static readonly Dictionary<nint, ParticleSystem> MarkFx = new Dictionary<nint, ParticleSystem>();
        private static readonly Stack<ParticleSystem> FxPool = new Stack<ParticleSystem>();
        // The material copies each bundle effect was given. An effect that dies with its enemy leaves
        // them behind, so they are destroyed once the effect is found gone.
        private static readonly List<(ParticleSystem Fx, List<Material> Mats)> FxMaterials = new List<(ParticleSystem, List<Material>)>();
        private static readonly Color SepiaSand = new Color(0.93f, 0.76f, 0.45f, 1f);
        private static GameObject _fxHolder;
        private static ParticleSystem _checkFx;     // one particle system we inspect a second after attaching it to an enemy, to verify it can draw
        private static float _checkAt;
        private static bool _checked;
        private static nint _savedFor;

        // A palette colour scaled by k, each channel clamped to 1, fully opaque.
        internal static Color Brighten(Rgba c, float k = 1f) { return new Color(Mathf.Min(1f, c.R * k), Mathf.Min(1f, c.G * k), Mathf.Min(1f, c.B * k), 1f); }

        // Requests from outside this class, acted on in the local player's next update.
        public static bool DebugRequest;
        public static bool SaveRequest;

        // Debug hotkey: Ctrl+G.
        private static bool CtrlG()
        {
            var kb = Keyboard.current;
            if (kb == null) return false;
            bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
            // wasPressedThisFrame gives one trigger per press, not one per held frame.
            return ctrl && kb.gKey.wasPressedThisFrame;
        }

        // Whether a point is inside any live bubble, going by what ActiveCenters holds.
        public static bool IsInAnyBubble(Vector3 p)
        {
            for (int i = 0; i < ActiveCenters.Count; i++)
            {
                var c = ActiveCenters[i];
                if (BubbleMath.IsInside(c.x, c.y, p.x, p.z, _settings.Radius)) return true;
            }
            return false;
        }

        /// <summary>
        /// The per-frame driver ("lastgrain" step): one tracked entry per client wearing the
        /// character, each run through UpdateOne, then the slowed-enemy looks and the dial endings.
        /// A new player manager means a new run or scene, so everything the old one held is dropped.
        /// </summary>
        public static void Tick(float now)
        {
            ActiveCenters.Clear();
            var mgr = GameplayPlayerManager.Instance;
            nint key = mgr != null ? mgr.Pointer : 0;
            if (key != _savedFor) { ClearAll(); _savedFor = key; }
            // LastGrainState keeps the settings object, so the config is copied into it in place.
            var s = ModConfig.Settings();
            _settings.HpThreshold = s.HpThreshold; _settings.Duration = s.Duration; _settings.Cooldown = s.Cooldown;
            _settings.Radius = s.Radius; _settings.SlowFactor = s.SlowFactor;
            CheatDeathHook.Configure();
            LocalState = null;
            CheatDeathHook.LocalHealth = 0;
            var identities = mgr != null ? mgr.Identities : null;
            foreach (var t in Players.Values) t.Seen = false;
            for (int i = 0, n = identities != null ? identities.Count : 0; i < n; i++)
            {
                var identity = identities[i];
                if (identity == null || !CharacterSetup.IsOurs(identity.Character)) continue;
                if (!Players.TryGetValue(identity.OwnerClientId, out var t))
                    Players[identity.OwnerClientId] = t = new Tracked(_settings) { Id = identity.OwnerClientId };
                t.Seen = true;
                t.Local = identity.IsOwner;
                t.Player = FindPlayer(mgr, t.Id);
                if (t.Local)
                {
                    LocalState = t.State;
                    var hc = t.Player != null ? t.Player.HealthContainer : null;
                    if (hc != null) CheatDeathHook.LocalHealth = hc.Pointer;
                }
                UpdateOne(t, now);
            }
            // A client that left the match takes its slows and its bubble with it.
            // Removing while enumerating is allowed: Remove leaves a Dictionary's enumerators valid.
            foreach (var t in Players.Values)
                if (!t.Seen) { End(t); t.Bubble?.Destroy(); Players.Remove(t.Id); }
            if (Players.Count > 0) ProjectilePatches.EnsureInstalled();
            MarkSlowedEnemies();
            BrassDialVisual.TickFlashes(now);
            // The shrine's ending is timed on Time.time, the clock its Ended call was given.
            ShrineVisual.TickEnding(Time.time);
        }

        // The player a client is driving. Linear scan over the alive list, which is never more than the
        // players in the match.
        private static GameplayPlayer FindPlayer(GameplayPlayerManager mgr, ulong clientId)
        {
            var list = mgr.AlivePlayers;
            if (list == null) return null;
            for (int i = 0, n = list.Count; i < n; i++)
            {
                var p = list[i];
                if (p != null && p.OwnerClientId == clientId) return p;
            }
            return null;
        }

        private static void UpdateOne(Tracked t, float now)
        {
            float health = 0f;
            float maxHealth = 0f;
            var hc = t.Player != null ? t.Player.HealthContainer : null;
            if (hc != null)
            {
                health = hc.CurrentHealth;
                maxHealth = hc.MaxHealth;
            }

            // Captured before the hotkey and the save run, so a forced activation still counts as
            // a transition into Active and plays the hourglass flip below.
            var prevState = t.State.State;
            if (t.Local)
            {
                // DebugRequest is honoured even with the hotkey option off; only the key check
                // depends on it.
                bool hotkeyPressed = DebugRequest || (ModConfig.DebugHotkey.Value && CtrlG());
                if (hotkeyPressed)
                {
                    DebugRequest = false;
                    ModLog.Info($"Debug hotkey pressed -> Last Grain (was {t.State.State}; cooldown and health ignored).");
                    t.State.DebugActivate(now);
                }
            }

            // Cheat-death save: opens the local player's bubble where the player stands.
            if (t.Local && SaveRequest)
            {
                SaveRequest = false;
                ModLog.Info($"Last Grain: cheat-death save opens the bubble (was {t.State.State}).");
                t.State.DebugActivate(now);
                // With no player, the save effect is placed at the world origin.
                GrainFeel.Save(t.Player != null ? t.Player.transform.position : Vector3.zero);
            }

            bool wasActive = prevState == GrainState.Active;

            // With no player or health container, both values stay 0 and are passed on that way.
            t.State.Update(health, maxHealth, now);

            bool nowActive = t.State.State == GrainState.Active;

            // Flip and rewind the player's own hourglass at the transition INTO Active.
            if (!wasActive && nowActive && t.Player != null)
            {
                // The rewind lasts the configured duration even for a debug or save activation.
                var flipAnim = OwnRig.FindAnimatorBelow(t.Player.transform);
                if (flipAnim != null)
                {
                    flipAnim.PlayFlip();
                    flipAnim.PlayRewind(_settings.Duration);   // the rewind rides the bubble's whole life
                }
            }

            // Closed runs before End because it reads the visual and LastPos before End hides it.
            // End runs on every inactive update, not only at the edge, so it has to stay
            // repeatable.
            if (!nowActive || t.Player == null)
            {
                if (wasActive) Closed(t);
                End(t);
                return;
            }

            Vector3 c = t.Player.transform.position;   // bubble follows the player; ground coords of the root
            t.LastPos = c;
            // Stored as (x, z) ground coordinates. IsInAnyBubble compares them with a position's x
            // and z.
            ActiveCenters.Add(new Vector2(c.x, c.z));
            // A bubble that is missing or no longer Alive is rebuilt in the style configured at
            // this moment.
            if (t.Bubble == null || !t.Bubble.Alive) { ModLog.Step("LastGrain: creating bubble visual"); t.Bubble = NewVisual(); }
            // The dial visuals are told whether the bubble is the local player's.
            if (t.Bubble is BrassDialVisual bd) bd.Local = t.Local;
            if (t.Bubble is ShrineVisual sh) sh.Local = t.Local;
            t.Bubble.Show(c, _settings.Radius, now - t.State.StateStart, t.State.ActiveRemaining(now), now);

            var net = NetworkManager.Singleton;
            // Only the server applies or releases slows; other peers just draw the bubble, and
            // their Slowed set stays empty.
            if (net != null && net.IsServer) SlowEnemies(t, c);
        }

        // Slows every slowable part of each enemy inside this bubble and releases the parts that left it.
        private static void SlowEnemies(Tracked t, Vector3 center)
        {
            SlowBuf.Clear();
            var enemies = Enemy.AllEnemies;
            if (enemies != null)
            {
                for (int ri = 0, rc = enemies.Count; ri < rc; ri++)
                {
                    var e = enemies[ri];
                    if (e == null) continue;
                    Vector3 ep = e.transform.position;
                    if (!BubbleMath.IsInside(center.x, center.z, ep.x, ep.z, _settings.Radius)) continue;
                    foreach (var nb in Slowables(e))
                    {
                        if (nb == null) continue;
                        // Keyed by native pointer; Refs holds the managed wrapper so a later
                        // release can still reach the component.
                        SlowBuf.Add(nb.Pointer);
                        t.Refs[nb.Pointer] = nb;
                    }
                }
            }

            var (added, removed) = t.Slowed.Update(SlowBuf);
            foreach (var p in added)
            {
                // A missing or destroyed reference is skipped, but its pointer stays in Slowed
                // until it leaves the bubble.
                if (!t.Refs.TryGetValue(p, out var nb) || nb == null) continue;
                // One stack per bubble, keyed by its token, removed when the enemy leaves the bubble.
                nb.AddOrUpdateSlowDownStack(t.Token, _settings.SlowFactor);
            }
            foreach (var p in removed) Unslow(t, p);
        }

        // The slowable components of an enemy, resolved once per enemy and remembered.
        private static NetworkBehaviourWithSlowDown[] Slowables(Enemy e)
        {
            if (SlowablesByEnemy.TryGetValue(e.Pointer, out var cached)) return cached;
            // true includes inactive children, so slowable parts that are currently disabled are
            // found as well.
            var found = e.GetComponentsInChildren<NetworkBehaviourWithSlowDown>(true);
            var arr = new NetworkBehaviourWithSlowDown[found.Length];
            for (int i = 0; i < found.Length; i++) arr[i] = found[i];
            // Bounded; dropping the table costs nothing but one lookup per enemy next time.
            if (SlowablesByEnemy.Count > 4000) SlowablesByEnemy.Clear();
            SlowablesByEnemy[e.Pointer] = arr;
            return arr;
        }

        // Removes this bubble's slow stack from one component, which may already be gone.
        private static void Unslow(Tracked t, nint p)
        {
            if (t.Refs.TryGetValue(p, out var nb))
            {
                // A destroyed component throws or is null; either way the Refs entry is dropped,
                // so it is not retried.
                try { if (nb != null) nb.RemoveSlowDownStack(t.Token); }
                catch (Exception ex) { ModLog.ErrorThrottled("unslow", ex, Time.realtimeSinceStartup); }
                t.Refs.Remove(p);
            }
        }

        // The Active -> ended edge: the dial visuals get where the bubble stopped, then LastGrainEnded fires.
        private static void Closed(Tracked t)
        {
            try
            {
                // Only the two dial types get the end position. Separate try blocks let
                // LastGrainEnded fire even when a visual throws.
                if (t.Bubble is BrassDialVisual bd) bd.Ended(t.LastPos);
                if (t.Bubble is ShrineVisual sh) sh.Ended(t.LastPos);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("grain-end", ex, Time.realtimeSinceStartup); }
            try { LastGrainEnded?.Invoke(t.Id, t.LastPos); }
            catch (Exception ex) { ModLog.ErrorThrottled("grain-ended-hook", ex, Time.realtimeSinceStartup); }
        }

        // Releases every slow this bubble holds and hides its visual.
        private static void End(Tracked t)
        {
            // Each released pointer goes through Unslow before Refs is wiped, because Unslow needs
            // the stored reference to remove the stack.
            foreach (var p in t.Slowed.Clear()) Unslow(t, p);
            t.Refs.Clear();
            t.Bubble?.Hide();
        }

        // Quit or restart: the scene the spell lived in stops existing.
        private static void ClearAll()
        {
            // End runs before Destroy so slows are released while the bubble's state is still
            // intact.
            foreach (var t in Players.Values) { End(t); t.Bubble?.Destroy(); }
            Players.Clear();
            SlowablesByEnemy.Clear();
            // Recomputes marks against the current bubbles, so effects on enemies that are no
            // longer marked go back to the pool.
            MarkSlowedEnemies();
        }

        // Sepia gold sand drifting out of every slowed enemy: one effect per enemy inside any live bubble,
        // pooled and parented to the enemy. Time ghosts or the pinned look replace it when enabled.
        static void MarkSlowedEnemies()
        {
            MarkBuf.Clear();
            MarkByPtr.Clear();
            var enemies = Enemy.AllEnemies;
            // With the effect off, no live bubble or no enemy list, MarkBuf stays empty and every
            // mark is removed below.
            if (ActiveCenters.Count > 0 && ModConfig.SlowedEnemyEffect.Value && enemies != null)
            {
                for (int ri = 0, rc = enemies.Count; ri < rc; ri++)
                {
                    var e = enemies[ri];
                    if (e == null || !e.gameObject.activeInHierarchy) continue;
                    if (IsInAnyBubble(e.transform.position))
                    {
                        MarkBuf.Add(e.Pointer);
                        MarkByPtr[e.Pointer] = e;
                    }
                }
            }
            if (ModConfig.TimeGhosts.Value)
            {
                var lit = LitBuf; lit.Clear();
                lit.AddRange(MarkByPtr.Values);
                // Sorting costs something only above 16 enemies. Distance is measured to the first
                // bubble only, even when several are live.
                if (lit.Count > TimeGhosts.MaxEnemies && ActiveCenters.Count > 0)   // closest wins under the cap, so those keep their look
                {
                    var c0 = ActiveCenters[0];
                    lit.Sort((a, b) => Flat(a, c0).CompareTo(Flat(b, c0)));
                }

                TimeGhosts.Update(lit, Time.time);
                // MarkByPtr is kept intact so the pinned look below still sees every enemy in a
                // bubble; with both options on, both looks run and no sand is shown.
                MarkBuf.Clear();      // the ghosts replace the sand effect
            }
            else if (TimeGhosts.Count > 0) TimeGhosts.Clear();
            if (ModConfig.SlowedLook.Value == SlowedLookMode.GoldRim)
            {
                var lit = LitBuf; lit.Clear();
                lit.AddRange(MarkByPtr.Values);
                if (lit.Count > GoldRim.MaxEnemies && ActiveCenters.Count > 0)   // nearest the bubble win under the perf cap
                {
                    var c0 = ActiveCenters[0];
                    lit.Sort((a, b) => Flat(a, c0).CompareTo(Flat(b, c0)));
                }
                GoldRim.Update(lit, Time.time, Time.deltaTime);
                MarkBuf.Clear();      // the pinned look replaces the sand effect
            }
            else if (GoldRim.Count > 0) GoldRim.Clear();

            // Must run after both replacement branches, since they empty MarkBuf and the diff then
            // sends every existing sand effect back to the pool.
            var (added, removed) = Marked.Update(MarkBuf);
            if (!_checked && _checkFx != null && Time.realtimeSinceStartup >= _checkAt)
            {   // verify once that the effect can draw
                _checked = true;
                var r = _checkFx.GetComponent<ParticleSystemRenderer>();
                ModLog.Info($"Slowed-enemy effect check: {Marked.Inside.Count} enemies marked, first effect active {_checkFx.gameObject.activeInHierarchy}, " +
                    $"playing {_checkFx.isPlaying}, particles {_checkFx.particleCount}, renderer enabled {r != null && r.enabled}, " +
                    $"material {(r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "none")}, " +
                    $"world scale {_checkFx.transform.lossyScale}.");
            }
            // Unmarking before adding puts freed effects back in the pool, where enemies added
            // this same frame can reuse them.
            foreach (var p in removed) Unmark(p);
            foreach (var fx in MarkFx.Values)
            {
                if (fx == null) continue;
                // A missing child is cached as null too, so effects without FeetMotes are not
                // searched again every frame.
                if (!FeetOf.TryGetValue(fx.Pointer, out var feet))
                { feet = fx.transform.Find("FeetMotes"); FeetOf[fx.Pointer] = feet; }
                // Yaw grows 140 degrees per second of game time, e.g. 280 degrees at Time.time = 2
                // s.
                if (feet != null) feet.localRotation = Quaternion.Euler(90f, Time.time * 140f, 0f);
            }
            foreach (var p in added)
            {
                try
                {
                    var fx = TakeFx();
                    // Parented to the enemy so it rides their movement.
                    var e = MarkByPtr[p];
                    fx.transform.SetParent(e.transform, false);
                    fx.transform.localPosition = new Vector3(0f, 1f, 0f);  // torso height
                    fx.gameObject.SetActive(true);
                    fx.Play();
                    MarkFx[p] = fx;
                    // Only the first effect ever attached is inspected, one second of real time
                    // later.
                    if (_checkFx == null) { _checkFx = fx; _checkAt = Time.realtimeSinceStartup + 1f; }
                }
                catch (Exception e) { ModLog.ErrorThrottled("markfx", e, Time.realtimeSinceStartup); }
            }
        }

        // Diagnostic: the largest renderable bounds among enemies inside a Last Grain bubble.
        public static string BiggestSlowed()
        {
            string worst = "none";
            float most = 0f;
            if (Enemy.AllEnemies == null) return worst;
            foreach (var e in Enemy.AllEnemies)
            {
                if (e == null || !e.gameObject.activeInHierarchy) continue;
                if (!IsInAnyBubble(e.transform.position)) continue;

                var vis = e.visualsRoot != null ? e.visualsRoot : e.transform;
                foreach (var r in vis.GetComponentsInChildren<Renderer>())
                {
                    if (r == null) continue;
                    // The diagonal of the bounds box: 2 x 2 x 1 m gives 3 m.
                    float size = r.bounds.size.magnitude;
                    if (size > most) { most = size; worst = $"'{e.gameObject.name}' ({size:0.0} m)"; }
                }
            }
            return worst;
        }

        // Squared ground distance, for ordering by how close an enemy sits to the bubble.
        private static float Flat(Enemy e, Vector2 c)
        {
            Vector3 p = e.transform.position;
            // Squared, which keeps the ordering without a square root. c.y holds world z.
            return (p.x - c.x) * (p.x - c.x) + (p.z - c.y) * (p.z - c.y);
        }

        static void Unmark(nint p)
        {
            if (!MarkFx.TryGetValue(p, out var fx)) return;
            MarkFx.Remove(p);
            if (fx == null) return;
            // Clearing live particles lets a reused effect start empty on its next enemy.
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            fx.gameObject.SetActive(false);
            fx.transform.SetParent(FxHolder(), false);   // back to a neutral parent before re-parenting to the next enemy
            FxPool.Push(fx);
        }

        static Transform FxHolder()
        {
            // Survives scene loads so the pool outlives the enemies; it is recreated if destroyed.
            if (_fxHolder == null) { _fxHolder = new GameObject("HourglassMage_SlowFxPool"); UnityEngine.Object.DontDestroyOnLoad(_fxHolder); }
            return _fxHolder.transform;
        }

        static ParticleSystem TakeFx()
        {
            // Pooled systems destroyed along the way are dropped, not returned.
            while (FxPool.Count > 0) { var p = FxPool.Pop(); if (p != null) return p; }
            ModLog.StepOnce("markfx", "LastGrain: first slowed-enemy effect");
            if (VfxBundle.Ready && VfxBundle.Slowed != null)
            {
                FxMaterials.RemoveAll(e => { if (e.Fx != null) return false; foreach (var m in e.Mats) UnityEngine.Object.Destroy(m); return true; });
                try
                {
                    var go = VfxBundle.Spawn(VfxBundle.Slowed, FxHolder(), null);
                    // The prefab's materials are tinted toward the chosen style or palette.
                    TintSlowed(go);
                    // Every material under the effect is its own copy until the motes join with theirs.
                    var mats = new List<Material>();
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r.sharedMaterial != null) mats.Add(r.sharedMaterial);
                    AddFeetMotes(go.transform);
                    var o = go.GetComponent<ParticleSystem>();
                    FxMaterials.Add((o, mats));
                    // A bundle prefab without a ParticleSystem on its root is destroyed and the
                    // built-in sand below is used.
                    if (o != null) { ModLog.InfoOnce("slowfx-bundle", "Slowed-enemy effect: VFX bundle path."); return o; }
                    UnityEngine.Object.Destroy(go);
                }
                catch (Exception e) { ModLog.ErrorThrottled("slowfx-bundle", e, Time.realtimeSinceStartup); }
            }

            // Fallback: sepia sand with two children, gold dust and a slower "Frozen" sand above it.
            var slowed = Fx.Sand(FxHolder(), "HourglassMage_SlowedSand", 0.6f, 22f, 0.05f, 0.28f, SepiaSand,
                ParticleSystemShapeType.Sphere, 1.1f, 0.25f);
            var dust = Fx.Sand(slowed.transform, "Gold", 0.5f, 10f, 0.15f, 0.2f, Fx.Gold, ParticleSystemShapeType.Sphere, 0.9f, 0.25f);
            dust.transform.localRotation = Quaternion.identity;
            var frozen = Fx.Sand(slowed.transform, "Frozen", 0.55f, 16f, 0f, 0.18f, Fx.Gold, ParticleSystemShapeType.Sphere, 1.6f, 0.01f);
            frozen.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            frozen.transform.localRotation = Quaternion.identity;
            AddFeetMotes(slowed.transform);
            return slowed;
        }

        // Faint amber motes circling on the ground below a slowed enemy, childed to the effect (which rides
        // the enemy) and named "FeetMotes" so MarkSlowedEnemies can spin it. Brass sepia style only.
        static void AddFeetMotes(Transform fx)
        {
            // Checked when the effect is built, so a pooled effect keeps or lacks motes according
            // to the style active at that moment.
            if (ModConfig.DialStyle.Value != DialStyleMode.BrassSepia) return;
            try
            {
                // The emitter sits just below the effect's origin, at the enemy's feet; few particles so a
                // pack of slowed enemies doesn't pile into a haze.
                var feet = Fx.Sand(fx, "FeetMotes", 0.4f, 4.285714f, 0f, 0.12f, SepiaSand, ParticleSystemShapeType.Circle, 1.4f, 0f);
                // Local simulation makes the motes move with their transform, which is what lets
                // the spin in MarkSlowedEnemies turn them.
                feet.main.simulationSpace = ParticleSystemSimulationSpace.Local;
                feet.transform.localPosition = new Vector3(0f, -0.95f, 0f);
                feet.main.maxParticles = 6;
            }
            catch (Exception e) { ModLog.ErrorThrottled("feet-motes", e, Time.realtimeSinceStartup); }
        }

        // Mini dial and sand of the slowed-enemy effect, recoloured for the chosen style or palette.
        static void TintSlowed(GameObject b)
        {
            if (ModConfig.DialStyle.Value == DialStyleMode.BrassSepia)
            {
                var dial = b.transform.Find("MiniDial");
                if (dial != null)
                { var mr = dial.GetComponent<MeshRenderer>(); if (mr != null) GameVfx.SetGlow(mr.sharedMaterial, new Color(1f, 0.86f, 0.62f, 1f), new Color(0.6f, 0.45f, 0.2f, 1f), 0.5f); }
                foreach (var r in b.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r.sharedMaterial == null) continue;
                    // A fresh material per renderer; HideAndDontSave keeps it out of the hierarchy
                    // and out of scene unloads.
                    var slowed = new Material(r.sharedMaterial) { name = "HourglassMage_SlowedSand", hideFlags = HideFlags.HideAndDontSave };
                    if (slowed.HasProperty(Props.Id("_BaseColor"))) slowed.SetColor(Props.Id("_BaseColor"), SepiaSand);
                    r.sharedMaterial = slowed;
                }
                return;
            }
            var pal = DialPalette.Get(ModConfig.DialPalette.Value);
            var miniDial = b.transform.Find("MiniDial");
            if (miniDial != null)
            {
                var mr = miniDial.GetComponent<MeshRenderer>();
                // The rim strength is floored at 0.35.
                if (mr != null) GameVfx.SetGlow(mr.sharedMaterial, Brighten(pal.RimTint, 1f), new Color(pal.RimGlow.R, pal.RimGlow.G, pal.RimGlow.B, 1f), Mathf.Max(0.35f, pal.Rim));
            }
            foreach (var r in b.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                // Sibling instances share one material instance: without this they would all tint to the last colour set.
                var slowed = new Material(r.sharedMaterial) { name = "HourglassMage_SlowedSand", hideFlags = HideFlags.HideAndDontSave };
                // Brighten at 1.6 turns (0.5, 0.4, 0.2) into (0.8, 0.64, 0.32); a 0.7 channel
                // clamps to 1.
                if (slowed.HasProperty(Props.Id("_BaseColor"))) slowed.SetColor(Props.Id("_BaseColor"), Brighten(pal.Particles, 1.6f));
                r.sharedMaterial = slowed;
            }
        }

        private static IGrainVisual NewVisual()
        {
            // Shrine style; on failure falls through to the brass dial.
            if (ModConfig.DialStyle.Value == DialStyleMode.Shrine)
            {
                try { return new ShrineVisual(false); }
                catch (Exception e) { ModLog.Error("Shrine dial failed (" + e.Message + "); using the brass dial."); }
            }
            // Brass sepia style; on failure falls through to the classic dial.
            if (ModConfig.DialStyle.Value == DialStyleMode.BrassSepia)
            {
                try { return new BrassDialVisual(); }
                catch (Exception e) { ModLog.Error("Brass dial failed (" + e.Message + "); using the classic dial."); }
            }
            // Every style but Painted tries the classic dial, from the bundle first, then with the game's
            // shader. Painted, and any failure here, gets the fallback painted dial.
            bool classicDial = ModConfig.DialStyle.Value != DialStyleMode.Painted;
            // True for the Shrine and BrassSepia styles as well, so a failure in those blocks
            // moves on to the classic dial.
            if (classicDial && VfxBundle.Ready)
            {
                try { var d = new DialVisual(VfxBundle.Dial); ModLog.InfoOnce("dial-path-bundle", $"Last Grain dial: VFX bundle path (game shader swapped in: {GameVfx.Available})."); return d; }
                catch (Exception e) { ModLog.Error("Bundle dial failed (" + e.Message + "); using the game-shader dial."); }
            }
            if (classicDial && GameVfx.Available)
            {
                try { var g = new DialVisual(); ModLog.InfoOnce("dial-path", "Last Grain dial: game shader path (MagicGlow)."); return g; }
                catch (Exception e) { ModLog.Error("Game-shader dial failed (" + e.Message + "); using the fallback dial."); }
            }
            ModLog.InfoOnce("dial-path-fb", $"Last Grain dial: fallback painted dial (style {ModConfig.DialStyle.Value}, game shader found {GameVfx.Available}).");
            return new ClockVisual();
        }
    }
    // Freezes party levels while the visual self-test measures: experience is ignored while Frozen is set.
    [HarmonyLib.HarmonyPatch(typeof(PartyLevelManager), nameof(PartyLevelManager.TryAddExperience))]
    static class LevelFreezePatch
    {
        public static bool Frozen;
        static int _skipped;
        /// <summary>
        /// Returning false makes Harmony skip TryAddExperience entirely.
        /// </summary>
        static bool Prefix()
        {
            if (!Frozen) return true;
            if (_skipped == 0) ModLog.Info("Visual self-test: matrix: experience ignored from now on (levels frozen for the measurement).");
            // Never reset, so the notice is logged once per process even if Frozen is toggled
            // again.
            _skipped = 1;
            return false;
        }
    }
}
