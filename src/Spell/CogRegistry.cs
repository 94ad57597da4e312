using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

// Client state for the charge cogs, keyed by enemy NetworkObjectId.
// With PopGuard > 0, a cog taken on pickup is not recreated by a State event
// arriving within the guard window.
public sealed class CogRegistry<T> where T : class
{
    public sealed class Entry
    {
        public T Visual;
        public ulong Enemy;
        public ushort Element;
        public float Fill;
        public float OffX, OffY, OffZ;
        public float X, Y, Z;       // base the offset is added to
    }

    /// <summary>
    /// Keyed by enemy id, so an enemy never holds more than one cog.
    /// </summary>
    readonly Dictionary<ulong, Entry> _cogs = new();
    public int Count => _cogs.Count;
    public IEnumerable<Entry> All => _cogs.Values;
    // When each cog was last taken — suppresses a State event arriving within
    // the guard window from recreating it.
    readonly Dictionary<ulong, float> _poppedAt = new();
    public float PopGuard = 0f;
    // Caller sets this to its clock each frame — avoids threading it
    // through every method.
    public float Now;

    public Entry Get(ulong enemy) => _cogs.TryGetValue(enemy, out var e) ? e : null;

    // Full-snapshot semantics: any cog not present in events is dropped.
    public int Apply(IEnumerable<CogEvent> events, bool fullSnapshot,
        Func<CogEvent, T> create, Action<T> vanish)
    {
        int spawned = 0;
        // Only a full snapshot builds this set; partial batches never remove cogs.
        HashSet<ulong> seen = fullSnapshot ? new() : null;
        foreach (var e in events)
        {
            // A guarded enemy is skipped before it is marked seen, so a full snapshot drops any
            // cog it still has.
            if (e.Kind != CogEventKind.State || Guarded(e.Enemy)) continue;
            seen?.Add(e.Enemy);

            // A visual belongs to one element, so an element change destroys it and builds a new
            // one.
            if (_cogs.TryGetValue(e.Enemy, out var cur) && cur.Element != e.Element)
            {
                vanish(cur.Visual);
                _cogs.Remove(e.Enemy);
                cur = null;
            }
            if (cur == null)
            {
                var v = create(e);
                // With no visual the enemy gets no entry and is not counted as spawned.
                if (v == null) continue;
                cur = new Entry { Visual = v, Enemy = e.Enemy, Element = e.Element };
                _cogs[e.Enemy] = cur;
                spawned++;
            }
            cur.Fill = e.FillValue;
            cur.OffX = e.OffX; cur.OffY = e.OffY; cur.OffZ = e.OffZ;
            cur.X = e.X; cur.Y = e.Y; cur.Z = e.Z;
        }
        if (seen != null)
        {
            // Ids are gathered first because removing while enumerating the keys throws.
            List<ulong> dead = null;
            foreach (var id in _cogs.Keys)
                if (!seen.Contains(id)) (dead ??= new()).Add(id);
            if (dead != null)
                foreach (var id in dead) { vanish(_cogs[id].Visual); _cogs.Remove(id); }
        }
        return spawned;
    }

    bool Guarded(ulong enemy)
    {
        if (PopGuard <= 0f || !_poppedAt.TryGetValue(enemy, out var t)) return false;
        // Once the window has passed the stamp is removed, so later State events recreate the cog.
        if (Now - t < PopGuard) return true;
        _poppedAt.Remove(enemy);
        return false;
    }

    // Removes the cog for an enemy whose pickup just hit, guarded against the
    // State event that's already in flight — see _poppedAt.
    public Entry Take(ulong enemy)
    {
        if (PopGuard > 0f)
        {
            _poppedAt[enemy] = Now;
            // Clearing lifts every live guard, so an in-flight State event may then bring a taken
            // cog back.
            if (_poppedAt.Count > 2048) _poppedAt.Clear();
        }
        if (!_cogs.TryGetValue(enemy, out var e)) return null;
        _cogs.Remove(enemy);
        return e;
    }

    public Entry Plant(CogEvent stick, (float, float, float) off, Func<CogEvent, T> create)
    {
        _poppedAt.Remove(stick.Enemy); // a fresh stick owns a new cog
        // An existing cog is returned untouched; its offset and fill are kept.
        if (_cogs.TryGetValue(stick.Enemy, out var cur)) return cur;
        var v = create(stick);
        if (v == null) return null;
        cur = new Entry
        {
            Visual = v, Enemy = stick.Enemy, Element = stick.Element,
            Fill = 0f,
            OffX = off.Item1, OffY = off.Item2, OffZ = off.Item3,
            X = stick.X, Y = stick.Y, Z = stick.Z,
        };
        _cogs[stick.Enemy] = cur;
        return cur;
    }

    public Entry Tick(CogEvent tick)
    {
        if (!_cogs.TryGetValue(tick.Enemy, out var cur)) return null;
        // A tick only ever raises fill; an enemy without a cog is ignored.
        cur.Fill = Math.Max(cur.Fill, tick.FillValue);
        return cur;
    }

    public Entry Drop(ulong enemy)
    {
        if (!_cogs.TryGetValue(enemy, out var cur)) return null;
        _cogs.Remove(enemy);
        return cur;
    }

    public List<T> Clear()
    {
        // Visuals go back to the caller; vanish is not called here and pop guards are kept.
        var visuals = new List<T>();
        foreach (var e in _cogs.Values) visuals.Add(e.Visual);
        _cogs.Clear();
        return visuals;
    }
}
