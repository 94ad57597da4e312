using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

// What the host may send this tick. Legacy repeats the whole snapshot at 10Hz.
// Delta sends state on change, no more often than MinInterval, plus one
// heartbeat every KeepAlive seconds so a client that missed a packet is
// self-correcting. An empty set is sent once after a non-empty one, so a cog
// picked up away from the caster disappears without sending empties while idle.
public sealed class CogSnapshotGate
{
    public float LegacyInterval = 0.1f;
    public float MinInterval = 0.2f;
    public float KeepAlive = 1.5f;
    public int FillStep = 64;
    public float MoveStep = 0.25f;
    public CogSyncMode Mode;

    readonly Dictionary<ulong, CogEvent> _sent = new();
    readonly Dictionary<ulong, byte> _announced = new();
    /// <summary>
    /// Negative infinity lets every age check pass on the first call.
    /// </summary>
    float _lastSent = float.NegativeInfinity;
    bool _force = true;

    // The stick changed — re-send the whole snapshot.
    public void Force() => _force = true;

    // Whatever went out Plant-only in this cadence, until the next cadence
    // clears the record.
    public void Announce(ulong id, byte fill)
    {
        _announced[id] = fill;
        if (_announced.Count > 4096) _announced.Clear();
    }

    public void Reset()
    {
        _sent.Clear();
        _announced.Clear();
        _lastSent = float.NegativeInfinity;
        _force = true;
    }

    // Hosts can restart their Stopwatch clock across standalone sessions. If it
    // moves backward, age would become arbitrarily negative and suppress sync.
    public bool ShouldSend(float now, IReadOnlyList<CogEvent> state)
    {
        if (now < _lastSent) _lastSent = float.NegativeInfinity;
        bool send;
        if (Mode == CogSyncMode.Legacy)
        {
            // Legacy skips change detection and repeats empty sets too.
            send = _force || now - _lastSent >= LegacyInterval;
        }
        else if (state.Count == 0)
        {
            // After an empty send _sent is empty, so further empty states send nothing: one empty
            // per transition. A cog announced since then was shown too, so it counts as sent.
            send = _sent.Count > 0 || _announced.Count > 0;
        }
        else if (_force)
        {
            send = true;
        }
        else if (now - _lastSent >= KeepAlive)
        {
            send = true;
        }
        else
        {
            // With the defaults a change goes out at most every 0.2 s and an unchanged set every
            // 1.5 s.
            send = now - _lastSent >= MinInterval && Changed(state);
        }
        if (!send) return false;
        // Force is consumed only by a send, so it survives ticks that send nothing.
        _force = false;
        _lastSent = now;
        _sent.Clear();
        _announced.Clear();
        foreach (var c in state) _sent[c.Enemy] = c;
        return true;
    }

    // Element, fill step, or an offset moved by at least MoveStep.
    bool Changed(IReadOnlyList<CogEvent> state)
    {
        foreach (var c in state)
        {
            bool tracked = _sent.TryGetValue(c.Enemy, out var was);
            bool pending = _announced.TryGetValue(c.Enemy, out var announcedFill);
            if (!tracked && !pending) return true; // Plant
            if (!tracked)
            {
                // Announced but not sent yet: only a fill change of FillStep counts.
                if (Math.Abs(announcedFill - c.Fill) < FillStep) continue;
                return true;
            }
            // An announced fill replaces the sent one as the baseline for the fill check.
            int lastFill = pending ? announcedFill : was.Fill;
            if (was.Element != c.Element
                || Math.Abs(lastFill - c.Fill) >= FillStep)
                return true;
            float dx = was.OffX - c.OffX, dy = was.OffY - c.OffY, dz = was.OffZ - c.OffZ;
            // Squared lengths avoid a root: a 0.25 step compares against 0.0625.
            if (dx * dx + dy * dy + dz * dz >= MoveStep * MoveStep) return true;
        }
        return false;
    }
}
