using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

// Scene object reference by NetworkObjectId, kept wherever something spawns.
// Only spawned, active objects are added.
public sealed class NetIdIndex<T> where T : class
{
    readonly Dictionary<ulong, T> _map = new();
    public int Count => _map.Count;
    public void Clear() => _map.Clear();

    public bool Add(ulong id, T item, bool spawned, bool active)
    {
        // Unspawned or inactive objects are refused; a repeated id overwrites the earlier object.
        if (!spawned || !active) return false;
        _map[id] = item;
        return true;
    }

    /// <summary>
    /// Null when the id is unknown.
    /// </summary>
    public T Get(ulong id) => _map.TryGetValue(id, out var item) ? item : null;
}
