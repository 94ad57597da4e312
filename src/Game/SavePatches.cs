using System;
using System.IO;
using HarmonyLib;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;

namespace SpellBrigadeHourglassMage.Game
{
    // The modded character's progress, persisted in the mod's own folder at the
    // moment the game saves it.
    //
    // The game's save data (player_save.json) only holds the vanilla
    // CharacterIds, so a progress entry for Horatio would make the game reject
    // the whole file and reset everything. Horatio is therefore stripped from
    // the game's save and rewritten into SpellBrigadeHourglassMage/save.json,
    // and what is on file is put back into the live game objects when the save
    // loads. Skins follow the same rule: the picked skin goes back only if it
    // may still be worn.
    [HarmonyPatch]
    internal static class SavePatches
    {
        public static string SavePath => Path.Combine(BepInEx.Paths.ConfigPath, "SpellBrigadeHourglassMage", "save.json");

        [HarmonyPostfix, HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.ToSaveData))]
        private static void Strip(PlayerSaveData __result)
        {
            // A null result leaves both the game's data and save.json untouched.
            if (__result == null) return;
            try
            {
                // The file's current contents are loaded first, so fields this postfix doesn't set
                // are written back unchanged.
                var save = ModSave.Load(SavePath);
                int sel = (int)__result.SelectedCharacter;
                // True only for raw id 1000; any other selection clears the flag on this save.
                save.Selected = sel == Ids.CharacterId;
                // The selection never shows the modded id to vanilla machinery: a run
                // of Horatio would cost Harold and Reyna their daily/weekly credit.
                __result.SelectedCharacter = (CharacterId)ModSave.VanillaSelection(sel, save.VanillaFallbackCharacter);

                var ranks = __result.RankProgressPerCharacter;
                if (ranks != null && ranks.ContainsKey(CharacterSetup.Id))
                {
                    var p = ranks[CharacterSetup.Id];
                    save.HasRank = true;
                    save.Rank = p.CurrentRank;
                    save.RankProgress = p.ProgressTowardsNextRank;
                    save.Prestige = p.Prestige;

                    // A fresh dictionary without the mod's entry replaces the one on the save
                    // data; the original dictionary object is not modified here.
                    var cleaned = new Il2CppSystem.Collections.Generic.Dictionary<CharacterId, CharacterRankProgress>();
                    foreach (var kvp in ranks)
                        if (kvp.Key != CharacterSetup.Id) cleaned[kvp.Key] = kvp.Value;
                    __result.RankProgressPerCharacter = cleaned;
                }
                var skins = __result.SelectedSkinPerCharacter;
                if (skins != null && skins.ContainsKey(CharacterSetup.Id))
                {
                    save.SelectedSkin = (int)skins[CharacterSetup.Id];
                    var cleaned = new Il2CppSystem.Collections.Generic.Dictionary<CharacterId, SkinId>();
                    foreach (var kvp in skins)
                        if (kvp.Key != CharacterSetup.Id && !Skins.IsOurs((int)kvp.Value)) cleaned[kvp.Key] = kvp.Value;
                    __result.SelectedSkinPerCharacter = cleaned;
                }
                var bonus = __result.ActiveCharacterBonuses;
                if (bonus != null)
                {
                    // The list is rebuilt only if it holds a bonus for the mod's character; null
                    // entries are dropped along with it.
                    bool ours = false;
                    foreach (var b in bonus)
                        if (b != null && b.TargetCharacterId == CharacterSetup.Id) ours = true;
                    if (ours)
                    {
                        var cleaned = new Il2CppSystem.Collections.Generic.List<CharacterBonusSaveData>();
                        foreach (var b in bonus)
                            if (b != null && b.TargetCharacterId != CharacterSetup.Id) cleaned.Add(b);
                        __result.ActiveCharacterBonuses = cleaned;
                    }
                }

                // Written only after every step has succeeded. An exception earlier leaves
                // save.json as it was, while the game's data may already be partly cleaned.
                save.Save(SavePath);
            }
            catch (Exception e)
            {
                ModLog.Error($"Save: could not strip the Hourglass Mage from the game's save: {e}");
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.SetSaveData))]
        private static void Restore(LocalPlayer __instance)
        {
            try
            {
                // With no save.json there is nothing to restore, and the game's data stays
                // vanilla.
                if (!File.Exists(SavePath)) return;
                var save = ModSave.Load(SavePath);
                // Nothing goes into live objects unless the character setup succeeds.
                if (!CharacterSetup.Ensure()) return;
                LobbyPatches.EnsureEntries(__instance);

                if (save.HasRank)
                {
                    // The game's own save never has this entry, so it is created here and then
                    // filled from save.json.
                    var p = __instance.GetCharacterRankManager()?.GetOrCreateProgressForCharacter(CharacterSetup.Id);
                    if (p != null)
                    {
                        p.CurrentRank = save.Rank;
                        p.ProgressTowardsNextRank = save.RankProgress;
                        p.Prestige = save.Prestige;
                    }
                }

                // Reset before Wearable reads SkinLocks.Unlocked, so the check sees this load's
                // lock state. A skin that may not be worn is replaced by whatever Wearable
                // returns.
                SkinLocks.Reset();
                int skin = SkinUnlocks.Wearable(save.SelectedSkin, ModConfig.SkinEnabled, SkinLocks.Unlocked);
                var skins = __instance.selectedSkinPerCharacter;
                if (skins != null) skins[CharacterSetup.Id] = (SkinId)skin;
                // Set only when save.json had Horatio selected; otherwise the vanilla fallback the
                // game loaded stays.
                if (save.Selected) __instance.selectedCharacter = CharacterSetup.Id;

                ModLog.Info($"Save: restored the Hourglass Mage (selected {save.Selected}, skin {skin}, rank {save.Rank}, prestige {save.Prestige}).");
            }
            catch (Exception e)
            {
                ModLog.Error($"Save: could not restore the Hourglass Mage: {e}");
            }
        }
    }
}
