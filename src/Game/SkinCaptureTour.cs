/*
 * Runs a timed screenshot tour driven by repeated calls to Tick, which takes a real-time clock in
 * seconds. Each call first runs every queued step whose time has come. When the queue is empty, it
 * looks at the current screen at most twice a second to move from the start menu to the lobby to
 * the run. The Build methods lay out lobby and run work ahead of time as timed actions in the
 * shared Steps list; each takes a start time and returns the time after its last step, so sections
 * chain one after another. Parse reads the setting once and gates everything. Finish puts back the
 * saved selection and rank, clears the queue and quits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using SpellBrigadeHourglassMage.Spell;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// A screenshot tour of the mod's skins. From the start menu it hosts a solo game. In the lobby
/// it picks each skin and can shoot the select screen, the wardrobe and the unlock gates. It then
/// plays a run as one skin, with movement, held Flip frames and close shots, and quits the game.
///
/// <para>The setting is a comma list: <c>menus</c>, <c>menus=N</c>, <c>outfit</c>, <c>flip</c>,
/// <c>wizards</c>, <c>close</c>, <c>unlocks</c>, <c>grain</c>, or a skin id for the run.</para>
/// </summary>
internal static class SkinCaptureTour
{
    /// <summary>
    /// Tick returns at once in Done, and Parse reports false in Off, so those two phases stop all
    /// tour work.
    /// </summary>
    private enum Phase
    {
        Off,
        Menu,
        Lobby,
        Run,
        Done,
    }

    /// <summary>
    /// Starts at Menu so a non-empty setting begins on the start menu; Parse moves it to Off when
    /// the setting is empty.
    /// </summary>
    private static Phase _phase = Phase.Menu;
    private static bool _parsed;
    private static bool _menus;
    /// <summary>
    /// Zero means every skin is shown in the menus walk; any other value, from "menus=N", limits
    /// the walk to that one skin id.
    /// </summary>
    private static int _menusOnly;
    private static bool _outfit;
    private static bool _flipShots;
    private static bool _wizards;
    private static bool _closeShots;
    private static bool _unlocks;
    private static bool _grain;
    /// <summary>
    /// Minus one means no rank was saved, and Finish then leaves the rank alone; it is only set
    /// when the first unlock step actually runs.
    /// </summary>
    private static int _origRank = -1;
    private static int _origPrestige;
    /// <summary>
    /// Stays zero until Parse finds one of our skin ids in the setting, then falls back to
    /// Core.Ids.SkinId.
    /// </summary>
    private static int _runSkin;
    /// <summary>
    /// Minus one until the first tick; the eight-minute limit counts from that tick, paused time
    /// included.
    /// </summary>
    private static float _start = -1f;
    /// <summary>
    /// Time the current screen was first seen; minus one restarts the settle wait, which is 4 s on
    /// the menu, 6 s in the lobby and 5 s in the run.
    /// </summary>
    private static float _seen = -1f;
    /// <summary>
    /// Earliest time the start menu may be pressed again, 15 s after each press.
    /// </summary>
    private static float _nextTry;
    private static float _nextLook;
    /// <summary>
    /// Each entry holds an absolute real time and its action. The list is not sorted: Tick scans it
    /// all and runs due entries in list order, so steps sharing a time run in the order they were
    /// added.
    /// </summary>
    private static readonly List<(float at, Action run)> Steps = new();
    /// <summary>
    /// Guards the lobby schedule so it is built only once, even if the ready button stays up after
    /// the steps run.
    /// </summary>
    private static bool _stepsBuilt;
    private static CharacterId _origChar;
    private static SkinId _origSkin;
    /// <summary>
    /// Set once the original character and skin are saved; Finish only writes them back when this
    /// is true.
    /// </summary>
    private static bool _haveOrig;
    /// <summary>
    /// Found in BuildRunSteps and shared by Steer, PlayerAnimator and Finish.
    /// </summary>
    private static PlayerMotor _motor;
    /// <summary>
    /// Minus one means not walking. _moveFrom is the start of the circle and sets its angle; both
    /// are pushed back by paused time.
    /// </summary>
    private static float _moveUntil = -1f;
    private static float _moveFrom;
    /// <summary>
    /// Frame numbers, turned into seconds at 30 per second in BuildFlipSteps, so frame 9 is held at
    /// 0.3 s.
    /// </summary>
    private static readonly int[] FlipFrames = { 8, 9, 10, 11, 12, 13 };
    /// <summary>
    /// Last clock value seen; the gap to the next one is how far waiting steps are shifted during a
    /// pause.
    /// </summary>
    private static float _lastReal = -1f;
    private static float _pausedSince = -1f;
    /// <summary>
    /// Next time a store card may be picked while paused, 3 s apart.
    /// </summary>
    private static float _nextPick;
    /// <summary>
    /// Also marks that the run has started; only then does a near-zero time scale count as a pause.
    /// </summary>
    private static bool _runBuilt;
    /// <summary>
    /// Null until the first read of ControlsUnlocks, then the cached answer.
    /// </summary>
    private static bool? _controlsUnlocks;

    /// <summary>
    /// Each call does one of two things. While the run is paused it only shifts the schedule and
    /// picks store cards. Otherwise it steers, runs due steps, and then, with nothing queued,
    /// checks the screen for the current phase.
    /// </summary>
    public static void Tick(float real)
    {
        if (!Parse() || _phase == Phase.Done) return;
        // The first call fixes the start of the time limit.
        if (_start < 0f) _start = real;
        if (real - _start > 480f)
        {
            Finish("timed out after 8 minutes");
            return;
        }

        // Zero on the first call, because _lastReal is still negative.
        var delta = _lastReal > 0f ? real - _lastReal : 0f;
        _lastReal = real;
        // While the run is paused, the waiting steps and the movement are put off by the paused time.
        if (_runBuilt && Time.timeScale < 0.01f)
        {
            if (_pausedSince < 0f) _pausedSince = real;
            // Adding the gap keeps each step the same distance from now: a step due at 100 s,
            // after a 2 s pause, is due at 102 s.
            for (var i = 0; i < Steps.Count; i++) Steps[i] = (Steps[i].at + delta, Steps[i].run);
            if (_moveUntil > 0f)
            {
                _moveUntil += delta;
                _moveFrom += delta;
            }
            // A store card is picked only after the pause has lasted over a second, then again
            // every 3 s while it lasts.
            if (real - _pausedSince > 1f && real >= _nextPick)
            {
                _nextPick = real + 3f;
                ModLog.Info($"Skin tour: run paused: {PickCard()}.");
            }
            return;
        }

        _pausedSince = -1f;
        // Steer clears _moveUntil itself once the walk time has passed, after sending one zero
        // input.
        if (_moveUntil > 0f) Steer(real);
        // RemoveAt(i--) keeps the next entry from being skipped. When Finish runs as a step it
        // empties the list, and the loop condition then ends the pass.
        for (var i = 0; i < Steps.Count; i++)
        {
            if (real < Steps[i].at) continue;
            var run = Steps[i].run;
            // The step is taken off the list before it runs, so a step that throws is not run
            // again.
            Steps.RemoveAt(i--);
            try { run(); }
            catch (Exception e) { ModLog.Info($"Skin tour: step failed: {e.GetType().Name}: {e.Message}"); }
        }

        // The screens are looked at twice a second, and only once no steps are waiting.
        if (Steps.Count > 0 || real < _nextLook) return;
        // Half a second until the next look at the screens.
        _nextLook = real + 0.5f;

        switch (_phase)
        {
            case Phase.Menu:
            {
                // With no start menu showing, a ready button means the game is already in the
                // lobby, so the phase skips there without pressing anything.
                var solo = Find<StartMenuViewModel>();
                if (solo == null || !solo.isActiveAndEnabled)
                {
                    if (Ready() != null)
                    {
                        _phase = Phase.Lobby;
                        _seen = -1f;
                    }

                    return;
                }

                if (_seen < 0f) _seen = real;
                // The menu must be shown for 4 s before it is shot and pressed.
                if (real - _seen < 4f || real < _nextTry) return;
                _nextTry = real + 15f;
                Shoot("menu");
                ModLog.Info("Skin tour: start menu: Play solo.");
                // The phase moves to Lobby right after the press, without waiting for the lobby to
                // appear.
                solo.PlaySolo?.Invoke();
                _phase = Phase.Lobby;
                _seen = -1f;
                break;
            }
            case Phase.Lobby:
            {
                // The ready button has to stay active for 6 s in a row; if it goes away, the wait
                // starts over.
                var ready = Ready();
                if (ready == null || !ready.isActiveAndEnabled)
                {
                    _seen = -1f;
                    return;
                }

                if (_seen < 0f) _seen = real;
                if (real - _seen < 6f || _stepsBuilt) return;
                _stepsBuilt = true;
                BuildLobbySteps(real);
                break;
            }
            case Phase.Run:
            {
                // The run phase waits for the local player object and starts counting from when it
                // is first found.
                var me = Horatios.LocalAny;
                if (me == null)
                {
                    _seen = -1f;
                    return;
                }

                if (_seen < 0f)
                {
                    _seen = real;
                    ModLog.Info("Skin tour: in the run.");
                }

                if (real - _seen < 5f) return;
                // Run steps are built once, 5 s after the player appears.
                if (_runBuilt) return;
                _runBuilt = true;
                BuildRunSteps(real, me);
                break;
            }
        }
    }

    /// <summary>
    /// True when the skin tour setting lists <c>unlocks</c>.
    /// </summary>
    public static bool ControlsUnlocks
    {
        // Reads the setting apart from Parse, so it works even before Parse runs. The first answer
        // is cached, and later changes to the setting are not seen.
        get
        {
            if (_controlsUnlocks is { } c) return c;
            var controls = false;
            foreach (var part in (ModConfig.SkinCaptureTour.Value ?? "")
                         .Split(',', StringSplitOptions.TrimEntries))
                if (part.Equals("unlocks", StringComparison.OrdinalIgnoreCase)) controls = true;

            _controlsUnlocks = controls;
            return controls;
        }
    }

    private static bool Parse()
    {
        // After the first call, the answer comes from the phase alone.
        if (_parsed) return _phase != Phase.Off;
        _parsed = true;
        // A null setting counts as empty, which switches the tour off.
        var raw = (ModConfig.SkinCaptureTour.Value ?? "").Trim();
        if (raw.Length == 0)
        {
            _phase = Phase.Off;
            return false;
        }

        // Entries are trimmed; empty or unknown entries match nothing and are ignored.
        foreach (var part in raw.Split(',', StringSplitOptions.TrimEntries))
        {
            // The bare "menus" test does not match "menus=3", so that entry reaches the StartsWith
            // branch below.
            if (part.Equals("menus", StringComparison.OrdinalIgnoreCase)) _menus = true;
            else if (part.Equals("outfit", StringComparison.OrdinalIgnoreCase)) _outfit = true;
            else if (part.Equals("flip", StringComparison.OrdinalIgnoreCase)) _flipShots = true;
            else if (part.Equals("wizards", StringComparison.OrdinalIgnoreCase)) _wizards = true;
            else if (part.Equals("close", StringComparison.OrdinalIgnoreCase)) _closeShots = true;
            else if (part.Equals("unlocks", StringComparison.OrdinalIgnoreCase)) _unlocks = true;
            else if (part.Equals("grain", StringComparison.OrdinalIgnoreCase)) _grain = true;
            else if (part.StartsWith("menus=", StringComparison.OrdinalIgnoreCase)
                     && int.TryParse(part[6..], out var only))
            {
                // part[6..] is the text after "menus=". A value that does not parse falls through
                // to the skin id test and is ignored; "menus=0" shows every skin.
                _menus = true;
                _menusOnly = only;
            }
            else if (int.TryParse(part, out var one) && Core.Skins.IsOurs(one)) _runSkin = one;
        }

        if (_runSkin == 0) _runSkin = Core.Ids.SkinId;

        ModLog.Info($"Skin tour on: {(_menus ? "lobby and select screen for every skin, then " : "")}a run as skin {_runSkin}.");
        return true;
    }

    /// <summary>
    /// Schedules the whole lobby section from absolute time t. The optional walks are chained
    /// through their returned end times, and the run skin's pick and the ready press come last.
    /// </summary>
    private static void BuildLobbySteps(float t)
    {
        var local = SingletonPersistent<LocalPlayer>.Instance;
        // Saves the save's selection once, before any step changes it. EnsureEntries comes first
        // so the per-character skin lookup has an entry to read.
        if (local != null && !_haveOrig)
        {
            _origChar = local.selectedCharacter;
            LobbyPatches.EnsureEntries(local);
            try
            {
                _origSkin = local.selectedSkinPerCharacter[CharacterSetup.Id];
            }
            catch
            {
                // If the lookup throws, the skin is taken from CharacterSetup.SkinIdValue instead.
                _origSkin = CharacterSetup.SkinIdValue;
            }
            _haveOrig = true;
            ModLog.Info($"Skin tour: the save had character {(int)_origChar}, Hourglass skin {(int)_origSkin}; both are put back at the end.");
        }

        // A run recovery popup would sit over the lobby; hide it.
        var popup = Find<RunProgressRecoveryModal>();
        // Hidden at once, not as a step, so the first lobby shot a second later is clear.
        if (popup != null && popup.isActiveAndEnabled)
        {
            popup.Hide();
            popup.gameObject.SetActive(false);
            ModLog.Info($"Skin tour: closed the run recovery message ({popup.gameObject.name}).");
        }

        // First shot 1 s in; the next section starts 1.5 s in.
        Steps.Add((t + 1f, () => Shoot("lobby_start")));
        t += 1.5f;

        // Each skin gets an 11 s slot. With t at 101.5 s, the pick runs at 101.6, the select
        // screen opens at 106.5 and closes at 111.5, and the next skin starts at 112.5.
        if (_menus) foreach (var s in Core.Skins.All)
        {
            // Skins that are neither ours nor the main skin id are skipped.
            if (!CharacterSetup.IsOurSkin(s.SkinId) && s.SkinId != Core.Ids.SkinId) continue;
            if (_menusOnly != 0 && s.SkinId != _menusOnly) continue;
            // The skin in the lobby, then on the select screen.
            var skin = s;
            var key = s.Key;
            Steps.Add((t + 0.1f, () => Pick(skin.SkinId)));
            Steps.Add((t + 0.7f, () => Shoot($"lobby_{key}_sel_a")));
            Steps.Add((t + 1.4f, () => Shoot($"lobby_{key}_sel_b")));
            Steps.Add((t + 2.1f, () => Shoot($"lobby_{key}_sel_c")));
            Steps.Add((t + 4.5f, () => Shoot($"lobby_{key}_idle")));
            Steps.Add((t + 5f, () => OpenSelect(skin.SkinId)));
            Steps.Add((t + 5.7f, () => Shoot($"select_{key}_a")));
            Steps.Add((t + 6.5f, () => Shoot($"select_{key}_b")));
            Steps.Add((t + 7.1f, () => Shoot($"select_{key}_c")));
            Steps.Add((t + 9.5f, () => Shoot($"select_{key}_idle")));
            Steps.Add((t + 10f, CloseSelect));
            t += 11f;
        }

        // The wardrobe: each skin clicked in turn.
        if (_outfit) t = BuildOutfitSteps(t);

        // The skin locks at several ranks and a prestige.
        if (_unlocks) t = BuildUnlockSteps(t);

        // The character panel opened and closed twice.
        if (_wizards) t = BuildWizardsSteps(t);

        // And the run's skin, last, so the run steps start from it standing still.
        Steps.Add((t + 0.1f, () => Pick(_runSkin)));
        // The 3 s gap lets the run skin settle in the lobby before its shot.
        Steps.Add((t + 3f, () => Shoot($"lobby_run_{_runSkin}")));
        Steps.Add((t + 3.5f, () =>
        {
            ModLog.Info($"Skin tour: lobby: ready with skin {_runSkin}.");
            var mm = NetworkSingleton<MainMenuManager>.Instance;
            // SetIsReady is called only when the menu manager is missing or says the local player
            // is not ready yet.
            if (mm == null || !mm.IsLocalPlayerReady()) Ready()?.SetIsReady(true);
            // Phase and settle timer change in this step, so the run wait starts after the ready
            // press.
            _phase = Phase.Run;
            _seen = -1f;
        }));
    }

    /// <summary>
    /// Opens the wardrobe and clicks each skin in turn, then closes it, switches to the vanilla
    /// wizard and opens it once more.
    /// </summary>
    private static float BuildOutfitSteps(float t)
    {
        // Probes before and after each call show which call changed the selection state.
        Steps.Add((t, () => OutfitProbe("start")));
        Steps.Add((t + 0.1f, () =>
        {
            // Selects the Hourglass character and syncs it with the main skin id before the
            // wardrobe is opened 2.2 s later.
            SingletonPersistent<LocalPlayer>.Instance.SetSelectedCharacter(CharacterSetup.Id);
            OutfitProbe("after_SetSelectedCharacter");
            NetworkSingleton<MainMenuManager>.Instance?.SyncCharacter(CharacterSetup.Id, (SkinId)Core.Ids.SkinId);
            OutfitProbe("after_SyncCharacter");
        }));
        Steps.Add((t + 2f, () => OutfitProbe("horatio_before_open")));
        Steps.Add((t + 2.2f, () => OpenOutfit(true)));
        Steps.Add((t + 3.5f, () =>
        {
            OutfitProbe("horatio_open");
            Shoot("outfit_horatio_open");
        }));
        // Skin clicks begin 4 s after the start, just after the first open shot.
        t += 4f;

        foreach (var s in Core.Skins.All)
        {
            if (!CharacterSetup.IsOurSkin(s.SkinId) && s.SkinId != Core.Ids.SkinId) continue;
            var skin = s.SkinId;
            var key = s.Key;

            // Each skin gets 2.5 s: the click, then a probe and shot 1.5 s later.
            Steps.Add((t, () => ClickOutfit(skin)));
            Steps.Add((t + 1.5f, () =>
            {
                OutfitProbe($"after_click_{key}");
                Shoot($"outfit_click_{key}");
            }));
            t += 2.5f;
        }

        Steps.Add((t, () => OpenOutfit(false)));
        Steps.Add((t + 1f, () =>
        {
            OutfitProbe("horatio_closed");
            Shoot("outfit_closed");
        }));
        // Switches to character 0, and the wardrobe is reopened 2 s later for the comparison shot.
        Steps.Add((t + 1.5f, () => PickVanilla(0))); // and back to the vanilla wizard
        Steps.Add((t + 3.5f, () => OpenOutfit(true)));
        Steps.Add((t + 5f, () =>
        {
            OutfitProbe("reginald_open");
            Shoot("outfit_reginald_open");
        }));
        Steps.Add((t + 5.5f, () => OpenOutfit(false)));
        // Ends 1 s after the final close.
        return t + 6.5f;
    }

    /// <summary>
    /// Opens and closes the character panel twice with skin 1001 picked, with a probe and a
    /// shot each time.
    /// </summary>
    private static float BuildWizardsSteps(float t)
    {
        Steps.Add((t, () =>
        {
            // The skin is picked once, before both passes.
            Pick(Core.Ids.PocketWatchSkinId);
            OutfitProbe("wizards_picked");
        }));

        // Each pass takes 5.5 s: open at +1.5, shot at +3.5, close at +4 and shot at +5.5, so the
        // second pass opens at t+7.
        for (var pass = 0; pass < 2; pass++)
        {
            var p = pass;
            Steps.Add((t + 1.5f, () =>
            {
                var panel = Find<CharacterPanel>();
                if (panel == null)
                {
                    ModLog.Info("Skin tour: no character panel in this scene.");
                    return;
                }

                panel.Open();
                OutfitProbe($"wizards_open_{p}");
            }));
            Steps.Add((t + 3.5f, () =>
            {
                OutfitProbe($"wizards_open_{p}_later");
                Shoot($"wizards_open_{p}");
            }));
            Steps.Add((t + 4f, CloseSelect));
            Steps.Add((t + 5.5f, () =>
            {
                OutfitProbe($"wizards_closed_{p}");
                Shoot($"wizards_closed_{p}");
            }));
            t += 5.5f;
        }

        // Ends half a second after the last closed shot.
        return t + 0.5f;
    }

    /// <summary>
    /// Logs what the wardrobe sees at one moment: the selected character and skin, Hourglass's
    /// skin entry, the skins the selector lists, the buttons shown, and whether the panel is open.
    /// </summary>
    private static void OutfitProbe(string tag)
    {
        // Any failure is logged under the tag and does not reach the step loop.
        try
        {
            var local = SingletonPersistent<LocalPlayer>.Instance;
            // Minus one stands for both values when there is no LocalPlayer.
            var active = local != null ? local.GetSelectedCharacter() : (CharacterId)(-1);
            var picked = local != null ? local.GetSelectedSkin() : (SkinId)(-1);
            var resource = CharacterResourceRepository.Get(active);
            var worldSkins = OutfitSelector.GetCharacterSkins();
            var world = new List<string>();
            if (worldSkins != null)
                foreach (var cs in worldSkins)
                    if (cs != null) world.Add(((int)cs.SkinId).ToString());
            var shown = new List<string>();
            var selector = Find<OutfitSelector>();
            if (selector != null)
                foreach (var b in selector.GetComponentsInChildren<OutfitButton>(true))
                    if (b != null && b.gameObject.activeInHierarchy && b.characterSkin != null)
                        shown.Add(((int)b.characterSkin.SkinId).ToString());
            var storedCharacter = local != null ? (int)local.selectedCharacter : -1;
            var skinEntry = "none";
            // The dictionary read is guarded apart, so a failure there leaves "none" and the rest
            // of the probe still logs.
            try
            {
                if (local != null && local.selectedSkinPerCharacter != null
                    && local.selectedSkinPerCharacter.ContainsKey(CharacterSetup.Id))
                    skinEntry = ((int)local.selectedSkinPerCharacter[CharacterSetup.Id]).ToString();
            }
            catch
            {
            }

            ModLog.Info(
                $"Skin tour: outfit {tag}: field selectedCharacter {storedCharacter}, Horatio's skin entry {skinEntry}, "
                + $"same LocalPlayer as LocalPlayer.Instance {local != null && LocalPlayerInstanceSame(local)}; "
                + $"selected character {(int)active}, skin {(int)picked}; Get(selected) -> "
                + $"{(resource != null ? ((int)resource.Id).ToString() : "null")}; "
                + $"GetCharacterSkins -> [{string.Join(",", world)}]; buttons shown [{string.Join(",", shown)}]; "
                + $"panel open {Find<OutfitPanel>()?.isActiveAndEnabled}.");
        }
        catch (Exception e)
        {
            ModLog.Info($"Skin tour: outfit {tag}: probe failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// True only when exactly one LocalPlayer object exists and it is the one given.
    /// FindObjectsOfTypeAll also returns inactive objects.
    /// </summary>
    private static bool LocalPlayerInstanceSame(LocalPlayer lp)
    {
        var found = 0;
        var same = false;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<LocalPlayer>()))
        {
            var c = o.TryCast<LocalPlayer>();
            if (c == null) continue;
            found++;
            // Compares the native object pointers, since each TryCast gives its own wrapper. Every
            // other object is logged by name and stored character.
            if (c.Pointer == lp.Pointer) same = true;
            else
                ModLog.Info(
                    $"Skin tour: another LocalPlayer object: '{c.name}', field selectedCharacter {(int)c.selectedCharacter}.");
        }

        return same && found == 1; // one object, and it's the given one
    }

    /// <summary>
    /// Without a panel in the scene, it logs and does nothing.
    /// </summary>
    private static void OpenOutfit(bool open)
    {
        var panel = Find<OutfitPanel>();
        if (panel == null)
        {
            ModLog.Info("Skin tour: no outfit panel in this scene.");
            return;
        }

        if (open) panel.Open();
        else panel.Close();
    }

    private static void ClickOutfit(int skin)
    {
        var selector = Find<OutfitSelector>();
        if (selector == null)
        {
            ModLog.Info("Skin tour: no outfit selector.");
            return;
        }

        // A missing button is logged and nothing is selected.
        var button = selector.GetOutfitButton((SkinId)skin);
        ModLog.Info($"Skin tour: outfit: clicking skin {skin} (button {(button != null ? "found" : "missing")}).");
        if (button == null) return; // not on the wardrobe yet
        // The highlight is sent before the select, as a hover would come before a click.
        Find<OutfitPanel>()?.OnHighlightStarted((SkinId)skin);
        selector.SelectOutfit((SkinId)skin);
    }

    /// <summary>
    /// Selects the given character and syncs it with that character's own saved skin, not one of
    /// ours.
    /// </summary>
    private static void PickVanilla(int character)
    {
        var local = SingletonPersistent<LocalPlayer>.Instance;
        if (local == null) return;
        local.SetSelectedCharacter((CharacterId)character);
        NetworkSingleton<MainMenuManager>.Instance?.SyncCharacter((CharacterId)character,
            local.GetSelectedSkin((CharacterId)character));
        ModLog.Info($"Skin tour: lobby: character {character}.");
    }

    /// <summary>
    /// Schedules the run section from time t: idle shots, optional Flip frames, a 7 s walk in a
    /// circle, optional Last Grain shots, then Finish.
    /// </summary>
    private static void BuildRunSteps(float t, GameplayPlayerIdentity me)
    {
        var key = Core.Skins.ById(_runSkin)?.Key ?? _runSkin.ToString();
        // The motor is looked for on the player, then in its children, then on any owned, active
        // gameplay player.
        _motor = me.GetComponent<PlayerMotor>() ?? me.GetComponentInChildren<PlayerMotor>();
        if (_motor == null)
        {
            // Otherwise the owned, active gameplay player's motor.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameplayPlayer>()))
            {
                var g = o.TryCast<GameplayPlayer>();
                if (g != null && g.IsOwner && g.isActiveAndEnabled)
                {
                    _motor = g.PlayerMotor;
                    break;
                }
            }
        }

        ModLog.Info($"Skin tour: run as {key}; player motor {(_motor != null ? "found" : "missing")}.");
        // With grain on, the spells are logged at the start as well as after Last Grain.
        if (_grain) Steps.Add((t, () => LogSpells(me)));
        Steps.Add((t, () => Shoot($"run_{key}_idle_a")));
        Steps.Add((t + 1.5f, () => Shoot($"run_{key}_idle_b")));
        if (_closeShots) Steps.Add((t + 1.8f, () => CloseShot(me, $"run_{key}_idle_close")));

        // BuildFlipSteps starts at t+2 and returns its end time; taking 2 off lets the t+2 walk
        // step start right at that end. Six frames at 0.5 s plus 0.5 s move the walk from t+2 to
        // t+5.5.
        if (_flipShots) t = BuildFlipSteps(t + 2f, me, key) - 2f;

        // Seven seconds of walking in a circle.
        Steps.Add((t + 2f, () => { _moveFrom = Time.realtimeSinceStartup; _moveUntil = _moveFrom + 7f; }));
        Steps.Add((t + 3.5f, () => Shoot($"run_{key}_move_a")));
        Steps.Add((t + 4.1f, () => Shoot($"run_{key}_move_b")));
        if (_closeShots) Steps.Add((t + 4.6f, () => CloseShot(me, $"run_{key}_move_close")));
        Steps.Add((t + 5.7f, () => Shoot($"run_{key}_move_c")));
        Steps.Add((t + 7.3f, () => Shoot($"run_{key}_move_d")));
        Steps.Add((t + 10.5f, () => Shoot($"run_{key}_stop")));

        if (_grain)
        {
            Steps.Add((t + 11f, () =>
            {
                LastGrainSystem.DebugRequest = true;
                ModLog.Info("Skin tour: Last Grain requested.");
            }));
            Steps.Add((t + 12f, () => Shoot($"run_{key}_grain_a")));
            Steps.Add((t + 13.5f, () => Shoot($"run_{key}_grain_b")));
            if (_closeShots) Steps.Add((t + 14f, () => CloseShot(me, $"run_{key}_grain_close")));
            Steps.Add((t + 15f, () =>
            {
                LogSpells(me);
                Shoot($"run_{key}_grain_c");
            }));
            // The four extra seconds push Finish from t+12 to t+16, one second after the last
            // grain step.
            t += 4f;
        }

        Steps.Add((t + 12f, () => Finish("done")));
    }

    /// <summary>
    /// Holds the Flip animation at each of FlipFrames for a shot and a close shot, then lets it go.
    /// </summary>
    private static float BuildFlipSteps(float t, GameplayPlayerIdentity me, string key)
    {
        // Each frame gets a 0.5 s slot: hold at its start, a shot 0.2 s in and a close shot 0.35 s
        // in. Close shots here do not depend on the close setting.
        foreach (var frame in FlipFrames)
        {
            var f = frame;
            var at = frame / 30f;
            Steps.Add((t, () =>
            {
                var a = PlayerAnimator(me);
                a?.HoldFlip(at);
                ModLog.Info(
                    $"Skin tour: Flip held at frame {f} ({(a != null ? "on " + a.gameObject.name : "no animator found")}).");
            }));
            Steps.Add((t + 0.2f, () => Shoot($"run_{key}_flip_{f:00}")));
            Steps.Add((t + 0.35f, () => CloseShot(me, $"run_{key}_flip_{f:00}_close")));
            t += 0.5f;
        }

        // Minus one releases the hold after the last frame.
        Steps.Add((t, () => PlayerAnimator(me)?.HoldFlip(-1f)));
        // Logged while the steps are built, not when the frames are held.
        ModLog.Info($"Skin tour: {FlipFrames.Length} Flip frames held for shots.");
        return t + 0.5f;
    }

    private static HourglassAnimator PlayerAnimator(GameplayPlayerIdentity me)
    {
        // Searches from the root of the motor's object when there is a motor, otherwise from the
        // player's root.
        return OwnRig.FindAnimatorBelow(_motor != null ? _motor.transform.root : me.transform.root);
    }

    /// <summary>
    /// A shot with the main camera moved close to the player, above and to the camera's side;
    /// the camera is put back afterwards.
    /// </summary>
    private static void CloseShot(GameplayPlayerIdentity me, string tag)
    {
        // With no main camera, a plain shot is taken.
        var cam = Camera.main;
        if (cam == null)
        {
            Shoot(tag);
            return;
        }

        var tr = cam.transform;
        var pos = tr.position;
        var rot = tr.rotation;
        try
        {
            // Example: feet at the origin and the camera at (0, 10, -10) give a body point of (0,
            // 1.2, 0) and a flattened direction of (0, 0, -1), so the camera goes to (0, 2.2,
            // -2.2) looking at the body.
            var feet = (PlayerAnimator(me)?.transform ?? me.transform).position;
            var body = feet + Vector3.up * 1.2f;
            var away = pos - body;
            away.y = 0f;
            // A camera straight above the body has no flat direction, so Vector3.back is used.
            var flat = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.back;
            var lift = Vector3.up;
            tr.position = body + flat * 2.2f + lift * 1.0f;
            tr.rotation = Quaternion.LookRotation(body - tr.position, Vector3.up);
            Shoot(tag);
        }
        finally
        {
            // Restored in finally, so a failed shot still leaves the camera where it was.
            tr.position = pos;
            tr.rotation = rot;
        }
    }

    /// <summary>
    /// Sends a circular move input until _moveUntil, then one zero input, and marks the walk over.
    /// </summary>
    private static void Steer(float real)
    {
        var move = Vector2.zero;
        if (real < _moveUntil)
        {
            // A circle: one full turn every seven seconds.
            var a = (real - _moveFrom) * Mathf.PI * 2f / 7f;
            move = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }
        else
            _moveUntil = -1f;

        try
        {
            if (_motor == null) return;
            _motor.SetCurrentMoveValueForTests(move);
            _motor.mover?.OverrideMoveInput(move);
        }
        catch (Exception e)
        {
            // A failure is logged once and stops the walk, so it is not retried each tick.
            ModLog.InfoOnce("tour-move", $"Skin tour: could not set the move input: {e.Message}");
            _moveUntil = -1f;
        }
    }

    /// <summary>
    /// Walks the skin locks at rank 1, 3 and 6 and at prestige 1: each time the wardrobe is
    /// opened, every skin of ours is highlighted and shot, and the rank is put back at the end.
    /// </summary>
    private static float BuildUnlockSteps(float t)
    {
        // The rank and prestige are saved when this step runs, not at build time. If the tour ends
        // earlier, _origRank stays at minus one and Finish leaves the rank alone.
        Steps.Add((t, () =>
        {
            var (r, p) = SkinLocks.Progress();
            _origRank = r;
            _origPrestige = p;
            ModLog.Info($"Skin tour: unlocks: Horatio is rank {r}, prestige {p}; put back at the end.");
            Pick(Core.Ids.SkinId);
        }));
        t += 1.5f;

        // Each milestone sets the progress, opens the wardrobe 0.3 s later, and probes and shoots
        // at 1.8 s. Then each of our skins gets 1.6 s: a highlight, and a shot 1.2 s after it.
        foreach (var m in new[] { (1, 0, "rank1"), (3, 0, "rank3"), (6, 0, "rank6"), (1, 1, "prestige1") })
        {
            var rank = m.Item1;
            var prestige = m.Item2;
            var tag = m.Item3;
            Steps.Add((t, () => SetProgress(rank, prestige, tag)));
            Steps.Add((t + 0.3f, () => OpenOutfit(true)));
            Steps.Add((t + 1.8f, () =>
            {
                UnlockProbe(tag);
                DebugCapture.ShootUi("tour", "unlock_" + tag + "_open");
            }));
            t += 2.3f;
            foreach (var s in Core.Skins.All)
            {
                if (!CharacterSetup.IsOurSkin(s.SkinId)) continue;
                var skin = s.SkinId;
                var key = s.Key;
                Steps.Add((t, () => Find<OutfitPanel>()?.OnHighlightStarted((SkinId)skin)));
                Steps.Add((t + 1.2f, () => DebugCapture.ShootUi("tour", "unlock_" + tag + "_" + key)));
                t += 1.6f;
            }

            // At rank 1 only, the Cuckoo skin is also clicked, and the probe shows how the
            // selected skin reacts.
            if (tag == "rank1" && CharacterSetup.IsOurSkin(Core.Ids.CuckooSkinId))
            {
                Steps.Add((t, () => ClickOutfit(Core.Ids.CuckooSkinId)));
                Steps.Add((t + 1f, () =>
                {
                    UnlockProbe("rank1_after_cuckoo_click");
                    DebugCapture.ShootUi("tour", "unlock_rank1_cuckoo_click");
                }));
                t += 1.5f;
            }

            // The wardrobe is closed and one second passes before the next milestone.
            Steps.Add((t, () => OpenOutfit(false)));
            t += 1f;
        }

        return t;
    }

    /// <summary>Writes Hourglass's rank and prestige and resets the skin locks.</summary>
    private static void SetProgress(int rank, int prestige, string why)
    {
        // Without a LocalPlayer, rank manager or progress, it logs and changes nothing. Finish
        // also uses this to put the saved rank back.
        var progress = SingletonPersistent<LocalPlayer>.Instance?.GetCharacterRankManager()
            ?.GetOrCreateProgressForCharacter(CharacterSetup.Id);
        if (progress == null)
        {
            ModLog.Info("Skin tour: no rank progress for Horatio.");
            return;
        }

        progress.CurrentRank = rank;
        progress.Prestige = prestige;
        SkinLocks.Reset();
        ModLog.Info($"Skin tour: Horatio's rank {rank}, prestige {prestige} ({why}).");
    }

    private static void UnlockProbe(string tag)
    {
        var gates = new List<string>();
        // Lists every skin, not only ours, as missing, locked or open.
        foreach (var s in Core.Skins.All)
        {
            var r = CharacterSetup.SkinResource(s.SkinId);
            gates.Add($"{(int)s.SkinId} {(r == null ? "missing" : r.IsLockedByProgression() ? "locked" : "open")}");
        }

        var local = SingletonPersistent<LocalPlayer>.Instance;
        var selected = local != null ? (int)local.GetSelectedSkin() : -1;
        ModLog.Info($"Skin tour: unlocks {tag}: {string.Join(", ", gates)}; selected skin {selected}.");
    }

    /// <summary>Logs the player's spells, skin, Borrowed Time holder and Last Grain state.</summary>
    private static void LogSpells(GameplayPlayerIdentity me)
    {
        var spells = new List<string>();
        try
        {
            // Only the spell keys are listed; an error becomes one entry starting with "?".
            var all = me.stats?.attributeForSpells;
            if (all != null)
                foreach (var kv in all)
                    spells.Add($"{kv.Key}");
        }
        catch (Exception e)
        {
            spells.Add($"? {e.Message}");
        }

        ModLog.Info(
            $"Skin tour: run spells [{string.Join(", ", spells)}]; skin {(me.SkinResource != null ? (int)me.SkinResource.SkinId : -1)}; "
            + $"Borrowed Time holder {(Horatios.LocalHoratio != null)}; "
            + $"Last Grain state {LastGrainSystem.LocalState?.State.ToString() ?? "none"}.");
    }

    /// <summary>Selects the Hourglass Mage with one skin, on the LocalPlayer and in the lobby.</summary>
    private static void Pick(int skin)
    {
        var local = SingletonPersistent<LocalPlayer>.Instance;
        if (local == null)
        {
            ModLog.Info("Skin tour: no LocalPlayer.");
            return;
        }

        // EnsureEntries runs before the write, so the skin entry exists for the Hourglass
        // character.
        local.SetSelectedCharacter(CharacterSetup.Id);
        LobbyPatches.EnsureEntries(local);
        local.selectedSkinPerCharacter[CharacterSetup.Id] = (SkinId)skin;
        // Synced so the lobby shows the same choice as the LocalPlayer.
        NetworkSingleton<MainMenuManager>.Instance?.SyncCharacter(CharacterSetup.Id, (SkinId)skin);
        ModLog.Info($"Skin tour: lobby: Hourglass Mage, skin {skin}.");
    }

    /// <summary>The pick screen for one skin, as if the wizard had been clicked.</summary>
    private static void OpenSelect(int skin)
    {
        // Without a character panel it logs and stops.
        var panel = Find<CharacterPanel>();
        if (panel == null)
        {
            ModLog.Info("Skin tour: no character panel in this scene.");
            return;
        }

        panel.Open();
        panel.Display(CharacterSetup.Id, (SkinId)skin, false);
        ModLog.Info($"Skin tour: select screen: skin {skin}.");
    }

    private static void CloseSelect() => Find<CharacterPanel>()?.Close();

    /// <summary>
    /// Called on timeout or as the last run step. The steps are in order: stop the movement, put
    /// back the selection and rank, end the phase, clear the queue, then quit.
    /// </summary>
    private static void Finish(string why)
    {
        _moveUntil = -1f;
        // Errors while zeroing the input are ignored so the restore still happens.
        try
        {
            _motor?.SetCurrentMoveValueForTests(Vector2.zero);
            _motor?.mover?.OverrideMoveInput(Vector2.zero);
        }
        catch
        {
        }

        try
        {
            var local = SingletonPersistent<LocalPlayer>.Instance;
            if (local != null && _haveOrig)
            {
                // The skin entry is written back before the character is selected again.
                local.selectedSkinPerCharacter[CharacterSetup.Id] = _origSkin;
                local.SetSelectedCharacter(_origChar);
                ModLog.Info($"Skin tour: put back character {(int)_origChar}, Hourglass skin {(int)_origSkin}.");
            }

            // Rank goes back through the same path the walk used.
            if (_origRank >= 0) SetProgress(_origRank, _origPrestige, "put back");
        }
        catch (Exception e)
        {
            ModLog.Info($"Skin tour: could not put the selection back: {e.Message}");
        }

        // Done makes every later Tick return at once.
        _phase = Phase.Done;
        Steps.Clear();
        ModLog.Info($"Skin tour: {why}; quitting the game.");
        Application.Quit();
    }

    /// <summary>Picks the first store card that isn't a spell variant; if none, the store's forced choice.</summary>
    private static string PickCard()
    {
        try
        {
            var store = Singleton<StorePanel>.Instance;
            if (store == null || !store.isOpen) return "no store open";
            if (store.HasChosenCard) return "a card is already chosen";
            var cards = store.activeImprovementCards;
            if (cards != null)
                foreach (var card in cards)
                {
                    var item = card != null ? card.storeItem : null;
                    // Cards without an item and spell variant items are passed over.
                    if (item == null || item.TryCast<SpellVariantItem>() != null) continue;
                    card.ConfirmChoice();
                    return $"picked '{item.TitleEntry}'";
                }

            store.ForceChoice();
            return "the game's forced choice";
        }
        catch (Exception e)
        {
            // Errors become part of the text instead of reaching Tick.
            return $"couldn't pick ({e.Message})";
        }
    }

    private static MainMenuReadyButton Ready()
    {
        return Find<MainMenuReadyButton>();
    }

    /// <summary>DebugCapture.Shoot, under the tour's tag.</summary>
    private static void Shoot(string tag)
    {
        DebugCapture.Shoot(tag, "tour");
    }

    /// <summary>
    /// Returns the first object of the type found, which may be inactive, or null if there is none
    /// or the search throws. Callers that need a visible object check isActiveAndEnabled
    /// themselves.
    /// </summary>
    private static T Find<T>() where T : Object
    {
        try
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
            {
                var cast = o.TryCast<T>();
                if (cast != null) return cast;
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
}
