using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Limits searches that can come up empty: <b>3 tries per key, spaced by
/// <see cref="Waits"/>, per scene</b>. A change of scene starts every key afresh.
/// </summary>
public sealed class SearchGate
{
    /// <summary>How many searches a single key answers; after this it goes quiet for the rest of the scene.</summary>
    public const int Tries = 3;

    /// <summary>
    /// The wait after the <i>n</i>-th try (0 first), in seconds; past the end of
    /// the list no further try is allowed.
    /// </summary>
    public static readonly float[] Waits = { 10f, 30f };

    private sealed class State
    {
        public int Scene;
        public int Count;
        public float NextAt;
    }

    private readonly Dictionary<string, State> _keys = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether <paramref name="key"/> may be searched for now. Touching it is
    /// what records the attempt: call once per search, not once per frame.
    /// The first try for a key in a scene is allowed at once.
    /// </summary>
    public bool Allow(string key, int scene, float now)
    {
        // A record from another scene is replaced, restarting its count. Records are never
        // removed.
        if (!_keys.TryGetValue(key, out var s) || s.Scene != scene)
            _keys[key] = s = new State { Scene = scene };

        // A refused call records nothing.
        if (s.Count >= Tries || now < s.NextAt) return false;

        // Example: tries at 0 and 10 set NextAt to 10 and 40. The third sets float.MaxValue, and
        // Count then blocks any further try.
        s.NextAt = now + (s.Count < Waits.Length ? Waits[s.Count] : float.MaxValue);
        s.Count++;
        return true;
    }
}
