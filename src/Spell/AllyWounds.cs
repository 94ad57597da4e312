using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>The host-side cogs riding a HORATIO's OWN team-mates, in any mode. This book holds its
/// cogs on their own clocks, keyed by the struck player's client. A cog never sticks in its owner,
/// and hits from other players tick at a weight that the host sets.</summary>
internal static class AllyWounds
{
    /// <summary>How high above a struck player's feet their cog rides, before the configured gap.</summary>
    private const float Height = 2.2f;

    /// <summary>
    /// The payload of one wound: the struck player, their client id, the cog visual, and the
    /// element with its colours.
    /// </summary>
    internal sealed class Refs
    {
        public GameplayPlayer Player; public ulong Client; public StuckCog Cog;
        public ElementType Element; public ElementColors Look;
    }

    private static readonly WoundBook<Refs> Book = new();
    /// <summary>
    /// The last record time per (target, source) pair. It is emptied wholesale past 256 entries, so
    /// one repeat can slip through right after a clear.
    /// </summary>
    private static readonly Dictionary<(ulong client, ulong owner), float> LastTick = new();
    private static int _logged;

    public static int Count => Book.Count;
    public static int Planted;
    public static int Pops;

    /// <summary>One real friendly-fire hit, relayed by every client: a bolt plants a cog on the struck
    /// player's cog-clock, and another hit from the same owner records its power into that cog.</summary>
    public static void OnHit(ulong target, ulong source, float lost, ElementType element, bool bolt, float now)
    {
        // Host only, feature on, no self-hits. The negated test also drops a NaN loss.
        if (!WoundSystem.IsHost || !SpellConfig.AllyCog.Value || target == source || !(lost > 0f)) return;
        GameplayPlayer player = FindPlayer(target);
        // A bolt plants cogs on the living only.
        PlayerHealthContainer health = player != null ? player.HealthContainer : null;
        if (player == null || health == null || health.CurrentHealth <= 0f) return;

        var s = WoundSystem.Settings;
        long key = (long)target;
        // This is read before Stick, so a bolt that plants a fresh cog does not also record its
        // own damage into it. A bolt into an existing cog both grows it and records.
        bool hadCog = Book.Has(key);
        if (bolt)
        {
            // Stick returns the wound for this player, plus whether it was just made. The factory
            // captures this hit's player and element.
            var (w, fresh) = Book.Stick(key, source, now, WoundSystem.DurationFor(source), s.WoundMaxDuration,
                health.MaxHealth, () => new Refs { Player = player, Client = target, Element = element,
                                                   Look = ElementColorsGame.For(element) });
            Vector3 at = Above(player);
            if (fresh)
            {
                Planted++;
                w.TickDamage = WoundSystem.TickDamageFor(source);
                w.Payload.Cog = StuckCog.Create(null, at, element, w.Payload.Look);
                BoltTrail.SparkBurst(at, element, 12, SpellConfig.StuckSizeMin.Value);
                BurstFx.Play(at, SpellConfig.StuckSizeMin.Value * 0.7f, false, w.Payload.Look);
                w.Payload.Cog?.Hit();
                CogSync.HostStickAt(CogSync.NetId(player), element, at);
                ModLog.Info(FormattableString.Invariant($"Borrowed Time: friendly fire: a cog of client {source} stuck in player {target} ({lost:0} health lost, {w.Duration:0.#} s, element {element})."));
            }
            else
            {
                // Another bolt grows the cog already sitting on them.
                int before = w.Size;
                // Growth is capped by the wound owner's max size, not the bolt source's.
                w.Size = CogSize.Grow(w.Size, WoundSystem.MaxSize(w.Owner));
                // The sync is sent only when the size really changed, so a bolt into a full-size
                // cog sends nothing.
                if (w.Size > before) { w.Payload.Cog?.Hit(); CogSync.HostTickAt(CogSync.NetId(player), w.Payload.Element, WoundSystem.FillOf(w), false); }
            }
            SpellSound.Stick(at);
        }
        if (!hadCog) return;

        // Two hits can share one tick, so the record skips a repeat from the same source.
        Wound<Refs> cur = Book.Get(key);
        if (cur == null) return;
        if (LastTick.TryGetValue((target, source), out float lastAt) && now - lastAt < 0.1f) return;
        LastTick[(target, source)] = now;
        if (LastTick.Count > 256) LastTick.Clear();
        // The weight depends on whether this source is the cog's owner. Other players' hits use
        // OtherPlayerTickWeight.
        float weight = CoopRules.TickWeight(source, cur.Owner, SpellConfig.OtherPlayerTickWeight.Value);
        // When Record declines, no flash and no sync follow.
        if (!Book.Record(key, lost, s.Mode, s.WoundRecord, s.MaxTicks, weight)) return;
        cur.Payload.Cog?.Hit();
        CogSync.HostTickAt(CogSync.NetId(player), cur.Payload.Element, WoundSystem.FillOf(cur), false);
    }

    /// <summary>Run once per fixed tick on every machine, just before the enemy sweep.</summary>
    public static void Tick(float now)
    {
        // On a non-host machine, or with the feature off, any held cogs are dropped each tick.
        if (!WoundSystem.IsHost || !SpellConfig.AllyCog.Value) { if (Book.Count > 0) Clear(); return; }
        if (Book.Count == 0) return;
        var s = WoundSystem.Settings;

        // A player who left, died or was collected ends their cog with an empty pop.
        List<long> gone = null;
        foreach (var w in Book.All)
        {
            GameplayPlayer pl = w.Payload.Player;
            PlayerHealthContainer hc = pl != null && !pl.WasCollected ? pl.HealthContainer : null;
            if (hc == null || hc.CurrentHealth <= 0f || FindPlayer(w.Payload.Client) == null)
                (gone ??= new List<long>()).Add(w.Enemy);
        }
        if (gone != null)
            foreach (long g in gone)
            {
                Wound<Refs> r = Book.Remove(g);
                if (r != null)
                {
                    // The position is read before Pop.
                    Vector3 at = r.Payload.Cog != null ? r.Payload.Cog.Position : Vector3.zero;
                    r.Payload.Cog?.Pop();
                    // When the player object is gone, -1 cast to ulong is sent as the id. The pop
                    // is empty: radius 0.5, no damage.
                    CogSync.HostPopAt((ulong)(r.Payload.Player != null && !r.Payload.Player.WasCollected ? (long)CogSync.NetId(r.Payload.Player) : -1L),
                                      r.Payload.Element, at, 0.5f, false, false);
                }
            }

        // A Last Grain bubble stops the cog on a player too: while frozen, its start moves along.
        float dt = Time.deltaTime;
        foreach (var w in Book.All)
        {
            GameplayPlayer pl = w.Payload.Player;
            // This runs after the removals above, so every remaining player was live and
            // uncollected this tick.
            bool frozen = SpellBrigadeHourglassMage.Game.LastGrainSystem.IsInAnyBubble(pl.transform.position);
            // Moving Start forward by each frame's delta keeps the cog's age fixed while frozen.
            // For example, 50 frames of 0.02 s push it 1 s later.
            if (frozen) w.Start += dt;
            w.Frozen = frozen;
        }

        // PopOnly skips damage ticks entirely; only the final burst hurts.
        if (s.DotMode != WoundDotMode.PopOnly) foreach (var w in Book.All)
            if (now >= w.NextDot) {
                // The interval is floored at 0.05 s. NextDot is set before the fresh-cog skip, so
                // a skipped tick waits a full interval.
                w.NextDot = now + Math.Max(0.05f, s.DotInterval);
                // A cog stuck this tick skips its first damage tick.
                if (now - w.Start < 0.05f) continue;
                float amt = WoundSystem.DotAmountOf(w, w.Payload.Element);
                if (amt <= 0f) continue;
                // Ticks send the default element and pop = false; only the burst carries the cog's
                // element.
                CogSync.SendAllyStrike(w.Payload.Client, w.Owner, amt, default(ElementType), false, CogSize.CritBonus(w.Size, SpellConfig.CritPerSize.Value));
                CogSync.HostTickAt(CogSync.NetId(w.Payload.Player), w.Payload.Element, WoundSystem.FillOf(w), true);
                if (w.Payload.Player != null) SpellSound.Hit(w.Payload.Player.transform.position);
            }

        // Due cogs pop after this tick's damage has been sent.
        foreach (var wound in Book.TakeDue(now)) Pop(wound);
    }

    private static void Pop(Wound<Refs> w)
    {
        Refs r = w.Payload;
        float amount = WoundSystem.PopAmountOf(w, r.Element, false);
        // Without a cog visual, the burst falls back to the point above the player, with radius
        // 0.5.
        Vector3 at = r.Cog != null ? r.Cog.Position : Above(r.Player);
        float radius = r.Cog != null ? r.Cog.Radius : 0.5f;
        r.Cog?.Pop();

        // The burst draws its ring only when the sparks hit nothing.
        bool hitSomething = BoltTrail.SparkBurst(at + Vector3.up * 0.4f, r.Element, 14, radius);
        BurstFx.Play(at, 1f, amount > 0f, r.Look, withRing: !hitSomething);
        SpellSound.Pop(at);
        CogSync.HostPopAt(CogSync.NetId(r.Player), r.Element, at, radius, amount > 0f, false);
        Pops++;
        // Visuals, sound and the Pops count happen even for a zero burst; only the strike needs an
        // amount.
        if (amount > 0f) CogSync.SendAllyStrike(r.Client, w.Owner, amount, r.Element, true, CogSize.CritBonus(w.Size, SpellConfig.CritPerSize.Value));
        // _logged is shared with ApplyStrike, so both paths together log 8 lines at most.
        if (_logged++ < 8)
            ModLog.Info(FormattableString.Invariant($"Borrowed Time: friendly fire: the cog in player {r.Client} popped for {amount:0.#} ({w.Ticks} ticks / {w.Recorded:0} recorded)."));
    }

    /// <summary>Follow every cog to its player after the move (LateUpdate).</summary>
    public static void LateTick(float now)
    {
        if (Book.Count == 0) return;
        float dt = Time.deltaTime;
        foreach (var w in Book.All)
        {
            GameplayPlayer pl = w.Payload.Player;
            if (w.Payload.Cog == null || pl == null || pl.WasCollected) continue;
            w.Payload.Cog.Update(WoundSystem.FillOf(w), now, dt, Above(pl));
        }
    }

    /// <summary>Every live ally cog as a relayable event (host only).</summary>
    public static void Snapshot(List<CogEvent> into)
    {
        if (!WoundSystem.IsHost) return;
        foreach (var w in Book.All)
        {
            GameplayPlayer p = w.Payload.Player;
            StuckCog c = w.Payload.Cog;
            if (c == null || p == null || p.WasCollected) continue;
            // Both the offset from the player's feet and the absolute position are sent.
            Vector3 pos = c.Position, off = pos - p.transform.position;
            into.Add(new CogEvent { Kind = CogEventKind.State, Enemy = CogSync.NetId(p), Element = (ushort)w.Payload.Element,
                                    Fill = CogEvent.FillByte(WoundSystem.FillOf(w)), OffX = off.x, OffY = off.y, OffZ = off.z, X = pos.x, Y = pos.y, Z = pos.z });
        }
    }

    public static void Clear()
    {
        // Vanish, not Pop: clearing plays no burst and deals no damage.
        foreach (var w in Book.Clear()) w.Payload.Cog?.Vanish();
        LastTick.Clear();
    }

    // ----- the synced hit, run on every client that is reachable (see CogSync.SendAllyStrike) -----

    /// <summary>Replay one host-decided hit on the chosen player's own hitbox, so the game's own
    /// damage flow applies. The swing is the owner's player-spell DamageInfo. Only the target acts.</summary>
    public static void ApplyStrike(ulong target, ulong owner, float damage, ElementType element, bool pop, float critBonus)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Every client receives the strike; only the struck player's own machine applies it.
        if (nm == null || target != nm.LocalClientId || damage <= 0f) return;
        GameplayPlayer player = FindPlayer(target);
        PlayerHealthContainer health = player != null ? player.HealthContainer : null;
        if (player == null || health == null || health.CurrentHealth <= 0f) return;
        Hitbox box = player.GetComponentInChildren<Hitbox>();
        if (box == null) { ModLog.WarnOnce("bt-ally-hitbox", "Borrowed Time: this player has no hitbox; ally cogs can't hit it."); return; }

        IPlayerStats stats = Horatios.Get(owner)?.Stats;
        // Without the owner's stats, the info is built without them.
        PlayerSpellDamageInfo info = stats != null
            ? new PlayerSpellDamageInfo(owner, Horatios.Host, stats)
            : new PlayerSpellDamageInfo(owner, Horatios.Host);
        info.Damage = damage;
        info.Element = element;
        // The wound tag marks the replayed hit; AllyHitHook passes hits through
        // WoundSystem.IsWoundHit before classifying.
        info.SpellId = WoundSystem.WoundTag;
        // The cog's crit bonus, added to the chance for the roll here.
        info.CriticalChance = CogSize.AddChance(info.CriticalChance, critBonus);
        // Health is read before the hit, so the log shows what the game really removed after its
        // own reductions.
        float before = health.CurrentHealth;
        box.Hit(info);
        if (_logged++ < 8)
            ModLog.Info(FormattableString.Invariant($"Borrowed Time: friendly fire: a cog of client {owner} {(pop ? "popped" : "ticked")} on this player: {damage:0.#} sent, {before - health.CurrentHealth:0.#} lost."));
    }

    // ----- helpers -----

    private static GameplayPlayer FindPlayer(ulong client)
    {
        // Only AlivePlayers are searched, so a dead or collected player never matches.
        GameplayPlayerManager m = Singleton<GameplayPlayerManager>.Instance;
        if (m == null || m.AlivePlayers == null) return null;
        var list = m.AlivePlayers;
        for (int i = 0, n = list.Count; i < n; i++)
        {
            GameplayPlayer p = list[i];
            if (p != null && !p.WasCollected && p.OwnerClientId == client) return p;
        }
        return null;
    }

    private static Vector3 Above(GameplayPlayer p) => p.transform.position + Vector3.up * (Height + SpellConfig.CogGap.Value);
}
