using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>Enemy projectiles (including homing missiles) moving through the slow zone are slowed down likewise.</summary>
[HarmonyPatch]
internal static class ProjectilePatches
{
    private static Harmony? _harmony;
    /// <summary>
    /// Set before patching, so a failed patch is not tried again.
    /// </summary>
    private static bool _installed;
    /// <summary>The patches are only applied once a mission holds an Hourglass Mage: until then this group
    /// does nothing at all.</summary>
    public static void Prepare(Harmony harmony) => _harmony = harmony;

    public static void EnsureInstalled()
    {
        // Does nothing until Prepare has been called. It can still install later, because
        // _installed stays false until then.
        if (_installed || _harmony is null) return;
        _installed = true;
        try
        {
            _harmony.CreateClassProcessor(typeof(ProjectilePatches)).Patch();
            ModLog.Info("Last Grain: enemy projectile slow-down patches on (an Hourglass Mage is in the mission).");
        }
        catch (System.Exception e)
        { ModLog.Error("Patch group " + nameof(ProjectilePatches) + " failed: " + e.Message); }
    }

    public static bool Probe;
    public static readonly Spell.SpeedSamples Normal = new();
    public static readonly Spell.SpeedSamples Homing = new();

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyProjectile), nameof(EnemyProjectile.Update))]
    static void BeforeMove(EnemyProjectile __instance, out Vector3 __state)
    {
        // A NaN x tells the postfix to skip. A position is only recorded while a zone is active
        // and the setting is on.
        __state = LastGrainSystem.ActiveCenters.Count > 0 && ModConfig.SlowProjectiles.Value
            ? __instance.transform.position
            : new Vector3(float.NaN, 0f, 0f);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyProjectile), nameof(EnemyProjectile.Update))]
    static void AfterMove(EnemyProjectile __instance, Vector3 __state)
    {
        // Update may have destroyed the projectile; Unity's null check covers that.
        if (float.IsNaN(__state.x) || __instance == null) return;
        var tr = __instance.transform;
        if (tr == null) return;
        var now = tr.position;
        // Only the position after the move is tested, so a projectile entering a zone this tick is
        // slowed for the whole step.
        if (!LastGrainSystem.IsInAnyBubble(now))
        {
            if (Probe) ProbeNormal(false, __state, now, now);
            return;
        }
        var s = LastGrainSystem.SpeedMultiplier;
        // Each axis goes through Slowed separately, using the same multiplier.
        var p = new Vector3(Core.BubbleMath.Slowed(__state.x, now.x, s),
            Core.BubbleMath.Slowed(__state.y, now.y, s),
            Core.BubbleMath.Slowed(__state.z, now.z, s));
        tr.position = p;
        if (Probe) ProbeNormal(true, __state, now, p);
    }

    private static void ProbeNormal(bool inside, Vector3 from, Vector3 raw, Vector3 moved)
    {
        // The distance it travelled this tick, against its velocity: the step size of the tick it happened on.
        var d = (raw - from).magnitude;
        // Skips ticks with no movement, which would otherwise divide by almost zero.
        if (d < 1e-5f) return;
        // The ratio of the slowed step to the raw step: a raw step of 2 moved to 1 records 0.5.
        // Outside a zone, moved equals raw, so it records 1.
        Normal.Add(inside, (moved - from).magnitude / d, 1f);
    }

    /// <summary>Homing missiles find the body along their own line, with a boost on top that the step cannot
    /// be scaled down from afterwards. So the factor that boost is made of is scaled here, at the source, and
    /// what it would have been is left on the other tape.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HomingProjectile), nameof(HomingProjectile.GetSpeedFactor))]
    static void HomingSpeed(HomingProjectile __instance, ref float __result)
    {
        if (LastGrainSystem.ActiveCenters.Count == 0 || !ModConfig.SlowProjectiles.Value || __instance == null) return;
        var was = __result;
        var inside = LastGrainSystem.IsInAnyBubble(__instance.transform.position);
        // Scaled here because the boost built from this factor cannot be undone once the step is
        // taken.
        if (inside) __result *= LastGrainSystem.SpeedMultiplier;
        // Records the scaled factor next to the unscaled one.
        if (Probe) Homing.Add(inside, __result, was);
    }
}
