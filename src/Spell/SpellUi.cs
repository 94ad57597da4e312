using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Everything the chooser, the slot and the list show, rewritten as they draw. Install() never throws.
/// </summary>
static class SpellUi
{
    public const string IconFile = "BorrowedTimeIcon.png";
    const string Label = "CharacterInfoDisplay.Display(CharacterId, SkinId)";

    /// How the chooser reads the spell while Horatios is the one in use.
    static SpellData _data;
    static IntPtr _table;

    /// <summary>The strings we stand in for and the text they had, to put back.</summary>
    static string _hostTitleKey, _hostDescKey;
    static string _origTitle, _origDesc;
    static bool _overridden;
    static float _next;

    /// <summary>
    /// Patches the select screen's character display so it shows this mod's spell.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        try
        {
            // DeclaredOnly with the exact (CharacterId, SkinId) signature, so no inherited method
            // or other overload is picked up.
            var display = typeof(CharacterInfoDisplay).GetMethod("Display",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                null, new[] { typeof(CharacterId), typeof(SkinId) }, null);

            string why;
            // Without an exact match that can be patched, nothing is installed and the select
            // screen keeps the host spell.
            if (display == null || !NativeCode.CanPatch(display, Label, out why))
            {
                ModLog.Warn("Borrowed Time: not patching " + Label
                            + "; the select screen shows the host spell's name.");
                return;
            }
            harmony.Patch(display, postfix: new HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(SpellUi),
                nameof(DisplayPostfix))));
            ModLog.Step("Borrowed Time: patched " + Label + " (" + why + ")");
        }
        catch (Exception e)
        {
            ModLog.Warn("Borrowed Time: could not patch CharacterInfoDisplay.Display(CharacterId, SkinId): "
                        + e.Message);
        }
    }

    /// <summary>
    /// Shows Borrowed Time when this character is displayed with a skin that holds it.
    /// Any other display is left alone.
    /// </summary>
    static void DisplayPostfix(CharacterInfoDisplay __instance, CharacterId characterId, SkinId selectedSkin)
    {
        // Any other character id returns untouched before anything is read from the display.
        if (characterId != CharacterSetup.Id)
            return;
        // Only while Horatios is in use and the selected skin holds Borrowed Time; otherwise the
        // host spell stays on screen.
        if (!Horatios.Active || !SkinUnlocks.HoldsBorrowedTime((int)selectedSkin))
            return;
        try
        {
            var spell = Data();
            var visual = __instance.spellVisualizer;
            if (spell != null && visual != null)
                visual.SetInitialSpell(spell);
        }
        catch (Exception ex)
        {
            // Runs on every display refresh, so a repeating failure logs at most once per 10 s of
            // real time.
            ModLog.ErrorThrottled("bt-select", ex, Time.realtimeSinceStartup, 10f);
        }
    }

    /// <summary>A copy of the host's own data, renamed, with the Hourglass Mage's title and description.</summary>
    static SpellData Data()
    {
        // The managed wrapper can outlive its native object, so the cached copy is rebuilt once
        // the native side has been collected.
        if (_data != null && !_data.WasCollected)
            return _data;

        var host = CharacterInfoDisplay.GetSpellData(Horatios.Host);
        if (host == null) return null;

        // A copy, so renaming it and pointing it at new entries never alters the host's own asset.
        var spell = UnityEngine.Object.Instantiate(host);
        spell.name = "HourglassMage_BorrowedTime";
        // Only a static field holds the copy, so it must survive unused-asset unloads.
        spell.hideFlags = HideFlags.DontUnloadUnusedAsset;
        spell.TitleEntry = SpellTexts.TitleKey;
        spell.DescriptionEntry = SpellTexts.DescriptionKey;

        // A COPY of the host's configuration, if it has one, so the host keeps his own icon container.
        if (host.Configuration != null && SpellIcons.Container(host.Configuration.IconContainer) != null)
        {
            var configuration = UnityEngine.Object.Instantiate(host.Configuration);
            configuration.name = "HourglassMage_BorrowedTimeConfig";
            configuration.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Only the copy's icon container is swapped; the host's configuration keeps its
            // original.
            configuration.IconContainer = SpellIcons.Container(configuration.IconContainer);
            spell.Configuration = configuration;
        }

        ModLog.Info("Borrowed Time: select-screen spell made from " + Horatios.Host + " ('"
                    + host.TitleEntry + "').");
        return _data = spell;
    }

    /// <summary>
    /// The "bt-ui" step, once a second: the spell's own keys (<see cref="SpellTexts.Entries"/>) go into the game's
    /// string table, again whenever a locale switch swaps the table. The host spell's own entries are left as
    /// they are; only their keys are remembered, for <see cref="HostTitleNow"/>.
    /// </summary>
    public static void Tick(float real)
    {
        if (real < _next) return;
        _next = real + 1f;
        try
        {
            if (!LocalizationSettings.InitializationOperation.IsDone) return;
            var table = LocalizationSettings.StringDatabase?.GetTable(Texts.Table);
            if (table == null) return;
            if (_hostTitleKey == null)
            {
                var host = CharacterInfoDisplay.GetSpellData(Horatios.Host);
                if (host != null) { _hostTitleKey = host.TitleEntry; _hostDescKey = host.DescriptionEntry; }
            }
            if (table.Pointer == _table) return;
            foreach (var (key, text) in SpellTexts.Entries(SpellConfig.Settings())) Set(table, key, text);
            // Set only after every entry went in, so a throw part way retries the table next time.
            _table = table.Pointer;
            ModLog.Info($"Borrowed Time: the spell's texts are in 'Localization_Strings' (host title key {_hostTitleKey ?? "not found yet"}).");
        }
        catch (Exception e) { ModLog.ErrorThrottled("bt-ui", e, real, 30f); }
    }

    public static string HostTitleNow()
    {
        try
        {
            // While the override is in place the table holds our text, so the saved original is
            // the host's real title.
            if (_overridden && _origTitle != null)
                return _origTitle;
            if (_hostTitleKey == null)
                return null;
            // Any failure in the lookup, including no database yet, returns null rather than
            // throwing.
            var table = LocalizationSettings.StringDatabase?.GetTable(Texts.Table);
            return table?.GetEntry(_hostTitleKey)?.Value;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Writes the entry, adding it when the table does not have it yet.</summary>
    static void Set(StringTable table, string key, string text)
    {
        var entry = table.GetEntry(key);
        if (entry == null) table.AddEntry(key, text);
        else entry.Value = text;
    }
}
