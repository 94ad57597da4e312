using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Which items are currently members of a set, and who just joined or left.  The bookkeeping
/// behind "put a marker when something comes under this, take it off when it leaves" — kept
/// pure so it can be tested without a game running.
/// </summary>
public sealed class Membership<T>
{
    /// <summary>What is currently in the set, in no particular order.</summary>
    public IReadOnlyCollection<T> Inside => _inside;

    /// <summary>Replaces the set with what's in it now, and returns who came and went.</summary>
    public (List<T> entered, List<T> left) Update(IEnumerable<T> insideNow)
    {
        _next.Clear();
        // The returned lists are reused and overwritten by the next Update, so callers must finish
        // with them first.
        var entered = _entered; entered.Clear();
        foreach (T id in insideNow)
        {
            // Duplicates in the input count once.
            if (!_next.Add(id)) continue;             // counted twice in the list
            if (!_inside.Contains(id)) entered.Add(id);
        }
        var left = _left; left.Clear();
        foreach (T id in _inside)
            if (!_next.Contains(id)) left.Add(id);
        (_inside, _next) = (_next, _inside);
        return (entered, left);
    }

    /// <summary>Empties the set, returning what was in it.</summary>
    public List<T> Clear()
    {
        // Unlike Update, this returns a fresh list that the caller may keep.
        var all = new List<T>(_inside);
        _inside.Clear();
        return all;
    }

    private HashSet<T> _inside = new();
    private HashSet<T> _next = new();
    private readonly List<T> _entered = new();
    private readonly List<T> _left = new();
}
