using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using SpellBrigadeHourglassMage.Spell;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpellBrigadeHourglassMage
{
    // The visual self-test's way through the menus.
    //
    // The run recovery prompt, which the game shows when its save holds an
    // interrupted run, is closed so that automated launches don't hang on it.
    //
    // In the start menu the self-test picks "Play solo"; in the lobby it selects
    // the Hourglass Mage (or the configured test character and skin), with
    // SelfTestMatrix also sets Abstinence x3 (one attack slot), takes a shot of
    // Horatio in each of four skins from the outfit menu, and then readies up.
    // RestoreCharacter puts the original covenants, character and skins back;
    // covenants left behind by a run cut short are put back on the next launch
    // without the visual self-test, from a marker file written when they were
    // changed.
    //
    // All of it only happens when config.cfg sets VisualSelfTest and
    // SelfTestAutoRun both to true.
    internal static class SelfTestAutoRun
    {
        private static float _nextMenu;
        private static float _nextLobby;
        /// <summary>
        /// -1 means not on screen; the first sighting stores the time for the settle delays.
        /// </summary>
        private static float _menuSeen = -1f;
        private static float _lobbySeen = -1f;
        private static float _quitAt = -1f;               // when the run asked to close the game
        private static bool _inRunLogged;
        private static float _nextLook;                   // when to look again: 0.25 s during the wardrobe tour, 1 s otherwise
        private static float _nextDiag;
        private static int _outfitStep = -1;              // the wardrobe tour: -1 not started, 99 done or skipped
        private static float _outfitNext;
        private static string _outfitDir = "";
        private static (CharacterId, SkinId)? _origVanilla;  // the vanilla character's skin as found in an override run
        private static bool _origHoratio;                 // save.json: Horatio was selected before the test
        // The lobby settings the run changed, to put back: the covenants as the game
        // knows them (list of modifier/stack pairs), the character, and the skin.
        private static List<(ModifierIdentifier, int)> _origModifiers;
        private static CharacterId? _origChar;
        private static SkinId? _origSkin;
        /// <summary>
        /// The covenant marker is checked once per launch, and only after the LocalPlayer exists.
        /// </summary>
        private static bool _undoChecked;

        public static void Tick(float real)
        {
            // Runs before the config checks, so covenants are put back even on launches with the
            // self-test off.
            MaybeUndoAbstinence();
            // A quit the run asked for, once its time has come.
            if (_quitAt > 0f && real >= _quitAt)
            {
                // Cleared before quitting, so the request fires only once.
                _quitAt = -1f;
                Application.Quit();
                return;
            }
            if (!ModConfig.VisualSelfTest.Value || !ModConfig.SelfTestAutoRun.Value || real < _nextLook) return;
            // Steps 0..98 use the fast pace; -1 (not started) and 99 (done) use the slow one.
            _nextLook = real + (_outfitStep >= 0 && _outfitStep < 99 ? 0.25f : 1f);

            // A run is underway: from there on the self-test takes over.
            var local = Horatios.LocalAny;
            // From the first sign of a run, none of the menu or lobby steps below run again.
            if (local != null || VisualSelfTest.Started)
            {
                if (!_inRunLogged)
                {
                    _inRunLogged = true;
                    var go = local?.currentGameplayPlayer;
                    ModLog.Info($"Self-test auto-run: in a run as Horatio ('{(go != null ? go.gameObject.name : "?")}'); the self-test takes over.");
                }
                return;
            }

            var recovery = Find<RunProgressRecoveryModal>();
            if (recovery != null && recovery.isActiveAndEnabled)
            {
                // Deactivated as well as hidden, so isActiveAndEnabled turns false and the next
                // look doesn't close it again.
                recovery.Hide();
                recovery.gameObject.SetActive(false);
                ModLog.Info("Self-test auto-run: closed the run recovery message.");
            }

            var startMenu = Find<StartMenuViewModel>();
            // A diagnostic line at most every 15 s.
            if (real >= _nextDiag)
            {
                _nextDiag = real + 15f;
                string scene;
                try { scene = SceneManager.GetActiveScene().name; } catch { scene = "?"; }
                var ready = Find<MainMenuReadyButton>();
                var lp = SingletonPersistent<LocalPlayer>.Instance;
                string ch = lp == null ? "?" : ((int)lp.selectedCharacter).ToString();
                string wiz = "none";
                try
                {
                    // The last active GameplayPlayer found is the one named; an exception keeps
                    // whatever name was found so far.
                    foreach (var g in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameplayPlayer>()))
                    {
                        var gp = g.TryCast<GameplayPlayer>();
                        if (gp == null || !gp.isActiveAndEnabled) continue;
                        wiz = gp.gameObject.name;
                    }
                }
                catch (Exception) { }
                ModLog.Info($"Self-test auto-run: scene '{scene}', start menu {(startMenu == null ? "none" : startMenu.isActiveAndEnabled ? "active" : "inactive")}, " +
                    $"ready button {(ready == null ? "none" : ready.isActiveAndEnabled ? "active" : "inactive")}, timeScale {Time.timeScale:0.##}, " +
                    $"selected character {ch}, wizard '{wiz}'.");
            }

            if (startMenu != null && startMenu.isActiveAndEnabled)
            {
                if (_menuSeen < 0f) _menuSeen = real;
                // Play solo is pressed once the menu has been up for 4 s, then at most every 15 s
                // while it stays up.
                if (real - _menuSeen > 4f && real >= _nextMenu)
                {
                    _nextMenu = real + 15f;
                    var playSolo = startMenu.PlaySolo;
                    if (playSolo != null)
                    {
                        ModLog.Info("Self-test auto-run: start menu: Play solo.");
                        playSolo.Invoke();
                    }
                    else ModLog.Info("Self-test auto-run: start menu has no Play solo action yet.");
                }
                return;
            }
            // Leaving the menu restarts the 4 s wait for its next appearance.
            _menuSeen = -1f;

            var readyButton = Find<MainMenuReadyButton>();
            if (readyButton != null && readyButton.isActiveAndEnabled)
            {
                if (_lobbySeen < 0f) _lobbySeen = real;
                // A targeted visual run skips the wardrobe tour.
                if (ModConfig.SelfTestCharacter.Value >= 0) _outfitStep = 99;
                // Let the lobby finish syncing first.
                if (real - _lobbySeen > 5f && _outfitStep < 99)
                {
                    // Selected before the tour starts, so the outfit menu lists Horatio's skins.
                    if (_outfitStep < 0) SelectHoratio();
                    OutfitShots(real);
                }
                else if (real - _lobbySeen > 5f && real >= _nextLobby)
                {
                    _nextLobby = real + 15f;
                    // Ready up to start a fresh solo run from the lobby, unless the local
                    // player is ready already.
                    var mm = NetworkSingleton<MainMenuManager>.Instance;
                    // A missing or uninitialized manager counts as not ready, so the ready-up is
                    // tried anyway.
                    bool runNow = mm != null && mm.IsInitialized && mm.IsLocalPlayerReady();
                    ModLog.Info("Self-test auto-run: lobby: " + (runNow ? "already ready, waiting for the run" : "ready") + ".");
                    // SelectHoratio runs again before every ready-up; the originals it keeps are
                    // recorded on the first call only.
                    if (!runNow) { SelectHoratio(); readyButton.SetIsReady(true); }
                }
            }
            else _lobbySeen = -1f;
        }

        // The wardrobe tour: the outfit menu, a shot of Horatio in each of his
        // four skins. Once per launch.
        private static bool OutfitShots(float real)
        {
            // Returns true only when the tour is already over or was skipped for a missing panel.
            if (_outfitStep >= 99) return true;  // already finished; nothing to do
            if (real < _outfitNext) return false;
            var panel = Find<OutfitPanel>();
            var sel = Find<OutfitSelector>();
            var skins = new[] { Ids.SkinId, Ids.PocketWatchSkinId, Ids.CandleSkinId, Ids.CuckooSkinId };
            try
            {
                if (_outfitStep < 0)
                {
                    _outfitDir = $"outfit_{DateTime.Now:yyyyMMdd_HHmmss}";
                    if (panel == null)
                    {
                        ModLog.Info("Self-test auto-run: outfit shots: no outfit panel in the lobby; skipped.");
                        _outfitStep = 99;
                        return true;
                    }
                    panel.Open();
                    ModLog.Info("Self-test auto-run: outfit shots: menu opened for Horatio.");
                    _outfitStep = 0;
                    // 1.5 s for the panel to open before the first click.
                    _outfitNext = real + 1.5f;
                    return false;
                }
                // Two steps per skin: even steps click and odd steps shoot. Step 5 gives i = 2, a
                // shot of skin 1002; step 8 falls through to the close.
                int i = _outfitStep / 2;
                if (i < skins.Length)
                {
                    if (_outfitStep % 2 == 0)
                    {
                        // With no button the click is skipped, but the shot still follows on the
                        // next step.
                        var btn = sel != null ? sel.GetOutfitButton((SkinId)skins[i]) : null;
                        if (btn != null)
                        {
                            panel?.OnHighlightStarted((SkinId)skins[i]);
                            sel.SelectOutfit((SkinId)skins[i]);
                        }
                        var local = SingletonPersistent<LocalPlayer>.Instance;
                        ModLog.Info($"Self-test auto-run: outfit shots: skin {skins[i]} {(btn != null ? "clicked" : "has no button")}; " +
                            $"GetSelectedCharacter {(local != null ? (int)local.GetSelectedCharacter() : -1)}, GetSelectedSkin {(local != null ? (int)local.GetSelectedSkin() : -1)}.");
                        // 1.3 s for the skin to show before its shot; 0.5 s after a shot before
                        // the next click.
                        _outfitNext = real + 1.3f;
                    }
                    else
                    {
                        // A screenshot of the menu in this skin.
                        DebugCapture.ShootUi(_outfitDir, $"outfit_{skins[i]}");
                        _outfitNext = real + 0.5f;
                    }
                    _outfitStep++;
                    return false;
                }
                // All shots are done: close the menu.
                panel?.Close();
                ModLog.Info("Self-test auto-run: outfit shots: done, menu closed.");
            }
            catch (Exception e)
            {
                ModLog.Info("Self-test auto-run: outfit shots failed (" + e.Message + ").");
            }
            // Reached after the close or after an exception: either way the tour ends for this
            // launch.
            _outfitStep = 99;
            _outfitNext = real + 1f;
            return false;
        }

        // The covenants as they were before a run set Abstinence, kept on file until
        // RestoreCharacter puts them back. A launch without the visual self-test that
        // still finds the file puts them back itself.
        private static string AbstinenceMarker =>
            Path.Combine(BepInEx.Paths.ConfigPath, "SpellBrigadeHourglassMage", "selftest-covenants.txt");

        public static void MaybeUndoAbstinence()
        {
            // Only on launches without the visual self-test. The flag is set before the file is
            // read, so a failure is not retried until the next launch.
            if (_undoChecked || ModConfig.VisualSelfTest.Value) return;
            var local = SingletonPersistent<LocalPlayer>.Instance;
            if (local == null) return;
            _undoChecked = true;
            try
            {
                if (!File.Exists(AbstinenceMarker)) return;  // the lobby is vanilla
                // The marker holds id=stacks pairs joined by ';'; "12=1;7=3" gives two selections.
                string raw = File.ReadAllText(AbstinenceMarker).Trim();
                var list = new Il2CppSystem.Collections.Generic.List<ModifierSelection>();
                if (raw.Length > 0)
                {
                    foreach (var pair in raw.Split(';'))
                    {
                        var kv = pair.Split('=');
                        // Pairs that don't parse are skipped without a message.
                        if (kv.Length == 2 && int.TryParse(kv[0], out int m) && int.TryParse(kv[1], out int stacks))
                            list.Add(new ModifierSelection { ModifierIdentifier = (ModifierIdentifier)m, StackNumber = stacks });
                    }
                }
                else
                {
                    // An empty marker: the lobby had no covenants of its own, so every
                    // covenant but the forced one stays.
                    var active = local.GetActiveModifiers();
                    if (active != null)
                        foreach (var m in active)
                            if (m != null && m.ModifierIdentifier != ModifierIdentifier.Abstinence)
                                list.Add(new ModifierSelection { ModifierIdentifier = m.ModifierIdentifier, StackNumber = m.StackNumber });
                }
                local.SetActiveModifiers(list);
                // The server copy is updated only if a MainMenuManager exists.
                NetworkSingleton<MainMenuManager>.Instance?.SetModifiersOnServer();
                // Deleted only after the covenants are set; if anything above throws, the marker
                // stays for a later launch.
                File.Delete(AbstinenceMarker);
                ModLog.Info($"Self-test auto-run: a cut-short balance run had set Abstinence; covenants put back ({list.Count}).");
            }
            catch (Exception e)
            {
                ModLog.Info("Self-test auto-run: couldn't put the covenants back (" + e.Message + ").");
            }
        }

        // Abstinence x3 (one attack slot) for the run, unless the lobby has it at
        // that level already. The lobby's covenants are remembered once and written
        // to the marker before they change.
        private static void Abstinence(LocalPlayer lp)
        {
            var mods = lp.GetActiveModifiers();
            bool set = false;
            // The snapshot is taken on the first call only, before any change, so later calls
            // don't record the Abstinence added here.
            if (_origModifiers == null)
            {
                _origModifiers = new List<(ModifierIdentifier, int)>();
                if (mods != null) foreach (var m in mods) if (m != null) _origModifiers.Add((m.ModifierIdentifier, m.StackNumber));
            }
            var list = new Il2CppSystem.Collections.Generic.List<ModifierSelection>();
            if (mods != null) foreach (var m in mods) if (m != null)
            {
                // Any Abstinence entry is left out of the new list; at 3 or more stacks (judged by
                // the last entry) nothing changes.
                if (m.ModifierIdentifier == ModifierIdentifier.Abstinence) { set = m.StackNumber >= 3; continue; }
                list.Add(new ModifierSelection { ModifierIdentifier = m.ModifierIdentifier, StackNumber = m.StackNumber });
            }
            if (set) return;
            try
            {
                // Written before the change, so a cut-short run can be undone on a later launch.
                // With no covenants the file is empty, and MaybeUndoAbstinence then removes only
                // Abstinence. A failed write doesn't stop the change. The folder is made first: on a
                // first launch the mod's save has not made it yet.
                Directory.CreateDirectory(Path.GetDirectoryName(AbstinenceMarker));
                File.WriteAllText(AbstinenceMarker, string.Join(";", _origModifiers.ConvertAll(m => $"{(int)m.Item1}={m.Item2}")));
            }
            catch (Exception) { }
            list.Add(new ModifierSelection { ModifierIdentifier = ModifierIdentifier.Abstinence, StackNumber = 3 });
            lp.SetActiveModifiers(list);
            NetworkSingleton<MainMenuManager>.Instance?.SetModifiersOnServer();
            ModLog.Info("Self-test auto-run: lobby: covenant Abstinence x3 (one attack slot) for this balance run; the covenants are put back at the end.");
        }

        /// <summary>
        /// Any exception from the action is logged and swallowed.
        /// </summary>
        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { ModLog.Info("Self-test auto-run: covenant setup failed (" + e.Message + ")."); }
        }

        // The self-test's identity in the lobby: the configured test character and
        // skin if there is one, Horatio in his default skin otherwise. What was
        // selected before is remembered once, for RestoreCharacter.
        private static void SelectHoratio()
        {
            var lp = SingletonPersistent<LocalPlayer>.Instance;
            if (lp == null) return;
            // Covenants first; a failure there must not stop the character setup.
            if (ModConfig.SelfTestMatrix.Value) Safe(() => Abstinence(lp));
            var cur = lp.selectedCharacter;
            // Horatio's skin as it stands, or the default one if he has no entry.
            LobbyPatches.EnsureEntries(lp);
            SkinId skin;
            try { skin = lp.selectedSkinPerCharacter[CharacterSetup.Id]; }
            catch { skin = CharacterSetup.SkinIdValue; }
            // What is restored at the end: whether save.json had Horatio selected
            // before the test, once per launch.
            if (_origChar == null)
            {
                try { _origHoratio = File.Exists(SavePatches.SavePath) && ModSave.Load(SavePatches.SavePath).Selected; }
                catch { _origHoratio = false; }
            }
            // The selection going into the test, kept once.
            _origChar ??= cur;
            _origSkin ??= skin;

            int vanilla = ModConfig.SelfTestCharacter.Value;
            if (vanilla >= 0)
            {
                var c = (CharacterId)vanilla;
                if (cur != c) lp.SetSelectedCharacter(c);
                // With a skin override, the character's own skin is remembered first,
                // so it goes back at the end.
                if (ModConfig.SelfTestSkin.Value >= 0)
                {
                    try
                    {
                        // ??= keeps the skin found on the first call, not the override set just
                        // after it.
                        _origVanilla ??= (c, lp.GetSelectedSkin(c));
                        lp.selectedSkinPerCharacter[c] = (SkinId)ModConfig.SelfTestSkin.Value;
                    }
                    catch (Exception e) { ModLog.Info($"Self-test auto-run: lobby: couldn't set skin {ModConfig.SelfTestSkin.Value} ({e.Message})."); }
                }
                // The selection is pushed to the server whether or not the skin override
                // succeeded.
                NetworkSingleton<MainMenuManager>.Instance?.SyncCharacter(c, lp.GetSelectedSkin(c));
                ModLog.Info($"Self-test auto-run: lobby: the save had character {(int)cur}; character {vanilla} in skin {(int)lp.GetSelectedSkin(c)} for this balance run, put back at the end.");
                return;
            }

            if (cur != CharacterSetup.Id) lp.SetSelectedCharacter(CharacterSetup.Id);
            // Horatio in his default skin for the run; the skin found here goes back after.
            lp.selectedSkinPerCharacter[CharacterSetup.Id] = CharacterSetup.SkinIdValue;
            NetworkSingleton<MainMenuManager>.Instance?.SyncCharacter(CharacterSetup.Id, CharacterSetup.SkinIdValue);
            ModLog.Info($"Self-test auto-run: lobby: the save had character {(int)cur}, Hourglass skin {(int)skin}; Horatio in skin {(int)CharacterSetup.SkinIdValue} for the test, both put back at the end.");

            // The selection as the game now reports it.
            try
            {
                ModLog.Info($"Self-test auto-run: lobby: GetSelectedCharacter {(int)lp.GetSelectedCharacter()}, GetSelectedSkin {(int)lp.GetSelectedSkin()} " +
                    $"({(lp.GetSelectedCharacter() == CharacterSetup.Id ? "Horatio: the outfit menu lists his skins" : "NOT Horatio")}).");
            }
            catch (Exception e) { ModLog.Info("Self-test auto-run: lobby: the getters threw (" + e.Message + ")."); }
        }

        // The end of a self-test: the lobby is put back first, then Tick quits the game a moment
        // later, so the restore and its log lines land before the process ends.
        public static void RestoreAndQuit()
        {
            RestoreCharacter();
            _quitAt = Time.realtimeSinceStartup + 2f;
        }

        // Puts the lobby back as the test found it: the character, the skins and
        // the covenants.
        public static void RestoreCharacter()
        {
            // If nothing was recorded, there is nothing to put back.
            if (_origChar == null) return;
            var orig = _origChar.Value;
            try
            {
                // The mod's own save is the authority: if it says Horatio was selected,
                // Horatio stays.
                if (orig != CharacterSetup.Id && _origHoratio)
                {
                    ModLog.Info($"Self-test auto-run: the save had character {(int)orig}, but the mod's save says Horatio was selected: Horatio stays.");
                    orig = CharacterSetup.Id;
                }
            }
            catch (Exception) { }
            try
            {
                var lp = SingletonPersistent<LocalPlayer>.Instance;
                if (lp != null)
                {
                    if (_origSkin != null) lp.selectedSkinPerCharacter[CharacterSetup.Id] = _origSkin.Value;
                    if (_origVanilla != null) lp.selectedSkinPerCharacter[_origVanilla.Value.Item1] = _origVanilla.Value.Item2;
                    // The covenants the lobby had when the run started, so they're unchanged for
                    // the next run.
                    if (_origModifiers != null)
                    {
                        var mods = new Il2CppSystem.Collections.Generic.List<ModifierSelection>();
                        foreach (var m in _origModifiers)
                            mods.Add(new ModifierSelection { ModifierIdentifier = m.Item1, StackNumber = m.Item2 });
                        lp.SetActiveModifiers(mods);
                        ModLog.Info($"Self-test auto-run: covenants put back ({_origModifiers.Count}).");
                        // Cleared so the next Abstinence call takes a fresh snapshot; the marker
                        // goes because nothing is left to undo.
                        _origModifiers = null;
                        try { File.Delete(AbstinenceMarker); } catch (Exception) { }
                    }
                    lp.SetSelectedCharacter(orig);
                }
                ModLog.Info($"Self-test auto-run: character {(int)orig} and Hourglass skin {(_origSkin.HasValue ? (int)_origSkin.Value : -1)} selected again, as the save had them.");
            }
            catch (Exception e) { ModLog.Info($"Self-test auto-run: couldn't put character {(int)orig} back ({e.Message})."); }
            // Cleared even if the restore threw, so the next SelectHoratio records the selection
            // afresh and rereads save.json.
            _origChar = null;
            _origSkin = null;
        }

        private static T Find<T>() where T : UnityEngine.Object
        {
            try
            {
                // FindObjectsOfTypeAll also lists inactive objects, so this may return an inactive
                // one; callers check isActiveAndEnabled.
                foreach (var g in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
                {
                    var o = g.TryCast<T>();
                    if (o != null) return o;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
