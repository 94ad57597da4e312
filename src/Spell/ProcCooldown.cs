/*
 * Rate-limits each (enemy, kind) pair: Allow refuses a call made within gap seconds after the last
 * allowed one and otherwise records now; a now earlier than the record passes.
 */
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

public sealed class ProcCooldown
{
    readonly Dictionary<(ulong, byte), float> _at = new();

    public bool Allow(ulong enemy, byte kind, float now, float gap)
    {
        var k = (enemy, kind);
        if (_at.TryGetValue(k, out var t) && now >= t && now - t < gap)
            return false;
        if (_at.Count > 1024) _at.Clear(); // dead enemies never come back out
        _at[k] = now;
        return true;
    }
}
