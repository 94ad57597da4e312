using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Sends the host's stuck cogs to the other players that have the mod, and shows the host's cogs on those players' games.
/// </summary>
/// <remarks>
/// In a co-op game the world lives on the host, and a cog hangs off one of its networked enemies, so the host
/// tells the other players about the hangings by named messages. A client keeps copies of the host's cogs keyed by
/// the enemy's network id and places them on its own copy of that enemy. Hits on allies travel the other way: a
/// client reports them to the host, and the host sends the resulting strikes to the player that was hit.
/// </remarks>
internal static class CogSync
{
    private const string HelloName = "SpellBrigadeHourglassMage.CogHello";
    private const string StateName = "SpellBrigadeHourglassMage.CogState";
    private const string AllyHitName = "SpellBrigadeHourglassMage.AllyHit";
    private const string AllyStrikeName = "SpellBrigadeHourglassMage.AllyStrike";
    // An unreliable message is held to this; above it goes by the reliable, fragmenting channel.
    private const int UnreliableMax = 1100;
    /// <summary>How often the host takes a snapshot of its cogs.</summary>
    private const float CheckEvery = 0.1f;
    /// <summary>How often the host sends the queued ticks.</summary>
    private const float TicksEvery = 0.1f;

    private static nint _registeredPtr = IntPtr.Zero;
    private static bool _helloSent;
    /// <summary>The other players that have the mod (each sent a compatible hello), so a client without it isn't sent
    /// messages it can't read; those that leave are dropped.</summary>
    private static readonly HashSet<ulong> ModClients = new();
    private static readonly List<CogEvent> Pending = new();
    private static readonly List<CogEvent> PendingTicks = new();
    private static readonly List<CogEvent> State = new();
    private static readonly CogSnapshotGate Gate = new();
    private static float _nextCheck;
    private static float _nextTicks;
    private static float _bytesSince = -1f;
    /// <summary>Bytes and messages sent since <see cref="_bytesSince"/>, logged every 30 seconds.</summary>
    private static long _bytes, _messages;
    private static int _loggedReceives;
    /// <summary>Client side: the fill each cog's mark shows, eased toward the host's reading rather than jumped
    /// (<see cref="LateTick"/>).</summary>
    private static readonly Dictionary<ulong, float> Shown = new();
    /// <summary>Client side: since when each cog's enemy has not been found.</summary>
    private static readonly Dictionary<ulong, float> MissingSince = new();

    /// <summary>The client's copies of the host's cogs, keyed by the hanging's network id.</summary>
    private static readonly CogRegistry<StuckCog> Cogs = new() { PopGuard = 1f };

    /// <summary>The enemies and players this client knows, by network id, rebuilt at most every
    /// <see cref="IndexEvery"/> seconds (or once more in a frame when an id is missing); an entry that has been
    /// destroyed, or whose id now belongs to another object, is ignored (<see cref="Live"/>).</summary>
    private static readonly NetIdIndex<NetworkBehaviour> ById = new();
    /// <summary>
    /// A frame number of -1 never matches, and -10 s is always stale. The first lookup therefore
    /// rebuilds the index.
    /// </summary>
    private static int _indexFrame = -1;
    private static float _indexAt = -10f;
    /// <summary>How long between rebuilds of that index (a rebuild indexes everything alive).</summary>
    private const float IndexEvery = 0.25f;

    /// <summary>True while this game is in a game it didn't start (a co-op client): its cogs are the host's, told to
    /// it by messages.</summary>
    public static bool IsClient { get; private set; }

    public static ulong NetId(NetworkBehaviour b)
    {
        var no = b.NetworkObject;
        // The id of the attached NetworkObject is preferred, with the behaviour's own id used when
        // there is none.
        return no != null ? no.NetworkObjectId : b.NetworkObjectId;
    }

    /// <summary>Which channel the host sends its cog states on (see <see cref="SpellConfig.CogSyncModeSetting"/>);
    /// read on every send.</summary>
    private static CogSyncMode Mode => SpellConfig.CogSyncModeSetting?.Value ?? CogSyncMode.Delta;

    /// <summary>The host records that a cog was hung on <paramref name="enemy"/> by a hit of <paramref name="element"/>
    /// at <paramref name="at"/> (the hit's contact point); the next update tells the other players.</summary>
    public static void HostStick(Enemy enemy, ElementType element, Vector3 at)
    {
        if (enemy == null) return;
        HostStickAt(NetId(enemy), element, at);
    }

    /// <summary>The host-side hook, keyed by the hanging's network id rather than the enemy.</summary>
    public static void HostStickAt(ulong id, ElementType element, Vector3 at)
    {
        if (ModClients.Count == 0) return;
        Pending.Add(new CogEvent { Kind = CogEventKind.Stick, Enemy = id, Element = (ushort)element, X = at.x, Y = at.y, Z = at.z });
        // A new cog is announced to the gate with a fill of 0, matching the empty mark the client
        // starts it at.
        Gate.Announce(id, 0);
    }

    /// <summary>The host records that a cog on <paramref name="enemy"/> broke at <paramref name="at"/> with
    /// <paramref name="radius"/> of <paramref name="element"/>; <paramref name="paid"/> and <paramref name="shake"/>
    /// (the screen shake) travel as flags.</summary>
    public static void HostPop(Enemy enemy, ElementType element, Vector3 at, float radius, bool paid, bool shake) =>
        HostPopAt(enemy != null ? NetId(enemy) : ulong.MaxValue, element, at, radius, paid, shake);

    /// <summary>The keyed counterpart of <see cref="HostPop"/>.</summary>
    public static void HostPopAt(ulong id, ElementType element, Vector3 at, float radius, bool paid, bool shake)
    {
        if (ModClients.Count == 0) return;
        // The id may be ulong.MaxValue when HostPop had no enemy. The client then finds no copy to
        // take but still plays the sparks, burst and sound at X, Y, Z. Bit 1 is read as paid, bit
        // 2 as shake.
        Pending.Add(new CogEvent { Kind = CogEventKind.Pop, Enemy = id, Element = (ushort)element,
            Flags = (byte)((paid ? 1 : 0) | (shake ? 2 : 0)), Radius = radius, X = at.x, Y = at.y, Z = at.z });
    }

    /// <summary>The host records that a bolt (of the given kind) left <paramref name="from"/> to fly to the enemy of
    /// <paramref name="target"/>: the clients replay that flight onto theirs.</summary>
    public static void HostFlight(Vector3 from, HealthContainer target, byte kind)
    {
        if (target == null || ModClients.Count == 0) return;
        var e = WoundSystem.EnemyOf(target);
        if (e == null) return;
        Pending.Add(new CogEvent { Kind = CogEventKind.Flight, Enemy = NetId(e), Flags = kind, X = from.x, Y = from.y, Z = from.z });
    }

    /// <summary>The host's cog now shows <paramref name="fill"/> after a hit of <paramref name="element"/>.</summary>
    public static void HostTick(Enemy enemy, ElementType element, float fill, bool dot)
    {
        if (enemy == null) return;
        HostTickAt(NetId(enemy), element, fill, dot);
    }

    /// <summary>The keyed counterpart of <see cref="HostTick"/>.</summary>
    public static void HostTickAt(ulong id, ElementType element, float fill, bool dot)
    {
        if (ModClients.Count == 0) return;   // a game on its own sends nothing, whatever the setting
        // The gate learns of every fill change, even one coalesced into a tick that is already
        // queued.
        Gate.Announce(id, CogEvent.FillByte(fill));
        // A cog's ticks waiting for the same send coalesce to the latest fill.
        for (var i = 0; i < PendingTicks.Count; i++)
            if (PendingTicks[i].Kind == CogEventKind.Tick && PendingTicks[i].Enemy == id)
            {
                var e = PendingTicks[i];
                e.Fill = CogEvent.FillByte(fill);
                // The flag is ORed, so a dot in any coalesced tick still gets its sparks and sound
                // on the client. The element stays that of the first queued tick.
                e.Flags |= (byte)(dot ? 1 : 0);
                PendingTicks[i] = e;
                return;
            }
        PendingTicks.Add(new CogEvent {
            Kind = CogEventKind.Tick, Enemy = id, Element = (ushort)element, Fill = CogEvent.FillByte(fill), Flags = (byte)(dot ? 1 : 0) });
    }

    /// <summary>True when any other player has the mod.</summary>
    public static bool HasClients => ModClients.Count > 0;

    /// <summary>The host: a hit was recorded on an enemy, with the number to show, for the clients' copies of the
    /// damage popups.</summary>
    public static void HostDamage(ulong id, ulong owner, float display, float effective, ElementType element,
        bool crit, byte popupType, bool hostOnly)
    {
        // The cap applies only to popups and procs. Ticks coalesce to one per enemy, so they don't
        // grow this list. The test is `>`, so the list can reach 513 entries.
        if (ModClients.Count == 0 || PendingTicks.Count > MaxHistoryPending) return;
        // Radius carries the shown number, X the effective damage, Fill the popup type
        PendingTicks.Add(new CogEvent { Kind = CogEventKind.Damage,
            Enemy = id, Owner = owner, Radius = display, X = effective, Element = (ushort)element,
            Flags = (byte)((crit ? 1 : 0) | (hostOnly ? 2 : 0)), Fill = popupType });
    }

    /// <summary>The host: an effect acted where its clients' copies can't tell; <paramref name="kind"/> says which
    /// and <paramref name="amount"/> how much.</summary>
    public static void HostProc(ulong id, byte kind, ushort element, float x, float amount)
    {
        if (ModClients.Count == 0 || PendingTicks.Count > MaxHistoryPending) return;
        PendingTicks.Add(new CogEvent { Kind = CogEventKind.Proc, Enemy = id, Element = element,
            Flags = kind, X = x, Radius = amount });
    }

    // cap on the popups and procs waiting to be sent
    private const int MaxHistoryPending = 512;

    /// <summary>A hit on an ally's cog: the host records it itself, a client tells the host.</summary>
    public static void SendAllyHit(ulong target, ulong source, float lost, ElementType element, bool bolt)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening) return;
        // On the host the hit is recorded directly; no message is sent to itself.
        if (nm.IsServer)
        {
            AllyWounds.OnHit(target, source, lost, element, bolt, Time.time);
            return;
        }
        var cmm = nm.CustomMessagingManager;
        if (cmm == null || !nm.IsConnectedClient) return;
        Send(cmm, AllyHitName, NetworkManager.ServerClientId,
            AllyCodec.EncodeHit(target, source, lost, (ushort)element, bolt), NetworkDelivery.Reliable);
    }

    /// <summary>The host: an ally cog's strike on player <paramref name="target"/>, applied here when that is this
    /// game's own player, otherwise sent to that player if their game has the mod.</summary>
    public static void SendAllyStrike(ulong target, ulong owner, float damage, ElementType element, bool pop, float critBonus)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening) return;
        // A strike on the host's own player is applied here rather than sent.
        if (target == nm.LocalClientId)
        {
            AllyWounds.ApplyStrike(target, owner, damage, element, pop, critBonus);
            return;
        }
        var cmm = nm.CustomMessagingManager;
        if (cmm == null || !ModClients.Contains(target))
        {
            ModLog.WarnOnce("bt-ally-nomod", $"Borrowed Time: an ally cog on player {target} can't hit: their game hasn't said it has the mod.");
            return;
        }
        Send(cmm, AllyStrikeName, target,
            AllyCodec.EncodeStrike(target, owner, damage, (ushort)element, pop, critBonus), NetworkDelivery.Reliable);
    }

    /// <summary>The host: a client reports a hit on its own cog; one about any other player is ignored.</summary>
    private static void OnAllyHit(ulong sender, FastBufferReader reader)
    {
        try
        {
            var decoded = AllyCodec.DecodeHit(Read(reader));
            if (decoded == null) return;
            var (target, source, lost, element, bolt) = decoded.Value;
            // A client may only report hits on its own cog. A report naming any other player is
            // dropped.
            if (target != sender) return;
            AllyWounds.OnHit(target, source, lost, (ElementType)element, bolt, Time.time);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-ally-hit", e, Time.unscaledTime, 30f); }
    }

    /// <summary>The client: a strike from the host on this game's player; one from anyone else is ignored.</summary>
    private static void OnAllyStrike(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Strikes are taken only from the host, because only the host resolves ally hits.
            if (sender != NetworkManager.ServerClientId) return;
            var decoded = AllyCodec.DecodeStrike(Read(reader));
            if (decoded == null) return;
            var (target, owner, damage, element, pop, critBonus) = decoded.Value;
            AllyWounds.ApplyStrike(target, owner, damage, (ElementType)element, pop, critBonus);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-ally-strike", e, Time.unscaledTime, 30f); }
    }

    /// <summary>
    /// The "bt-cogsync" step: the four named messages are registered on each new messaging manager, a client says
    /// hello to the host once, and the host sends its cogs to the clients that have the mod. A session that ends
    /// (no manager, or not listening) is forgotten.
    /// </summary>
    public static void Tick(float now)
    {
        var nm = NetworkManager.Singleton;
        var cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
        if (cmm == null) { if (_registeredPtr != IntPtr.Zero) Reset(); return; }
        if (cmm.Pointer != _registeredPtr)
        {
            // A new session: what the last one held goes before its handlers are replaced.
            Reset();
            cmm.RegisterNamedMessageHandler(HelloName, (Action<ulong, FastBufferReader>)OnHello);
            cmm.RegisterNamedMessageHandler(StateName, (Action<ulong, FastBufferReader>)OnState);
            cmm.RegisterNamedMessageHandler(AllyHitName, (Action<ulong, FastBufferReader>)OnAllyHit);
            cmm.RegisterNamedMessageHandler(AllyStrikeName, (Action<ulong, FastBufferReader>)OnAllyStrike);
            _registeredPtr = cmm.Pointer;
        }
        IsClient = !nm.IsServer;
        if (!IsClient) { HostSend(nm, cmm, now); return; }
        if (_helloSent || !nm.IsConnectedClient) return;
        _helloSent = true;
        Send(cmm, HelloName, NetworkManager.ServerClientId, CogSyncCodec.Hello(), NetworkDelivery.Reliable);
        ModLog.Info("Borrowed Time: cog sync: hello sent to the host.");
    }

    /// <summary>Forgets the registration, the clients, the queued events and the client's copies of the cogs.</summary>
    private static void Reset()
    {
        _registeredPtr = IntPtr.Zero;
        _helloSent = false;
        ModClients.Clear();
        Pending.Clear();
        PendingTicks.Clear();
        Gate.Reset();
        IsClient = false;
        // On reset the client's copies vanish without a pop.
        foreach (var cog in Cogs.Clear()) cog.Vanish();
        MissingSince.Clear();
        Shown.Clear();
    }

    /// <summary>Tells the other players about the hangings (see <see cref="CogSyncCodec"/>). In legacy mode everything
    /// queued, with a changed snapshot, goes as one reliable message; otherwise cog events go reliably and ticks with
    /// any changed snapshot go on their own cycle. A host without modded clients sends nothing.</summary>
    private static void HostSend(NetworkManager nm, CustomMessagingManager cmm, float now)
    {
        // When no modded client is left, anything queued before the last one went is thrown away.
        // The Host* methods queue nothing while the set is empty.
        if (ModClients.Count == 0)
        {
            Pending.Clear();
            PendingTicks.Clear();
            return;
        }
        if (nm.ConnectedClients != null)
        {
            // Players who have disconnected are dropped before sending, so no message is addressed
            // to an id that is no longer connected.
            ModClients.RemoveWhere(id => !nm.ConnectedClients.ContainsKey(id));
        }
        var mode = Mode;
        Gate.Mode = mode;
        var full = false;
        // Besides the regular 0.1 s cycle, a snapshot is taken when `now` falls more than a second
        // before the schedule. A schedule is never set more than CheckEvery ahead, so that only
        // happens when the clock has gone backwards; without it, snapshots would stall until the
        // clock caught up.
        if (mode == CogSyncMode.Legacy || now >= _nextCheck || now < _nextCheck - 1f)
        {
            _nextCheck = now + CheckEvery;
            State.Clear();
            WoundSystem.Snapshot(State);
            AllyWounds.Snapshot(State);
            full = Gate.ShouldSend(now, State);
        }
        if (mode == CogSyncMode.Legacy)
        {
            if (Pending.Count == 0 && PendingTicks.Count == 0 && !full) return;
            var legacy = new List<CogEvent>(Pending);
            legacy.AddRange(PendingTicks);
            if (full) legacy.AddRange(State);
            Pending.Clear();
            PendingTicks.Clear();
            // In legacy mode the events, ticks and snapshot go in that order in a single message.
            // The snapshot is sent every call whenever the gate reports a change, because the
            // check above runs on every call in this mode.
            SendAll(cmm, CogSyncCodec.Encode(legacy, full), NetworkDelivery.ReliableFragmentedSequenced, legacy.Count);
            return;
        }
        // Delta: cog events go on the reliable channel; ticks go at most every TicksEvery, together with a changed
        // snapshot, on the unreliable channel. A message over UnreliableMax, or a snapshot with no cogs in it, goes
        // on the reliable one.
        if (Pending.Count > 0)
        {
            var cogs = new List<CogEvent>(Pending);
            Pending.Clear();
            SendAll(cmm, CogSyncCodec.Encode(cogs, false), NetworkDelivery.ReliableSequenced, cogs.Count);
        }
        // A changed snapshot goes out at once, off the tick cycle. Otherwise queued ticks wait for
        // TicksEvery, with the same guard against the clock going backwards as the snapshot check.
        if (full || (PendingTicks.Count > 0 && (now >= _nextTicks || now < _nextTicks - 1f)))
        {
            _nextTicks = now + TicksEvery;
            var ev = new List<CogEvent>(PendingTicks);
            PendingTicks.Clear();
            if (full) ev.AddRange(State);
            var bytes = CogSyncCodec.Encode(ev, full);
            // The empty-snapshot test reads State.Count, not ev.Count. A snapshot with no cogs
            // therefore still goes reliably even when ticks ride along with it.
            var delivery = bytes.Length > UnreliableMax || (full && State.Count == 0) ? NetworkDelivery.ReliableFragmentedSequenced
                : NetworkDelivery.UnreliableSequenced;
            SendAll(cmm, bytes, delivery, ev.Count);
        }
        // The first call only starts the 30 s measuring window, using -1 as the "not started"
        // mark.
        if (_bytesSince < 0) { _bytesSince = now; return; }
        if (now - _bytesSince >= 30f)
        {
            // Invariant formatting keeps the logged rates in the same number format whatever the
            // system culture.
            ModLog.Info(FormattableString.Invariant(
                $"Borrowed Time: cog sync ({mode}) sent {_bytes / (now - _bytesSince):0} bytes/s in {_messages / (now - _bytesSince):0.#} messages/s to {ModClients.Count} client(s)."));
            _bytes = 0;
            _messages = 0;
            _bytesSince = now;
        }
    }

    /// <summary>One built message to every client that has the mod, and the running totals the log reports.</summary>
    private static void SendAll(CustomMessagingManager cmm, byte[] data, NetworkDelivery delivery, int events)
    {
        foreach (var id in ModClients)
        {
            Send(cmm, StateName, id, data, delivery);
            // The 3 counts the length prefix that Send puts ahead of the data, so the logged rate
            // matches what is written.
            _bytes += data.Length + 3;
            _messages++;
        }
        // the first few sends are logged
        if (_loggedSends++ < 3)
            ModLog.Info($"Borrowed Time: cog sync sent {events} event(s) to {ModClients.Count} client(s) ({data.Length} bytes, {delivery}).");
    }
    private static int _loggedSends;

    private static void OnHello(ulong sender, FastBufferReader reader)
    {
        try
        {
            var bytes = Read(reader);
            // The first byte of the hello is logged as the other side's protocol, or -1 when the
            // hello is empty.
            if (!CogSyncCodec.IsCompatibleHello(bytes))
            {
                // A client on a different cog sync protocol goes uncounted and is sent nothing.
                ModLog.WarnOnce("bt-cogsync-proto", $"Borrowed Time: client {sender} has another cog sync protocol ({(bytes.Length > 0 ? bytes[0] : -1)}, ours {CogSyncCodec.Protocol}); it won't see stuck cogs.");
                return;
            }
            ModClients.Add(sender);
            _nextCheck = 0f;   // the next send takes the snapshot
            Gate.Force();      // ...and sends it even if it didn't change: the client had nothing of it
            ModLog.Info($"Borrowed Time: cog sync: client {sender} has the mod; sending it the stuck cogs.");
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-cogsync-hello", e, Time.unscaledTime, 30f); }
    }

    /// <summary>The client: shows the host's events and applies its snapshot to the copies of the cogs.</summary>
    private static void OnState(ulong sender, FastBufferReader reader)
    {
        try
        {
            // a message that can't be read (another version) is dropped whole
            var decoded = CogSyncCodec.Decode(Read(reader));
            if (decoded == null) { ModLog.WarnOnce("bt-cogsync-bad", "Borrowed Time: cog sync: a message from the host couldn't be read (another version?); ignored."); return; }
            var (cogs, full) = decoded.Value;
            // The registry's clock is set before any event or snapshot in this message touches it.
            Cogs.Now = Time.time;
            if (_loggedReceives++ < 3)
                ModLog.Info($"Borrowed Time: cog sync received {cogs.Count} event(s){(full ? " (snapshot)" : "")}.");
            // Events are shown before the snapshot is applied. The snapshot in the same message
            // therefore lands on the copies that these events planted or took.
            foreach (var e in cogs)
                switch (e.Kind)
                {
                    case CogEventKind.Stick: ShowStick(e); break;
                    case CogEventKind.Pop: ShowPop(e); break;
                    case CogEventKind.Flight: ShowFlight(e); break;
                    case CogEventKind.Tick: ShowTick(e); break;
                    case CogEventKind.Damage: DamagePopupSync.Show(e, EnemyTransform(e.Enemy)); break;
                    case CogEventKind.Proc: ProcSync.Show(e, EnemyTransform(e.Enemy)); break;
                }
            // the registry creates, moves and removes the copies; a removed one vanishes without a pop
            Cogs.Apply(cogs, full, Create, cog => cog.Vanish());
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-cogsync-state", e, Time.unscaledTime, 30f); }
    }

    private static StuckCog Create(CogEvent e)
    {
        var el = (ElementType)e.Element;
        return StuckCog.Create(null, new Vector3(e.X, e.Y, e.Z), el, ElementColorsGame.For(el));
    }

    private static void ShowStick(CogEvent e)
    {
        var el = (ElementType)e.Element;
        var x = new Vector3(e.X, e.Y, e.Z);
        BoltTrail.SparkBurst(x, el, 12, SpellConfig.StuckSizeMin.Value);
        BurstFx.Play(x, SpellConfig.StuckSizeMin.Value * 0.7f, false,
            ElementColorsGame.For(el), true);
        SpellSound.Stick(x);
        var tr = EnemyTransform(e.Enemy);
        // The offset is kept relative to the enemy so the mark follows it. When the enemy isn't
        // found yet, the offset is zero, and LateTick draws at the hit point until the enemy turns
        // up.
        var off = tr != null ? x - tr.position : Vector3.zero;
        var entry = Cogs.Plant(e, (off.x, off.y, off.z), Create);
        if (entry != null)
        {
            // A new mark eases up from empty rather than appearing at the host's fill.
            Shown[e.Enemy] = 0;
            entry.Visual.Hit();
        }
    }

    private static void ShowTick(CogEvent e)
    {
        var entry = Cogs.Tick(e);
        if (entry == null) return;
        entry.Visual.Hit();
        if ((e.Flags & 1) != 0)
        {
            var el = (ElementType)e.Element;
            BoltTrail.SparkBurst(entry.Visual.Centre, el, 6, entry.Visual.Radius);
            SpellSound.Hit(entry.Visual.Centre);
        }
    }

    private static void ShowPop(CogEvent e)
    {
        var el = (ElementType)e.Element;
        var x = new Vector3(e.X, e.Y, e.Z);
        var entry = Cogs.Take(e.Enemy);
        Shown.Remove(e.Enemy);
        MissingSince.Remove(e.Enemy);
        entry?.Visual.Pop();
        var sparks = BoltTrail.SparkBurst(x + Vector3.up * 0.4f, el, 14, e.Radius);
        BurstFx.Play(x, 1f, (e.Flags & 1) != 0, ElementColorsGame.For(el), !sparks);
        SpellSound.Pop(x);
        if ((e.Flags & 2) != 0 && SpellConfig.PopShake.Value)
            if (WoundSystem.PopShakes.TryShake(Time.unscaledTime))
                try
                {
                    var shaker = Singleton<CameraShaker>.Instance;
                    if (shaker != null) shaker.StartScreenShake(0.15f, 25f, 0.12f, x);
                }
                catch (Exception ex)
                {
                    ModLog.WarnOnce("bt-popshake", "Borrowed Time: screen shake unavailable (" + ex.Message + ").");
                }
    }

    private static void ShowFlight(CogEvent e)
    {
        var tr = EnemyTransform(e.Enemy);
        if (tr != null) WoundUpgrades.ExtraCogs.FlyVisualTo(new Vector3(e.X, e.Y, e.Z), tr);
    }

    /// <summary>Client side, each frame: eases every cog's fill toward the host's reading, places it on its enemy,
    /// and takes down the marks whose enemies have been missing for longer than <see cref="GoneAfter"/>. A host, or a
    /// game on its own, does nothing.</summary>
    public static void LateTick(float now)
    {
        // Only a client with copies does any work here.
        if (!IsClient || Cogs.Count == 0) return;
        var dt = Time.deltaTime;
        List<ulong>? gone = null;
        foreach (var e in Cogs.All)
        {
            var tr = EnemyTransform(e.Enemy);
            if (tr == null)
            {
                // The first frame without the enemy only records the time. The mark is dropped
                // after GoneAfter (0.75 s) of continuous absence, and finding the enemy again
                // clears the record.
                if (!MissingSince.TryGetValue(e.Enemy, out var since)) MissingSince[e.Enemy] = now;
                else if (now - since > GoneAfter) (gone ??= new List<ulong>()).Add(e.Enemy);
            }
            else MissingSince.Remove(e.Enemy);
            // A cog without an eased value yet starts at the host's fill.
            var shown = Shown.TryGetValue(e.Enemy, out var s) ? s : e.Fill;
            // The fill eases at 2.5 per second, so a gap of 1 closes in 0.4 s.
            shown = Mathf.MoveTowards(shown, e.Fill, dt * 2.5f);
            Shown[e.Enemy] = shown;
            var at = tr != null
                ? tr.position + new Vector3(e.OffX, e.OffY, e.OffZ)
                : new Vector3(e.X, e.Y, e.Z);
            e.Visual.Update(shown, now, dt, at);
        }
        if (gone == null) return;
        // Removal waits until after the loop, since Cogs.All is being enumerated above.
        foreach (var id in gone) { Cogs.Drop(id)?.Visual.Vanish(); MissingSince.Remove(id); Shown.Remove(id); }
    }

    private static Transform? EnemyTransform(ulong id)
    {
        var real = Time.realtimeSinceStartup;
        // Real time is used, so the index keeps refreshing while the game is paused or slowed.
        if (real - _indexAt > IndexEvery) Reindex(real);
        var b = Live(ById.Get(id), id);
        // The extra rebuild happens at most once per frame, so several unknown ids in one frame
        // cost one rebuild, not one each.
        if (b == null && _indexFrame != Time.frameCount)
        {
            // an enemy spawned since the last reindex: look again before giving up this frame
            Reindex(real);
            b = Live(ById.Get(id), id);
        }
        return b != null ? b.transform : null;
    }

    /// <summary>An indexed enemy still in the game and still wearing that network identity (ids are reused).</summary>
    private static NetworkBehaviour? Live(NetworkBehaviour? b, ulong id)
    {
        // The id is rechecked because ids are reused: the indexed object may now carry another
        // one, or may have been collected or despawned.
        if (b == null || b.WasCollected || !b.IsSpawned || NetId(b) != id) return null;
        return b.gameObject.activeInHierarchy ? b : null;
    }

    /// <summary>Rebuilds the network-id index of the enemies and the alive players.</summary>
    private static void Reindex(float real)
    {
        _indexFrame = Time.frameCount;
        _indexAt = real;
        ById.Clear();
        var all = Enemy.AllEnemies;
        if (all != null)
            for (int i = 0, n = all.Count; i < n; i++)
            {
                var e = all[i];
                if (e != null && !e.WasCollected)
                    ById.Add(NetId(e), e, e.IsSpawned, e.isActiveAndEnabled && e.gameObject.activeInHierarchy);
            }
        var gpm = Singleton<GameplayPlayerManager>.Instance;
        var alive = gpm != null ? gpm.AlivePlayers : null;
        if (alive != null)
            for (int i = 0, n = alive.Count; i < n; i++)
            {
                var p = alive[i];
                if (p != null && !p.WasCollected)
                    ById.Add(NetId(p), p, p.IsSpawned, p.gameObject.activeInHierarchy);
            }
    }

    private static void Send(CustomMessagingManager cmm, string name, ulong to, byte[] data, NetworkDelivery delivery)
    {
        var w = default(FastBufferWriter);
        var made = false;
        try
        {
            // The buffer holds a three-byte little-endian length ahead of the data, plus one spare
            // byte. A 300-byte payload goes out as 0x2C, 0x01, 0x00 followed by the 300 bytes.
            w = new FastBufferWriter(data.Length + 4, Allocator.Temp);
            made = true;
            w.WriteByteSafe((byte)(data.Length & 0xFF));
            w.WriteByteSafe((byte)((data.Length >> 8) & 0xFF));
            w.WriteByteSafe((byte)((data.Length >> 16) & 0xFF));
            w.WriteBytesSafe(data, data.Length);
            cmm.SendNamedMessage(name, to, w, delivery);
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-cogsync-send", e, Time.unscaledTime, 30f); }
        finally
        {
            // Only a writer that was actually built is disposed. If the constructor throws, `w` is
            // still the default value and holds nothing to free.
            if (made) w.Dispose();
        }
    }

    /// <summary>Reads a message written by <see cref="Send"/>; an empty or oversized length gives no bytes.</summary>
    private static byte[] Read(FastBufferReader reader)
    {
        reader.ReadByteSafe(out var l0);
        reader.ReadByteSafe(out var l1);
        reader.ReadByteSafe(out var l2);
        // This undoes the length prefix written by Send. The bytes 0x2C, 0x01, 0x00 give 300.
        var len = l0 | (l1 << 8) | (l2 << 16);
        // Three bytes could express up to 16,777,215, but anything over 1 MiB is refused, as is
        // zero. The caller then gets an empty array, which the codecs receive as a message with no
        // bytes.
        if (len <= 0 || len > 1048576) return Array.Empty<byte>();
        var arr = new Il2CppStructArray<byte>(len);
        reader.ReadBytesSafe(ref arr, len);
        var data = new byte[len];
        // The bytes are copied one by one out of the Il2Cpp array, so the codecs work on a managed
        // array.
        for (var i = 0; i < len; i++) data[i] = arr[i];
        return data;
    }

    /// <summary>How long a client's cog may go without finding its enemy before its mark is vanished.</summary>
    private const float GoneAfter = 0.75f;
}
