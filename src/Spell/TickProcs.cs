using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell
{
    /// <summary>Borrowed Time's element WOUND TICKS: on each wound tick the target's own element
    /// handlers (fire burn, ice chill and freeze, acid poison, darkness corruption, lightning arcs,
    /// earth and air) run with the amount scaled to the wound's fill right now. Every call goes
    /// through WoundSystem.WithPaying, and nothing runs on a victim that is dead, collected or
    /// inactive.</summary>
    internal static class TickProcs
    {
        public sealed class State
        {
            public float Corruption;

            public float LastDarkStep;

            /// <summary>The wound's fill (ticks over its ceiling) the last time a proc looked – the
            /// finishers' switch (SpellConfig.TickFinish) reads it.</summary>
            public float Fill;

            public float LightningAt = -10f;

            public float AcidAt = -10f;

            public float AirAt = -10f;
        }

        // the game's element enum
        private const int Fire = 1;

        private const int Lightning = 3;

        private const int Acid = 6;

        private const int Ice = 10;

        private const int Dark = 15;

        private static ElementEffectConfiguration _cfg;

        private static float _nextCfgLook;

        private static string _scaleText;

        private static int _logged;

        private static System.Reflection.MethodInfo _scaleSet;

        private static System.Reflection.MethodInfo _scaleReset;

        private static bool _scaleLooked;

        /// <summary>Runs one tick of every element on the wound: 'tick' is what the wound just did,
        /// 'maxTicks' its ceiling; the wound's fill (0..1) picks the scale between the
        /// TickProcMin and TickProcMax knobs. The earth (101, 102) and air (103, 104) elements
        /// have their own procs; the Elements mod's pairs proc each half at the pair factor; a die
        /// procs both of its halves, and a doubled die procs once at 1.25x.</summary>
        public static void Run(Wound<WoundSystem.Refs> w, float tick, ulong owner, IPlayerStats stats, float maxTicks, float now)
        {
            // A zero or negative tick sets off nothing, so a wound that did no damage this tick
            // never procs.
            if (tick <= 0f) return;
            var hc = w.Payload.Health;
            var h = hc != null && hc.ElementEffectExecutor != null ? hc.ElementEffectExecutor.elementEffectHandlers : null;
            if (hc == null) return;
            // A ceiling of zero gives fill 0, which uses the TickProcMin scale. For example, 3
            // ticks of a 6 ceiling gives fill 0.5; with knobs 0.5 and 1.5 the scale is then 1.0.
            float fill = maxTicks > 0f ? Mathf.Clamp01(w.Ticks / maxTicks) : 0f;
            float scale = Mathf.Lerp(SpellConfig.TickProcMin.Value, SpellConfig.TickProcMax.Value, fill);
            int el = (int)w.Payload.Element;
            var st = w.Payload.Procs;
            // This is stored before any branch, so the Ice and Dark finisher checks in One read
            // this tick's fill, even for earth and air wounds.
            st.Fill = fill;
            // the earth elements first: 102 cracks at 1.25x.
            if (el == ModPairs.Earth || el == ModPairs.EarthDouble)
            {
                Earth(w, hc, tick * scale * (el == ModPairs.EarthDouble ? 1.25f : 1f), owner, stats, now, (ElementType)el);
                return;
            }
            // the air elements: 104 is the doubled hop.
            if (el == ModPairs.Air || el == ModPairs.AirDouble)
            {
                // Air takes the tick and the scale separately because it multiplies them itself
                // and also sets ElementScale from the scale alone.
                Air(w, hc, tick, scale, owner, stats, now, el == ModPairs.AirDouble);
                return;
            }
            // the mod pair pass: each half procs at the pair factor.
            var both = ModPairs.Halves(el);
            // The pair pass runs before the element handlers are required, so a pair's earth or
            // air half still procs when the victim has no handlers.
            if (both != null)
            {
                // HashSet.Add is true only the first time, so each pair is logged once per
                // session.
                if (LoggedPairs.Add(el))
                    ModLog.Info($"Borrowed Time: tick procs for the Elements mod's pair {el}: {both.Value.Item1} and {both.Value.Item2}, each at {SpellConfig.TickPairFactor.Value:0.##}.");
                float f = SpellConfig.TickPairFactor.Value;
                foreach (int p in new[] { both.Value.Item1, both.Value.Item2 })
                {
                    if (p == ModPairs.Earth) Earth(w, hc, tick * scale * f, owner, stats, now, (ElementType)ModPairs.Earth);
                    else if (p == ModPairs.Air) Air(w, hc, tick * f, scale, owner, stats, now, false, (ElementType)ModPairs.Air);
                    else if (h != null) One(w, h, hc, p, tick * scale * f, owner, stats, now, st, false, 0);
                }
                return;
            }
            if (h == null) return;
            var parts = ElementLook.Split(el);
            if (parts == null) return;
            int a0 = parts.Value.Item1, b0 = parts.Value.Item2;
            // A doubled die makes a single call at 1.25x with isDouble set, rather than two calls
            // at the pair factor.
            if (a0 == b0)
            {
                // a doubled die (Fire/Fire, Lightning/Lightning): the doubled pass.
                One(w, h, hc, a0, tick * scale * 1.25f, owner, stats, now, st, true, 0);
                return;
            }
            // a Lightning half carries the die's other half as its arc's partner element.
            int partner = a0 == Lightning ? b0 : (b0 == Lightning ? a0 : 0);
            float f1 = SpellConfig.TickPairFactor.Value;
            One(w, h, hc, a0, tick * scale * f1, owner, stats, now, st, false, a0 == Lightning ? partner : 0);
            One(w, h, hc, b0, tick * scale * f1, owner, stats, now, st, false, b0 == Lightning ? partner : 0);
        }

        /// <summary>One element's tick proc.</summary>
        private static void One(Wound<WoundSystem.Refs> w, ElementEffectHandlers h, HealthContainer hc, int e, float amount, ulong owner, IPlayerStats stats, float now, State st, bool isDouble, int partner)
        {
            // One is also reached from arc bounces on other bodies, so this checks again that the
            // body is alive, not collected and active.
            if (hc == null || hc.WasCollected || hc.CurrentHealth <= 0f || !hc.gameObject.activeInHierarchy) return;
            var cfg = Config();
            switch (e)
            {
                case Fire:
                {
                    if (h.fireEffectHandler == null) return;
                    // Without the game's config, the fallback is 3 burns 0.5 s apart.
                    int n = cfg?.FireEffectConfiguration != null ? cfg.FireEffectConfiguration.NumberOfBurns : 3;
                    float s = cfg?.FireEffectConfiguration != null ? cfg.FireEffectConfiguration.SecondsBetweenBurns : 0.5f;
                    var info = WoundSystem.NewWoundInfo(owner, stats, amount, (ElementType)Fire);
                    var fc = new FireEffectConfig(amount, n, s, info, false, isDouble ? FireTheme.FireShockDouble : FireTheme.FireNormal);
                    var fh = h.fireEffectHandler;
                    WoundSystem.WithPaying(() => fh.Burn(fc));
                    Count(w, isDouble ? "FireDouble burn" : "Fire burn");
                    return;
                }
                case Ice:
                {
                    if (h.iceEffectHandler == null) return;
                    // Ratio is in 0..2, so the chill runs from none up to twice the duration, and
                    // the slow from 0 to 0.3.
                    float dur = (cfg?.IceEffectConfiguration != null ? cfg.IceEffectConfiguration.ChillDuration : 2f) * Ratio(amount, w);
                    float chill = 0.15f * Ratio(amount, w);
                    var info = WoundSystem.NewWoundInfo(owner, stats, amount, (ElementType)Ice);
                    var ih = h.iceEffectHandler;
                    WoundSystem.WithPaying(() => ih.Chill(dur, chill, info, hc));
                    Count(w, "Ice chill");
                    // once the finisher is unlocked, a freeze try at half the configured freeze time.
                    if (TickFinish.Unlocked(SpellConfig.TickFinish.Value, st.Fill, SpellConfig.TickNearFullAt.Value))
                    {
                        var ice = cfg?.IceDoubleEffectConfiguration;
                        // Half the freeze time; the 1.5 s default becomes 0.75 s.
                        float fdur = (ice != null ? ice.FreezeDuration : 1.5f) * 0.5f;
                        float imm = ice != null ? ice.FreezeImmunityDuration : 3f;
                        float chance = (ice != null ? ice.FreezeChanceBase : 0.1f);
                        chance = chance > 1.5f ? 8f : TickFinish.FreezeChance; // the data file's percent or the knob's fraction
                        WoundSystem.WithPaying(() => ih.TryFreeze(fdur, imm, chance, hc));
                        Count(w, "Ice freeze try");
                    }
                    return;
                }
                case Acid:
                {
                    // The clock is stamped before the handler check, so a missing handler still
                    // uses up the window. The -10 start lets the first poison through at game
                    // start for any cadence up to 10 s.
                    if (now - st.AcidAt < SpellConfig.TickProcEvery.Value) return;
                    st.AcidAt = now;
                    if (h.acidEffectHandler == null) return;
                    float ratio = Ratio(amount, w);
                    float dur = (cfg?.AcidEffectConfiguration != null ? cfg.AcidEffectConfiguration.AcidDuration : 3f) * ratio;
                    float red = (cfg?.AcidEffectConfiguration != null ? cfg.AcidEffectConfiguration.ResistanceReduction : 0.1f) * ratio;
                    var ah = h.acidEffectHandler;
                    WoundSystem.WithPaying(() => ah.Poison(dur, red));
                    Count(w, "Acid poison");
                    return;
                }
                case Dark:
                {
                    // the corruption is capped: past half the threshold in this wound's steps, or a
                    // step that would reach the threshold, the tick stops - unless the finisher is unlocked.
                    var dh = h.darkEffectHandler;
                    if (dh == null) return;
                    var calc = dh.calculator;
                    float T = CorruptionCalculator.CorruptionThreshold;
                    if (calc == null || T <= 0f) return;
                    float v = calc.CorruptionValue;
                    // LastDarkStep is the largest step seen so far and serves as the expected next
                    // step. For example, with T 100, 45 done plus a step of 10 gives 55, which is
                    // over 50 and capped; a value of 92 plus 10 reaches 100 and is capped too.
                    if (!TickFinish.Unlocked(SpellConfig.TickFinish.Value, st.Fill, SpellConfig.TickNearFullAt.Value)
                        && (st.Corruption + st.LastDarkStep > 0.5f * T || v + st.LastDarkStep >= T))
                    {
                        Count(w, "Dark capped");
                        return;
                    }
                    var info = WoundSystem.NewWoundInfo(owner, stats, amount, (ElementType)Dark);
                    WoundSystem.WithPaying(() =>
                        dh.Corrupt(amount, info, CorruptionElementBehaviour.OverTimeTick));
                    // The step is read as the value after minus the value before. Any drop clamps
                    // to 0, so it never subtracts from the wound's total.
                    float step = Mathf.Max(0f, calc.CorruptionValue - v);
                    st.Corruption += step;
                    st.LastDarkStep = Mathf.Max(st.LastDarkStep, step);
                    // The FULL label marks only the call that crossed the threshold.
                    Count(w, v < T && calc.CorruptionValue >= T ? "Dark FULL corruption" : "Dark corrupt");
                    return;
                }
                case Lightning:
                {
                    // The wait is the larger of the two knobs. With every 0.5 s and arcs every 1.5
                    // s, arcs come 1.5 s apart.
                    if (now - st.LightningAt < Mathf.Max(SpellConfig.TickProcEvery.Value, SpellConfig.LightningArcEvery.Value)) return;
                    // The clock is stamped before the handler and alive checks below, so a skipped
                    // arc still waits a full window.
                    st.LightningAt = now;
                    var lh = h.lightningEffectHandler;
                    if (lh == null) return;
                    float dmg = 0.5f * amount;
                    var info = WoundSystem.NewWoundInfo(owner, stats, dmg, (ElementType)Lightning);
                    // the tick arc goes through the game's lightning chain with the tick bounce count;
                    // its bounces either plant cogs (and carry the partner) or just carry the partner.
                    Il2CppSystem.Action<SpellTarget> onBounce = null;
                    // Only wounds not marked ArcCog plant cogs from their bounces.
                    if (SpellConfig.LightningArcCogs.Value && !w.Payload.ArcCog)
                    {
                        // The partner's amount is fixed when the delegate is made: 0.2x for Dark,
                        // 0.25x otherwise. An amount of 8 gives 1.6 or 2.
                        float partnerAmount = amount * (partner == Dark ? 0.2f : 0.25f);
                        try
                        {
                            // If the conversion throws, onBounce stays null and the chain runs
                            // with no bounce callback.
                            onBounce = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<SpellTarget>>(new System.Action<SpellTarget>(t =>
                            {
                                if (partner != 0) OnBounce(w, t, partner, partnerAmount, owner, stats);
                                var bounced = t != null ? t._HealthContainer_k__BackingField?.TryCast<HealthContainer>() : null;
                                if (bounced != null) WoundSystem.OnArcBounce(w, bounced, Time.time);
                            }));
                        }
                        catch (System.Exception ex) { ModLog.InfoOnce("bt-arc-cogs", "Borrowed Time: tick arcs can't plant cogs (" + ex.Message + ")."); }
                    }
                    else if (partner != 0)
                    {
                        float factor = partner == Dark ? 0.2f : 0.25f;
                        try { onBounce = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<SpellTarget>>(new System.Action<SpellTarget>(t => { OnBounce(w, t, partner, amount * factor, owner, stats); })); }
                        catch (System.Exception ex) { ModLog.InfoOnce("bt-arc-bounce", "Borrowed Time: the arc can't carry its partner element (" + ex.Message + "); the arc alone."); }
                    }
                    // This checks again just before the chain, and the lightning handler itself
                    // must also be active and enabled.
                    if (hc.CurrentHealth <= 0f || !hc.gameObject.activeInHierarchy || !lh.isActiveAndEnabled) return;
                    WoundSystem.WithPaying(() => lh.StartLightningChain(hc, dmg, SpellConfig.LightningTickBounces.Value, info, onBounce));
                    Count(w, partner != 0 ? "Lightning arc (+partner)" : "Lightning arc");
                    return;
                }
            }
        }

        /// <summary>The ground element's proc: 0.3x the amount as the given element, off the
        /// victim's own element executor. Timed per enemy by SpellConfig.EarthTickCooldown.</summary>
        private static void Earth(Wound<WoundSystem.Refs> w, HealthContainer hc, float amount, ulong owner, IPlayerStats stats, float now, ElementType element)
        {
            // The cooldown is keyed by enemy, not by wound, so all earth wounds on one enemy share
            // a single clock.
            long key = w.Enemy;
            if (EarthAt.TryGetValue(key, out float last) && now - last < SpellConfig.EarthTickCooldown.Value) return;
            EarthAt[key] = now;
            // Clearing resets every enemy's clock, so any of them can crack again at once.
            if (EarthAt.Count > 512) EarthAt.Clear(); // victims come and go all run; don't let the table grow
            var exec = hc.ElementEffectExecutor;
            if (exec == null) return;
            // For example, tick 10 at scale 1 on element 102: 10 × 1.25 = 12.5, times 0.3 gives
            // 3.75.
            float dmg = 0.3f * amount;
            var info = WoundSystem.NewWoundInfo(owner, stats, dmg, element);
            // The crack's position is recorded before the executor runs.
            WoundSystem.RememberWoundEarth(hc.transform.position);
            WoundSystem.WithPaying(() => exec.Execute(dmg, info, hc));
            Count(w, "Earth crack");
        }

        /// <summary>The air element's tick proc: a small hop off the victim's own element executor,
        /// with the Elements mod's ElementScale set to 0.4x the scale for the call and reset after.
        /// Bosses are skipped.</summary>
        /// <param name="element">The element to hit with; the wound's own when not given.</param>
        private static void Air(Wound<WoundSystem.Refs> w, HealthContainer hc, float tick, float s, ulong owner, IPlayerStats stats, float now, bool isDouble, ElementType? element = default)
        {
            if (!_scaleLooked)
            {
                // The flag is set before the lookup, so a missing ElementScale is searched for and
                // logged only once.
                _scaleLooked = true;
                var scaleType = System.Type.GetType("SpellBrigadeElements.ElementScale, SpellBrigadeElements");
                _scaleSet = scaleType?.GetMethod("Set", new System.Type[] { typeof(float), typeof(bool) });
                _scaleReset = scaleType?.GetMethod("Reset", System.Type.EmptyTypes);
                ModLog.Info(_scaleSet != null && _scaleReset != null
                    ? "Borrowed Time: Air tick procs use the Elements mod's ElementScale (a small hop, no thud)."
                    : "Borrowed Time: no Elements ElementScale (Elements older than 0.5.1): Air wounds' ticks set off nothing.");
            }
            if (_scaleSet == null || _scaleReset == null) return; // older Elements: ticks there just stay put
            var st = w.Payload.Procs;
            if (now - st.AirAt < SpellConfig.TickProcEvery.Value) return;
            var boss = hc.TryCast<EnemyHealthContainer>();
            if (boss != null && boss.IsBoss) return; // air can't fling a boss
            var exec = hc.ElementEffectExecutor;
            if (exec == null) return;
            // Unlike acid, the clock is stamped only after the boss and executor checks, so a
            // skipped hop doesn't use up the window.
            st.AirAt = now;
            // In the pair pass the tick already carries the pair factor, so the damage is tick ×
            // factor × scale.
            float dmg = tick * s * (isDouble ? 1.25f : 1f);
            var info = WoundSystem.NewWoundInfo(owner, stats, dmg, element ?? w.Payload.Element);
            WoundSystem.WithPaying(() =>
            {
                try
                {
                    // A scale of 1.5 sets ElementScale to 0.6. The finally block restores
                    // AirStrength to 1 and resets ElementScale even if Execute throws.
                    _scaleSet.Invoke(null, new object[] { 0.4f * s, true });
                    ProcSync.AirStrength = 0.4f * s;
                    exec.Execute(dmg, info, hc);
                }
                finally { ProcSync.AirStrength = 1f; _scaleReset.Invoke(null, null); }
            });
            Count(w, "Air hop");
        }

        /// <summary>A partner element that came off an arc bounce: lands the partner's amount on
        /// the bounced body the same way a tick does, with a fresh proc state.</summary>
        private static void OnBounce(Wound<WoundSystem.Refs> w, SpellTarget t, int partner, float amount, ulong owner, IPlayerStats stats)
        {
            try
            {
                var hc = t != null ? t._HealthContainer_k__BackingField : null;
                var h = t != null ? t.elementEffectHandlers : null;
                if (hc == null || h == null || hc.CurrentHealth <= 0f) return;
                // A fresh State keeps the bounce off the wound's own cadence and corruption
                // clocks. Its fill is 0, and partner 0 means the bounce passes nothing further on.
                One(w, h, hc, partner, amount, owner, stats, Time.time, new State(), false, 0);
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("bt-arc-partner", ex, Time.realtimeSinceStartup, 30f); }
        }

        /// <summary>The tick's amount against the wound's last tick (clamped to 0..2; 0.5 when
        /// there is none).</summary>
        private static float Ratio(float amount, Wound<WoundSystem.Refs> w)
        {
            float basis = w.Payload.LastTick;
            // The negated test also sends NaN to 0.5.
            if (!(basis > 0f)) return 0.5f;
            // For example, 6 against a last tick of 4 gives 1.5, and 12 against 4 clamps to 2.
            return Mathf.Clamp(amount / basis, 0f, 2f);
        }

        private static void Count(Wound<WoundSystem.Refs> w, string what)
        {
            var d = w.Payload.ProcsBy;
            d[what] = (d.TryGetValue(what, out int v) ? v : 0) + 1;
        }

        /// <summary>The game's own element configs, found once when the search gate allows it (a
        /// failed look falls back to the default knobs).</summary>
        private static ElementEffectConfiguration Config()
        {
            // Once found, the config is never searched for again. Until then, every call asks the
            // search gate.
            if (_cfg != null || !Searches.Allow("element-config")) return _cfg;
            try
            {
                // FindObjectsOfTypeAll also returns assets not in a scene; the first object that
                // casts is used.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ElementEffectConfiguration>()))
                {
                    _cfg = o.TryCast<ElementEffectConfiguration>();
                    if (_cfg != null) break;
                }
                // The post-increment makes this log only on the first successful find.
                if (_cfg != null && _logged++ == 0)
                    ModLog.Info($"Borrowed Time: tick procs read the game's element configs: burns {_cfg.FireEffectConfiguration?.NumberOfBurns} every {_cfg.FireEffectConfiguration?.SecondsBetweenBurns:0.##} s, " +
                        $"chill {_cfg.IceEffectConfiguration?.ChillDuration:0.##} s, acid {_cfg.AcidEffectConfiguration?.AcidDuration:0.##} s / {_cfg.AcidEffectConfiguration?.ResistanceReduction:0.##}, " +
                        $"ricochets {_cfg.LightningEffectConfiguration?.NumberOfLightningRicochets}.");
            }
            catch (System.Exception ex) { ModLog.InfoOnce("bt-elemcfg", "Borrowed Time: the game's element configs aren't readable (" + ex.Message + "); the tick procs use defaults."); }
            return _cfg;
        }

        // earth crack cadence clock, one per enemy
        private static readonly Dictionary<long, float> EarthAt = new Dictionary<long, float>();

        // the pairs already logged
        private static readonly HashSet<int> LoggedPairs = new HashSet<int>();

        private static Dictionary<int, float> _scaleMap = new Dictionary<int, float>();
    }
}
