/*
 * Works out which of the mod's red upgrades each player has and puts them on offer in the game's
 * red store. A player's stacks are the copies of a variant in the game's own spell-variant list
 * for the host spell, minus a per-player baseline, plus any debug grants. Tick runs the debug
 * hotkeys every call, syncs the store entries at most every 2 s, and then advances the Haste
 * entries and cog flights. OnCast and OnPop start Haste, and ExtraCogs animates thrown cogs and
 * passes their hits to WoundSystem when they land. All state sits in static dictionaries shared by
 * these paths, and Grant clears the caches so changes show at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace SpellBrigadeHourglassMage.Spell
{
    internal static partial class WoundUpgrades
    {
        // per-player runtime overrides (owner -> variant)
        private static readonly Dictionary<(ulong, int), bool> Grants = new();
        /// <summary>
        /// Game stack count recorded per (player, variant) when the debug reset runs; Has and
        /// Stacks only count game stacks above it, and a missing entry counts as 0.
        /// </summary>
        private static readonly Dictionary<(ulong, int), int> Baseline = new();

        /// <summary>
        /// (player, variant) to (result, unscaled time it was computed); Has reuses a result for
        /// 0.5 s, and Grant clears the whole cache.
        /// </summary>
        private static readonly Dictionary<(ulong, int), (bool, float)> Cache = new();

        // The game's red-upgrade data and store items for our variants.
        private static readonly Dictionary<int, SpellVariantData> Data = new();
        /// <summary>
        /// Cloned store items built by SyncStore, one per variant; they are rebuilt once the native
        /// object has been collected.
        /// </summary>
        private static readonly Dictionary<int, SpellVariantItem> Items = new();
        private static StoreItemDatabase _db;
        private static IntPtr _imList, _dbList;
        /// <summary>
        /// Unscaled time at which Tick next runs SyncStore.
        /// </summary>
        private static float _nextSync;

        private static string _banner = "";
        /// <summary>
        /// Unscaled time until which Banner shows the last message.
        /// </summary>
        private static float _bannerUntil;
        public static float LastSayAt { get; private set; } = -100f;

        /// <summary>
        /// For example, v = 204 gives "HourglassMage_BT_Variant204", and DescKey adds
        /// "_Description" to it.
        /// </summary>
        public static string TitleKey(int v) => "HourglassMage_BT_Variant" + v;
        public static string DescKey(int v) => TitleKey(v) + "_Description";

        /// <summary>Is this red upgrade active on that player (real, granted or debug)?</summary>
        public static bool Has(ulong owner, int variant)
        {
            var now = Time.unscaledTime;
            // && binds tighter than ||, so the test is (debug grant flag set) or (game stacks
            // above baseline). For example, with baseline 1, one game stack and no grant the
            // result is false, and two game stacks make it true.
            if (Cache.TryGetValue((owner, variant), out var c) && now - c.Item2 < 0.5f) return c.Item1;
            var has = Grants.TryGetValue((owner, variant), out var on) && on
                || GameStacks(owner, variant) > Base(owner, variant);
            Cache[(owner, variant)] = (has, now);
            return has;
        }

        /// <summary>
        /// Players with no recorded baseline count from zero.
        /// </summary>
        private static int Base(ulong owner, int v) => Baseline.TryGetValue((owner, v), out var b) ? b : 0;

        /// <summary>Borrowed stacks of one red upgrade, above what the player already
        /// had before this mod was tried on (usually 0 or 1).</summary>
        public static int Stacks(ulong owner, int variant)
        {
            var now = Time.unscaledTime;
            // Uses the same 0.5 s cache window as Has, but keeps its own StackCache.
            if (StackCache.TryGetValue((owner, variant), out var c) && now - c.Item2 < 0.5f) return c.Item1;
            // Game stacks above the baseline, floored at 0, plus debug grants. For example, 3 game
            // stacks, baseline 1 and two grant presses give 2 + 2 = 4.
            int n = Math.Max(0, GameStacks(owner, variant) - Base(owner, variant));
            if (GrantCount.TryGetValue((owner, variant), out var g)) n += g;
            StackCache[(owner, variant)] = (n, now);
            return n;
        }

        /// <summary>
        /// (player, variant) to (stack count, unscaled time it was computed), used only by Stacks.
        /// </summary>
        private static readonly Dictionary<(ulong, int), (int, float)> StackCache = new();
        /// <summary>
        /// Debug grant presses per (player, variant); each press adds one stack in Stacks.
        /// </summary>
        private static readonly Dictionary<(ulong, int), int> GrantCount = new();

        public static int GameStacks(ulong owner, int variant)
        {
            try
            {
                // Reads the variants picked for Horatios.Host and counts how often this variant
                // appears in that list. The result is 0 when the identity, stats or list is
                // missing.
                var id = Horatios.Get(owner);
                var list = id != null && id.stats != null ? id.stats.GetSpellVariants(Horatios.Host) : null;
                int n = 0;
                if (list != null)
                    foreach (SpellVariant v in list)
                        if ((int)v == variant) n++;
                return n;
            }
            catch (Exception e) { ModLog.WarnOnce("bt-variants", "Borrowed Time: couldn't read spell variants (" + e.Message + ")."); return 0; }
        }

        /// <summary>
        /// Hasted and ExtraCogs compare now with times taken from Time.time, so the caller must
        /// pass a value on that same clock.
        /// </summary>
        public static void Tick(float now)
        {
            Hotkeys();

            if (Time.unscaledTime >= _nextSync)
            {
                // The next sync is scheduled before the attempt, so a sync that throws waits 2 s
                // before retrying instead of running every frame.
                _nextSync = Time.unscaledTime + 2f;
                try { SyncStore(); }
                catch (Exception e) { ModLog.ErrorThrottled("bt-wound-store", e, Time.unscaledTime, 60f); }
            }

            Hasted.Tick(now);
            ExtraCogs.Tick(now);
        }

        public static void OnCast(ulong owner, Vector3 from, ElementType element, ElementColors look)
        {
            // Only the host records casts and picks Haste targets.
            if (!WoundSystem.IsHost) return;
            WoundSystem.NewCast(owner);

            if (!Has(owner, WoundVariants.Haste)) return;
            var players = Singleton<GameplayPlayerManager>.Instance;
            if (players == null || players.AlivePlayers == null) return;
            GameplayPlayer best = null;
            // The search starts at a squared distance of 144, so only players strictly closer than
            // 12 units can be picked. For example, a teammate at 10 units (100) beats one at 11
            // units (121).
            float nd = 144f; // a teammate within 12 units
            // Falls back to client id 0 when there is no NetworkManager.
            ulong me = Unity.Netcode.NetworkManager.Singleton is { } nm ? nm.LocalClientId : 0UL;
            foreach (GameplayPlayer p in players.AlivePlayers)
            {
                if (p == null) continue;
                // CoopRules decides who is eligible, using the caster, the local client, whether
                // that player is already hasted and whether the game buff is reachable.
                if (!CoopRules.HasteTarget(p.OwnerClientId, owner, me,
                        Hasted.IsHasted(p.OwnerClientId), GameBuff.Available())) continue;
                float d = (p.transform.position - from).sqrMagnitude;
                if (d < nd) { nd = d; best = p; }
            }
            // The nearest eligible player gets Haste for the configured length, in the cast's
            // colours.
            if (best != null) Hasted.Start(best, SpellConfig.HasteSeconds.Value, look);
        }

        public static void OnPop(ulong owner)
        {
            // Unlike OnCast there is no host check here. On a client, GameBuff.Apply returns false
            // and Haste falls back to Boost.
            if (!Has(owner, WoundVariants.Haste)) return;
            var players = Singleton<GameplayPlayerManager>.Instance;
            // Solo players only.
            if (players == null || players.AlivePlayers == null || players.AlivePlayers.Count > 1) return;
            foreach (GameplayPlayer p in players.AlivePlayers)
                if (p != null && p.OwnerClientId == owner)
                    Hasted.Start(p, CoopRules.HasteSoloSeconds(SpellConfig.HasteSoloSeconds.Value, SpellConfig.Cooldown.Value), ElementLook.Gold);
        }

        /// <summary>
        /// Works only when the debug option is on, a keyboard is present and either Ctrl is held.
        /// Ctrl+1 to Ctrl+4 grant a variant, Ctrl+0 passes -1 to reset, and -2 means no digit was
        /// pressed.
        /// </summary>
        private static void Hotkeys()
        {
            if (!ModConfig.DebugHotkey.Value) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (!kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed) return;
            // The digits are checked in order, so if several are pressed in the same frame the
            // lowest listed one wins.
            int which = kb.digit1Key.wasPressedThisFrame ? WoundVariants.Overkill
                      : kb.digit2Key.wasPressedThisFrame ? WoundVariants.Chain
                      : kb.digit3Key.wasPressedThisFrame ? WoundVariants.Haste
                      : kb.digit4Key.wasPressedThisFrame ? WoundVariants.ExtraCog
                      : kb.digit0Key.wasPressedThisFrame ? -1 : -2;
            if (which != -2) Grant(which);
        }

        public static void Grant(int v)
        {
            // Grants and resets only ever touch the local client's entries.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            ulong me = nm != null ? nm.LocalClientId : 0UL;
            // Cleared before either branch so Has reflects the change on its next call.
            Cache.Clear();
            if (v == -1)
            {
                // The reset drops grants and grant counts for every variant of ours. It then
                // records the current game stacks as the new baseline, so stacks picked before
                // this point stop counting.
                foreach (int o in WoundVariants.Ours)
                {
                    Grants.Remove((me, o));
                    GrantCount.Remove((me, o));
                    Baseline[(me, o)] = GameStacks(me, o);
                }
                Say("Borrowed Time test: Overkill, Chain, Haste and +1 cog off.");
                return;
            }
            // Each press sets the flag and adds one to the count, so repeated presses stack up.
            Grants[(me, v)] = true;
            int have;
            GrantCount[(me, v)] = (GrantCount.TryGetValue((me, v), out have) ? have : 0) + 1;
            // Cleared so Stacks shows the new count straight away instead of after the 0.5 s
            // window.
            StackCache.Clear();
            Say("Borrowed Time test: " + WoundVariants.Name(v) + " on.");
        }

        /// <summary>
        /// Logs the message and shows it through Banner for 3 s; LastSayAt records when that
        /// happened.
        /// </summary>
        private static void Say(string msg)
        {
            ModLog.Info(msg);
            _banner = msg;
            LastSayAt = Time.unscaledTime;
            _bannerUntil = LastSayAt + 3f;
        }

        public static string Banner => Time.unscaledTime < _bannerUntil ? _banner : "";

        // -------------------------------------------------------------------------
        // The red-upgrade store entries

        private static IntPtr _repoList;

        // The game's item repository: what the details panel looks up to draw a red
        // upgrade's name and description. Our variants are appended to it.
        private static void RegisterInRepository()
        {
            try
            {
                var repo = StoreItemDataRepository.Get();
                // With the same repository list as last time and every variant resolvable, there
                // is nothing to do. Otherwise the missing data objects are added, and the Contains
                // check keeps duplicates out.
                if (repo == null || repo.Pointer == _repoList && AllFound()) return;
                int added = 0;
                foreach (int v in WoundVariants.Ours)
                {
                    if (!Data.TryGetValue(v, out var d) || d == null) continue;
                    if (!repo.Contains(d)) { repo.Add(d); added++; }
                }
                // The pointer is remembered so later calls can skip the work while the same list
                // stays in place.
                _repoList = repo.Pointer;
                ModLog.Info($"Borrowed Time: red upgrades {(added > 0 ? "added to" : "already in")} the game's item repository " +
                    $"(details panel lookups: {(AllFound() ? "all found" : "NOT found, the details guard covers them")}).");
            }
            catch (Exception e) { ModLog.Info("Borrowed Time: couldn't add the red upgrades to the item repository (" + e.Message + "); the details guard covers them."); }
        }

        /// <summary>Every 2 s (Tick): 204–207 as red upgrades of the host spell. Each is a copy of one of the host
        /// spell's own reds on the red store's list (its card art and rarity), renamed to our keys; its data also goes
        /// into the item repository for the details panel. An upgrade stays on the list while a Horatio is in the run
        /// and the local one may still pick it, and comes off it otherwise.</summary>
        private static void SyncStore()
        {
            // With no store database or list yet, the sync quietly does nothing.
            var list = Database()?.spellVariantItems;
            if (list == null) return;
            var me = Horatios.LocalHoratio;
            foreach (int v in WoundVariants.Ours)
            {
                // A copy is rebuilt when the variant has none or its native object has been
                // collected.
                if (!Items.TryGetValue(v, out var item) || item == null || item.WasCollected)
                {
                    SpellVariantItem donor = null;
                    // The donor is the first list item of the host spell that isn't one of our own
                    // variants, so our copies never act as donors.
                    foreach (SpellVariantItem it in list)
                        if (it?.Data != null && it.Data.Spell == Horatios.Host && !WoundVariants.Ours.Contains((int)it.Data.Variant)) { donor = it; break; }
                    // This return ends the whole sync, so the later variants and the repository
                    // step are skipped as well.
                    if (donor == null) { ModLog.WarnOnce("bt-store-donor", $"Borrowed Time: the red store has no red upgrade of {Horatios.Host} to copy; 204-207 aren't offered."); return; }
                    // Both the data and the item are cloned, so the donor's own entry stays
                    // unchanged and the copy takes our variant number and text keys.
                    var d = UnityEngine.Object.Instantiate(donor.Data);
                    d.Variant = (SpellVariant)v;
                    d.TitleEntry = TitleKey(v);
                    d.DescriptionEntry = DescKey(v);
                    item = UnityEngine.Object.Instantiate(donor);
                    item.Data = d;
                    // Only these dictionaries hold the copies, so they must survive unused-asset unloads.
                    d.hideFlags = item.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Data[v] = d;
                    Items[v] = item;
                }
                // Picks are the local Horatio's game stacks, not offset by the baseline, and 0
                // when there is no local Horatio.
                int picks = me != null ? GameStacks(me.OwnerClientId, v) : 0;
                // An upgrade is offered only while a Horatio is in the run and Offerable allows
                // another pick under the variant's stack cap.
                bool offer = Horatios.Count > 0 && WoundVariants.Offerable(picks, WoundVariants.MaxStacks(v, SpellConfig.SplitGenerationsMax.Value));
                // The list is changed only when the offer state differs from list membership, so
                // an item is never added twice.
                if (offer != list.Contains(item)) { if (offer) list.Add(item); else list.Remove(item); }
            }
            // Logged once for each store list instance the upgrades join.
            if (list.Pointer != _dbList) { _dbList = list.Pointer; ModLog.Info("Borrowed Time: red upgrades 204-207 joined the red store (offered while a Horatio plays)."); }
            RegisterInRepository();
        }

        private static bool AllFound()
        {
            // True only if the repository resolves every one of our variants for the host spell;
            // it is also true when there are none.
            foreach (int v in WoundVariants.Ours)
                if (StoreItemDataRepository.Get(Horatios.Host, (SpellVariant)v) == null) return false;
            return true;
        }


        private static StoreItemDatabase Database()
        {
            // Cached until the native object is collected. A null result is stored too, but it
            // fails this test, so the next call looks again.
            if (_db != null && !_db.WasCollected) return _db;
            var sm = NetworkSingleton<StoreManager>.Instance;
            // Walks from StoreManager through the inventory generator factory to its database,
            // giving null at the first missing step or failed cast.
            return _db = sm != null ? sm.storeInventoryGeneratorFactory?.TryCast<StoreInventoryGeneratorFactory>()?.storeItemDatabase?.TryCast<StoreItemDatabase>() : null;
        }

        /// <summary>
        /// Each throw adds a Flight, and Tick moves every flight from its start towards its target
        /// over FlightTime seconds. On top of a straight Lerp it adds Side scaled by 4a(1-a), which
        /// is zero at both ends and gives the full Side at the midpoint. Host flights hand their
        /// hit or bounce to WoundSystem when they land, while visual flights (Cast = -1) only
        /// vanish.
        /// </summary>
        internal static class ExtraCogs
        {
            private const float FlightTime = 0.30f;
            /// <summary>
            /// Search radius given to WoundSystem.NearestFor for the first target.
            /// </summary>
            private const float Reach = 14f;
            /// <summary>
            /// Cast = -1 marks a visual-only flight. BounceLeft above 0 makes the landing a bounce,
            /// SplitGen stays -1 except on split branches, and Follows flights track a Transform
            /// instead of a HealthContainer.
            /// </summary>
            private sealed class Flight { public Transform T; public HealthContainer Target; public Vector3 From; public Vector3 Side; public float Start;
                public ulong Owner; public long Cast; public ElementType Element; public bool Follows;
                public int BounceLeft; public Transform Follow; public Vector3 LastTo; public int SplitGen = -1; }
            private static readonly List<Flight> Live = new();

            public static void Throw(ulong owner, Vector3 from, ElementType element, ElementColors look, long cast)
            {
                // With no enemy in reach, nothing is thrown.
                var target = WoundSystem.NearestFor(from, Reach, cast, 1);
                if (target == null) return;

                var go = new GameObject("HourglassMage_ExtraCog");
                var bm = FrameMeshes.Get(FrameMeshes.CogName);
                if (bm != null)
                {
                    var part = MeshBuild.Part(go.transform, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), Vector3.zero);
                    part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    // The cog is half the configured bolt size.
                    part.localScale = Vector3.one * (SpellConfig.BoltSize.Value / 2f);
                }

                var toTarget = target.transform.position - from;
                toTarget.y = 0f;
                // Rotating the flat direction by 12° and taking away the original gives a sideways
                // vector that grows with distance. For example, 10 units gives about 2.09, and
                // halving it gives a bulge of about 1.05 units.
                var side = Quaternion.Euler(0f, 12f, 0f) * toTarget - toTarget;
                Live.Add(new Flight { T = go.transform, Target = target, From = from + Vector3.up * 0.8f,
                    Side = side * 0.5f, Start = Time.time, Owner = owner, Cast = cast, Element = element });
                // The same raised start point and target are also passed to CogSync.HostFlight.
                CogSync.HostFlight(from + Vector3.up * 0.8f, target, 2);
            }

            /// <summary>Split branch: a smaller cog to an enemy chosen by the caller.</summary>
            public static void ThrowSplit(ulong owner, Vector3 from, HealthContainer target, ElementType element, long cast, int index, int gen)
            {
                var go = new GameObject("HourglassMage_SplitCog");
                var bm = FrameMeshes.Get(FrameMeshes.CogName);
                if (bm != null)
                {
                    var part = MeshBuild.Part(go.transform, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), Vector3.zero);
                    part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    // Branches are smaller than main cogs: 0.35 of the bolt size for generation 1
                    // or below, and 0.28 deeper down.
                    part.localScale = Vector3.one * (SpellConfig.BoltSize.Value * (gen <= 1 ? 0.35f : 0.28f));
                }
                var toTarget = target.transform.position - from;
                toTarget.y = 0f;
                // Even and odd indices bend 25° to opposite sides, so sibling branches fan apart.
                // Each also gets an upward lift of 0.6 at its peak.
                var side = Quaternion.Euler(0f, index % 2 == 0 ? 25f : -25f, 0f) * toTarget - toTarget;
                Live.Add(new Flight { T = go.transform, Target = target, From = from,
                    Side = side * 0.5f + Vector3.up * 0.6f, Start = Time.time, Owner = owner, Cast = cast, Element = element, SplitGen = gen });
            }

            /// <summary>
            /// No sideways curve, only an upward arc. With left at 0, the landing counts as an
            /// ordinary hit instead of another bounce.
            /// </summary>
            public static void ThrowBounce(ulong owner, Vector3 from, HealthContainer target, ElementType element, long cast, int left)
            {
                var go = new GameObject("HourglassMage_BounceHit");
                var bm = FrameMeshes.Get(FrameMeshes.CogName);
                if (bm != null)
                {
                    var part = MeshBuild.Part(go.transform, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), Vector3.zero);
                    part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    part.localScale = Vector3.one * (SpellConfig.BoltSize.Value / 2f);
                }
                // BounceLeft makes Tick call OnBounceArrive instead of OnCogHit when this flight
                // lands.
                Live.Add(new Flight { T = go.transform, Target = target, From = from,
                    Side = Vector3.up * 0.5f, Start = Time.time, Owner = owner, Cast = cast, Element = element, BounceLeft = left });
            }


            // Client visuals for cogs the host flew (no hit here).
            public static void FlyVisual(Vector3 from, HealthContainer target)
            {
                // The cog is sized from StuckSizeMin, not BoltSize.
                var go = new GameObject("HourglassMage_BounceCog");
                var bm = FrameMeshes.Get(FrameMeshes.CogName);
                if (bm != null)
                {
                    var part = MeshBuild.Part(go.transform, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), Vector3.zero);
                    part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    part.localScale = Vector3.one * (SpellConfig.StuckSizeMin.Value / 2f);
                }
                // Cast = -1 makes Tick treat the flight as dead at arrival, so it is destroyed
                // without any hit.
                Live.Add(new Flight { T = go.transform, Target = target, From = from, Side = Vector3.up * 0.8f, Start = Time.time, Cast = -1 });
            }


            /// <summary>
            /// Follows a plain Transform and keeps heading to its last known position if that
            /// Transform is destroyed mid-flight.
            /// </summary>
            public static void FlyVisualTo(Vector3 from, Transform target)
            {
                var go = new GameObject("HourglassMage_BounceCog");
                var bm = FrameMeshes.Get(FrameMeshes.CogName);
                if (bm != null)
                {
                    var part = MeshBuild.Part(go.transform, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), Vector3.zero);
                    part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    part.localScale = Vector3.one * (SpellConfig.StuckSizeMin.Value / 2f);
                }
                Live.Add(new Flight { T = go.transform, Follows = true, Follow = target,
                    LastTo = target.position, From = from, Side = Vector3.up * 0.8f,
                    Start = Time.time, Cast = -1 });
            }

            public static void Tick(float now)
            {
                // The loop runs backwards so RemoveAt doesn't skip the next entry.
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    var f = Live[i];
                    // Progress is 0 at the throw and reaches 1 after 0.30 s. For example, after
                    // 0.15 s a is 0.5, where the arc bulge is largest.
                    float a = (now - f.Start) / FlightTime;

                    if (f.Follows)
                    {
                        if (f.Follow != null) f.LastTo = f.Follow.position;
                        if (a >= 1f)
                        {
                            if (f.T != null) UnityEngine.Object.Destroy(f.T.gameObject);
                            Live.RemoveAt(i);
                            continue;
                        }
                        var point = f.LastTo + Vector3.up * 0.8f;
                        if (f.T != null)
                        {
                            // The arc term is multiplied by 4, so at a = 0.5 the factor 4·0.5·0.5
                            // is exactly 1 and the full Side is applied.
                            f.T.position = Vector3.Lerp(f.From, point, a) + f.Side * (4f * a * (1f - a));
                            f.T.rotation = Quaternion.Euler(0f, now * SpellConfig.BoltSpin.Value % 360f, 0f);
                        }
                        continue;
                    }

                    // A flight counts as dead if its target is gone, collected or at 0 health, or
                    // if it is a visual flight that has arrived.
                    bool dead = f.Target == null || f.Target.WasCollected || f.Target.CurrentHealth <= 0f || f.Cast < 0 && a >= 1f;
                    if (a >= 1f || dead)
                    {
                        // Bounce jumps as the cog lands (a dead target ends the chain)
                        if (!dead && f.BounceLeft > 0) WoundSystem.OnBounceArrive(f.Target, f.Owner, f.Element, f.Cast, f.BounceLeft, now);
                        else if (!dead) WoundSystem.OnCogHit(f.Target, f.Owner, now, f.Element, f.Cast, 0, false, false, f.SplitGen, 1f);

                        if (f.T != null) UnityEngine.Object.Destroy(f.T.gameObject);
                        Live.RemoveAt(i);
                    }
                    else
                    {
                        // The end point is read again each frame, 0.8 above the target, so the cog
                        // homes in on a moving enemy.
                        var end = f.Target.transform.position + Vector3.up * 0.8f;
                        var pos = Vector3.Lerp(f.From, end, a) + f.Side * (4f * a * (1f - a));
                        if (f.T != null)
                        {
                            f.T.position = pos;
                            f.T.rotation = Quaternion.Euler(0f, now * SpellConfig.BoltSpin.Value % 360f, 0f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one entry per hasted player, with an orbiting cog and sparkles as visuals. Speed
        /// comes either from the game's fire-rate buff (ViaGame) or from raising the local spells'
        /// ReloadSpeed base values, which Unboost restores.
        /// </summary>
        internal static class Hasted
        {
            private sealed class Entry { public GameplayPlayer Player; public float Until;
                public GameObject Orbit; public Transform Spin;
                /// <summary>
                /// Each boosted stat paired with its base value from before the boost, so Unboost
                /// can put it back.
                /// </summary>
                public readonly List<(Stat, float)> Boosted = new();
                public bool ViaGame; }
            private static readonly List<Entry> Live = new();
            public static int Count => Live.Count;

            /// Does that player already have a haste running? (The haste-buddy rule checks
            /// this per player, so two casters can be hasted at once, not one globally.)
            public static bool IsHasted(ulong client)
            {
                foreach (var e in Live)
                    if (e.Player != null && e.Player.OwnerClientId == client) return true;
                return false;
            }

            public static void Start(GameplayPlayer p, float seconds, ElementColors look)
            {
                // A player already hasted is matched by native Pointer and gets no new visuals.
                // Their end time moves to the later of the current and the new one. For example,
                // with 2 s left and a new 5 s haste, Until becomes now + 5.
                foreach (var e in Live)
                    if (e.Player != null && e.Player.Pointer == p.Pointer) { e.Until = Math.Max(e.Until, Time.time + seconds); if (e.ViaGame) GameBuff.Apply(p.OwnerClientId, SpellConfig.HastePercent.Value, e.Until - Time.time); return; }

                var ent = new Entry { Player = p, Until = Time.time + seconds };
                // The visuals are built inside a try, so a failure there still lets the speed
                // boost and the entry go ahead.
                try
                {
                    ent.Orbit = new GameObject("HourglassMage_HasteCog");
                    ent.Orbit.transform.SetParent(p.transform, false);
                    ent.Spin = new GameObject("Spin").transform;
                    ent.Spin.SetParent(ent.Orbit.transform, false);

                    var bm = FrameMeshes.Get(FrameMeshes.CogName);
                    if (bm != null)
                    {
                        var part = MeshBuild.Part(ent.Spin, "Cog", bm, FrameMeshes.Material(FrameMeshes.CogName), new Vector3(0.6f, 0.9f, 0f));
                        part.localRotation = Quaternion.Euler(70f, 0f, 0f);
                        part.localScale = Vector3.one * 0.25f;
                    }
                    var sparks = Fx.Sand(ent.Orbit.transform, "Sparkles", 0.6f, 18f, 0.05f, 0.05f, new Color(1.4f, 1.1f, 0.4f, 1f), ParticleSystemShapeType.Circle, 0.5f, 0.4f);
                    sparks.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                    sparks.Play();
                }
                catch (Exception e) { ModLog.ErrorThrottled("bt-haste-fx", e, Time.unscaledTime, 30f); }

                // The game's buff is tried first, and Boost is used only if Apply returns false.
                ent.ViaGame = GameBuff.Apply(p.OwnerClientId, SpellConfig.HastePercent.Value, seconds);
                if (!ent.ViaGame) Boost(ent);
                Live.Add(ent);
                ModLog.Info(FormattableString.Invariant(
                    $"Borrowed Time: Haste on player {p.OwnerClientId} for {seconds:0.#} s: +{SpellConfig.HastePercent.Value:0}% cast speed {(ent.ViaGame ? "through the game's fire-rate buff" : $"on {ent.Boosted.Count} spell(s) (fallback)")}."));
            }

            public static void Tick(float now)
            {
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    var e = Live[i];
                    // An entry ends once its player is gone or its time is up; its stats are
                    // restored and its visuals destroyed.
                    if (e.Player == null || e.Player.WasCollected || now >= e.Until)
                    {
                        Unboost(e);
                        if (e.Orbit != null) UnityEngine.Object.Destroy(e.Orbit);
                        Live.RemoveAt(i);
                        continue;
                    }
                    // The cog spins at 540° per second.
                    if (e.Spin != null) e.Spin.localRotation = Quaternion.Euler(0f, now * 540f % 360f, 0f);
                }
            }

            private static void Boost(Entry e)
            {
                try
                {
                    var nm = Unity.Netcode.NetworkManager.Singleton;
                    // Only the local player's own spell stats are changed; other players' entries
                    // keep an empty Boosted list.
                    if (nm == null || e.Player.OwnerClientId != nm.LocalClientId) return; // own casts only

                    var pm = Singleton<GameplayPlayerManager>.Instance;
                    GameplayPlayerIdentity mine = null;
                    if (pm?.Identities != null)
                        foreach (GameplayPlayerIdentity id in pm.Identities)
                            if (id != null && id.OwnerClientId == e.Player.OwnerClientId) mine = id;

                    var m = mine?.stats?.attributeForSpells;
                    if (m == null) return;
                    foreach (var kv in m)
                    {
                        var s = kv.Value?.GetStat(StatType.ReloadSpeed);
                        if (s == null) continue;
                        e.Boosted.Add((s, s.baseValue));
                        // For example, a HastePercent of 25 multiplies each spell's ReloadSpeed
                        // base value by 1.25.
                        s.baseValue *= 1f + SpellConfig.HastePercent.Value / 100f;
                    }
                }
                catch (Exception ex) { ModLog.WarnOnce("bt-haste", "Borrowed Time: Haste couldn't change cast speed (" + ex.Message + ")."); }
            }

            private static void Unboost(Entry e)
            {
                // Restores the recorded values and empties the list, so a second call changes
                // nothing.
                foreach (var (s, b) in e.Boosted) if (s != null) s.baseValue = b;
                e.Boosted.Clear();
            }
        }
    }
}
