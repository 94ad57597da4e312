using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Borrowed Time's bolts: the host spell's projectiles cast by a Horatio fly as spinning cogs (<see cref="CogVisual"/>)
/// with the element's Sawblade trail and sparks (<see cref="BoltTrail"/>), their own look switched off.
/// <para>
/// Projectiles are registered as they enable, so nothing is searched for by type, and judged every frame by
/// <see cref="LookRules"/>: the game pools them, so a bolt that wore the cog can come back for another player or
/// spell, and then gets its own look back. The vanilla Split red's child bolts are dressed too, and with
/// SplitHoming they turn to an enemy without a cog. The self-test's forced element wins over the bolt's own.
/// </para>
/// </summary>
internal static class ProjectileLook
{
    sealed class Bolt
    {
        public PlayerProjectile P;
        public Transform Holder;
        public CogVisual Cog;
        public readonly Dictionary<int, GameObject> Trails = new();
        /// <summary>The renderers of the bolt's own look that were on, taken once, before any of ours existed.</summary>
        public List<Renderer> Vanilla;
        /// <summary>Fresh: enabled and not judged since (one split count and one homing turn a flight).</summary>
        public bool Dressed, Fresh, Tiny;
        public int Element = -1;
        public float Born, Angle;
    }

    /// <summary>Keyed by native pointer, so a pooled bolt enabled again keeps its entry and its cog.</summary>
    static readonly Dictionary<IntPtr, Bolt> Bolts = new();
    /// <summary>The enemies split bolts turned to this frame, so siblings each take their own.</summary>
    static readonly HashSet<long> Taken = new();

    /// <summary>How often a shrunk bolt's cog was hidden (a bolt shrinks away as it ends).</summary>
    public static int TinyHidden { get; private set; }
    /// <summary>Split child bolts dressed as cogs.</summary>
    public static int SplitCogs { get; private set; }
    /// <summary>Pooled bolts given their own look back.</summary>
    public static int Restored { get; private set; }

    /// <summary>Bolts are registered as they enable (a postfix on PlayerProjectile.OnEnable).</summary>
    public static void Install(Harmony harmony) =>
        DamageHook.Patch(harmony, typeof(PlayerProjectile), "OnEnable", Type.EmptyTypes, typeof(ProjectileLook),
            null, nameof(OnEnable), "the bolts keep the host spell's look");

    static void OnEnable(PlayerProjectile __instance)
    {
        try
        {
            if (__instance == null) return;
            if (!Bolts.TryGetValue(__instance.Pointer, out var b)) Bolts[__instance.Pointer] = b = new Bolt { P = __instance };
            // Owner, spell and element are set by the caster after enabling, so the bolt is judged in Tick.
            b.Born = Time.time;
            b.Fresh = true;
            // A pooled bolt keeps its trail: the wake of its last flight must not hang behind it.
            BoltTrail.Clear(b.Trails);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-bolt-enable", e, Time.realtimeSinceStartup, 30f); }
    }

    /// <summary>Per frame: judges every flying bolt, dresses or undresses it, turns fresh split bolts and spins the cogs.</summary>
    public static void Tick(float dt)
    {
        if (Bolts.Count == 0) return;
        Taken.Clear();
        float now = Time.time;
        List<IntPtr> gone = null;
        foreach (var kv in Bolts)
        {
            var b = kv.Value;
            if (b.P == null)
            {
                // Destroyed with its cog's objects; the cog's own materials are freed here.
                b.Cog?.Destroy();
                (gone ??= new()).Add(kv.Key);
                continue;
            }
            if (!b.P.isActiveAndEnabled) continue;
            var (host, horatio) = Whose(b.P);
            var action = LookRules.Decide(host, horatio, b.Dressed);
            if (action == LookRules.Action.MakeCog) Dress(b, VisualSelfTest.DebugElement ?? (int)b.P.DamageInfo.Element, dt, now);
            else if (action == LookRules.Action.Restore) Undress(b);
        }
        if (gone != null) foreach (var k in gone) Bolts.Remove(k);
    }

    /// <summary>
    /// After the game's own updates: the bolt's look stays off, and the cog keeps its own size (<see cref="GearScale"/>)
    /// and lies flat at the camera's yaw whatever the bolt's scale and heading; a bolt shrunk to nothing hides it.
    /// </summary>
    public static void LateFix()
    {
        if (Bolts.Count == 0) return;
        float radius = SpellConfig.BoltSize.Value * SpellConfig.BoltVisualScale.Value / 2f;
        var flat = Quaternion.Euler(90f, StuckCog.CameraYaw(), 0f);
        foreach (var b in Bolts.Values)
        {
            if (!b.Dressed || b.P == null || b.Holder == null || !b.P.isActiveAndEnabled) continue;
            foreach (var r in b.Vanilla)
                if (r != null && r.enabled) r.enabled = false;
            float? local = GearScale.Local(radius, b.P.transform.lossyScale.x);
            if ((local == null) != b.Tiny)
            {
                b.Tiny = local == null;
                b.Holder.gameObject.SetActive(!b.Tiny);
                if (b.Tiny) TinyHidden++;
            }
            if (local is not float s) continue;
            b.Holder.localScale = new Vector3(s, s, s);
            b.Holder.rotation = flat;
        }
    }

    /// <summary>The self-test's counts of flying bolts: split ones dressed, all dressed, and ours still showing the host spell.</summary>
    public static (int Split, int Flying, int Orb) DebugCounts()
    {
        int split = 0, flying = 0, orb = 0;
        foreach (var b in Bolts.Values)
        {
            if (b.P == null || !b.P.isActiveAndEnabled) continue;
            if (b.Dressed) { flying++; if (b.P.DamageInfo?.IsSplit == true) split++; }
            var (host, horatio) = Whose(b.P);
            if (host && horatio && (!b.Dressed || b.Vanilla.Exists(r => r != null && r.enabled))) orb++;
        }
        return (split, flying, orb);
    }

    /// <summary>A dressed bolt showing <paramref name="element"/>, between the ages given (seconds since it enabled); null when none flies.</summary>
    public static Transform BoltOf(int element, float minAge, float maxAge) => Find(element, minAge, maxAge, false)?.P.transform;

    public static bool BoltInFlight(float minAge, float maxAge) => Find(-1, minAge, maxAge, false) != null;

    public static Transform DebugSplitBolt() => Find(-1, 0f, float.MaxValue, true)?.P.transform;

    /// <summary>Element -1 is any.</summary>
    static Bolt Find(int element, float minAge, float maxAge, bool split)
    {
        float now = Time.time;
        foreach (var b in Bolts.Values)
            if (b.Dressed && !b.Tiny && b.P != null && b.P.isActiveAndEnabled && (element < 0 || b.Element == element)
                && (!split || b.P.DamageInfo?.IsSplit == true) && now - b.Born >= minAge && now - b.Born <= maxAge)
                return b;
        return null;
    }

    /// <summary>Whether the bolt is the host spell's, and whether its caster wears Borrowed Time.</summary>
    static (bool Host, bool Horatio) Whose(PlayerProjectile p)
    {
        var info = p.DamageInfo;
        return (info != null && info.Spell == Horatios.Host, info != null && Horatios.IsHoratio(info.OwnerClientId));
    }

    static void Dress(Bolt b, int element, float dt, float now)
    {
        var t = b.P.transform;
        if (!b.Dressed)
        {
            if (b.Vanilla == null)
            {
                b.Vanilla = new List<Renderer>();
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) b.Vanilla.Add(r);
            }
            foreach (var r in b.Vanilla)
                if (r != null) r.enabled = false;
            if (b.Holder == null)
            {
                b.Holder = new GameObject("HourglassMage_BoltCog").transform;
                b.Holder.SetParent(t, false);
                b.Cog = new CogVisual(b.Holder, "Cog");
            }
            b.Holder.gameObject.SetActive(true);
            b.Dressed = true;
            b.Tiny = false;
            b.Element = -1;
            ModLog.InfoOnce("bt-bolt-look", $"Borrowed Time: client {b.P.DamageInfo.OwnerClientId}'s {Horatios.Host} bolts fly as cogs ({b.Cog.Describe()}).");
        }
        if (b.Fresh)
        {
            b.Fresh = false;
            if (b.P.DamageInfo?.IsSplit == true)
            {
                SplitCogs++;
                // The host flies the bolts, and only it knows which enemies carry a cog.
                if (SpellConfig.SplitHoming.Value && WoundSystem.IsHost) Home(t);
            }
        }
        if (element != b.Element)
        {
            b.Element = element;
            var look = ElementColorsGame.For((ElementType)element);
            b.Cog.SetElement((ElementType)element, look);
            BoltTrail.Show(t, (ElementType)element, look, b.Trails);
        }
        // The Sawblade's way round, as the lineup's thrown cog.
        b.Angle = (b.Angle - SpellConfig.BoltSpin.Value * dt) % 360f;
        b.Cog.Tick(0f, now, b.Angle, 1f);
    }

    static void Undress(Bolt b)
    {
        foreach (var r in b.Vanilla)
            if (r != null) r.enabled = true;
        BoltTrail.Hide(b.Trails);
        if (b.Holder != null) b.Holder.gameObject.SetActive(false);
        b.Dressed = false;
        Restored++;
    }

    /// <summary>
    /// Turns a split bolt to the free enemy (no cog, not taken by a sibling) within 6 m nearest its own heading,
    /// at most 90° off (<see cref="SplitHoming"/>); the game flies it on along its forward.
    /// </summary>
    static void Home(Transform t)
    {
        Vector3 p = t.position, f = t.forward;
        var free = WoundSystem.FreeTargets(p, 6f, Taken);
        float? turn = SplitHoming.Angle(f.x, f.z, p.x, p.z, 0f, free.ConvertAll(e => (e.Item1, e.Item2)));
        if (turn is not float a) return;
        // The chosen enemy is the one at that turn (the same sums), kept from the siblings.
        float yaw = SplitHoming.Yaw(f.x, f.z);
        foreach (var e in free)
            if (SplitHoming.Wrap(SplitHoming.Yaw(e.Item1 - p.x, e.Item2 - p.z) - yaw) == a) { Taken.Add(e.Item3); break; }
        t.rotation = Quaternion.Euler(0f, a, 0f) * t.rotation;
    }
}
