using HarmonyLib;
using SpellBrigadeHourglassMage.Core;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// The rank and prestige locks on the mod's bodies; the rules are <see cref="SkinUnlocks"/>'.
/// Horatio's rank and prestige are read once and kept until <see cref="Reset"/>, which whoever
/// writes them calls (the save load, the skin tour).
/// </summary>
[HarmonyPatch]
internal static class SkinLocks
{
    private static (int rank, int prestige)? _progress;

    public static void Reset() => _progress = null;

    /// <summary>Rank 0 and prestige 0 while no local player is loaded; that answer is not kept.</summary>
    public static (int rank, int prestige) Progress()
    {
        if (_progress is { } known) return known;
        var p = SingletonPersistent<LocalPlayer>.Instance?.GetCharacterRankManager()?.GetOrCreateProgressForCharacter(CharacterSetup.Id);
        if (p == null) return (0, 0);
        return (_progress = (p.CurrentRank, p.Prestige)).Value;
    }

    public static bool Unlocked(int skin)
    {
        var (rank, prestige) = Progress();
        return SkinUnlocks.IsUnlocked(skin, rank, prestige, ModConfig.UnlockAllSkins.Value);
    }

    /// <summary>Switched on in the config, built, and unlocked.</summary>
    public static bool Wearable(int skin) => ModConfig.SkinEnabled(skin) && CharacterSetup.IsOurSkin(skin) && Unlocked(skin);

    // The select grid's padlock on our bodies follows the same rules.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterSkinResource), nameof(CharacterSkinResource.IsLockedByProgression))]
    private static void LockedByProgression(CharacterSkinResource __instance, ref bool __result)
    {
        int skin = (int)__instance.SkinId;
        if (Skins.IsOurs(skin)) __result = !Unlocked(skin);
    }
}
