using System;

namespace SpellBrigadeHourglassMage.Spell;

/// How to make a gear keep its own size.
///
/// The compensation is a division: what we want in the world divided by the lossy
/// scale it is walked into.
public static class GearScale
{
    /// Below this the lossy axis is effectively zero, and the quotient would be
    /// meaningless as a local scale.
    public const float MinLossy = 0.05f;

    /// The local scale that yields the wanted world size, or null where the lossy
    /// scale is NaN or too small to correct.
    public static float? Local(float world, float lossy)
        => float.IsNaN(lossy) || lossy < MinLossy ? null : world / lossy;

    /// True when the measured size is NaN or too large, or the camera is too close.
    public static bool Suspicious(float worldSize, float cameraDistance, float maxSize = 6f, float minDistance = 3f)
        => float.IsNaN(worldSize) || worldSize > maxSize || cameraDistance < minDistance;
}

/// Ids remembered for clients, the oldest forgotten once more than the cap are held.
public sealed class RecentIds
{
    readonly int _cap;
    /// <summary>
    /// The set answers lookups and the queue keeps first-seen order; both always hold the same ids.
    /// </summary>
    readonly System.Collections.Generic.HashSet<string> _set = new();
    readonly System.Collections.Generic.Queue<string> _order = new();

    /// <summary>
    /// A cap of zero or less still keeps one id.
    /// </summary>
    public RecentIds(int cap) => _cap = Math.Max(1, cap);

    public int Count => _set.Count;

    public void Remember(string id)
    {
        // A repeated id keeps its original place in the order and is not moved to the back.
        if (!_set.Add(id)) return;
        // Eviction runs after the enqueue, so the newest id always survives. With cap 2,
        // remembering a, b and c drops a.
        _order.Enqueue(id);
        while (_order.Count > _cap) _set.Remove(_order.Dequeue());
    }

    public bool Contains(string id) => _set.Contains(id);
}
