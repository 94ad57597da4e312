/*
 * Pure co-op decisions: how much a tick counts for a player, who may be hasted, how long solo
 * haste lasts, and whether a hit may cast again.
 */
using System;

namespace SpellBrigadeHourglassMage.Spell;

public static class CoopRules
{
    /// <summary>
    /// The owner, or no player at all, weighs 1; any other player gets otherWeight clamped to 0..1,
    /// and NaN is read as 1.
    /// </summary>
    public static float TickWeight(ulong? player, ulong owner, float otherWeight)
        => !player.HasValue || player.Value == owner ? 1f
        : float.IsNaN(otherWeight) ? 1f : Math.Max(0f, Math.Min(1f, otherWeight));

    public static bool HasteTarget(ulong candidate, ulong caster, ulong localClient,
        bool alreadyHasted, bool networked = false)
        => candidate != caster && (networked || candidate == localClient) && !alreadyHasted;

    public static float HasteSoloSeconds(float configured, float castInterval)
        => Math.Max(configured, castInterval + 0.5f);

    public static bool CastFromHit(float? lastCastAt, float now, float window)
        => !lastCastAt.HasValue || now - lastCastAt.Value > window;
}
