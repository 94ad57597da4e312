using System;

namespace SpellBrigadeHourglassMage.Spell;

// The per-enemy state gate on the Dark debuff push.
public static class DarkRules
{
    public const float Step = 0.05f;

    public static bool Send(bool tracked, float lastFactor, int lastState, float factor, int state)
    {
        if (!tracked) return factor > 0f;          // never send a cleared (0) push
        // A state change or a clear always goes out; otherwise the factor must move by Step, so
        // 0.40 to 0.46 sends and 0.40 to 0.43 does not.
        if (state != lastState || factor <= 0f) return true;
        return Math.Abs(factor - lastFactor) >= Step;
    }
}
