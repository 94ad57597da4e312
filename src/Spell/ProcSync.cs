/*
 * The host patches the game's element-effect methods with Harmony prefixes that send a proc kind,
 * an element code and two floats for the struck enemy to clients through CogSync.HostProc. A proc
 * is sent when it comes from a cog hit (ModHit) or when the caller forces it. On clients, Show
 * replays each event on the local enemy's handlers. It sets _applying for the duration, so those
 * replayed calls pass through the same prefixes without being sent back. Mirrored fire is tracked
 * in Burning until Tick, given a time on the Time.time clock, stops it. ElementsVisualsApi reaches
 * the Elements mod's Earth and Air visuals by reflection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// The host forwards the element procs that cogs trigger to clients with their data (ProcKind),
/// so the clients show the very same effects; mirrored burns are stopped once their time is up.
internal static class ProcSync
{
    /// <summary>
    /// Kinds sent at least once, so the first-send log line appears once per kind.
    /// </summary>
    private static readonly HashSet<ProcKind> SentKinds = new();
    /// <summary>
    /// Last corruption factor and state sent per visualizer pointer, which lets CorruptionPrefix
    /// send only the changes DarkRules.Send accepts; the whole map is wiped past 2000 entries to
    /// bound its size.
    /// </summary>
    private static readonly Dictionary<nint, (float factor, int state)> DarkSent = new();
    /// <summary>
    /// True only while Show runs Apply; every prefix returns early on it, so client-side replays
    /// are never forwarded.
    /// </summary>
    private static bool _applying;
    private static int _sent;
    private static int _shown;
    /// <summary>
    /// Each Patch call stands alone, and a failure only logs and leaves that effect unmirrored.
    /// Order matters: when two methods share native code, the one checked first is patched and the
    /// later one is refused by CanPatch.
    /// </summary>
    public static void Install(HarmonyLib.Harmony harmony)
    {
        Patch(harmony, typeof(AcidEffectHandler), "Poison", new[] { typeof(float), typeof(float) }, nameof(PoisonPrefix), "Acid poison");
        Patch(harmony, typeof(AcidEffectHandler), "Weaken", new[] { typeof(float), typeof(float) }, nameof(WeakenPrefix), "Acid weaken");
        Patch(harmony, typeof(IceEffectHandler), "ApplyChill", new[] { typeof(float), typeof(float) }, nameof(ChillPrefix), "Ice chill");
        Patch(harmony, typeof(IceEffectHandler), "Freeze", new[] { typeof(float), typeof(float) }, nameof(FreezePrefix), "Ice freeze");
        Patch(harmony, typeof(FireEffectHandler), "Burn", new[] { typeof(FireEffectConfig) }, nameof(BurnPrefix), "Fire burn");
        Patch(harmony, typeof(CorruptionVisualizer), "ShowCorruptionFactor", new[] { typeof(float), typeof(CorruptionState) }, nameof(CorruptionPrefix), "Dark corruption");
        Patch(harmony, typeof(CorruptionVisualizer), "PlayHitEffect", new[] { typeof(ElementType) }, nameof(DarkHitPrefix), "Dark hit");
        Patch(harmony, typeof(LightningEffectHandler), "PlayHitEffect", new[] { typeof(ElementType) }, nameof(LightningHitPrefix), "Lightning hit");
        Patch(harmony, typeof(ElementEffectExecutor), "Execute", new[] { typeof(float), typeof(DamageInfo), typeof(HealthContainer) }, nameof(ExecutePrefix), "Earth and Air (Elements mod)");
    }

    private static void Patch(HarmonyLib.Harmony harmony, System.Type type, string method, System.Type[] args, string prefix, string what)
    {
        var label = type.Name + "." + method;
        try
        {
            // DeclaredOnly with the exact argument types matches only a method declared on this
            // type with that signature; an inherited or differently typed one yields null and is
            // logged as not patched.
            var m = type.GetMethod(method, System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.DeclaredOnly, null, args, null);
            // CanPatch refuses when the native code is missing, is an abstract stub, doesn't start
            // a function, is under 16 bytes, or is already owned by another label checked here.
            if (m == null || !NativeCode.CanPatch(m, label, out var why))
            {
                ModLog.Warn($"Borrowed Time: not patching {label}; clients won't see the cogs' {what}.");
                return;
            }
            // The prefixes return void, so the original method always runs after them.
            harmony.Patch(m, prefix: new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(ProcSync), prefix)));
            ModLog.Info($"Borrowed Time: cogs' {what} for clients via {label} ({why}).");
        }
        catch (System.Exception e)
        {
            ModLog.Warn($"Borrowed Time: could not patch {label} ({e.Message}); clients won't see the cogs' {what}.");
        }
    }

    /// <summary>
    /// Marks a call as coming from a cog: true while WoundSystem is paying a wound or DotGuard is
    /// active.
    /// </summary>
    private static bool ModHit => WoundSystem.Paying || DotGuard.Active;

    private static void PoisonPrefix(AcidEffectHandler __instance, float duration, float resistanceReduction)
    { Forward(__instance, ProcKind.AcidPoison, 6, duration, resistanceReduction); }

    private static void WeakenPrefix(AcidEffectHandler __instance, float duration, float weakenAmount)
    { Forward(__instance, ProcKind.AcidWeaken, 6, duration, weakenAmount); }

    private static void ChillPrefix(IceEffectHandler __instance, float duration, float chillAmount)
    { Forward(__instance, ProcKind.IceChill, 2, duration, chillAmount); }

    private static void FreezePrefix(IceEffectHandler __instance, float duration, float postFreezeImmunityDuration)
    { Forward(__instance, ProcKind.IceFreeze, 2, duration, postFreezeImmunityDuration); }

    private static void BurnPrefix(FireEffectHandler __instance, FireEffectConfig config)
    {
        if (config == null) return;
        // The duration sent is the whole burn length, for example 4 burns at 0.5 s give 2 s, and
        // the fire theme travels in the element slot.
        Forward(__instance, ProcKind.FireBurn, (ushort)config.Theme, config.NumberOfBurns * config.SecondsBetweenBurns, 0f);
    }

    private static void CorruptionPrefix(CorruptionVisualizer __instance, float factor, CorruptionState corruptionState)
    {
        // Corruption is sent with always set, because after a cog's first hit the later factor
        // changes (not during ModHit) must still reach clients so the mirrored corruption follows
        // the host's.
        if (_applying || __instance == null || !WoundSystem.IsHost || !CogSync.HasClients) return;
        var key = __instance.Pointer;
        var hadLast = DarkSent.TryGetValue(key, out var last);
        if (!hadLast && !ModHit) return;   // not mirrored yet and not a cog's hit: nothing to send
        // Only a change that DarkRules.Send accepts, given the last sent factor and state, goes
        // out.
        if (!DarkRules.Send(hadLast, last.factor, last.state, factor, (int)corruptionState)) return;
        // A factor of zero ends mirroring: the entry is dropped, so later non-cog corruption on
        // this visualizer isn't sent until a cog hits again.
        if (factor <= 0f) DarkSent.Remove(key);
        else { if (DarkSent.Count > 2000) DarkSent.Clear(); DarkSent[key] = (factor, (int)corruptionState); }
        Forward(__instance, ProcKind.DarkFactor, (ushort)corruptionState, factor, 0f, always: true);
    }

    private static void DarkHitPrefix(CorruptionVisualizer __instance, ElementType elementType)
    { Forward(__instance, ProcKind.DarkHit, (ushort)elementType, 1f, 0f); }

    private static void LightningHitPrefix(LightningEffectHandler __instance, ElementType element)
    { Forward(__instance, ProcKind.LightningHit, (ushort)element, 1f, 0f); }

    /// Earth (a burst) and Air (a launch) from the Elements mod, as host-to-client kinds, each
    /// held back by a per-enemy cooldown.
    private static void ExecutePrefix(ElementEffectExecutor __instance, DamageInfo damageInfo)
    {
        // Same host, client and cog gate as Forward, checked before the element lookup and enemy
        // search.
        if (_applying || __instance == null || damageInfo == null || !ProcRules.Forward(WoundSystem.IsHost, CogSync.HasClients, ModHit)) return;
        var el = (int)damageInfo.Element;
        var earth = ModPairs.HasEarth(el);
        var air = ModPairs.HasAir(el);
        if (!earth && !air) return;
        try
        {
            var enemy = __instance.GetComponentInParent<Enemy>();
            if (enemy == null) return;
            var id = CogSync.NetId(enemy);
            var now = Time.time;
            // ProcCooldown decides, per enemy network id and kind on the Time.time clock with a
            // 0.5 s window, whether another burst or launch may go out.
            if (earth && ElementCooldown.Allow(id, (byte)ProcKind.EarthBurst, now, 0.5f))
                Forward(__instance, ProcKind.EarthBurst, (ushort)el, 1f, 0f);
            if (air && ElementCooldown.Allow(id, (byte)ProcKind.AirLift, now, 0.5f))
                Forward(__instance, ProcKind.AirLift, (ushort)el, AirStrength, 0f);
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("bt-proc-earth", e, Time.realtimeSinceStartup); }
    }

    /// <summary>
    /// Strength sent with each Air launch; clients use 1 when the value received isn't positive.
    /// </summary>
    public static float AirStrength = 1f;

    /// The host fires a proc: if it came from a cog (or always is set), ship it to the clients
    /// with its data.
    private static void Forward(UnityEngine.Component h, ProcKind kind, ushort element, float x, float amount, bool always = false)
    {
        // always skips only the cog check; sending still needs this side to be host with clients.
        if (_applying || h == null || !ProcRules.Forward(WoundSystem.IsHost, CogSync.HasClients, always || ModHit)) return;
        try
        {
            var enemy = h.GetComponentInParent<Enemy>();
            if (enemy == null) return;
            // The enemy is named by its network id so the client can find its own copy.
            CogSync.HostProc(CogSync.NetId(enemy), (byte)kind, element, x, amount);
            if (SentKinds.Add(kind)) ModLog.Info($"Borrowed Time: first cog {kind} sent to clients.");
            _sent++;
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("bt-proc-send", e, Time.realtimeSinceStartup); }
    }

    private static readonly HashSet<ProcKind> ShownKinds = new();
    /// Burning enemies (visualizer → handler + visual end), for flame refresh and cleanup.
    private static readonly Dictionary<nint, (FireVisualizer vis, FireEffectHandler handler, float visualEnd)> Burning = new();
    private static readonly ProcCooldown ElementCooldown = new();

    /// A proc arrived from the host: show the very same effect on the local enemy.
    public static void Show(CogEvent e, Transform enemy)
    {
        if (enemy == null) return;
        // The event's Flags field carries the ProcKind.
        var kind = (ProcKind)e.Flags;
        try
        {
            _applying = true;   // our calls below hit our own patches: don't echo them back
            // The finally resets _applying even when Apply throws; a false result returns before
            // the counter and log, so only shown effects count.
            try { if (!Apply(kind, e, enemy)) return; }
            finally { _applying = false; }
            _shown++;
            if (ShownKinds.Add(kind))
                ModLog.Info($"Borrowed Time: first cog {kind} from the host shown.");
        }
        catch (System.Exception ex) { ModLog.ErrorThrottled("bt-proc-show", ex, Time.realtimeSinceStartup); }
    }

    private static bool Apply(ProcKind kind, CogEvent e, Transform enemy)
    {
        switch (kind)
        {
            case ProcKind.AcidPoison:
            case ProcKind.AcidWeaken:
            {
                var handler = enemy.GetComponentInChildren<AcidEffectHandler>();
                // X holds the forwarded duration and Radius the second value (amount); a
                // non-positive duration shows nothing.
                if (handler == null || e.X <= 0f) return false;
                if (kind == ProcKind.AcidWeaken) handler.Weaken(e.X, e.Radius);
                else handler.Poison(e.X, e.Radius);
                return true;
            }
            case ProcKind.IceChill:
            case ProcKind.IceFreeze:
            {
                var handler = enemy.GetComponentInChildren<IceEffectHandler>();
                if (handler == null || e.X <= 0f) return false;
                if (kind == ProcKind.IceFreeze) handler.Freeze(e.X, e.Radius);
                else handler.ApplyChill(e.X, e.Radius);
                return true;
            }
            case ProcKind.FireBurn:
            {
                var handler = enemy.GetComponentInChildren<FireEffectHandler>();
                var vis = handler != null ? handler.fireVisualizer : enemy.GetComponentInChildren<FireVisualizer>();
                if (vis == null || e.X <= 0f) return false;
                vis.PlayEffect((FireTheme)e.Element);
                var until = Time.time + e.X;
                // A new burn extends the visual end but never shortens it: with an end at 12 s and
                // a 1 s burn arriving at 10 s, the end stays 12 s.
                if (Burning.TryGetValue(vis.Pointer, out var prev) && prev.visualEnd > until) until = prev.visualEnd;
                Burning[vis.Pointer] = (vis, handler, until);
                return true;
            }
            case ProcKind.DarkFactor:
            {
                var dark = enemy.GetComponentInChildren<CorruptionVisualizer>();
                if (dark == null) return false;
                // The factor is clamped to 0..1 and the corruption state comes from the element
                // slot.
                dark.ShowCorruptionFactor(Mathf.Clamp01(e.X), (CorruptionState)e.Element);
                return true;
            }
            case ProcKind.DarkHit:
            {
                var dark = enemy.GetComponentInChildren<CorruptionVisualizer>();
                if (dark == null) return false;
                dark.PlayHitEffect((ElementType)e.Element);
                return true;
            }
            case ProcKind.EarthBurst: return ElementsVisualsApi.ShowEarth(enemy.gameObject);
            case ProcKind.AirLift: return ElementsVisualsApi.ShowAir(enemy.gameObject, e.X > 0f ? e.X : 1f);
            case ProcKind.LightningHit:
            {
                var lightning = enemy.GetComponentInChildren<LightningEffectHandler>();
                if (lightning == null) return false;
                lightning.PlayHitEffect((ElementType)e.Element);
                return true;
            }
            // Unknown kinds show nothing and are not counted as shown.
            default: return false;
        }
    }

    /// Finish the mirrored burns' flames once their duration is up, unless the enemy's own burn
    /// is still ticking.
    public static void Tick(float now)
    {
        if (Burning.Count == 0) return;
        List<nint> done = null;
        foreach (var kv in Burning)
            if (now >= kv.Value.visualEnd) (done ??= new List<nint>()).Add(kv.Key);
        if (done == null) return;
        foreach (var key in done)
        {
            var (vis, handler, _) = Burning[key];
            Burning.Remove(key);
            try
            {
                // The entry is already removed, so a skipped visualizer is not looked at again.
                if (vis == null) continue;
                // If the enemy's own burn is still ticking, its flames stay: with nextTickTime
                // 10.2 s and ticks every 0.5 s, a Tick at 10.4 s leaves them burning.
                if (handler != null && now < handler.nextTickTime + handler.secondsBetweenTicks) continue;
                vis.StopEffect();
            }
            catch (System.Exception e) { ModLog.ErrorThrottled("bt-proc-burn", e, Time.realtimeSinceStartup); }
        }
    }

    /// <summary>
    /// Drops tracked burns without stopping their flames; DarkSent and the cooldowns are left as
    /// they are.
    /// </summary>
    public static void Clear() => Burning.Clear();
}

/// Borrowed Time through the Elements mod's own visuals API: its Earth burst and Air launch as
/// one-off effects. The API landed in Elements 0.6.47; against an older Elements the lookup
/// misses and clients don't show them.
internal static class ElementsVisualsApi
{
    /// <summary>
    /// Look resolves both methods once; _looked is set first, so a failed lookup is never retried
    /// and its log appears once.
    /// </summary>
    private static bool _looked;
    private static System.Reflection.MethodInfo _earth;
    private static System.Reflection.MethodInfo _air;

    private static void Look()
    {
        if (_looked) return;
        _looked = true;
        try
        {
            // Type.GetType returns null when that assembly isn't loaded, leaving both methods null
            // and every Call returning false.
            var t = System.Type.GetType("SpellBrigadeElements.ElementsVisuals, SpellBrigadeElements");
            _earth = t?.GetMethod("ShowEarth", new[] { typeof(GameObject), typeof(float) });
            _air = t?.GetMethod("ShowAir", new[] { typeof(GameObject), typeof(float) });
        }
        catch (System.Exception e) { ModLog.Warn("Borrowed Time: the Elements mod's visuals API isn't reachable (" + e.Message + ")."); }
        ModLog.Info(_earth != null && _air != null
            ? "Borrowed Time: clients show the cogs' Earth and Air through the Elements mod's ElementsVisuals."
            : "Borrowed Time: no Elements ElementsVisuals (Elements older than 0.6.47, or not loaded): clients don't see the cogs' Earth and Air.");
    }

    public static bool ShowEarth(GameObject enemy) => Call(enemy, 0f, earth: true);
    public static bool ShowAir(GameObject enemy, float strength) => Call(enemy, strength, earth: false);

    /// <summary>
    /// Earth passes 0 as its float argument; the result is true only when the invoked method
    /// returns a bool true.
    /// </summary>
    private static bool Call(GameObject enemy, float value, bool earth)
    {
        Look();
        var m = earth ? _earth : _air;
        if (m == null || enemy == null) return false;
        try
        {
            var r = m.Invoke(null, new object[] { enemy, value });
            return r is bool b && b;
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("bt-elements-visuals", e, Time.realtimeSinceStartup); return false; }
    }
}
