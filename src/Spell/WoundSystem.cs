/*
 * Keeps a host-side book of wounds, one per enemy, structure or statue, and turns the damage
 * recorded into them into hits of its own. Each frame Tick does the following in order: it reloads
 * the settings and works out whether this side is the host, removes wounds whose target has died
 * and hands them to DiedEarly, and holds the timers of wounds inside Last Grain bubbles. It then
 * deals periodic dot hits and pops the wounds that are due, and LateTick moves each cog visual
 * afterwards. OnCogHit creates or grows wounds, OnDamage records incoming damage into them, and
 * Pop or DiedEarly pays the total out as one hit that can fan out into chain, bounce, split and
 * burst hits. Hits built through WoundInfo carry WoundTag and are struck with Paying set, so
 * IsWoundHit and Paying can tell them apart from ordinary damage. A Visited set of cast id and
 * enemy key pairs keeps one cast from reaching the same target twice.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Unity.Netcode;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell
{
    // ==  Borrowed Time ==
    // A cog stuck on an enemy records part of the damage that lands on it while the wound is on, and pays it back
    // as one hit when the wound ends: timer out, or the enemy has no life left.
    internal static class WoundSystem
    {
        /// <summary>
        /// Fixed id written into the SpellId of every info that WoundInfo builds. IsWoundHit
        /// compares against this exact value, so anything matching wound hits depends on it staying
        /// the same.
        /// </summary>
        public static readonly Il2CppSystem.Guid WoundTag = Il2CppSystem.Guid.Parse("b0e7a11c-0b5e-4f1d-9c6e-7d1a2b3c4d5e");
        /// <summary>
        /// Set the first time Tick runs as host, so OnGrainEnded is subscribed only once. Nothing
        /// here resets it, not even ClearAll.
        /// </summary>
        private static bool _grainHooked;
        /// <summary>
        /// A snapshot of the config that Tick replaces at the start of every frame. MaxTicks and
        /// every amount formula below read from this same snapshot.
        /// </summary>
        public static BorrowedTimeSettings Settings { get { return _s; } }
        public static int Count { get { return Book.Count; } }
        /// <summary>
        /// True while this class is striking its own hits. WithPaying restores the previous value
        /// afterwards, while the private strike paths set it to true and then back to false
        /// directly.
        /// </summary>
        public static bool Paying { get; private set; }
        /// <summary>
        /// Recomputed in every Tick. LateTick, Snapshot and OnGrainEnded return at once when it is
        /// false.
        /// </summary>
        public static bool IsHost { get; private set; }
        public static int MaxTicks { get { return _s.MaxTicks; } }

        /// <summary>
        /// Counters of this kind cap how many times each log message is written. Most messages also
        /// pass while VerboseLog is on.
        /// </summary>
        private static int _loggedSticks, _loggedPops;
        /// <summary>
        /// One set shared by all wounds. Any wound's feed summary clears it, so the kinds it lists
        /// may have been reported against another wound.
        /// </summary>
        private static readonly HashSet<string> SuppressedKinds = new HashSet<string>();
        private static int _loggedFeeds;
        private static int _errors;
        private static bool _loggedCrit;
        /// <summary>
        /// A rising cast counter. NewCast pre-increments it, so the first id is 1 and 0 can mean
        /// "no cast" in OnCogHit and Nearest.
        /// </summary>
        private static long _casts;
        private static int _loggedDots;
        private static int _loggedBursts;
        /// <summary>
        /// Public totals read by DebugPopStats and zeroed by DebugResetPopStats.
        /// </summary>
        public static int BurstHits;
        public static int BurstTicks;
        private static int _loggedChain;
        public static int ChainStrikes;
        private static int _loggedBounces;
        public static int BouncesMade;
        private static int _loggedSplits;
        public static int SplitsMade;
        private static int _loggedStatue;
        private static int _loggedStrike;
        /// <summary>
        /// Running pop totals that DebugPopStats divides by _pops to give averages.
        /// </summary>
        private static int _pops, _popTicks;
        private static float _popPaid;

        /// <summary>
        /// Default settings, used until the first Tick loads the configured ones.
        /// </summary>
        private static BorrowedTimeSettings _s = new BorrowedTimeSettings();
        /// <summary>
        /// Element numbers that have already had a fresh-stick log line, so each element is logged
        /// once even after the first five sticks.
        /// </summary>
        private static readonly HashSet<int> LoggedElements = new HashSet<int>();
        /// <summary>
        /// The latest cast id per owner client. CastOf falls back to it when a hit arrives with
        /// cast 0.
        /// </summary>
        private static readonly Dictionary<ulong, long> CurrentCast = new Dictionary<ulong, long>();
        // The enemies a cast has already reached, by cast and enemy key.
        private static readonly HashSet<ValueTuple<long, long>> Visited = new HashSet<ValueTuple<long, long>>();
        /// <summary>
        /// Time of the last payout. It starts at -10 so that it lies well before Time.time at load.
        /// </summary>
        public static float LastPopAt = -10f;
        /// <summary>
        /// The last time each pair of enemy key and damage source was recorded. OnDamage ignores a
        /// repeat from the same source within 0.1 s.
        /// </summary>
        private static readonly Dictionary<ValueTuple<long, long>, float> LastTick = new Dictionary<ValueTuple<long, long>, float>();


        /// <summary>
        /// Builds the damage info for a wound hit, stamped with WoundTag. With rollCrit false the
        /// crit chance is zeroed; with true it keeps whatever the constructor took from the stats.
        /// </summary>
        private static PlayerSpellDamageInfo WoundInfo(ulong owner, IPlayerStats stats, float damage, ElementType element, bool rollCrit)
        {
            PlayerSpellDamageInfo info = new PlayerSpellDamageInfo(owner, Horatios.Host, stats);
            info.Damage = damage;
            info.Element = element;
            info.SpellId = WoundTag;
            if (!rollCrit)
            {
                // A wound's one-off hits do not roll the cast's critical chance.
                info.CriticalChance = 0f;
            }
            return info;
        }

        /// <summary>
        /// The public way to make a wound hit that cannot crit.
        /// </summary>
        public static PlayerSpellDamageInfo NewWoundInfo(ulong owner, IPlayerStats stats, float damage, ElementType element)
        {
            return WoundInfo(owner, stats, damage, element, false);
        }

        /// <summary>
        /// Runs the action with Paying set, then restores the earlier value even if the action
        /// throws, so it can be nested.
        /// </summary>
        public static void WithPaying(Action a)
        {
            bool was = Paying;
            Paying = true;
            try { a(); }
            finally { Paying = was; }
        }

        /// <summary>
        /// Records an Earth pop with the current time. FromWoundEarth keeps such entries for 3
        /// seconds.
        /// </summary>
        public static void RememberWoundEarth(Vector3 at)
        {
            EarthPops.Add(new ValueTuple<Vector3, float>(at, Time.time));
        }

        public static bool IsWoundHit(PlayerSpellDamageInfo info)
        {
            return info != null && info.SpellId == WoundTag;
        }

        /// <summary>
        /// Counts a suppressed proc against the enemy's wound and feeds the once-a-second summary.
        /// A call for an enemy with no wound does nothing.
        /// </summary>
        public static void OnSuppressed(HealthContainer hc, string what)
        {
            Wound<Refs> wb = Book.Get(Key(hc));
            if (wb == null) { return; }
            wb.Payload.Suppressed++;
            SuppressedKinds.Add(what);
            LogFeed(wb);
        }

        /// <summary>
        /// Writes at most one summary per wound per second, covering the ticks, suppressed procs
        /// and tick procs gathered since the last summary, and then empties those counters. The
        /// counters are emptied even when the log cap skips the line, so they cannot keep growing.
        /// </summary>
        private static void LogFeed(Wound<Refs> wb)
        {
            float now = Time.time;
            // LogAt starts at 0, so the first call for a wound gets past this check.
            if (now < wb.Payload.LogAt) { return; }
            Refs r = wb.Payload;
            // With nothing gathered, the next check is moved a second on and nothing is cleared.
            if (r.TicksBy.Count == 0 && r.Suppressed == 0 && r.ProcsBy.Count == 0)
            {
                r.LogAt = now + 1f;
                return;
            }
            // While VerboseLog is on, the || short-circuits, so _loggedFeeds does not rise.
            // Otherwise only the first 10 summaries across all wounds are written.
            if (SpellConfig.VerboseLog.Value || _loggedFeeds++ < 10)
            {
                List<string> ticks = new List<string>();
                foreach (KeyValuePair<string, int> t in r.TicksBy) { ticks.Add($"{t.Value} from {t.Key}"); }
                List<string> procs = new List<string>();
                foreach (KeyValuePair<string, int> p in r.ProcsBy) { procs.Add($"{p.Value} {p.Key}"); }
                string name = r.Health != null ? r.Health.gameObject.name : "?";
                string tickText = ticks.Count > 0 ? string.Join(", ", ticks) : "none";
                string kinds = SuppressedKinds.Count > 0 ? " (" + string.Join(", ", SuppressedKinds) + ")" : "";
                string procText = procs.Count > 0 ? string.Join(", ", procs) : "none";
                ModLog.Info($"Borrowed Time: wound on '{name}' last second: +{Sum(r.TicksBy)} tick(s) " + $"({tickText}), {r.Suppressed} wound proc(s) suppressed{kinds}; tick procs fired: {procText}; now {wb.Ticks} ticks.");
            }
            r.TicksBy.Clear();
            r.ProcsBy.Clear();
            r.Suppressed = 0;
            SuppressedKinds.Clear();
            r.LogAt = now + 1f;
        }

        private static int Sum(Dictionary<string, int> d)
        {
            int total = 0;
            foreach (int v in d.Values) { total += v; }
            return total;
        }

        /// <summary>
        /// Returns true if any Earth pop from the last 3 s lies within 4 m of p on the ground plane
        /// (16 is 4 squared). For example, a pop at (0,0,0) and p at (3,5,2) flatten to (-3,0,-2),
        /// whose square length is 13, so the result is true.
        /// </summary>
        public static bool FromWoundEarth(Vector3 p)
        {
            float now = Time.time;
            // Prunes old entries before the search, which also keeps the list short.
            EarthPops.RemoveAll(x => now - x.Item2 > 3f);
            foreach (ValueTuple<Vector3, float> e in EarthPops)
            {
                Vector3 d = e.Item1 - p;
                d.y = 0f;
                if (d.sqrMagnitude < 16f) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The game-side data one wound carries as the Payload of its WoundBook entry.
        /// </summary>
        internal sealed class Refs
        {
            public HealthContainer Health;
            public Enemy Enemy;
            public ElementType Element;
            public StuckCog Cog;
            // Body renderers, for drawing the cog above the model.
            public List<Renderer> Body;
            // Where the enemy was standing the last time this mod saw it alive.
            public Vector3 LastPos;
            public Hitbox Hitbox;
            /// <summary>
            /// Gold until OnCogHit sets the look from the element.
            /// </summary>
            public ElementColors Look = ElementLook.Gold;
            /// <summary>
            /// Marks a cog made by a lightning arc. OnArcBounce will not spawn arc cogs from it,
            /// and PopAmountOf gives it no chain pop floor.
            /// </summary>
            public bool ArcCog;
            /// <summary>
            /// The amount of the last dot hit dealt.
            /// </summary>
            public float LastTick;
            /// <summary>
            /// Suppressed procs since the last feed summary.
            /// </summary>
            public int Suppressed;
            // The split generation this cog came from (-1 on a cast target, 0 a direct hit) and when it last ricocheted.
            public int SplitGen = -1;
            public float LastRicochet = -10f;
            /// <summary>
            /// The earliest time LogFeed may write this wound's next summary.
            /// </summary>
            public float LogAt;
            /// <summary>
            /// Recorded ticks by damage kind since the last summary. LogFeed clears it, and ProcsBy
            /// below is cleared the same way.
            /// </summary>
            public readonly Dictionary<string, int> TicksBy = new Dictionary<string, int>();
            public readonly TickProcs.State Procs = new TickProcs.State();
            public readonly Dictionary<string, int> ProcsBy = new Dictionary<string, int>();
        }
        /// <summary>
        /// The wound store, holding one wound per Key value.
        /// </summary>
        private static readonly WoundBook<Refs> Book = new WoundBook<Refs>();

        // Where and when a wound with Earth in it popped.
        public static readonly List<ValueTuple<Vector3, float>> EarthPops = new List<ValueTuple<Vector3, float>>();

        /// <summary>
        /// Starts a new cast for an owner. Past 8192 pairs the whole Visited set is emptied, which
        /// also forgets the pairs of casts still spreading.
        /// </summary>
        public static long NewCast(ulong owner)
        {
            long cast = ++_casts;
            CurrentCast[owner] = cast;
            if (Visited.Count > 8192) Visited.Clear();
            return cast;
        }

        public static bool WasVisited(long cast, HealthContainer hc)
        {
            return Visited.Contains(new ValueTuple<long, long>(cast, Key(hc)));
        }

        /// <summary>
        /// Reuses the owner's current cast, or starts one when the owner has none yet.
        /// </summary>
        public static long CastOf(ulong owner)
        {
            long cast;
            return CurrentCast.TryGetValue(owner, out cast) ? cast : NewCast(owner);
        }

        public static bool HasWound(HealthContainer hc)
        {
            return Book.Has(Key(hc));
        }

        // One wound per enemy, keyed by its health container's native pointer.
        public static long Key(HealthContainer hc)
        {
            return hc.Pointer.ToInt64();
        }

        // ---- host only from here ----------------------------------------------------------
        public static void Tick(float now)
        {
            // The settings are reloaded every frame, so config changes take effect on the next
            // frame.
            _s = SpellConfig.Settings();
            NetworkManager mgr = NetworkManager.Singleton;
            // Counts as host only when Horatios is active, this side runs the server, and there is
            // at least one Horatio.
            IsHost = Horatios.Active && mgr != null && mgr.IsServer && Horatios.Count > 0;
            if (!IsHost)
            {
                // A side that is not host drops every wound and hides its cog through ClearAll.
                if (Book.Count > 0) { ClearAll(); }
                return;
            }
            if (!_grainHooked)
            {
                _grainHooked = true;
                LastGrainSystem.LastGrainEnded += OnGrainEnded;
            }
            // The per-frame ends of DotGuard and CogHitGuard run before this frame's dots and
            // pops.
            DotGuard.EndFrame();
            CogHitGuard.EndFrame();
            // With DebugHotkey on, Ctrl plus the configured key wounds up to six of the
            // best-placed targets and schedules a capture.
            if (SpellConfig.DebugHotkey.Value && CtrlWoundKey()) { DebugWoundNearest(now, 6, false); DebugCapture.Schedule("pin", DebugCapture.WatchTimes); }

            // Dead targets are only collected here and removed after the loop, since Book.All is
            // being walked. Live ones update LastPos so that DiedEarly has a place to work from.
            List<long> dead = null;
            foreach (Wound<Refs> wb in Book.All)
            {
                if (!Alive(wb.Payload.Health))
                {
                    if (dead == null) { dead = new List<long>(); }
                    dead.Add(wb.Enemy);
                }
                else if (wb.Payload.Enemy != null)
                {
                    wb.Payload.LastPos = wb.Payload.Enemy.transform.position;
                }
            }
            if (dead != null)
            {
                foreach (long key in dead)
                {
                    // The wound leaves the book before DiedEarly runs, and Safe keeps one failure
                    // from stopping the rest.
                    Wound<Refs> gone = Book.Remove(key);
                    if (gone != null) { Safe("early", () => DiedEarly(gone, now)); }
                }
            }

            // Inside a bubble, Start moves on by the frame time, so the wound's age and due time
            // stand still. For example, 50 frames of 0.02 s move a Start of 10 to 11, which delays
            // the pop by one second.
            float dt = Time.deltaTime;
            foreach (Wound<Refs> wb in Book.All)
            {
                bool frozen = LastGrainSystem.IsInAnyBubble(Pos(wb.Payload));
                if (frozen) { wb.Start += dt; }
                wb.Frozen = frozen;
            }

            // Dots run unless the mode is PopOnly. The loop walks a copy, so hits made during Dot
            // that change the book cannot break it.
            if (_s.DotMode != WoundDotMode.PopOnly)
            {
                foreach (Wound<Refs> wb in new List<Wound<Refs>>(Book.All))
                {
                    if (now < wb.NextDot) { continue; }
                    // The interval is floored at 0.05 s. A wound younger than 0.05 s still gets
                    // its next dot scheduled but deals nothing now.
                    wb.NextDot = now + Math.Max(0.05f, _s.DotInterval);
                    if (now - wb.Start < 0.05f) { continue; }
                    Safe("dot", () => Dot(wb));
                }
            }

            // TakeDue hands over the wounds whose time is up. Each pop runs under Safe, so one
            // failure does not stop the others.
            foreach (Wound<Refs> wb in Book.TakeDue(now))
            {
                Safe("pop", () => Pop(wb, now));
            }
        }

        public static void LateTick(float now)
        {
            // Runs after Tick and moves each cog to its current fill and place. ParkCogs passes a
            // null position instead of the spot above the model.
            if (!IsHost) { return; }
            float dt = Time.deltaTime;
            foreach (Wound<Refs> wb in Book.All)
            {
                StuckCog cog = wb.Payload.Cog;
                if (cog == null) { continue; }
                float fill = FillOf(wb);
                Vector3? at = VisualSelfTest.ParkCogs ? null : Above(wb.Payload, cog.HalfThickness);
                cog.Update(fill, now, dt, at);
            }
        }

        public static void OnCogHit(HealthContainer hc, ulong owner, float now, ElementType element = default(ElementType), long cast = 0L, int depth = 0, bool arcCog = false, bool directHit = false, int splitGen = -1, float scale = 1f)
        {
            // A direct hit is always split generation 0, whatever was passed in.
            if (directHit) { splitGen = 0; }
            if (!Alive(hc)) { return; }
            if (cast == 0L) { cast = CastOf(owner); }
            // The target is marked visited at once, so the bounce, split and chain searches
            // started from this hit skip it.
            Visited.Add(new ValueTuple<long, long>(cast, Key(hc)));
            int? debugElement = VisualSelfTest.DebugElement;
            // A debug element override replaces the cast's element.
            if (debugElement.HasValue) { element = (ElementType)debugElement.Value; }

            GameplayPlayerIdentity who = Horatios.Get(owner);
            ValueTuple<float, float> stat = Horatios.Stat(who, StatType.Duration);
            // The base WoundDuration is scaled by the owner's Duration stat, the same way as in
            // DurationFor.
            float duration = BorrowedTimeMath.ScaleByStat(_s.WoundDuration, stat.Item1, stat.Item2);
            Enemy enemy = FindEnemy(hc);
            // Stick returns the wound and whether it is new. The factory supplies the Refs, with
            // hitbox and colours, for a new one.
            ValueTuple<Wound<Refs>, bool> stuck = Book.Stick(Key(hc), owner, now, duration, _s.WoundMaxDuration, hc.MaxHealth, () => new Refs
            {
                Health = hc, Enemy = enemy, Hitbox = HitboxOf(hc, enemy), Element = element, Look = ElementColorsGame.For(element),
            });
            Wound<Refs> wb = stuck.Item1;
            bool fresh = stuck.Item2;
            if (fresh)
            {
                // Tick damage is taken once, from the Damage stat at stick time, and is 0 without
                // stats.
                wb.TickDamage = who?.stats != null ? who.stats.GetSpellValue(Horatios.Host, StatType.Damage) : 0f;
                wb.CastId = cast;
                wb.Depth = depth;
                // The scale first comes from the chain depth falloff. An arc cog instead takes a
                // depth of at least 1 and the ArcCogScale, and a split generation above 0 replaces
                // it with the split scale, before the caller's scale multiplies all of these.
                wb.Scale = WoundVariants.ChainScale(depth, SpellConfig.ChainFalloff.Value);
                if (arcCog)
                {
                    wb.Payload.ArcCog = true;
                    wb.Depth = Math.Max(1, SpellConfig.ChainMaxBounces.Value);
                    wb.Scale = SpellConfig.ArcCogScale.Value;
                }
                wb.Payload.SplitGen = splitGen;
                if (splitGen > 0) { wb.Scale = WoundVariants.SplitScale(splitGen, SpellConfig.SplitScale.Value); }
                wb.Scale *= scale;
            }
            else
            {
                // A repeat hit grows the cog up to MaxSize. The cog reacts and is synced only when
                // the size really went up.
                int before = wb.Size;
                wb.Size = CogSize.Grow(wb.Size, MaxSize(owner));
                if (wb.Size > before)
                {
                    wb.Payload.Cog?.Hit();
                    CogSync.HostTick(wb.Payload.Enemy, wb.Payload.Element, FillOf(wb), false);
                }
            }
            // Bounces start only from full-scale direct hits, so bounce, split and chain arrivals
            // do not start new bounce chains.
            if (directHit && scale >= 1f && SpellConfig.BounceCount.Value > 0)
            {
                Safe("bounce", () => BounceOn(wb, SpellConfig.BounceCount.Value, now));
            }
            int stacks = WoundUpgrades.Stacks(owner, WoundVariants.ExtraCog);
            // An existing wound is passed to Splits with generation -1 and fresh false.
            int splits = WoundVariants.Splits(fresh ? wb.Payload.SplitGen : -1, fresh, SpellConfig.SplitOnHit.Value, stacks, SpellConfig.SplitGenerationsMax.Value);
            if (splits > 0) { Safe("split", () => SplitFrom(wb, splits, now)); }
            // The stick point is computed once and used for the cog, the sparks, the network sync
            // and the sound.
            Vector3 at = StickPoint(wb.Payload);
            if (fresh)
            {
                // A new wound records where its target stands, creates the cog at the stick point,
                // plays the stick effects and tells clients.
                wb.Payload.LastPos = enemy != null ? enemy.transform.position : hc.transform.position;
                wb.Payload.Cog = StuckCog.Create(null, at, wb.Payload.Element, wb.Payload.Look);
                BoltTrail.SparkBurst(at, wb.Payload.Element, 12, SpellConfig.StuckSizeMin.Value);
                BurstFx.Play(at, SpellConfig.StuckSizeMin.Value * 0.7f, false, wb.Payload.Look, true);
                wb.Payload.Cog?.Hit();
                CogSync.HostStick(wb.Payload.Enemy, wb.Payload.Element, at);
            }
            SpellSound.Stick(at);
            // Logs the first five sticks, any new element's first fresh stick, and everything
            // while VerboseLog is on.
            if (SpellConfig.VerboseLog.Value || _loggedSticks < 5 || (fresh && LoggedElements.Add((int)element)))
            {
                _loggedSticks++;
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: cog of client {owner} {(fresh ? "stuck in" : "extended on")} '{hc.gameObject.name}' ({wb.Duration:0.#} s, element {element}, field {wb.Payload.Look.Base}, swirl {wb.Payload.Look.Swirl1})."));
            }
        }

        /// <summary>
        /// Records damage that a wounded target took into its wound. A second record from the same
        /// source within 0.1 s is ignored, and damage from other players is weighted by CoopRules.
        /// Only an accepted record drives the cog, the sync, the per-kind count, the feed summary
        /// and a possible lightning ricochet.
        /// </summary>
        public static void OnDamage(HealthContainer hc, float lost, long source, string kind = "?", ulong? player = null)
        {
            Wound<Refs> wb = Book.Get(Key(hc));
            if (wb == null) { return; }
            float now = Time.time;
            ValueTuple<long, long> tickKey = new ValueTuple<long, long>(wb.Enemy, source);
            float last;
            if (LastTick.TryGetValue(tickKey, out last) && now - last < 0.1f) { return; }
            LastTick[tickKey] = now;
            // Past 4096 pairs the whole map is emptied, which also forgets the recent times.
            if (LastTick.Count > 4096) { LastTick.Clear(); }
            float weight = CoopRules.TickWeight(player, wb.Owner, SpellConfig.OtherPlayerTickWeight.Value);
            // When Record refuses the damage, nothing else happens.
            if (!Book.Record(wb.Enemy, lost, _s.Mode, _s.WoundRecord, _s.MaxTicks, weight)) { return; }
            wb.Payload.Cog?.Hit();
            CogSync.HostTick(wb.Payload.Enemy, wb.Payload.Element, FillOf(wb), false);
            int seen;
            wb.Payload.TicksBy[kind] = (wb.Payload.TicksBy.TryGetValue(kind, out seen) ? seen : 0) + 1;
            LogFeed(wb);
            if (SpellConfig.VerboseLog.Value)
            {
                // The logged share is lost times WoundRecord, without the co-op weight.
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: recorded {lost * _s.WoundRecord:0.#} of {lost:0.#} on '{hc.gameObject.name}' ({wb.Recorded:0.#})."));
            }
            // A lightning wound ricochets at most once every 0.25 s, passing the raw damage lost.
            if (HasLightning(wb.Payload.Element) && Time.time - wb.Payload.LastRicochet > 0.25f)
            {
                wb.Payload.LastRicochet = Time.time;
                Safe("ricochet", () => Ricochet(wb, lost));
                VisualSelfTest.LastRicochetAt = Time.time;
            }
        }

        /// <summary>
        /// With DarkRecordsCorruptedDamage on, damage dealt by a wounded enemy is recorded into
        /// that enemy's own wound at the default weight. The enemy is found by network object id,
        /// and only the first match counts.
        /// </summary>
        public static void OnEnemyDealtDamage(ulong attackerObjectId, float lost)
        {
            if (!SpellConfig.DarkRecordsCorruptedDamage.Value || Book.Count == 0) { return; }
            foreach (Wound<Refs> wb in Book.All)
            {
                Enemy enemy = wb.Payload.Enemy;
                if (enemy == null || enemy.NetworkObjectId != attackerObjectId) { continue; }
                Book.Record(wb.Enemy, lost, _s.Mode, _s.WoundRecord, _s.MaxTicks);
                wb.Payload.Cog?.Hit();
                return;
            }
        }

        public static float DotAmountOf<T>(Wound<T> w, ElementType element)
        {
            // Tick damage times Scale goes into DotDamage with the mode, fraction and ticks. The
            // result is multiplied by the size multiplier, the party-level scale and the element
            // factor; for example, a TickDamage of 20 and a Scale of 0.5 give a base of 10.
            return WoundMath.DotDamage(_s.DotMode, w.TickDamage * w.Scale, _s.DotFraction, w.Ticks) * CogSize.TickMultiplier(w.Size, SpellConfig.TickDamagePerSize.Value) * LateScale() * ElementFactor(element);
        }

        public static float PopAmountOf<T>(Wound<T> w, ElementType element, bool arcCog)
        {
            // The floor starts at the smaller of MaxTicks and PopMinTicks and is then adjusted by
            // the party level between the two configured levels.
            int floor = WoundMath.FloorAt(Math.Min(_s.MaxTicks, SpellConfig.PopMinTicks.Value), PartyLevel(), SpellConfig.PopFloorFullUntilLevel.Value, SpellConfig.PopFloorGoneAtLevel.Value);
            // The chain floor is the floor times ChainPopFloor, clamped at 0 from below and
            // rounded away from zero, and is 0 for arc cogs. A floor of 4 and a ChainPopFloor of
            // 0.375 give 1.5, which rounds to 2.
            int chainFloor = arcCog ? 0 : (int)Math.Round(floor * Math.Max(0f, SpellConfig.ChainPopFloor.Value), MidpointRounding.AwayFromZero);
            // The pop amount from WoundMath is scaled by the dot mode's pop share, PopFactor, the
            // party-level scale and the element factor.
            return WoundMath.PopAmount(w, _s.Mode, floor, chainFloor) * WoundMath.PopShare(_s.DotMode) * SpellConfig.PopFactor.Value * LateScale() * ElementFactor(element);
        }

        public static float FillOf<T>(Wound<T> w)
        {
            float? debugFill = VisualSelfTest.DebugFill;
            if (debugFill.HasValue) { return debugFill.Value; }
            // The fill is the larger of the recorded fill and the size fill, so growing a cog by
            // hits alone also fills it.
            return Math.Max(WoundMath.Fill(w, _s.Mode, _s.MaxTicks, _s.GrowAtFractionOfMaxHp), CogSize.Fill(w.Size, MaxSize(w.Owner)));
        }

        public static float DurationFor(ulong owner)
        {
            ValueTuple<float, float> stat = Horatios.Stat(Horatios.Get(owner), StatType.Duration);
            return BorrowedTimeMath.ScaleByStat(_s.WoundDuration, stat.Item1, stat.Item2);
        }

        /// <summary>
        /// Returns 0 when the owner or the owner's stats are missing.
        /// </summary>
        public static float TickDamageFor(ulong owner)
        {
            GameplayPlayerIdentity who = Horatios.Get(owner);
            if (who?.stats == null) { return 0f; }
            return who.stats.GetSpellValue(Horatios.Host, StatType.Damage);
        }

        private static void Dot(Wound<Refs> wb)
        {
            float dmg = DotAmountOf(wb, wb.Payload.Element);
            HealthContainer target = wb.Payload.Health;
            // The stored hitbox is used when present; otherwise one is looked up again.
            Hitbox hitbox = wb.Payload.Hitbox ?? HitboxOf(target, wb.Payload.Enemy);
            GameplayPlayerIdentity who = Horatios.Get(wb.Owner);
            // No hit is dealt when the amount is not positive, the owner has no stats, or the
            // target is dead.
            if (dmg <= 0f || who == null || who.Stats == null || !Alive(target)) { return; }
            Paying = true;
            try
            {
                var info = WoundInfo(wb.Owner, who.Stats, dmg, default, true);
                // Each size step of the cog adds crit chance to the dot.
                info.CriticalChance = CogSize.AddChance(info.CriticalChance, CogSize.CritBonus(wb.Size, SpellConfig.CritPerSize.Value));
                Strike(hitbox, target, info);
                wb.Payload.LastTick = dmg;
                CogSync.HostTick(wb.Payload.Enemy, wb.Payload.Element, FillOf(wb), true);
                if (target != null) { SpellSound.Hit(target.transform.position); }
                // Tick procs run only when enabled and the target survived the dot.
                if (SpellConfig.TickProcs.Value && Alive(target)) { TickProcs.Run(wb, dmg, wb.Owner, who.Stats, _s.MaxTicks, Time.time); }
            }
            finally { Paying = false; }
            // The feed summary is written after Paying is cleared.
            LogFeed(wb);
            // Only the first four dots are logged.
            if (_loggedDots++ < 4)
            {
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: wound dot ({_s.DotMode}): {dmg:0.#} on '{target.gameObject.name}' ({wb.Ticks} ticks)."));
            }
        }

        private static void Pop(Wound<Refs> wb, float now)
        {
            // Pays at the target's current place, pops the cog, plays the effects and informs the
            // upgrades. It then fans the chain out from the pop point with the number of targets
            // ChainTargets allows.
            Refs r = wb.Payload;
            Vector3 at = Pos(r);
            Payout(wb, r.Health, r.Enemy, at);
            r.Cog?.Pop();
            Effects(wb, at);
            WoundUpgrades.OnPop(wb.Owner);
            int left = WoundVariants.ChainTargets(WoundUpgrades.Has(wb.Owner, WoundVariants.Chain), wb.Depth, SpellConfig.ChainMaxBounces.Value, SpellConfig.ChainFanOut.Value);
            if (left > 0) { ChainOn(wb, at, now, left); }
        }

        // A wounded enemy died before its wound ended: Overkill carries the cog on to a nearby enemy, otherwise it pops and pays the nearest one.
        private static void DiedEarly(Wound<Refs> wb, float now)
        {
            Refs r = wb.Payload;
            // The last seen position is used, since the enemy object may already be gone.
            Vector3 at = r.LastPos;

            // CarriesOnDeath decides from the Overkill and Chain upgrades and the
            // ChainCarriesOnDeath setting.
            if (WoundVariants.CarriesOnDeath(WoundUpgrades.Has(wb.Owner, WoundVariants.Overkill), WoundUpgrades.Has(wb.Owner, WoundVariants.Chain), SpellConfig.ChainCarriesOnDeath.Value))
            {
                // Looks for the nearest target within OverkillRange that has no wound and has not
                // been reached by this cast.
                ValueTuple<HealthContainer, Enemy> n = Nearest(at, WoundVariants.OverkillRange, wb.Enemy, true, wb.CastId);
                HealthContainer healthAt = n.Item1;
                Enemy enemyAt = n.Item2;
                if (healthAt != null)
                {
                    // The new wound keeps the cog object and the look. It takes the dead wound's
                    // recorded damage, its ticks added up to MaxTicks, the larger tick damage, a
                    // fresh start, and the cast, depth and scale.
                    Wound<Refs> next = Book.Stick(Key(healthAt), wb.Owner, now, wb.Duration, _s.WoundMaxDuration, healthAt.MaxHealth, () => new Refs
                    {
                        Health = healthAt, Enemy = enemyAt, Hitbox = HitboxOf(healthAt, enemyAt), Element = r.Element, Look = r.Look, Cog = r.Cog, ArcCog = r.ArcCog,
                        LastPos = enemyAt != null ? enemyAt.transform.position : healthAt.transform.position,
                    }).Item1;
                    next.Recorded += wb.Recorded;
                    next.Ticks = Math.Min(_s.MaxTicks, next.Ticks + wb.Ticks);
                    next.TickDamage = Math.Max(next.TickDamage, wb.TickDamage);
                    next.Start = now;
                    next.CastId = wb.CastId;
                    next.Depth = wb.Depth; next.Scale = wb.Scale;
                    // Marked visited so the same cast cannot reach this target again.
                    Visited.Add(new ValueTuple<long, long>(wb.CastId, Key(healthAt)));
                    // The same cog object is moved to the new target's stick point instead of
                    // being popped.
                    r.Cog?.Reparent(null, StickPoint(next.Payload));
                    WoundUpgrades.ExtraCogs.FlyVisual(at + Vector3.up * 0.8f, healthAt);
                    CogSync.HostFlight(at + Vector3.up * 0.8f, healthAt, 1);
                    VisualSelfTest.LastOverkillAt = Time.time;
                    ModLog.Info(FormattableString.Invariant($"Borrowed Time: Overkill: the cog jumped to '{healthAt.gameObject.name}' carrying {WoundMath.Payout(wb, _s.Mode):0}."));
                    return;
                }
            }

            // Without a carry, the cog pops where the enemy was last seen and pays the nearest
            // target within TransferRadius, wounded or not. If nobody is in range, the amount is
            // lost and only logged.
            r.Cog?.Pop();
            Effects(wb, at);
            ValueTuple<HealthContainer, Enemy> m = Nearest(at, _s.TransferRadius, wb.Enemy, false, 0L);
            HealthContainer near = m.Item1;
            Enemy nearEnemy = m.Item2;
            if (near != null) { Payout(wb, near, nearEnemy, at); return; }
            if (WoundMath.Payout(wb, _s.Mode) > 0f && _loggedPops < 8)
            {
                _loggedPops++;
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: a wounded enemy died with {WoundMath.Payout(wb, _s.Mode):0} to pay and nobody within {_s.TransferRadius:0.#} m: lost."));
            }
        }

        private static void Payout(Wound<Refs> wb, HealthContainer target, Enemy targetEnemy, Vector3 at)
        {
            // The amount is computed before the hit, and no hit is dealt when it is not positive
            // or the target is dead.
            float amount = PopAmountOf(wb, wb.Payload.Element, wb.Payload.ArcCog);
            if (amount <= 0f || !Alive(target)) { return; }
            // These pop totals are added before the stats check.
            _pops++;
            _popTicks += wb.Ticks;
            _popPaid += amount;
            GameplayPlayerIdentity who = Horatios.Get(wb.Owner);
            IPlayerStats stats = who != null ? who.Stats : null;
            Hitbox hb = HitboxOf(target, targetEnemy ?? FindEnemy(target));
            if (stats == null) { return; }
            Paying = true;
            try
            {
                var info = WoundInfo(wb.Owner, stats, amount, wb.Payload.Element, true);
                info.CriticalChance = CogSize.AddChance(info.CriticalChance, CogSize.CritBonus(wb.Size, SpellConfig.CritPerSize.Value));
                // When PopRollsCrit is off, PayoutAsCrit forces a crit and divides the damage by
                // the crit multiplier; otherwise the crit chance is zeroed.
                if (!SpellConfig.PopRollsCrit)
                {
                    if (SpellConfig.PayoutAsCrit.Value)
                    {
                        // A CriticalDamage above 10 is read as a percent. For example, 150 gives a
                        // cd of 1.5, and an amount of 300 becomes a Damage of 200.
                        float cd = info.CriticalDamage > 10f ? info.CriticalDamage / 100f : info.CriticalDamage;
                        if (!_loggedCrit)
                        {
                            _loggedCrit = true;
                            ModLog.Info(FormattableString.Invariant($"Borrowed Time: payout crit: the cast's CriticalChance {info.CriticalChance:0.###}, CriticalDamage {cd:0.###}."));
                        }
                        // The forced chance is 100 when the info's values look like percents and 1
                        // when they look like fractions.
                        info.CriticalChance = info.CriticalChance > 1.5f || info.CriticalDamage > 10f ? 100f : 1f;
                        if (cd > 1.0001f) { info.Damage = amount / cd; }
                    }
                    else { info.CriticalChance = 0f; }
                }
                Strike(hb, target, info);
            }
            finally { Paying = false; }
            // The pop burst needs both a positive PopBurstFactor and the ExtraCog upgrade, and
            // deals the amount times that factor.
            if (SpellConfig.PopBurstFactor.Value > 0f && WoundUpgrades.Has(wb.Owner, WoundVariants.ExtraCog))
            { Safe("pop burst", () => PopBurst(wb, target, at, amount * SpellConfig.PopBurstFactor.Value, stats)); }
            LastPopAt = Time.time;
            // An Earth element pop is remembered for FromWoundEarth.
            if (ModPairs.HasEarth((int)wb.Payload.Element)) { EarthPops.Add(new ValueTuple<Vector3, float>(at, Time.time)); }
            if (SpellConfig.VerboseLog.Value || _loggedPops < 8)
            {
                _loggedPops++;
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: wound of client {wb.Owner} popped: {amount:0.#} ({_s.Mode}: {wb.Ticks} ticks / {wb.Recorded:0} recorded) as one {wb.Payload.Element} hit on '{target.gameObject.name}'."));
            }
        }

        // A popped cog blasts the enemies around the one it landed on.
        private static void PopBurst(Wound<Refs> wb, HealthContainer target, Vector3 at, float damage, IPlayerStats stats)
        {
            // A burst that would deal nothing does no work at all.
            if (damage <= 0f) { return; }
            // The burst radius grows with the size of the popped cog.
            float radius = CogSize.Radius(wb.Size, SpellConfig.PopBurstRadius.Value, SpellConfig.RadiusPerSize.Value);

            // Every hit is taken before any is struck, so a death in the middle of the burst cannot change who it reaches.
            List<ValueTuple<Hitbox, HealthContainer>> hits = new List<ValueTuple<Hitbox, HealthContainer>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(at, radius))
            {
                HealthContainer hc = c.Item1;
                Enemy enemy = c.Item2;
                // The target itself, dead targets and inactive enemies are left out.
                if (hc.Pointer == target.Pointer || !Alive(hc)) { continue; }
                if (enemy != null && !enemy.gameObject.activeInHierarchy) { continue; }
                hits.Add(new ValueTuple<Hitbox, HealthContainer>(HitboxOf(hc, enemy), hc));
            }
            if (hits.Count == 0) { return; }

            Paying = true;
            try
            {
                foreach (ValueTuple<Hitbox, HealthContainer> h in hits)
                {
                    Hitbox hb = h.Item1;
                    HealthContainer hc = h.Item2;
                    // With banking on, a cog already on the enemy banks the blast instead of taking it, and grows.
                    Wound<Refs> already = SpellConfig.ExplosionBanks.Value ? Book.Get(Key(hc)) : null;
                    if (already != null)
                    {
                        already.Size = CogSize.Grow(already.Size, MaxSize(already.Owner));
                        // Banked ticks are capped at MaxTicks, and each banked enemy counts once
                        // in BurstHits and once in BurstTicks.
                        already.Ticks = Math.Min(_s.MaxTicks, already.Ticks + CogSize.BankedTicks(damage, already.TickDamage * already.Scale, _s.MaxTicks));
                        already.Payload.Cog?.Hit();
                        BurstHits++; BurstTicks++;
                        continue;
                    }
                    var info = WoundInfo(wb.Owner, stats, damage, wb.Payload.Element, false);
                    Strike(hb, hc, info);
                    BurstHits++;
                    // After the hit, the blast is offered to Record for the struck enemy. When it
                    // is accepted, the enemy's cog reacts and BurstTicks rises.
                    if (Book.Record(Key(hc), damage, _s.Mode, _s.WoundRecord, _s.MaxTicks)) { BurstTicks++; Book.Get(Key(hc))?.Payload.Cog?.Hit(); }
                }
            }
            finally { Paying = false; }
            // Only the first four bursts are logged.
            if (_loggedBursts++ < 4) { ModLog.Info(FormattableString.Invariant($"Borrowed Time: pop burst: {damage:0} to {hits.Count} enemy(ies) within {radius:0.#} m ({wb.Payload.Element}).")); }
        }

        private static void Effects(Wound<Refs> wb, Vector3 at)
        {
            // The effect size is the cog's radius, or half of StuckSizeMax when there is no cog.
            float size = wb.Payload.Cog != null ? wb.Payload.Cog.Radius : SpellConfig.StuckSizeMax.Value / 2f;
            bool spark = BoltTrail.SparkBurst(at + Vector3.up * 0.4f, wb.Payload.Element, 14, size);
            // SparkBurst reports whether its sparks played, and BurstFx draws its own when they
            // did not. Both react to whether the wound has anything to pay.
            BurstFx.Play(at, 1f, WoundMath.Payout(wb, _s.Mode) > 0f, wb.Payload.Look, !spark);
            SpellSound.Pop(at);
            // Clients get the pop with the same size, payout flag and shake flag.
            CogSync.HostPop(wb.Payload.Enemy, wb.Payload.Element, at, size, WoundMath.Payout(wb, _s.Mode) > 0f, SpellConfig.PopShake.Value && wb.Ticks >= 7);
            // From 7 ticks a pop shakes the screen, with its own cooldown so a stack of pops cannot judder.
            if (SpellConfig.PopShake.Value && wb.Ticks >= 7 && PopShakes.TryShake(Time.unscaledTime))
            {
                // The shake is guarded because the camera shaker may be missing or throw. A
                // failure is warned about once and skipped.
                try
                {
                    CameraShaker shaker = Singleton<CameraShaker>.Instance;
                    if (shaker != null) { shaker.StartScreenShake(0.15f, 25f, 0.12f, at); }
                }
                catch (Exception e) { ModLog.WarnOnce("bt-popshake", "Borrowed Time: screen shake unavailable (" + e.Message + ")."); }
            }
        }

        // Chain: up to N more enemies around this one, every cog weaker by Falloff.
        private static Dictionary<int, float> _elMap = new Dictionary<int, float>();
        /// <summary>
        /// A gate shared by all pops, checked with unscaled time in Effects.
        /// </summary>
        public static readonly ShakeGate PopShakes = new ShakeGate(0.6f);
        /// <summary>
        /// The last parsed ElementDamageScale text, so ElementFactor parses it again only when the
        /// text changes.
        /// </summary>
        private static string _elText;

        private static void ChainOn(Wound<Refs> wb, Vector3 at, float now, int fan)
        {
            // Each round picks one target and stops early when none is left. Every hit it makes
            // counts, even a strike that killed the target.
            int made = 0;
            for (int n = 0; n < fan; n++)
            {
                // ChainTarget skips the popped enemy, wounded targets, and targets this cast has
                // already reached.
                HealthContainer next = ChainTarget(at, wb.Enemy, wb.CastId).Item1;
                if (next == null) { break; }
                WoundUpgrades.ExtraCogs.FlyVisual(at + Vector3.up * 0.8f, next);
                CogSync.HostFlight(at + Vector3.up * 0.8f, next, 0);
                // The arrival strike is dealt at the next depth before the cog sticks, and it can
                // kill the target.
                ArrivalStrike(wb, next, wb.Depth + 1);
                if (!Alive(next))
                {
                    // A target killed by the arrival gets no wound, so it is marked visited here,
                    // because OnCogHit will not do it.
                    Visited.Add(new ValueTuple<long, long>(wb.CastId, Key(next)));
                    made++;
                    continue;
                }
                // Sticks the cog at the next depth on the same cast, which also marks the target
                // visited.
                OnCogHit(next, wb.Owner, now, wb.Payload.Element, wb.CastId, wb.Depth + 1);
                Wound<Refs> spread = Book.Get(Key(next));
                // With ChainFuse set, a chained wound pops no later than the fuse time.
                if (spread != null && spread.Depth > 0 && SpellConfig.ChainFuse.Value > 0f) { spread.Duration = Math.Min(spread.Duration, SpellConfig.ChainFuse.Value); }
                // Only a wound at exactly the next depth, meaning one this chain made, takes on
                // the popped wound's own scale.
                if (spread != null && spread.Depth == wb.Depth + 1) { spread.Scale *= OwnScale(wb); }
                made++;
                VisualSelfTest.LastBounceAt = Time.time;
                VisualSelfTest.LastBounceDepth = wb.Depth + 1;
                if (_loggedChain++ < 40) { ModLog.Info(FormattableString.Invariant($"Borrowed Time: Chain: cast {wb.CastId} bounce depth {wb.Depth + 1} -> '{next.gameObject.name}', records x{WoundVariants.ChainScale(wb.Depth + 1, SpellConfig.ChainFalloff.Value):0.###} (popped {WoundMath.Payout(wb, _s.Mode):0.#}).")); }
            }
            if (made == 0)
            {
                if (_loggedChain++ < 40) { ModLog.Info($"Borrowed Time: Chain: cast {wb.CastId} ends at depth {wb.Depth} (no enemy left to bounce to)."); }
            }
        }

        // Every live enemy within a radius that does not already carry a wound and is not taken yet.
        public static List<ValueTuple<float, float, long>> FreeTargets(Vector3 at, float range, HashSet<long> taken)
        {
            // Returns x, z and key for each target. Structures without an Enemy, wounded targets
            // and taken keys are left out.
            List<ValueTuple<float, float, long>> list = new List<ValueTuple<float, float, long>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(at, range))
            {
                HealthContainer hc = c.Item1;
                Enemy enemy = c.Item2;
                long key = Key(hc);
                if (enemy == null || Book.Has(key) || taken.Contains(key)) { continue; }
                Vector3 p = enemy.transform.position;
                list.Add(new ValueTuple<float, float, long>(p.x, p.z, key));
            }
            return list;
        }

        // The share of the wound's scale that is its own, beyond what its chain depth already gives it.
        private static float OwnScale(Wound<Refs> wb)
        {
            // Divides the wound's scale by what its depth alone gives. For example, a depth scale
            // of 0.8 and a Scale of 0.4 give 0.5, and the result is clamped to the range 0 to 1.
            float depthScale = WoundVariants.ChainScale(wb.Depth, SpellConfig.ChainFalloff.Value);
            // The negated test also catches NaN, and returns 1 when the depth scale is zero or
            // invalid.
            if (!(depthScale > 0f)) { return 1f; }
            return Math.Clamp(wb.Scale / depthScale, 0f, 1f);
        }

        private static ValueTuple<HealthContainer, Enemy> ChainTarget(Vector3 at, long except, long cast)
        {
            // With ChainSeekHealthy off, the target is simply the nearest one by Preference,
            // skipping wounded targets.
            if (!SpellConfig.ChainSeekHealthy.Value) { return Nearest(at, WoundVariants.ChainRange, except, true, cast); }
            HealthContainer best = null;
            Enemy bestEnemy = null;
            float bestScore = float.MaxValue;
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(at, WoundVariants.ChainRange))
            {
                HealthContainer hc = c.Item1;
                Enemy enemy = c.Item2;
                long key = Key(hc);
                // The source enemy, wounded targets and targets this cast already reached are
                // skipped.
                if (key == except || Book.Has(key) || Visited.Contains(new ValueTuple<long, long>(cast, key))) { continue; }
                // The candidate with the lowest ChainScore wins, and its health ratio goes into
                // the score.
                float score = WoundTarget.ChainScore(true, c.Item3, enemy != null, hc.CurrentHealth, hc.MaxHealth, 0.15f);
                if (score >= bestScore) { continue; }
                bestScore = score;
                best = hc;
                bestEnemy = enemy;
            }
            return new ValueTuple<HealthContainer, Enemy>(best, bestEnemy);
        }

        // The chain's strike on the enemy it reaches.
        private static void ArrivalStrike(Wound<Refs> wb, HealthContainer hc, int depth)
        {
            // The damage is the Damage stat times ChainArrivalStrike, the depth falloff, the
            // source's own scale, the party-level scale and the element factor. A factor of 0 or
            // below turns the strike off.
            float factor = SpellConfig.ChainArrivalStrike.Value;
            GameplayPlayerIdentity who = Horatios.Get(wb.Owner);
            if (factor <= 0f || who == null || who.Stats == null || !Alive(hc)) { return; }
            float dmg = who.stats.GetSpellValue(Horatios.Host, StatType.Damage) * factor * WoundVariants.ChainScale(depth, SpellConfig.ChainFalloff.Value) * OwnScale(wb) * LateScale() * ElementFactor(wb.Payload.Element);
            if (dmg <= 0f) { return; }
            Paying = true;
            try
            {
                Strike(HitboxOf(hc, FindEnemy(hc)), hc, WoundInfo(wb.Owner, who.Stats, dmg, wb.Payload.Element, true));
                // ChainStrikes counts the strikes that reached Strike.
                ChainStrikes++;
            }
            finally { Paying = false; }
        }

        public static int MaxSize(ulong owner)
        {
            // The size cap comes only from SizeMax through CogSize.Max.
            return CogSize.Max(SpellConfig.SizeMax.Value, 0, 0, 0);
        }
        public static float ElementFactor(ElementType e)
        {
            // The config text is parsed again only when it differs from the text last parsed.
            if (SpellConfig.ElementDamageScale.Value != _elText) { _elText = SpellConfig.ElementDamageScale.Value; _elMap = ElementScale.Parse(_elText); }
            return ElementScale.For(_elMap, (int)e);
        }
        public static float LateScale()
        {
            // The scale is looked up at most once per second of unscaled time, and recomputed only
            // when the party level has changed.
            float now = Time.unscaledTime;
            if (now - _lateAt < 1f) { return _lateScale; }
            _lateAt = now;
            int lvl = PartyLevel();
            if (lvl != _lateLevel)
            {
                _lateLevel = lvl;
                _lateScale = CogSize.LevelScale(lvl, SpellConfig.LateScaleFrom.Value, SpellConfig.LateScalePerLevel.Value, SpellConfig.LateScaleMax.Value);
            }
            return _lateScale;
        }
        /// <summary>
        /// Starts at 1, with level -1 and time -10, so the first call reads the level and computes
        /// the scale.
        /// </summary>
        private static float _lateScale = 1f;
        private static int _lateLevel = -1;
        private static float _lateAt = -10f;

        private static void BounceOn(Wound<Refs> wb, int left, float now)
        {
            // Finds the nearest target within 6 m that this cast has not reached, wounded or not.
            // It marks that target visited and throws a bounce cog carrying the number of bounces
            // left.
            if (left <= 0) { return; }
            // The search starts from the wound's current place, which is the enemy or its last
            // seen position.
            HealthContainer next = Nearest(Pos(wb.Payload), 6f, wb.Enemy, false, wb.CastId).Item1;
            if (next == null) { return; }
            Visited.Add(new ValueTuple<long, long>(wb.CastId, Key(next)));
            Vector3 from = Pos(wb.Payload) + Vector3.up * 0.8f;
            // Its arrival comes back through OnBounceArrive.
            WoundUpgrades.ExtraCogs.ThrowBounce(wb.Owner, from, next, wb.Payload.Element, wb.CastId, left);
            CogSync.HostFlight(from, next, 0);
            BouncesMade++;
            if (_loggedBounces++ < 4)
            {
                ModLog.Info($"Borrowed Time: bounce from '{wb.Payload.Health.gameObject.name}' to '{next.gameObject.name}' ({left} left, cast {wb.CastId}).");
            }
        }

        public static void OnBounceArrive(HealthContainer hc, ulong owner, ElementType element, long cast, int left, float now)
        {
            // A bounce first strikes for the Damage stat times BounceDamageFactor, the party-level
            // scale and the element factor, and then sticks its cog if the target lived.
            if (!Alive(hc)) { return; }
            GameplayPlayerIdentity who = Horatios.Get(owner);
            if (who != null && who.Stats != null && SpellConfig.BounceDamageFactor.Value > 0f)
            {
                float dmg = who.stats.GetSpellValue(Horatios.Host, StatType.Damage) * SpellConfig.BounceDamageFactor.Value * LateScale() * ElementFactor(element);
                Paying = true;
                try { Strike(HitboxOf(hc, FindEnemy(hc)), hc, WoundInfo(owner, who.Stats, dmg, element, true)); }
                finally { Paying = false; }
            }
            if (!Alive(hc)) { return; }
            // The cog sticks as a plain hit on the same cast, so the arrival does not start
            // another bounce chain on its own.
            OnCogHit(hc, owner, now, element, cast);
            Wound<Refs> wb = Book.Get(Key(hc));
            // Each arrival continues with one fewer bounce. A count of 3 makes three throws:
            // arrivals carrying 3, 2 and 1, after which the chain stops.
            if (wb != null && left - 1 > 0) { Safe("bounce", () => BounceOn(wb, left - 1, now)); }
        }

        private static void SplitFrom(Wound<Refs> wb, int count, float now)
        {
            // Throws up to count cogs to the nearest unwounded targets within 6 m that this cast
            // has not reached. Each one is marked visited before the next search, so the throws
            // land on different targets, one generation deeper.
            Vector3 from = Pos(wb.Payload) + Vector3.up * 0.8f;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                HealthContainer next = Nearest(Pos(wb.Payload), 6f, wb.Enemy, true, wb.CastId).Item1;
                if (next == null) { break; }
                Visited.Add(new ValueTuple<long, long>(wb.CastId, Key(next)));
                WoundUpgrades.ExtraCogs.ThrowSplit(wb.Owner, from, next, wb.Payload.Element, wb.CastId, i, wb.Payload.SplitGen + 1);
                CogSync.HostFlight(from, next, 2);
                made++;
            }
            SplitsMade += made;
            if (_loggedSplits++ < 4 || SpellConfig.VerboseLog.Value)
            {
                ModLog.Info($"Borrowed Time: {made} cog(s) sprang out of '{wb.Payload.Health.gameObject.name}' (cast {wb.CastId}).");
            }
        }

        public static void OnArcBounce(Wound<Refs> source, HealthContainer hc, float now)
        {
            // Does nothing when lightning arc cogs are off, when the source is itself an arc cog,
            // or when the target is dead. Otherwise the cog sticks at depth 0 as an arc cog.
            if (!SpellConfig.LightningArcCogs.Value || source.Payload.ArcCog || !Alive(hc)) { return; }
            OnCogHit(hc, source.Owner, now, source.Payload.Element, source.CastId, 0, true);
        }

        private static bool HasLightning(ElementType e)
        {
            return ModPairs.HasLightning((int)e);
        }

        private static void Ricochet(Wound<Refs> wb, float damage)
        {
            // Runs the wounded target's element effect executor with the damage just lost, using a
            // no-crit wound info.
            HealthContainer hc = wb.Payload.Health;
            ElementEffectExecutor executor = hc != null ? hc.ElementEffectExecutor : null;
            GameplayPlayerIdentity who = Horatios.Get(wb.Owner);
            if (executor == null || who == null || who.Stats == null) { return; }
            Paying = true;
            try
            {
                var info = WoundInfo(wb.Owner, who.Stats, damage, wb.Payload.Element, false);
                executor.Execute(damage, info, hc);
            }
            finally { Paying = false; }
        }

        // A Last Grain bubble ended: the wounds inside it pop as a ripple from its centre.
        private static void OnGrainEnded(ulong owner, Vector3 center)
        {
            // Only the host reacts to a bubble ending.
            if (!IsHost) { return; }
            float now = Time.time;
            float radius = LastGrainSystem.Radius;
            int count = 0;
            foreach (Wound<Refs> wb in Book.All)
            {
                Vector3 off = Pos(wb.Payload) - center;
                off.y = 0f;
                // Wounds within the bubble radius plus 0.5 m on the ground plane are released.
                if (off.magnitude > radius + 0.5f) { continue; }
                wb.Frozen = false;
                // Start is set so that Start plus Duration equals now plus the stagger, which
                // makes each wound due after a delay based on its distance from the centre.
                wb.Start = now + WoundMath.Stagger(off.magnitude, radius) - wb.Duration;
                count++;
            }
            if (count > 0) { ModLog.Info($"Borrowed Time: Last Grain ended: {count} wound(s) pop as a ripple (0-60 ms)."); }
        }

        private static Vector3 Pos(Refs r)
        {
            // The live enemy's position is used when it exists, and the last position stored
            // otherwise.
            return r.Enemy != null ? r.Enemy.transform.position : r.LastPos;
        }

        public static Enemy EnemyOf(HealthContainer hc)
        {
            return FindEnemy(hc);
        }

        public static void Snapshot(List<CogEvent> into)
        {
            // Sends one state event per wound that has both an enemy and a cog. The cog's offset
            // is taken relative to the enemy, and the world position is sent as well.
            if (!IsHost) { return; }
            foreach (Wound<Refs> wb in Book.All)
            {
                Enemy enemy = wb.Payload.Enemy;
                StuckCog cog = wb.Payload.Cog;
                if (enemy == null || cog == null) { continue; }
                Vector3 at = cog.Position;
                Vector3 off = at - enemy.transform.position;
                float fill = FillOf(wb);
                into.Add(new CogEvent
                {
                    Kind = CogEventKind.State, Enemy = CogSync.NetId(enemy), Element = (ushort)wb.Payload.Element, Fill = CogEvent.FillByte(fill),
                    OffX = off.x, OffY = off.y, OffZ = off.z, X = at.x, Y = at.y, Z = at.z,
                });
            }
        }

        // Above the model's visible bounds, or a fixed height over its position when there are none.
        private static Vector3 Above(Refs r, float radius)
        {
            // Only enabled, active renderers count toward the bounds. The cog sits above the top
            // of the model by CogGap plus its own radius.
            List<Renderer> body = Body(r);
            if (body != null)
            {
                Bounds bounds = default(Bounds);
                bool any = false;
                foreach (Renderer rend in body)
                {
                    if (rend == null || !rend.enabled || !rend.gameObject.activeInHierarchy) { continue; }
                    if (!any) { bounds = rend.bounds; any = true; }
                    else { bounds.Encapsulate(rend.bounds); }
                }
                if (any) { return new Vector3(bounds.center.x, bounds.max.y + SpellConfig.CogGap.Value + radius, bounds.center.z); }
            }
            // Without a visible model, the cog is placed 1.8 m plus the gap and radius above the
            // position.
            return Pos(r) + Vector3.up * (1.8f + SpellConfig.CogGap.Value + radius);
        }

        private static Vector3 StickPoint(Refs r)
        {
            // A new cog uses the fresh half-thickness, since it has not grown yet.
            return Above(r, StuckCog.FreshHalfThickness);
        }

        private static List<Renderer> Body(Refs r)
        {
            // The list is built once per wound and then kept. An empty list means no body, and it
            // is not scanned again.
            if (r.Body != null) { return r.Body.Count > 0 ? r.Body : null; }
            r.Body = new List<Renderer>();
            try
            {
                // The enemy's visuals root is preferred, then the enemy itself, and then the
                // health object for targets without an Enemy.
                Transform root = r.Enemy != null
                    ? (r.Enemy.visualsRoot != null ? r.Enemy.visualsRoot : r.Enemy.transform)
                    : (r.Health != null ? r.Health.transform : null);
                if (root == null) { return null; }
                foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (rend == null) { continue; }
                    // Only mesh and skinned mesh renderers count as body.
                    if (rend.TryCast<MeshRenderer>() != null || rend.TryCast<SkinnedMeshRenderer>() != null) { r.Body.Add(rend); }
                }
            }
            catch (Exception e) { ModLog.WarnOnce("bt-body", "Borrowed Time: couldn't read an enemy's model bounds (" + e.Message + ")."); }
            return r.Body.Count > 0 ? r.Body : null;
        }

        // Every live enemy, statue and structure within range, with its distance.
        private static IEnumerable<ValueTuple<HealthContainer, Enemy, float>> Around(Vector3 at, float range)
        {
            // Collects enemies through their hitbox's HealthContainer, and statues and structures
            // through Statues.Live. WoundTarget.Around then filters the live targets by key,
            // ground position and range.
            List<ValueTuple<HealthContainer, Enemy>> enemies = new List<ValueTuple<HealthContainer, Enemy>>();
            Il2CppSystem.Collections.Generic.List<Enemy> all = Enemy.AllEnemies;
            if (all != null)
            {
                foreach (Enemy enemy in all)
                {
                    Hitbox hb = enemy != null ? enemy.hitbox : null;
                    HealthContainer hc = hb != null ? hb.HealthContainer?.TryCast<HealthContainer>() : null;
                    if (hc != null) { enemies.Add(new ValueTuple<HealthContainer, Enemy>(hc, enemy)); }
                }
            }
            List<ValueTuple<HealthContainer, Enemy>> statues = new List<ValueTuple<HealthContainer, Enemy>>();
            foreach (HealthContainer hc in Statues.Live())
            {
                statues.Add(new ValueTuple<HealthContainer, Enemy>(hc, null));
            }
            foreach (ValueTuple<ValueTuple<HealthContainer, Enemy>, float> found in WoundTarget.Around(enemies, statues,
                t => Key(t.Item1),
                t =>
                {
                    Vector3 p = t.Item2 != null ? t.Item2.transform.position : t.Item1.transform.position;
                    return new ValueTuple<float, float>(p.x, p.z);
                },
                t => t.Item1 != null && !t.Item1.WasCollected && t.Item1.CurrentHealth > 0f,
                at.x, at.z, range))
            {
                ValueTuple<HealthContainer, Enemy> pair = found.Item1;
                yield return new ValueTuple<HealthContainer, Enemy, float>(pair.Item1, pair.Item2, found.Item2);
            }
        }

        private static ValueTuple<HealthContainer, Enemy> Nearest(Vector3 at, float range, long except, bool skipWounded, long cast)
        {
            // Picks the candidate with the lowest Preference, skipping the excluded key, wounded
            // targets when asked, and targets the given cast has already reached.
            HealthContainer best = null;
            Enemy bestEnemy = null;
            float bestScore = float.MaxValue;
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(at, range))
            {
                HealthContainer hc = c.Item1;
                Enemy enemy = c.Item2;
                long key = Key(hc);
                // The score is computed before the filters, but skipped candidates never become
                // the best.
                float score = WoundTarget.Preference(c.Item3, enemy != null);
                if (key == except) { continue; }
                if (skipWounded && Book.Has(key)) { continue; }
                if (cast != 0L && Visited.Contains(new ValueTuple<long, long>(cast, key))) { continue; }
                if (score >= bestScore) { continue; }
                bestScore = score;
                best = hc;
                bestEnemy = enemy;
            }
            return new ValueTuple<HealthContainer, Enemy>(best, bestEnemy);
        }

        public static HealthContainer NearestFor(Vector3 from, float range, long cast, int skip)
        {
            // Ranks the unvisited targets by Preference and returns the one at index skip. With
            // fewer candidates it returns the last one, and null when there are none; for example,
            // three candidates and a skip of 5 give the third.
            List<ValueTuple<float, HealthContainer>> list = new List<ValueTuple<float, HealthContainer>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(from, range))
            {
                if (Visited.Contains(new ValueTuple<long, long>(cast, Key(c.Item1)))) { continue; }
                list.Add(new ValueTuple<float, HealthContainer>(WoundTarget.Preference(c.Item3, c.Item2 != null), c.Item1));
            }
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            if (list.Count > skip) { return list[skip].Item2; }
            return list.Count > 0 ? list[list.Count - 1].Item2 : null;
        }

        // Through the hitbox when there is one, otherwise straight off the health (structures).
        private static void Strike(Hitbox hb, HealthContainer hc, PlayerSpellDamageInfo info)
        {
            // Targets with a live hitbox take the hit through it. Anything else loses health
            // straight from its container, with no hitbox reactions.
            if (hb != null && !hb.WasCollected)
            {
                hb.Hit(info);
                return;
            }
            if (!Alive(hc)) { return; }
            hc.RemoveHealth(info.Damage, info, false);
            if (_loggedStrike++ < 3)
            {
                ModLog.Info("Borrowed Time: '" + hc.gameObject.name + "' has no hitbox (a structure); its wound takes the health off directly.");
            }
        }

        private static Hitbox HitboxOf(HealthContainer hc, Enemy enemy)
        {
            // The enemy's own hitbox comes first. Otherwise WoundTarget.Pick chooses among a
            // hitbox on the object, on a parent, or on a child.
            if (enemy != null && enemy.hitbox != null) { return enemy.hitbox; }
            if (hc == null) { return null; }
            try
            {
                // Finding components can throw, so the search is guarded and falls back to null
                // after a single warning.
                Hitbox hb = WoundTarget.Pick<Hitbox>(null, hc.GetComponent<Hitbox>(), hc.GetComponentInParent<Hitbox>(), hc.GetComponentInChildren<Hitbox>());
                if (hb != null && _loggedStatue++ < 3)
                {
                    ModLog.Info("Borrowed Time: '" + hc.gameObject.name + "' has no Enemy (an objective statue?); its wound hits through its own hitbox.");
                }
                return hb;
            }
            catch (Exception e)
            {
                ModLog.WarnOnce("bt-hitbox", $"Borrowed Time: couldn't find a hitbox on '{hc.gameObject.name}' ({e.Message}).");
                return null;
            }
        }

        private static Enemy FindEnemy(HealthContainer hc)
        {
            // Finds the Enemy whose hitbox's HealthContainer has the same native pointer, by
            // walking every enemy.
            Il2CppSystem.Collections.Generic.List<Enemy> all = Enemy.AllEnemies;
            if (all == null) { return null; }
            foreach (Enemy enemy in all)
            {
                Hitbox hb = enemy != null ? enemy.hitbox : null;
                HealthContainer own = hb != null ? hb.HealthContainer : null;
                if (own != null && own.Pointer == hc.Pointer) { return enemy; }
            }
            return null;
        }

        private static bool Alive(HealthContainer hc)
        {
            // Any exception while reading the object counts as dead.
            try { return hc != null && !hc.WasCollected && hc.gameObject.activeInHierarchy && hc.CurrentHealth > 0f; }
            catch { return false; }
        }

        public static string DebugCorrupt(int skip, bool wounded)
        {
            // Picks the skip-th nearest target within 60 m, only wounded ones when asked, and runs
            // the Dark element effect four times at its max health.
            GameplayPlayerIdentity me = Horatios.LocalHoratio;
            NetworkObject body = me != null ? me.currentGameplayPlayer : null;
            IPlayerStats stats = Horatios.Get(me != null ? me.OwnerClientId : 0UL)?.Stats;
            if (me == null || body == null || stats == null) { return "nobody (no Horatio)"; }
            List<ValueTuple<float, HealthContainer>> list = new List<ValueTuple<float, HealthContainer>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(body.transform.position, 60f))
            {
                if (wounded && !Book.Has(Key(c.Item1))) { continue; }
                list.Add(new ValueTuple<float, HealthContainer>(c.Item3, c.Item1));
            }
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            // Returns a short reason string when no target fits.
            if (list.Count <= skip) { return "nobody (no such enemy)"; }
            HealthContainer target = list[skip].Item2;
            ElementEffectExecutor executor = target.ElementEffectExecutor;
            if (executor == null) { return "nobody (no element executor)"; }
            Paying = true;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    var info = WoundInfo(me.OwnerClientId, stats, target.MaxHealth, ElementType.Dark, true);
                    executor.Execute(target.MaxHealth, info, target);
                }
            }
            finally { Paying = false; }
            return "'" + target.gameObject.name + "'";
        }

        public static int DebugWoundNearest(float now, int count = 6, bool direct = false)
        {
            // Ranks the targets within 60 m by Preference and sticks cogs on the first count of
            // them. With direct set, a new cast is started and every hit counts as a direct one.
            GameplayPlayerIdentity me = Horatios.LocalHoratio;
            NetworkObject body = me != null ? me.currentGameplayPlayer : null;
            if (me == null || body == null)
            {
                ModLog.Info("Borrowed Time debug: the wound hotkey needs you to be the host, playing Horatio, alive in a run.");
                return 0;
            }
            if (direct) { NewCast(me.OwnerClientId); }
            List<ValueTuple<float, HealthContainer>> list = new List<ValueTuple<float, HealthContainer>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(body.transform.position, 60f))
            {
                list.Add(new ValueTuple<float, HealthContainer>(WoundTarget.Preference(c.Item3, c.Item2 != null), c.Item1));
            }
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            int made = 0;
            foreach (ValueTuple<float, HealthContainer> entry in list)
            {
                // The post-increment stops the loop after count sticks.
                if (made++ >= count) { break; }
                OnCogHit(entry.Item2, me.OwnerClientId, now, me.stats != null ? me.stats.GetElement(Horatios.Host) : default(ElementType), 0L, 0, false, direct);
            }
            ModLog.Info($"Borrowed Time debug: wounds on {Math.Min(count, list.Count)} enemies ({Book.Count} live).");
            return Math.Min(count, list.Count);
        }

        public static int DebugWoundVisible(float now, int count)
        {
            // Takes targets within 40 m whose point one metre above the ground lies in front of
            // the camera and inside the central 80% of the view. With fewer than count such
            // targets it falls back to DebugWoundNearest.
            GameplayPlayerIdentity me = Horatios.LocalHoratio;
            NetworkObject body = me != null ? me.currentGameplayPlayer : null;
            Camera cam = Camera.main;
            if (me == null || body == null || cam == null) { return DebugWoundNearest(now, count, false); }
            List<ValueTuple<float, HealthContainer>> list = new List<ValueTuple<float, HealthContainer>>();
            foreach (ValueTuple<HealthContainer, Enemy, float> c in Around(body.transform.position, 40f))
            {
                Vector3 v = cam.WorldToViewportPoint(c.Item1.transform.position + Vector3.up);
                if (v.z <= 0f || v.x < 0.1f || v.x > 0.9f || v.y < 0.1f || v.y > 0.9f) { continue; }
                list.Add(new ValueTuple<float, HealthContainer>(c.Item3, c.Item1));
            }
            if (list.Count < count) { return DebugWoundNearest(now, count, false); }
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            ElementType element = me.stats != null ? me.stats.GetElement(Horatios.Host) : default(ElementType);
            for (int i = 0; i < count; i++)
            {
                OnCogHit(list[i].Item2, me.OwnerClientId, now, element);
            }
            ModLog.Info($"Borrowed Time debug: wounds on the {count} nearest enemies in view ({list.Count} in view).");
            return count;
        }

        /// <summary>
        /// Returns 0 when the level manager is missing or throws.
        /// </summary>
        public static int PartyLevel() { try { PartyLevelManager s = NetworkSingleton<PartyLevelManager>.Instance; return s != null ? s.GetLevel() : 0; } catch (Exception) { return 0; } }

        public static void DebugResetPopStats()
        {
            // Clears every pop, bounce, split and burst total together.
            _pops = _popTicks = 0; _popPaid = 0f;
            BouncesMade = SplitsMade = BurstTicks = BurstHits = 0;
        }
        // Pop statistics for the debug marker.
        public static string DebugPopStats()
        {
            // Averages are taken only after at least one pop, so there is no division by zero.
            if (_pops == 0) { return "no pops"; }
            return FormattableString.Invariant($"{_pops} pops, {(float)_popTicks / _pops:0.0} ticks counted on average, {_popPaid / _pops:0} paid on average, {BurstHits} burst hits, {BurstTicks} burst ticks, {SplitsMade} split cogs, {BouncesMade} bounces, party level {PartyLevel()}");
        }
        // The cog holding the most ticks, for the debug marker.
        public static ValueTuple<Vector3, float>? DebugFullestCog()
        {
            // When several cogs hold the most ticks, the first one in Book.All order wins.
            StuckCog best = null; int bestTicks = -1;
            foreach (Wound<Refs> wb in Book.All)
            {
                if (wb.Payload.Cog != null && wb.Ticks > bestTicks) { bestTicks = wb.Ticks; best = wb.Payload.Cog; }
            }
            return best == null ? (ValueTuple<Vector3, float>?)null : new ValueTuple<Vector3, float>(best.Centre, best.Radius);
        }

        // Debug: one full cog on the nearest structure within 40 m that is not a petrified enemy.
        public static ValueTuple<HealthContainer, float, string> DebugWoundStructure(float now, Vector3 near)
        {
            // Picks the closest structure within 40 m of near, leaving out petrified enemies, and
            // compares squared distances against 1600.
            GameplayPlayerIdentity me = Horatios.LocalHoratio;
            if (me == null) { return new ValueTuple<HealthContainer, float, string>(null, 0f, "no Horatio"); }
            HealthContainer best = null; float bestD = 40f * 40f;
            foreach (HealthContainer hc in Statues.Live())
            {
                if (hc == null || hc.GetComponentInParent<PetrifiedEnemy>() != null) { continue; }
                float d = (hc.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = hc; }
            }
            if (best == null) { return new ValueTuple<HealthContainer, float, string>(null, 0f, "no structure within 40 m"); }
            // Health is read before the cog sticks, so the caller gets the starting value.
            float hp = best.CurrentHealth;
            OnCogHit(best, me.OwnerClientId, now, default(ElementType));
            Wound<Refs> wb = Book.Get(Key(best));
            // The new wound is filled straight to MaxTicks.
            if (wb != null) { wb.Ticks = _s.MaxTicks; }
            return new ValueTuple<HealthContainer, float, string>(best, hp, best.gameObject.name);
        }

        // Debug: remove every cog.
        public static void DebugClearWounds()
        {
            // Every cog visual is hidden before the book is emptied.
            foreach (Wound<Refs> wb in Book.All)
            {
                wb.Payload.Cog?.Vanish();
            }
            Book.Clear();
        }

        // Debug: set the ticks of the wounds in order.
        public static void DebugSetTicks(params int[] ticks)
        {
            // Ticks are assigned in Book.All order, capped at MaxTicks, and stop when the array
            // runs out.
            int i = 0;
            foreach (Wound<Refs> wb in Book.All)
            {
                if (i >= ticks.Length) { return; }
                wb.Ticks = Math.Min(_s.MaxTicks, ticks[i++]);
            }
        }

        // Debug: give every wound a different tick count.
        public static void DebugVaryTicks()
        {
            // The wounds get 0, 3, 6 and so on, each capped at MaxTicks.
            int i = 0;
            foreach (Wound<Refs> wb in Book.All)
            {
                wb.Ticks = Math.Min(_s.MaxTicks, i++ * 3);
            }
        }

        public static string DebugKillWounded()
        {
            // Kills the first wounded target that has a hitbox and a known owner, with current
            // health plus 1000 damage. The info is not made through WoundInfo and Paying is not
            // set.
            foreach (Wound<Refs> wb in Book.All)
            {
                Hitbox hb = wb.Payload.Hitbox ?? HitboxOf(wb.Payload.Health, wb.Payload.Enemy);
                GameplayPlayerIdentity who = Horatios.Get(wb.Owner);
                if (hb == null || who == null) { continue; }
                PlayerSpellDamageInfo info = new PlayerSpellDamageInfo(wb.Owner, Horatios.Host, who.Stats);
                info.Damage = wb.Payload.Health.CurrentHealth + 1000f;
                hb.Hit(info);
                return "'" + wb.Payload.Health.gameObject.name + "'";
            }
            return "none wounded";
        }

        private static bool CtrlWoundKey()
        {
            // Either Ctrl key must be held down.
            Keyboard kb = Keyboard.current;
            if (kb == null || (!kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed)) { return false; }
            UnityEngine.InputSystem.Key key;
            // The configured name goes through WoundHotkey.Migrate and is parsed
            // case-insensitively. An unparsable name or None disables the key.
            if (!Enum.TryParse<UnityEngine.InputSystem.Key>(WoundHotkey.Migrate(SpellConfig.DebugWoundKey.Value), true, out key) || key == UnityEngine.InputSystem.Key.None) { return false; }
            KeyControl control = kb[key];
            // Fires only on the frame the key was pressed, not while it is held.
            return control != null && control.wasPressedThisFrame;
        }

        public static void ClearAll()
        {
            // Book.Clear returns the removed wounds so that their cogs can be hidden.
            foreach (Wound<Refs> wb in Book.Clear()) { wb.Payload.Cog?.Vanish(); }
        }

        /// <summary>
        /// Runs an action and swallows its exception, counting it and logging it with a 10-second
        /// throttle per label.
        /// </summary>
        private static void Safe(string what, Action a) { try { a(); } catch (Exception e) { _errors++; ModLog.ErrorThrottled("bt:" + what, e, Time.unscaledTime, 10f); } }

        // Objective statues and breakable structures, refreshed at most once a second.
        private static class Statues
        {
            private static int _logged;
            private static bool _propsTurn;
            private static readonly List<HealthContainer> Found = new List<HealthContainer>();
            private static readonly List<HealthContainer> Petrified = new List<HealthContainer>();
            private static readonly List<HealthContainer> Props = new List<HealthContainer>();
            /// <summary>
            /// The next refresh time on unscaled time. Starting at -1 makes the first call refresh.
            /// </summary>
            private static float _next = -1f;
            private static bool _first = true;

            /// <summary>
            /// Returns the shared Found list, which is rebuilt in place at most once a second. When
            /// the structure registry is hooked, it is used instead of scanning the scene.
            /// </summary>
            public static List<HealthContainer> Live()
            {
                float now = Time.unscaledTime;
                if (now < _next) { return Found; }
                _next = now + 1f;
                if (StructureRegistry.Hooked) { return FromRegistry(); }
                try
                {
                    // Petrified enemies and props are scanned on alternate refreshes, both on the first.
                    if (_first || !_propsTurn)
                    {
                        Petrified.Clear();
                        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PetrifiedEnemy>()))
                        {
                            PetrifiedEnemy pe = o != null ? o.TryCast<PetrifiedEnemy>() : null;
                            if (pe == null || !pe.isActiveAndEnabled) { continue; }
                            HealthContainer hc = pe.GetComponent<HealthContainer>() ?? pe.GetComponentInChildren<HealthContainer>();
                            if (hc != null && hc.CurrentHealth > 0f) { Petrified.Add(hc); }
                        }
                    }
                    if (_first || _propsTurn)
                    {
                        Props.Clear();
                        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<BreakableProp>()))
                        {
                            BreakableProp prop = o != null ? o.TryCast<BreakableProp>() : null;
                            if (prop == null || !prop.isActiveAndEnabled) { continue; }
                            HealthContainer hc = prop.GetComponent<HealthContainer>() ?? prop.GetComponentInParent<HealthContainer>() ?? prop.GetComponentInChildren<HealthContainer>();
                            if (hc != null && hc.CurrentHealth > 0f) { Props.Add(hc); }
                        }
                    }
                    // After the first call, each refresh rescans only one of the two kinds and
                    // reuses the other kind's last list.
                    _first = false;
                    _propsTurn = !_propsTurn;
                    // Found lists petrified enemies first and then props, without duplicates.
                    Found.Clear();
                    Found.AddRange(Petrified);
                    foreach (HealthContainer hc in Props)
                    {
                        if (!Found.Contains(hc)) { Found.Add(hc); }
                    }
                }
                catch (Exception e)
                {
                    // On failure, only a single warning is written.
                    ModLog.WarnOnce("bt-statues", "Borrowed Time: couldn't look for objective statues (" + e.Message + "); Chain/Overkill/the burst skip them.");
                }
                LogFound();
                return Found;
            }

            private static List<HealthContainer> FromRegistry()
            {
                try
                {
                    // Rebuilt from the registry entries, keeping only live, enabled owners that
                    // have health.
                    Found.Clear();
                    bool stale = false;
                    // Petrified enemies first, then the rest.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        foreach (StructureRegistry.Entry entry in StructureRegistry.All)
                        {
                            if (entry.Petrified != (pass == 0)) { continue; }
                            Behaviour owner = entry.Owner;
                            // An owner that is gone marks the registry stale. It is pruned after
                            // the loops, not while being iterated.
                            if (owner == null) { stale = true; continue; }
                            if (!owner.isActiveAndEnabled) { continue; }
                            if (entry.Health == null)
                            {
                                // The health container is looked up once and stored on the entry.
                                // The petrified lookup does not search parents.
                                entry.Health = entry.Petrified
                                    ? owner.GetComponent<HealthContainer>() ?? owner.GetComponentInChildren<HealthContainer>()
                                    : owner.GetComponent<HealthContainer>() ?? owner.GetComponentInParent<HealthContainer>() ?? owner.GetComponentInChildren<HealthContainer>();
                            }
                            HealthContainer hc = entry.Health;
                            if (hc != null && hc.CurrentHealth > 0f && !Found.Contains(hc)) { Found.Add(hc); }
                        }
                    }
                    if (stale) { StructureRegistry.Prune(); }
                }
                catch (Exception e)
                {
                    ModLog.WarnOnce("bt-statues", "Borrowed Time: couldn't list the objective statues (" + e.Message + "); Chain/Overkill/the burst skip them.");
                }
                LogFound();
                return Found;
            }

            private static void LogFound()
            {
                // Logged for only the first two refreshes that found anything.
                if (Found.Count > 0 && _logged++ < 2)
                {
                    ModLog.Info($"Borrowed Time: {Found.Count} objective statue(s) and structure(s) standing: Chain, Overkill and the pop burst can reach them (enemies first).");
                }
            }
        }
    }
}
