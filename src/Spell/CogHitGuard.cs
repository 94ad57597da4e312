using HarmonyLib;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>The game's own Lightning chain: set off by a bolt's hit, its bounces strike with the bolt's damage info
/// and look like more bolt hits. While a chain runs, Chaining is set, and DamageHook lets those hits stick cogs only
/// with LightningBouncesStick; Hits counts the ones kept from sticking (the self-test's "cog guard hits").</summary>
internal static class CogHitGuard
{
    private static int _depth;
    public static int Hits;

    public static bool Chaining => _depth > 0;

    public static void Install(Harmony harmony) =>
        DamageHook.Patch(harmony, typeof(LightningEffectHandler), "StartLightningChain",
            new[] { typeof(HealthContainer), typeof(float), typeof(int), typeof(DamageInfo), typeof(Il2CppSystem.Action<SpellTarget>) },
            typeof(CogHitGuard), nameof(Enter), nameof(Leave), "a bolt's Lightning bounces stick cogs like the bolt");

    private static void Enter() => _depth++;
    private static void Leave() => _depth--;

    /// <summary>Once a host frame and at every frame's end: a chain that threw before Leave leaves no depth behind.</summary>
    public static void EndFrame() => _depth = 0;
}
