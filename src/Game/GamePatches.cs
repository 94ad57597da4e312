/*
 * Harmony patches on the lobby, the local player, the main menu and the music system make the
 * added character and its skins selectable, and a timed tick writes the mod's texts into the
 * game's string table. Most patches keep the game's result unless the character or skin is the
 * mod's own; in that case the result comes from CharacterSetup.Ensure, CharacterSetup.IsOurSkin or
 * the SelectionFix helpers. Before a main-menu sync and after a character is selected,
 * EnsureEntries creates the rank progress and the stored-skin entry for that character.
 * LocalizationEntries.Tick expects repeated calls with a rising time, runs at most once a second
 * and skips a table it has already filled.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace SpellBrigadeHourglassMage.Game
{
    // The lobby: whether our character and skins are selectable, and which character / skin the
    // stored selection yields.
    [HarmonyPatch]
    internal static class LobbyPatches
    {
        private const int HourglassId = Core.Ids.CharacterId;
        /// <summary>
        /// The id as the game's enum, so each patch can compare CharacterId arguments directly
        /// without casting at every site.
        /// </summary>
        private const CharacterId Hourglass = (CharacterId)HourglassId;
        private const int FallbackSkin = Core.Ids.SkinId;

        /// <summary>
        /// The persistent singleton can be null, so callers check it or hand it to EnsureEntries,
        /// which tolerates null.
        /// </summary>
        private static LocalPlayer Local => SingletonPersistent<LocalPlayer>.Instance;

        // Character selectable only once the character has been set up.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.IsValidCharacter))]
        private static void ValidCharacter(CharacterId character, ref bool __result)
        {
            // Other characters keep the game's answer; ours is valid exactly when the setup helper
            // returns true.
            if (character != Hourglass) return;
            __result = CharacterSetup.Ensure();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAvailabilityChecker), nameof(CharacterAvailabilityChecker.IsCharacterAvailable))]
        private static void CharacterAvailable(CharacterId character, ref bool __result)
        {
            if (character != Hourglass) return;
            // SelectionFix receives the id, the game's original answer and the setup result, and
            // its return value replaces the answer.
            __result = SpellBrigadeHourglassMage.Core.SelectionFix.CharacterAvailable(
                (int)character, __result, CharacterSetup.Ensure());
        }

        // Skin selectable: our skins, decided by the selection fix and the skin locks.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAvailabilityChecker), nameof(CharacterAvailabilityChecker.IsSkinAvailable))]
        private static void SkinAvailable(SkinId skin, ref bool __result)
        {
            if (!Core.Skins.IsOurs((int)skin)) return;
            // SkinLocks.Wearable is passed as well, so the skin's lock state feeds into the
            // decision alongside the setup result.
            __result = SpellBrigadeHourglassMage.Core.SelectionFix.SkinAvailable(
                (int)skin, __result, CharacterSetup.Ensure(), SkinLocks.Wearable);
        }

        // Stored selection: our character and skin are passed through the selection fix.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.GetSelectedCharacter))]
        private static void SelectedCharacter(LocalPlayer __instance, ref CharacterId __result)
        {
            // The override is keyed on the stored field, not on the getter's return value, so it
            // applies whenever the stored selection is ours, whatever the getter returned.
            int stored = (int)__instance.selectedCharacter;
            if (stored != HourglassId) return;
            __result = (CharacterId)SpellBrigadeHourglassMage.Core.SelectionFix.Character(
                stored, (int)__result, CharacterSetup.Ensure());
        }

        /// <summary>
        /// The empty Type array picks the parameterless overload; the next patch covers the
        /// overload that takes a CharacterId.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.GetSelectedSkin), new System.Type[0])]
        private static void SelectedSkin(LocalPlayer __instance, ref SkinId __result)
        {
            // When setup fails, the game's own skin result stands.
            if (__instance.selectedCharacter != Hourglass || !CharacterSetup.Ensure()) return;
            __result = (SkinId)SpellBrigadeHourglassMage.Core.SelectionFix.Skin(
                HourglassId, (int)__result, StoredSkin(__instance), SkinLocks.Wearable);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.GetSelectedSkin), new System.Type[] { typeof(CharacterId) })]
        private static void SelectedSkinOf(LocalPlayer __instance, CharacterId character, ref SkinId __result)
        {
            if (character != Hourglass || !CharacterSetup.Ensure()) return;
            __result = (SkinId)SpellBrigadeHourglassMage.Core.SelectionFix.Skin(
                HourglassId, (int)__result, StoredSkin(__instance), SkinLocks.Wearable);
        }

        /// <summary>
        /// Falls back to FallbackSkin when the dictionary is null, has no entry for our character,
        /// or throws on access.
        /// </summary>
        private static int StoredSkin(LocalPlayer lp)
        {
            try
            {
                var dict = lp.selectedSkinPerCharacter;
                return (dict != null && dict.ContainsKey(CharacterSetup.Id))
                    ? (int)dict[CharacterSetup.Id] : FallbackSkin;
            }
            catch (Exception) { return FallbackSkin; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.IsValidSkin))]
        private static void ValidSkin(SkinId skin, ref bool __result)
        {
            // Skins that are not ours keep the game's answer; ours are valid only if setup
            // succeeds and IsOurSkin confirms the id.
            if (!SpellBrigadeHourglassMage.Core.Skins.IsOurs((int)skin)) return;
            __result = CharacterSetup.Ensure()
                && CharacterSetup.IsOurSkin((int)skin);
        }

        // Every menu call that selects our character needs a character-rank entry and a stored
        // skin for it; both are created here when missing.
        public static void EnsureEntries(LocalPlayer lp)
        {
            if (lp == null) return;
            try
            {
                // If there is no rank manager, the null-conditional call skips progress creation,
                // but the skin entry is still handled below.
                lp.GetCharacterRankManager()?.GetOrCreateProgressForCharacter(CharacterSetup.Id);
                var dict = lp.selectedSkinPerCharacter;
                // An existing entry is kept, so a skin the player chose earlier is not
                // overwritten; only a missing one gets CharacterSetup.SkinIdValue.
                if (dict != null && !dict.ContainsKey(CharacterSetup.Id))
                    dict[CharacterSetup.Id] = CharacterSetup.SkinIdValue;
            }
            catch (Exception ex) { ModLog.ErrorThrottled("entries", ex, Time.realtimeSinceStartup, 10f); }
        }

        // Game-side sync with our character: the entries are made sure of first.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MainMenuManager), nameof(MainMenuManager.SyncCharacter), new System.Type[0])]
        private static void BeforeSync()
        {
            var lp = Local;
            // As a prefix, this makes sure the entries exist before the original sync method runs.
            if (lp != null && lp.selectedCharacter == Hourglass) EnsureEntries(lp);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MainMenuManager), nameof(MainMenuManager.SyncCharacter), new System.Type[] { typeof(CharacterId), typeof(SkinId) })]
        private static void BeforeSyncWith(CharacterId characterId)
        {
            // Local may be null here; EnsureEntries returns early in that case.
            if (characterId == Hourglass) EnsureEntries(Local);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.SetSelectedCharacter))]
        private static void AfterSelect(LocalPlayer __instance, CharacterId character)
        {
            // As a postfix, this runs after the game has stored the new selection.
            if (character == Hourglass) EnsureEntries(__instance);
        }

        // The music names its characters by name; ours plays the IllusionMage music.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MusicSystem), nameof(MusicSystem.SetCharacter))]
        private static void MusicLabel(ref string characterName)
        {
            // The name can arrive either as the numeric id in text form or as "HourglassMage";
            // both are mapped to the same music.
            if (characterName == HourglassId.ToString() || characterName == "HourglassMage")
                characterName = "IllusionMage";
        }
    }

    /// <summary>
    /// _doneFor holds the native pointer of the last table that was filled; _next is the earliest
    /// time of the next attempt.
    /// </summary>
    internal static class LocalizationEntries
    {
        private static IntPtr _doneFor;
        private static float _next;

        // Once per loaded string table: missing entries are added, existing ones get their text set.
        public static void Tick(float now)
        {
            if (now < _next) return;
            // _next is advanced before the try, so a failing attempt also waits a second. For
            // example, after a run at 2.5, calls at 3.0 and 3.4 return at once and 3.5 runs.
            _next = now + 1f;
            try
            {
                if (!LocalizationSettings.InitializationOperation.IsDone) return;
                var db = LocalizationSettings.StringDatabase;
                if (db == null) return;
                ModLog.StepOnce("loc", "Localization: GetTable");
                var table = db.GetTable("Localization_Strings", null);
                // A different table instance has a different pointer and is filled again; the
                // table filled last time is skipped.
                if (table == null || table.Pointer == _doneFor) return;
                int added = 0;
                // Absent keys are added and present ones overwritten, but only added ones are
                // counted, so the log can report 0 even though texts were updated.
                foreach (var (key, value) in Core.Texts.Entries(ModConfig.Settings()))
                {
                    var entry = table.GetEntry(key);
                    if (entry == null) { table.AddEntry(key, value); added++; }
                    else entry.Value = value;
                }
                // Set only after the whole loop succeeds, so a throw partway through leaves it
                // unchanged and the next tick redoes the table; rerunning is harmless because
                // existing entries are just overwritten.
                _doneFor = table.Pointer;
                ModLog.Info($"Localization: {added} texts added to 'Localization_Strings' ({table.LocaleIdentifier.Code}).");
            }
            catch (Exception ex) { ModLog.ErrorThrottled("loc", ex, now, 30f); }
        }
    }
}
