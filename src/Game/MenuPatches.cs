/*
 * Harmony patches on the character-select screen put the mod's character into the menu. A prefix
 * clones a character button into the grid, a postfix adds a trait row when our character is shown,
 * another clones a donor preview model for each built skin, and a postfix on Show plays a select
 * animation on our preview. State is shared through CharacterSetup (its Ensure check, its Built
 * list and skin checks) and through LastShown, which remembers the last skin shown and its ready
 * flag for each visualizer. The button and model patches check for an existing clone before adding
 * one, and each patch catches and logs its own exceptions.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace SpellBrigadeHourglassMage.Game
{
    // The character menu: the select button, the trait row, the preview models and the select hop
    // of our preview model.
    [HarmonyPatch]
    internal static class MenuPatches
    {
        /// <summary>
        /// Skin id of the donor preview model that serves as the template for every one of our menu
        /// models.
        /// </summary>
        private const SkinId EugenieSkin = (SkinId)Core.Ids.DonorSkinId;

        /// <summary>
        /// Keyed by the visualizer's native pointer; each value is the (skin id, ready flag) pair
        /// from its last Show call. Entries are never removed here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<IntPtr, (int, bool)> LastShown = new();

        // A clone of the last character button, placed into the first unbuilt grid cell.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterSelector), nameof(CharacterSelector.InitializeCharacterButtons))]
        private static void AddButton(CharacterSelector __instance)
        {
            try
            {
                var buttons = __instance.characterButtons;
                // As a prefix, this adds the button to characterButtons before the original
                // initialisation runs.
                if (buttons == null || buttons.Count == 0 || !CharacterSetup.Ensure()) return;
                foreach (var b in buttons)
                    if (b != null && b.gameObject.name.EndsWith(" (Hourglass)", StringComparison.Ordinal)) return; // already cloned
                ModLog.Step("MenuPatches: cloning a character button");
                // The last button is the template, and its parent is the grid in which the free
                // cell is searched.
                var source = buttons[buttons.Count - 1];
                var parent = source.transform.parent;
                Transform emptySlot = null;              // unbuilt grid cell that the button takes over
                for (int i = 0; i < parent.childCount; i++)
                {
                    var child = parent.GetChild(i);
                    if (!child.name.StartsWith("CharacterSelectButton", StringComparison.Ordinal)) continue;
                    // skip the built slots (they carry a CharacterButton component)
                    if (child.GetComponent<CharacterButton>() != null) continue;
                    emptySlot = child;
                    break;
                }
                var clone = UnityEngine.Object.Instantiate(source.gameObject, parent);
                clone.name = "CharacterSelectButton (Hourglass)";
                if (emptySlot != null)
                {
                    // straight into the first free grid cell
                    clone.transform.SetSiblingIndex(emptySlot.GetSiblingIndex());
                    emptySlot.gameObject.SetActive(false);
                }
                else ModLog.Warn("No empty slot in the character grid; the Hourglass Mage button goes at the end.");
                // The clone copies the source button's components, so GetComponent finds its
                // CharacterButton.
                buttons.Add(clone.GetComponent<CharacterButton>());
                ModLog.Info($"Character-select button added ({buttons.Count} buttons).");
            }
            catch (Exception ex)
            {
                ModLog.Error($"Could not add the character-select button: {ex}");
            }
        }

        // The trait row: a stat entry row on top of the list, only for our character.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterUIVisualizer), nameof(CharacterUIVisualizer.Visualize))]
        private static void TraitRow(CharacterUIVisualizer __instance, CharacterResource characterConfig)
        {
            if (!CharacterSetup.IsOurs(characterConfig)) return;
            try
            {
                var prefab = __instance.statEntryPrefab;
                var parent = __instance.statEntryParent;
                if (prefab == null || parent == null) return;
                ModLog.StepOnce("trait", "MenuPatches: trait row");
                var row = UnityEngine.Object.Instantiate(prefab, parent);
                row.name = "HourglassMage_LastGrainTrait";
                var panel = row.GetComponent<StatEntryPanel>()
                    ?? row.GetComponentInChildren(Il2CppType.Of<StatEntryPanel>(), true)?.TryCast<StatEntryPanel>();
                if (panel != null) panel.SetText("HourglassMage_Trait_LastGrain", "");
                // Moving it to the first sibling puts it above the stat rows already in the
                // parent.
                row.transform.SetAsFirstSibling(); // visual top
            }
            catch (Exception ex) { ModLog.ErrorThrottled("trait", ex, Time.realtimeSinceStartup, 10f); }
        }

        // The character-preview models: clones of Eugenie's preview model, registered under each of
        // our skin ids.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterModelVisualizer), nameof(CharacterModelVisualizer.Awake))]
        private static void AddMenuModel(CharacterModelVisualizer __instance)
        {
            try
            {
                var models = __instance.characterModels;
                if (models == null || !CharacterSetup.Ensure()) return;
                // Without the donor model there is nothing to clone, so this visualizer is left
                // unchanged.
                if (!models.ContainsKey(EugenieSkin))
                {
                    ModLog.WarnOnce("menuvis", "A CharacterModelVisualizer (" + __instance.name + ") has no Eugenie model to copy.");
                    return;
                }
                foreach (var (skin, _, _) in CharacterSetup.Built)
                {
                    var skinId = (SkinId)skin.SkinId;
                    // Skins that already have a model are skipped, so a repeated Awake adds no
                    // duplicates.
                    if (models.ContainsKey(skinId)) continue;
                    ModLog.Step("MenuPatches: cloning a menu model (" + skin.Key + ")");
                    var src = models[EugenieSkin];
                    var clone = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
                    clone.name = "VisualForMenu_HourglassMage_Skin" + skin.Index;
                    // The clone sits under the donor's parent and starts inactive.
                    clone.SetActive(false);
                    var visual = clone.GetComponent<MenuSkinVisual>();
                    // The copied MenuSkinVisual still carries the donor's id, so it is pointed at
                    // our skin.
                    visual.SkinId = skinId;
                    var body = ModelAssets.FindBody(clone);
                    // If no body is found, the clone keeps the donor's look.
                    if (body != null) ModelAssets.ApplyModel(body, "menu model " + skin.Key, skin);
                    models.Add(skinId, visual);
                    var arr = __instance.CharacterSkinVisuals;
                    if (arr != null)
                    {
                        // Il2Cpp arrays have a fixed length, so a copy one slot longer is built.
                        // For example, a length of 4 gives a new array of 5, with the visual in
                        // slot 4.
                        var bigger = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuSkinVisual>(arr.Length + 1);
                        for (int i = 0; i < arr.Length; i++) bigger[i] = arr[i];
                        bigger[arr.Length] = visual;
                        __instance.CharacterSkinVisuals = bigger;
                    }
                }
                ModLog.InfoOnce("menuvis-ok", "Hourglass Mage menu model added to the character previews.");
            }
            catch (Exception ex)
            {
                ModLog.Error($"Could not add the menu model: {ex}");
            }
        }

        // The select hop of our preview model: on a switch to another skin, or on the first ready
        // state of a skin.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterModelVisualizer), nameof(CharacterModelVisualizer.Show))]
        private static void OnShow(CharacterModelVisualizer __instance, SkinId __0, bool __1)
        {
            try
            {
                int target = (int)__0;
                var vis = __instance.Pointer;
                LastShown.TryGetValue(vis, out var prev);
                // Recorded before the skin filter, so leaving our skin for another and coming back
                // counts as a switch.
                LastShown[vis] = (target, __1);
                if (!CharacterSetup.IsOurSkin(target)) return;
                bool skinSwitch = prev.Item1 != target;
                // An unseen visualizer defaults to (0, false). With the previous state (A, false),
                // a call (A, true) plays the hop as first ready; a repeated (A, true) plays
                // nothing.
                bool firstReady = __1 && !prev.Item2; // first ready state
                if (!skinSwitch && !firstReady) return;
                var dict = __instance.characterModels;
                // Our skin may not be registered in this visualizer, for example when the donor
                // model was missing at Awake.
                if (dict == null || !dict.ContainsKey(__0)) return;
                var root = dict[__0].transform;
                var animator = OwnRig.FindAnimatorBelow(root);
                if (animator == null) return; // prefab rigs only
                animator.PlaySelect();
                ModLog.InfoOnce("menu-select", "Hourglass Mage select hop played (" + (firstReady ? "ready" : "selected") + ").");
            }
            catch (Exception ex)
            {
                ModLog.ErrorThrottled("menushow", ex, Time.realtimeSinceStartup, 10f);
            }
        }
    }
}
