/*
 * Runs a scripted visual and behavioural check of the mod inside a live run. It starts once the
 * local host has held a run with enemies for 6 s, then plays scripted steps, takes screenshots and
 * close-ups, and ends by switching the setting off and quitting. Tick is called every frame with
 * real time: it records frame times, freezes every timer while the game is paused or the level-up
 * effect shows, and then calls Run. Run is a switch on _step in which each case does its work,
 * chooses the next step and sets _waitUntil; the scope setting makes it jump straight to block
 * 100, 200 or 300. The steps share their state through the static fields, and the public fields
 * are the hooks that other parts of the mod use. Test Kit features are reached only through
 * reflection, so when the kit is absent those steps log a line and go on, while Watchdog and
 * StoreWatch are separate per-frame entry points.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// The 'Debug.VisualSelfTest' script: switch it on, start a run, and the mod plays itself: Last Grain, bolts and wounds of every element, Overkill / Chain / Haste
/// (or one of the scopes WoundOnly, TickProcs, Soak, LastGrainOnly), then it switches itself back off and quits.
/// Output: frame times and checks to the log; screenshots and cog close-ups into HourglassCaptures\selftest_<time>.
static partial class VisualSelfTest
{
    /// Element forced by the self-test (null: none)
    public static int? DebugElement;
    /// <summary>
    /// Set only during the WoundOnly flicker shots (true at step 205, false again after the fourth
    /// shot at step 204).
    /// </summary>
    public static bool ParkCogs;
    /// <summary>
    /// Forced cog fill when not null: the main pass uses 0, 0.5 and 1 for its shots and resets it
    /// to null before waiting for pops.
    /// </summary>
    public static float? DebugFill;

    /// From this index on, 'Elements' holds the combos (shorter pop wait)
    const int FirstCombo = 8;

    /// <summary>
    /// Once true, Tick, StoreWatch and Watchdog all return at once, so nothing runs after the final
    /// step or after the watchdog fires.
    /// </summary>
    static bool _done;
    /// <summary>
    /// Set after 6 s of an uninterrupted run with enemies; before that, Tick only watches the run
    /// conditions.
    /// </summary>
    static bool _started;
    /// <summary>
    /// Real time at the start, used only by the closing log for the total duration.
    /// </summary>
    static float _t0;
    /// <summary>
    /// The test's start on the game clock, which stamps like <see cref="LastRicochetAt"/> are read on.
    /// </summary>
    static float _t0Game;
    /// <summary>
    /// Run returns early while real time is below this; pauses push it forward by the paused time,
    /// so every wait counts only unpaused time.
    /// </summary>
    static float _waitUntil;
    /// <summary>
    /// Fallback time limit for steps that wait for an event (a bolt, a cog, a bounce, a pop).
    /// Pauses extend it in the same way as _waitUntil.
    /// </summary>
    static float _deadline;
    /// <summary>
    /// Case number in Run. The blocks are 0-34 main pass, 100 TickProcs, 200-241 WoundOnly, 300-363
    /// Soak; any number without a case ends the test.
    /// </summary>
    static int _step;
    /// <summary>
    /// Index into whichever element table the current block walks (Elements, WoundElements,
    /// BoltElements, LineupElements). Each block resets it to 0 before it starts.
    /// </summary>
    static int _el;
    /// <summary>
    /// Holder of the vanilla reference objects (the pair or the glow). Each new display destroys
    /// the previous one first.
    /// </summary>
    static GameObject _ref;
    /// <summary>
    /// Baseline stamp for catching a new event: the last pop time in steps 11-12, the last Overkill
    /// stamp in 21-22, and Time.time in 23-24.
    /// </summary>
    static float _mark;
    /// <summary>
    /// Once-per-test flags for the Lightning ricochet, Fire burning and Last Grain end shots.
    /// </summary>
    static bool _shotRicochet;
    static bool _shotFire;
    static bool _shotEnd;
    /// <summary>
    /// Real time of the previous Tick. It stays 0 until the first started frame, which therefore
    /// gets a dt of 0 in the pause handling.
    /// </summary>
    static float _lastReal;
    /// <summary>
    /// Counter shared by every repeated-capture step (flicker frames, streak frames, tick arcs,
    /// bounce frames). Each such step resets it before use.
    /// </summary>
    static int _flick;
    /// <summary>
    /// Lineup objects built by ShowLineup: the root object, the thrown cog and its holder, the
    /// stuck cog, their positions and the thrown cog's sparks.
    /// </summary>
    static GameObject _lineup;
    static CogVisual _lineThrown;
    static Transform _lineThrownHolder;
    static StuckCog _lineStuck;
    static Vector3 _lineCentre;
    static Vector3 _lineStuckAt;
    static GameObject _lineSparks;
    /// <summary>
    /// The spin check runs only once, at the first Lightning lineup. When step 215 is reached again
    /// afterwards, the flicker shots run instead.
    /// </summary>
    static bool _spinDone;
    static bool _beatShot;
    /// <summary>
    /// Spin angle of the lineup's thrown cog in degrees. It decreases every frame and the % keeps
    /// it between -360 and 360.
    /// </summary>
    static float _lineSpin;
    static bool _pauseLogged;
    static bool _kitLogged;
    static float _nextPick;

    /// Elements of the main pass, the TickProcs scope and the matrix, with their names
    static readonly int[] Elements = { 0, 1, 10, 3, 6, 15, 101, 103,     // Default, Fire, Ice, Lightning, Acid, Dark, Earth, Air,
                                       2, 4, 5, 7, 8, 9, 11, 12, 13, 14, // the doubles
                                       16, 17, 18, 19, 20,               // DarkDouble, DarkFire, DarkLightning, AcidDark, DarkIce
                                       102, 104,                         // EarthDouble, AirDouble
                                       105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 115,   // the Earth and Air combos
                                       0 };
    /// <summary>
    /// Display names parallel to Elements by index, 37 entries each. The final "Default (end)"
    /// entry repeats element 0 at the end of the main pass and TickProcs; the matrix stops one
    /// entry before it.
    /// </summary>
    static readonly string[] Names = { "Default", "Fire", "Ice", "Lightning", "Acid", "Dark", "Earth", "Air", "FireDouble", "LightningDouble", "FireLightning", "AcidDouble", "AcidFire", "AcidLightning", "IceDouble", "FireIce", "AcidIce", "IceLightning", "DarkDouble", "DarkFire", "DarkLightning", "AcidDark", "DarkIce", "EarthDouble", "AirDouble", "EarthFire", "EarthLightning", "EarthAcid", "EarthIce", "EarthDark", "AirFire", "AirLightning", "AirAcid", "AirIce", "AirDark", "EarthAir", "Default (end)" };
    /// <summary>
    /// Started at step 20 when Overkill is granted, then fed every frame by TickChecks until it
    /// reports a verdict.
    /// </summary>
    static readonly BannerCheck Banner = new();
    /// <summary>
    /// Real time at which the run conditions were first seen together; it goes back to -1 whenever
    /// they drop before the start, so the 6 s count restarts.
    /// </summary>
    static float _inRunSince = -1f;

    // frame times (Time.unscaledDeltaTime): log at the end of each phase
    static string _dir = "";
    /// <summary>
    /// Frame durations in milliseconds, collected only while _recording is set and logged in
    /// summary by LogFrames.
    /// </summary>
    static readonly List<float> Frames = new();
    static bool _recording;
    static float _closedAt = -1f;     // Last Grain close seen; end shot ~80 ms later
    static readonly int[] BoltElements = { 0, 1, 10, 3, 6, 15, 16, 101, 103, 5 };                 // the bolts, one per family
    static readonly string[] BoltNames = { "Default", "Fire", "Ice", "Lightning", "Acid", "Dark", "DarkDouble", "Earth", "Air", "FireLightning" };
    /// <summary>
    /// Same elements as the bolt table; LineupNames is parallel by index.
    /// </summary>
    static readonly int[] LineupElements = { 0, 1, 10, 3, 6, 15, 16, 101, 103, 5 };
    static readonly string[] LineupNames = { "Default", "Fire", "Ice", "Lightning", "Acid", "Dark", "DarkDouble", "Earth", "Air", "FireLightning" };
    /// <summary>
    /// The 35 elements of Elements without the closing repeat, with EarthAir moved in front of the
    /// other Earth and Air combos. WoundNames is parallel to it by index.
    /// </summary>
    static readonly int[] WoundElements = { 0, 1, 10, 3, 6, 15, 101, 103, 2, 4, 5, 7, 8, 9, 11, 12, 13, 14, 16, 17, 18, 19, 20, 102, 104, 115, 105, 106, 107, 108, 109, 110, 111, 112, 113, 114 };
    static readonly string[] WoundNames = { "Default", "Fire", "Ice", "Lightning", "Acid", "Dark", "Earth", "Air", "FireDouble", "LightningDouble", "FireLightning", "AcidDouble", "AcidFire", "AcidLightning", "IceDouble", "FireIce", "AcidIce", "IceLightning", "DarkDouble", "DarkFire", "DarkLightning", "AcidDark", "DarkIce", "EarthDouble", "AirDouble", "EarthAir", "EarthFire", "EarthLightning", "EarthAcid", "EarthIce", "EarthDark", "AirFire", "AirLightning", "AirAcid", "AirIce", "AirDark" };
    static float _pausedSince = -1f;     // when the pause (time scale near 0) started

    /// Stamp of the newest Lightning ricochet: one within 0.25 s during the Lightning wound step gets its own shot.
    public static float LastRicochetAt = -10f;

    /// Same for the Chain upgrade: the stamp of the newest bounce, and how deep the newest chain got.
    public static float LastBounceAt = -10f;
    /// <summary>
    /// Depth of the newest Chain bounce; step 24 ends the Chain shots once this reaches 2.
    /// </summary>
    public static int LastBounceDepth;

    /// Stamp of the newest Overkill jump.
    public static float LastOverkillAt = -10f;

    /// The level-up effect: the steps wait while it shows.
    static LevelUpEffectsTrigger _levelUp;
    /// <summary>
    /// Earliest real time for the next search for the level-up trigger, which keeps the scene-wide
    /// lookup to at most once every 3 s while no trigger is cached.
    /// </summary>
    static float _levelUpLook;

    /// Next automatic store pick (every 3 s while a store stays open).
    static float _nextStorePick;

    /// Matrix: a Control window (no forced element) runs before each element window.
    static bool _matrixControl;
    /// <summary>
    /// _matrixControlDone alternates so that every element window is preceded by one Control
    /// window; _matrixPass counts the completed passes over the element table.
    /// </summary>
    static bool _matrixControlDone;
    static int _matrixPass;

    /// 'SelfTestBurstCaptures': rapid captures during the Soak, and a long capture every 5 s during the matrix
    static int _burstShot;
    /// <summary>
    /// Numbering for the long captures, their next due time, and the real time at which the
    /// burst-capture Soak ends (75 s after it began).
    /// </summary>
    static int _longShot;
    static float _nextLongShot;
    static float _soakEnd;

    /// 'SelfTestIconCaptures': HUD, level-up and store captures for each icon element
    static int _iconEl;
    /// <summary>
    /// Number of store captures taken by StoreWatch; it is logged when the icon loop ends.
    /// </summary>
    static int _iconShots;
    static readonly int[] IconElements = { 1, 10, 5 };                 // Fire, Ice, Acid
    /// <summary>
    /// Capture tags queued by the icon steps. StoreWatch takes one per store opening, in queue
    /// order.
    /// </summary>
    static readonly Queue<string> PendingShots = new();

    /// 'SelfTestReleaseCheck': a Last Grain bubble with Earth and then Ice on the spell, close-ups at 0.3 / 1.5 / 3 / 5 s,
    /// then two cheat-death hits of twice the health (Test Kit god mode off meanwhile).
    static int _lgRound;
    /// <summary>
    /// Round of the release check (1 Earth, 2 Ice), close-ups taken in the current round, and the
    /// Test Kit god mode value to put back afterwards.
    /// </summary>
    static int _lgShots;
    static bool _godWas;

    /// <summary>
    /// LastBounceAt as read when the bounce captures begin; only stamps newer than this count as a
    /// bounce in step 233.
    /// </summary>
    static float _bounceSeen = -10f;
    /// <summary>
    /// Structure under test: its health before the cog, the container to read afterwards, and its
    /// name for the verdict.
    /// </summary>
    static float _structureBefore;
    static HealthContainer _structure;
    static string _structureName = "";
    /// <summary>
    /// Enemy kept alive by KeepOneEnemy, the running count of the others it despawned, and a
    /// once-only guard for its log line.
    /// </summary>
    static Enemy _dummy;
    static int _despawned;
    static int _loggedDummy;

    /// True while the spin check runs
    public static bool HideHalos;

    /// Spin speed factor for the lineup cogs (slowed during the spin check)
    public static float SpinScale = 1f;

    /// Test Kit variants ('SelfTestVariants') and the element forcing through the Test Kit
    static bool _variantsGranted;
    /// <summary>
    /// Control windows finished during the matrix; this count decides when the next stepped variant
    /// stage is granted.
    /// </summary>
    static int _controlsDone;
    /// <summary>
    /// Next stage index in a stepped ('~') variants setting; it only grows, so every stage is
    /// granted at most once.
    /// </summary>
    static int _variantStage;
    /// <summary>
    /// ForceElement method looked up by reflection, and a flag so that the lookup happens only once
    /// even when it found nothing.
    /// </summary>
    static System.Reflection.MethodInfo _kitForce;
    static bool _kitLooked;

    /// Grants the Test Kit variants from 'SelfTestVariants' to slot 0: 'id=count|id' all at once, or with a leading '~' one '>'-separated stage per call.
    static void KitGrantVariants()
    {
        // Marked before any early return, so an empty or exhausted setting still counts as
        // granted.
        _variantsGranted = true;
        string v = ModConfig.SelfTestVariants.Value.Trim();
        // Example "~a=2>b": stages are "a=2" and "b", so the first call grants a twice, the second
        // grants b, and a third call returns without doing anything.
        bool stepping = v.StartsWith("~");
        // Without '~', the '>' separators only split the text; every stage is then rejoined with
        // '|' and granted at once, so "a>b" grants a and b together.
        string[] stages = v.TrimStart('~').Split('>', System.StringSplitOptions.RemoveEmptyEntries);
        string combo;
        if (stepping)
        {
            if (_variantStage >= stages.Length) return;   // no more stages
            combo = stages[_variantStage++];
            ModLog.Info($"Visual self-test: Variants stage {_variantStage} of {stages.Length} ('{combo}') at run time {Time.timeSinceLevelLoad:0} s.");
        }
        else combo = string.Join("|", stages);
        // Nothing to grant: return before the reflection lookup.
        if (combo.Length == 0) return;
        try
        {
            System.Reflection.MethodInfo m = System.Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit")?
                .GetMethod("GrantVariant", new[] { typeof(int), typeof(string), typeof(int) });
            // No GrantVariant in the loaded Test Kit: the test goes on without variants and logs
            // that it did.
            if (m == null) { ModLog.Warn("Visual self-test: Variants: GrantVariant not available (needs Test Kit 0.3.24); measuring without reds."); return; }
            foreach (string part in combo.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pk = part.Split('=');
                string id = pk[0].Trim();
                // A missing or unparsable count means one; for example "x=3" asks for 3 and "x"
                // asks for 1.
                int want = pk.Length > 1 && int.TryParse(pk[1].Trim(), out int n) ? n : 1;
                // Slot 0 is fixed. The kit's return value is logged beside the requested count, so
                // a partial grant shows in the log.
                object added = m.Invoke(null, new object[] { 0, id, want });
                ModLog.Info($"Visual self-test: Variants: {StartSpellName()} slot 1 got {id} x{added} (asked {want}) at run time {Time.timeSinceLevelLoad:0} s.");
            }
        }
        catch (System.Exception e) { ModLog.Warn("Visual self-test: Variants: GrantVariant failed (" + (e.InnerException?.Message ?? e.Message) + ")."); }
    }

    /// Logs every Test Kit variant of the spell in slot 0.
    static void KitListVariants()
    {
        try
        {
            System.Reflection.MethodInfo m = System.Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit")?
                .GetMethod("ListVariants", new[] { typeof(int) });
            if (m == null) { ModLog.Info("Visual self-test: Variants list: not available (needs Test Kit 0.3.24)."); return; }
            // Anything enumerable is accepted; null entries are listed as "?".
            var lines = m.Invoke(null, new object[] { 0 }) as System.Collections.IEnumerable;   // slot 0
            var parts = new System.Collections.Generic.List<string>();
            if (lines != null) foreach (object o in lines) parts.Add(o?.ToString() ?? "?");
            // An empty list is logged as EMPTY rather than as a blank line.
            ModLog.Info($"Visual self-test: Variants list for {StartSpellName()} slot 0 ({parts.Count}): {(parts.Count > 0 ? string.Join(" | ", parts) : "EMPTY")}.");
        }
        catch (System.Exception e) { ModLog.WarnOnce("st-kitlistvar", "Visual self-test: Test Kit ListVariants failed (" + (e.InnerException?.Message ?? e.Message) + ")."); }
    }

    /// The equipped attacks, as listed for the log
    static string StartSpellName() { OneAttackOnly(out string list); return list; }

    /// Forces an element combo on slot 0 through the Test Kit's SelfTestApi.ForceElement (looked up once)
    static void KitForce(string combo)
    {
        try
        {
            // The lookup result is cached even when it is null, so a missing method is reported
            // only once and later calls return quietly.
            if (!_kitLooked) { _kitLooked = true; _kitForce = System.Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit")?.GetMethod("ForceElement", new[] { typeof(int), typeof(string) }); ModLog.Info("Visual self-test: matrix: Test Kit SelfTestApi.ForceElement " + (_kitForce != null ? "found" : "not found (needs Test Kit 0.3.19)") + "."); }
            if (_kitForce == null) return;
            // Slot 0 is fixed, and the combo string uses the kit's names as made by KitName, such
            // as "None", "Fire" or "Earth+Earth".
            object r = _kitForce.Invoke(null, new object[] { 0, combo });   // slot 0
            ModLog.Info($"Visual self-test: matrix: Test Kit forced '{combo}' -> {r ?? "null"}.");
        }
        catch (System.Exception e) { ModLog.WarnOnce("st-kitforce", "Visual self-test: matrix: Test Kit ForceElement failed (" + (e.InnerException?.Message ?? e.Message) + ")."); }
    }

    /// Skip-list check: true when 'SelfTestMatrixElements' names elements but this one (an 'Elements' value) isn't among them
    static bool MatrixSkips(int el)
    {
        // Compares against the element value in Elements, not the index. With "1, 10", index 1
        // (value 1) runs, while index 3 (value 3) is skipped.
        string list = ModConfig.SelfTestMatrixElements.Value;
        // An empty setting or an index outside the table never skips.
        if (string.IsNullOrWhiteSpace(list) || el < 0 || el >= Elements.Length) return false;
        foreach (string s in list.Split(','))
            if (int.TryParse(s.Trim(), out int v) && v == Elements[el]) return false;
        return true;
    }

    /// Health component of an enemy (health lives on the hitbox)
    static HealthContainer HealthOf(Enemy e) => e.hitbox != null ? e.hitbox.HealthContainer : null;

    /// True on the host (server)
    static bool IsServer()
    {
        // Any exception while asking the network manager counts as not the server.
        try { var nm = NetworkManager.Singleton; return nm != null && nm.IsServer; } catch (System.Exception) { return false; }
    }

    /// Adds a level to the party: just enough experience to reach the next one
    static void AddLevel()
    {
        try
        {
            var pl = NetworkSingleton<PartyLevelManager>.Instance;
            if (pl == null) return;
            // Grants just enough experience to reach the next level. Example: required 100,
            // current 40, so 60.5 is added.
            PartyLevelState s = pl.GetState();
            float gap = s.RequiredExperience - s.CurrentExperience;
            // Already at or past the threshold: the full requirement is used instead, so the call
            // still adds a level.
            if (gap <= 0f) gap = s.RequiredExperience;
            // The extra 0.5 keeps a small rounding gap from leaving the party just short of the
            // level.
            pl.TryAddExperience(gap + 0.5f);
        }
        catch (System.Exception e) { ModLog.WarnOnce("st-level", "Visual self-test: couldn't add a level (" + e.Message + ")."); }
    }

    /// Store watcher: takes a queued icon capture once a store has been open 1.3 s, and from 2 s on picks a card every 3 s so the run goes on unattended
    public static void StoreWatch(float real)
    {
        // Runs every frame on its own, separately from Run's step waits, so stores that open at
        // any time in the run get handled.
        if (_done || !ModConfig.VisualSelfTest.Value) return;
        StoreManager store = null;
        try { store = NetworkSingleton<StoreManager>.Instance; } catch (System.Exception) { }
        // No store, or a store that is closing, resets the opening time; the next opening starts a
        // fresh 1.3 s and 2 s count.
        if (store == null || !store.IsShopPanelActive || store.IsExitingStore) { _storeSince = -1f; return; }
        if (_storeSince < 0f) _storeSince = real;
        // _storeShotAt remembers which opening has already been captured, so each opening takes at
        // most one queued tag, even with several queued.
        if (PendingShots.Count > 0 && real - _storeSince >= 1.3f && _storeShotAt != _storeSince)   // the new cards have flown in: one shot per open
        { _storeShotAt = _storeSince; IconShot(PendingShots.Dequeue()); _iconShots++; }
        // The first pick comes at least 2 s after the opening, and then one every 3 s while the
        // store stays open.
        if (real - _storeSince < 2f || real < _nextStorePick) return;
        _nextStorePick = real + 3f;
        string pick = AutoPick();
        // AutoPick reports that the store panel can't be used: the first offered item that is not
        // a spell variant (or else the first item) goes through the store manager directly.
        if (pick.StartsWith("no store open") || pick.StartsWith("couldn't"))   // panel unreadable: choose the first offered card through the game's own call
        {
            try
            {
                StoreItem first = null;
                foreach (var it in store.itemsCurrentlyInStore) { if (it != null && it.TryCast<SpellVariantItem>() == null) { first = it; break; } }
                // When every item is a spell variant, the first item is taken anyway; an empty
                // store leaves first null and nothing is chosen.
                first ??= (store.itemsCurrentlyInStore.Count > 0 ? store.itemsCurrentlyInStore[0] : null);
                if (first != null) { store.ChooseShopItem(first); pick = pick + "; chose '" + first.TitleEntry + "' through StoreManager.ChooseShopItem"; }
            }
            catch (System.Exception e) { pick = pick + "; ChooseShopItem failed (" + e.Message + ")"; }
        }
        ModLog.Info($"Visual self-test: store open {real - _storeSince:0} s unattended: {pick}.");
    }
    static float _storeSince = -1f;
    static float _storeShotAt = -1f;

    /// One automatic store decision: the first plain card (not a spell variant) is confirmed with StoreCard.ConfirmChoice;
    /// with no plain card the game's forced choice runs.
    static string AutoPick()
    {
        try
        {
            var panel = Singleton<StorePanel>.Instance;
            // A closed panel while the store manager reports a shop is treated as some other
            // pause; StoreWatch then falls back to the store manager itself.
            if (panel == null || !panel.isOpen) return "no store open (another pause)";
            if (panel.HasChosenCard) return "a card is already chosen";
            var cards = panel.activeImprovementCards;
            if (cards != null)
                foreach (var card in cards)
                {
                    var item = card != null ? card.storeItem : null;
                    // Spell variant cards are passed over; the first other card is confirmed and
                    // its runtime type name is logged.
                    if (item != null && item.TryCast<SpellVariantItem>() == null) { card.ConfirmChoice(); return $"picked '{item.TitleEntry}' ({item.GetIl2CppType().Name})"; }
                }
            // Only spell variant cards (or none): the game's own forced choice decides.
            panel.ForceChoice();
            return "no plain card: the game's forced choice";
        }
        catch (System.Exception e) { return "couldn't pick (" + e.Message + ")"; }
    }

    /// True while the level-up effect is visibly out (the particles give the real state)
    static bool LevelUpShowing(float real)
    {
        try
        {
            // The cached trigger is dropped once its native object is collected, and a new search
            // is made.
            if (_levelUp == null || _levelUp.WasCollected)
            {
                _levelUp = null;
                // Throttled: while none was found, the search runs again only 3 s after the last
                // one.
                if (real < _levelUpLook) return false;
                _levelUpLook = real + 3f;
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<LevelUpEffectsTrigger>()))
                {
                    var t = o.TryCast<LevelUpEffectsTrigger>();
                    // FindObjectsOfTypeAll also returns assets that are not in any scene; only a
                    // trigger in a valid scene is kept.
                    if (t != null && t.gameObject.scene.IsValid()) { _levelUp = t; break; }
                }
            }
            ParticleSystem p = _levelUp?.effect;
            // The effect counts as showing only when its particle system is active, playing and
            // has live particles, so an idle but enabled trigger doesn't hold the steps.
            return p != null && p.gameObject.activeInHierarchy && p.isPlaying && p.particleCount > 0;
        }
        catch (System.Exception) { return false; }
    }

    /// Shows one element side by side in front of Horatio: the vanilla Sawblade (left), our thrown cog (middle) and a stuck cog (right)
    static string ShowLineup(int element)
    {
        try
        {
            // Only one lineup exists at a time; the previous one is destroyed first.
            ClearLineup();
            NetworkObject player = Horatios.LocalHoratio != null ? Horatios.LocalHoratio.currentGameplayPlayer : null;
            Camera cam = Camera.main;
            if (player == null || cam == null) return "no Horatio or camera";
            // The camera's right and backward directions are flattened onto the ground, so the
            // lineup faces the camera without tilting with its pitch.
            Vector3 right = cam.transform.right; right.y = 0f; right.Normalize();
            Vector3 fwd = -cam.transform.forward; fwd.y = 0f; fwd.Normalize();
            // Centre is 2.6 units from the player toward the camera and 1.8 up; the vanilla piece
            // goes 2.5 to the left and the stuck cog 1.9 to the right of it.
            _lineCentre = player.transform.position + fwd * 2.6f + Vector3.up * 1.8f;
            _lineup = new GameObject("HourglassMage_SelfTestLineup");
            _lineup.transform.position = _lineCentre;
            var ec = (ElementType)element;
            ElementColors c = ElementColorsGame.For(ec);
            string logNote = "";
            // the vanilla Sawblade of this element (else its default prefab)
            SpellPrefabContainer bolt = CharacterInfoDisplay.GetSpellData(SpellType.Sawblade)?.Configuration?.PrefabContainer;
            GameObject src = null;
            // An element without its own prefab, or a lookup that throws, falls back to the
            // Sawblade's default prefab.
            try { src = bolt?.GetPrefab(ec); } catch (System.Exception) { }
            src ??= bolt?.DefaultPrefab;
            if (src != null)
            {
                Transform visual = null;
                for (int i = 0; i < src.transform.childCount; i++)
                    if (src.transform.GetChild(i).name.StartsWith("Visual")) visual = src.transform.GetChild(i);
                GameObject orb = UnityEngine.Object.Instantiate((visual ?? src.transform).gameObject, _lineup.transform, false);
                _lineVanilla = orb;
                // Every script on the copy is destroyed, so only its visuals remain in the lineup.
                foreach (var mb in orb.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.Destroy(mb);   // dry subtree
                orb.transform.position = _lineCentre - right * 2.5f;
                orb.SetActive(true);
                logNote += "vanilla '" + src.name + "' left";
            }
            // our thrown cog with its sparks
            _lineThrownHolder = new GameObject("Thrown").transform;
            _lineThrownHolder.SetParent(_lineup.transform, false);
            _lineThrownHolder.position = _lineCentre;
            // Holder scale is half of BoltSize × BoltVisualScale; the sparks use the same value
            // and the spin check uses it as the thrown cog's radius.
            _lineThrownHolder.localScale = Vector3.one * (SpellConfig.BoltSize.Value * SpellConfig.BoltVisualScale.Value / 2f);
            _lineThrown = new CogVisual(_lineThrownHolder, "Cog");
            _lineThrown.SetElement(ec, c);
            var tSparks = new GameObject("ThrownSparks").transform;
            tSparks.SetParent(_lineup.transform, false);
            tSparks.position = _lineCentre;
            _lineSparks = BoltTrail.CogSparks(tSparks, ec, c, SpellConfig.BoltSize.Value * SpellConfig.BoltVisualScale.Value / 2f, false);
            logNote += ", thrown (" + _lineThrown.Describe() + ") middle";
            _lineStuckAt = _lineCentre + right * 1.9f;   // next to the thrown cog
            // The stuck cog is created without a host object (null first argument) at the fixed
            // spot to the right.
            _lineStuck = StuckCog.Create(null, _lineStuckAt, ec, c);
            logNote += _lineStuck != null ? ", stuck (full) right" : ", no stuck cog";
            return logNote;
        }
        catch (System.Exception e) { return "failed (" + e.Message + ")"; }
    }
    /// <summary>
    /// Kept so that the spin check can hide the vanilla copy and show it again; it is a child of
    /// _lineup and goes away with it.
    /// </summary>
    static GameObject _lineVanilla;

    /// Turns the lineup cogs every frame
    static void TickLineup()
    {
        // Called from Tick every unpaused frame; nothing happens without a lineup.
        if (_lineup == null) return;
        float t = Time.time;
        // Turns at BoltSpin degrees per second, in the negative direction, scaled by SpinScale
        // (0.15 during the spin check).
        _lineSpin = (_lineSpin - SpellConfig.BoltSpin.Value * Time.deltaTime * SpinScale) % 360f;
        if (_lineThrown != null && _lineThrownHolder != null)
        {
            // The holder is put back in the fixed Euler(90, 0, 0) pose each frame, so the cog
            // turns only by the spin angle passed to Tick.
            _lineThrownHolder.rotation = Quaternion.Euler(90f, 0f, 0f);
            _lineThrown.Tick(0f, t, _lineSpin, 1f);
            // The sparks follow the cog's current spin so they turn with it.
            BoltTrail.FollowSpin(_lineSparks, _lineThrown.Spin);
        }
        _lineStuck?.Update(1f, t, Time.deltaTime, _lineStuckAt);
    }

    /// Spin check for the lineup: each layer of the thrown and the stuck cog alone, captured six times 0.03 s apart against an empty background;
    /// the turn per step (SpinMath) is logged and compared with the body's.
    static readonly string[] SpinLayers = { "body", "cue", "core", "swirl", "sparks" };
    /// <summary>
    /// (cog, layer) pairs to measure: two cogs times five layers, so ten jobs, run in order by
    /// SpinCheckStep.
    /// </summary>
    static readonly List<(string, string)> SpinJobs = new();
    /// <summary>
    /// Median turn per step, in degrees, for each "cog.layer" key, read by SpinCheckEnd.
    /// </summary>
    static readonly Dictionary<string, float> SpinMeans = new();
    /// <summary>
    /// Steps and match scores of the job in progress; they are cleared at the start of each job.
    /// </summary>
    static readonly List<int> SpinSteps = new();
    static readonly List<float> SpinRs = new();

    static void SpinCheckBegin()
    {
        // Fills the job list and restarts at job 0, phase 0; step 215 starts it and step 217 then
        // calls SpinCheckStep after every wait.
        SpinJobs.Clear(); SpinMeans.Clear();
        foreach (string cog in new[] { "thrown", "stuck" }) foreach (string l in SpinLayers) SpinJobs.Add((cog, l));
        _spinJob = 0; _spinPhase = 0;
        // The lineup turns at 15 % of its speed, so the turn between captures 0.03 s apart stays
        // small.
        SpinScale = 0.15f;   // deliberately slow spin
        // HideHalos and the hidden vanilla copy keep other moving visuals out of the captures.
        HideHalos = true;
        if (_lineVanilla != null) _lineVanilla.SetActive(false);
        ModLog.Info("Visual self-test: spin check: each layer of the thrown and the stuck cog alone, 6 frames 0.03 s apart at 15 % spin.");
    }
    /// <summary>
    /// _spinPhase 0 takes the background; phases 1 to 6 take the measured captures of the current
    /// job.
    /// </summary>
    static int _spinJob, _spinPhase;
    /// <summary>
    /// Grayscale background capture of the current job, and the unwrapped ring from the previous
    /// capture.
    /// </summary>
    static float[] _spinBg, _spinPrev;

    /// <summary>
    /// Returns false while jobs remain; it returns SpinCheckEnd's true once the jobs run out or a
    /// cog is missing.
    /// </summary>
    static bool SpinCheckStep(float real)
    {
        if (_lineThrown == null || _lineStuck == null || _spinJob >= SpinJobs.Count) return SpinCheckEnd();
        var (cog, layer) = SpinJobs[_spinJob];
        bool thrown = cog == "thrown";
        CogVisual mine = thrown ? _lineThrown : _lineStuck.Visual;
        CogVisual other = thrown ? _lineStuck.Visual : _lineThrown;
        GameObject sparks = thrown ? _lineSparks : _lineStuck.SparksObject;
        GameObject otherSparks = thrown ? _lineStuck.SparksObject : _lineSparks;
        Vector3 center = thrown ? _lineCentre : _lineStuck.Centre;
        // Radius in world units: half of BoltSize × BoltVisualScale for the thrown cog, the stuck
        // cog's own radius otherwise.
        float wr = thrown ? SpellConfig.BoltSize.Value * SpellConfig.BoltVisualScale.Value / 2f : _lineStuck.Radius;
        // Band of the ring sampled for each layer, as fractions of the cog radius. The body uses
        // 0.25-1.02, and anything not named (the sparks) uses 0.95-1.7.
        var (minR, maxR) = layer switch { "body" => (0.25f, 1.02f), "cue" => (0.68f, 0.9f), "core" => (0.15f, 0.66f), "swirl" => (1.08f, 1.4f), _ => (0.95f, 1.7f) };
        // The other cog and its sparks are hidden in every phase, so each capture holds one layer
        // of one cog.
        other.ShowOnly("none");
        if (otherSparks != null) otherSparks.SetActive(false);
        if (_spinPhase == 0)
        {
            mine.ShowOnly("none");
            if (sparks != null) sparks.SetActive(false);
            // The background is taken with everything of this cog hidden; its name is null and
            // only its gray values are kept.
            _spinBg = DebugCapture.CloseUpGray(_dir, null, center, wr * 1.5f)?.Item1;
            _spinPrev = null; SpinSteps.Clear(); SpinRs.Clear();
            // The sparks job shows no cog layer and only turns the sparks object on.
            mine.ShowOnly(layer == "sparks" ? "none" : layer);
            if (layer == "swirl") mine.DebugSwirlBoost(2f);
            if (sparks != null) sparks.SetActive(layer == "sparks");
            // A 0.15 s pause lets the newly shown layer settle before the first measured capture.
            _spinPhase = 1; _waitUntil = real + 0.15f;      // let the layer settle before the first capture
            return false;
        }
        // The capture index in the name is the phase minus one, 0 to 5.
        var raw = DebugCapture.CloseUpGray(_dir, $"spin_{cog}_{layer}_{_spinPhase - 1}", center, wr * 1.5f);
        // Captures whose pixel count differs from the background's are left out, so that phase
        // adds no step.
        if (raw.HasValue && _spinBg != null && _spinBg.Length == raw.Value.Item1.Length)
        {
            var delta = new float[raw.Value.Item1.Length];
            // Subtracting the background leaves only the shown layer in the image.
            for (int k = 0; k < delta.Length; k++) delta[k] = raw.Value.Item1[k] - _spinBg[k];
            float screenR = wr * raw.Value.Item4;
            // Inner radius is never below 0.2 of the screen radius.
            float innerR = screenR * UnityEngine.Mathf.Max(0.2f, raw.Value.Item5);
            // Unwraps the difference image around the image centre into an angle profile over the
            // layer's band; the 360 here matches the 360 passed to BestShift.
            float[] cur = SpinMath.Unwrap(delta, raw.Value.Item2, raw.Value.Item3, raw.Value.Item2 / 2f, raw.Value.Item3 / 2f, screenR, innerR, minR, maxR, 360, 8);
            // Each pair of consecutive profiles gives one step and score, so six captures give up
            // to five steps.
            if (_spinPrev != null) { var (step, score) = SpinMath.BestShift(_spinPrev, cur, 360, 35); SpinSteps.Add(step); SpinRs.Add(score); }
            _spinPrev = cur;
        }
        // After the sixth capture the median step is stored (steps 3, 4, 6, 7 give 5; steps 4, 5,
        // 5, 6, 7 give 5). The swirl boost is reset, the next job is started and a 0.05 s gap is
        // allowed.
        if (++_spinPhase > 6) { var s = new List<int>(SpinSteps); s.Sort(); float med = s.Count == 0 ? 0 : (s.Count % 2 == 1 ? s[s.Count / 2] : 0.5f * (s[s.Count / 2 - 1] + s[s.Count / 2])); SpinMeans[cog + "." + layer] = med; ModLog.Info(FormattableString.Invariant($"Visual self-test: spin check {cog} {layer}: steps {string.Join(", ", SpinSteps)} deg (counter-clockwise +), r {string.Join(", ", SpinRs.ConvertAll(r => r.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))}; median {med:0.0} deg/step.")); if (layer == "swirl") mine.DebugSwirlBoost(1f); _spinJob++; _spinPhase = 0; _waitUntil = real + 0.05f; }
        else _waitUntil = real + 0.03f;
        return false;
    }

    /// <summary>
    /// Builds the verdict, puts the lineup back to normal and returns true, so step 217 returns to
    /// step 215.
    /// </summary>
    static bool SpinCheckEnd()
    {
        var lines = new List<string>();
        bool pass = true;
        foreach (string cog in new[] { "thrown", "stuck" })
        {
            // A cog without a body median has nothing to compare against and is left out of the
            // verdict.
            if (!SpinMeans.TryGetValue(cog + ".body", out float body)) continue;
            foreach (string layer in new[] { "cue", "core", "swirl", "sparks" })
                if (SpinMeans.TryGetValue(cog + "." + layer, out float m))
                {
                    // Each layer's median is compared with the body's using a tolerance of 1.5.
                    string v = SpinMath.Verdict(body, m, 1.5f);
                    // Only the cue can fail the check; the other layers are logged marked
                    // "(info)".
                    bool load = layer == "cue";   // only the cue decides; the other layers are for information
                    if (load && v != "PASS") pass = false;
                    lines.Add(FormattableString.Invariant($"{cog} {layer} {v}{(load ? "" : " (info)")} ({m:0.0} vs body {body:0.0})"));
                }
        }
        if (SpinMeans.TryGetValue("thrown.body", out float tb) && SpinMeans.TryGetValue("stuck.body", out float sb))
        {
            // Both bodies must turn with the same sign and by at least 1.5 degrees per step; a
            // still body counts as a failure too.
            bool sameWay = System.Math.Sign(tb) == System.Math.Sign(sb) && System.Math.Abs(tb) >= 1.5f && System.Math.Abs(sb) >= 1.5f;
            if (!sameWay) pass = false;
            lines.Insert(0, FormattableString.Invariant($"bodies {(sameWay ? "same way" : "OPPOSITE")} (thrown {tb:0.0}, stuck {sb:0.0})"));
        }
        ModLog.Info($"Visual self-test: spin check {(pass ? "PASS" : "FAIL")}: {string.Join("; ", lines)}.");
        // Restores normal spin, halos, every layer, both spark objects and the vanilla copy,
        // whatever the verdict.
        SpinScale = 1f;
        HideHalos = false;
        _lineThrown?.ShowOnly(null);
        _lineStuck?.Visual.ShowOnly(null);
        if (_lineSparks != null) _lineSparks.SetActive(true);
        if (_lineStuck?.SparksObject is GameObject so) so.SetActive(true);
        if (_lineVanilla != null) _lineVanilla.SetActive(true);
        return true;
    }

    static void ClearLineup()
    {
        // Both cogs are released through their own calls before the root object is destroyed.
        _lineThrown?.Destroy(); _lineThrown = null;
        _lineStuck?.Vanish(); _lineStuck = null;
        if (_lineup != null) UnityEngine.Object.Destroy(_lineup);
        _lineup = null;
    }

    /// The vanilla Sawblade (right) and Magic Missile (left) beside Horatio for comparison. Returns the shown parts.
    static string ShowVanillaPair()
    {
        try
        {
            // Replaces any earlier reference display.
            if (_ref != null) UnityEngine.Object.Destroy(_ref);
            NetworkObject player = Horatios.LocalHoratio != null ? Horatios.LocalHoratio.currentGameplayPlayer : null;
            if (player == null) return "no Horatio";
            _ref = new GameObject("HourglassMage_SelfTestVanillaPair");
            Vector3 p = player.transform.position;
            string note = "";
            // The Sawblade goes 1.6 units to the player's right and the Magic Missile 1.6 to the
            // left, both 1.2 up, in their default element.
            foreach (var (id, side) in new[] { (SpellType.Sawblade, 1.6f), (SpellType.MagicMissile, -1.6f) })   // Default element: the Sawblade and the Orb
            {
                var src = CharacterInfoDisplay.GetSpellData(id)?.Configuration?.PrefabContainer?.DefaultPrefab;
                // A spell without a reachable default prefab is skipped and left out of the note.
                if (src == null) continue;
                Transform visual = null;
                for (int i = 0; i < src.transform.childCount; i++)
                    if (src.transform.GetChild(i).name.StartsWith("Visual")) visual = src.transform.GetChild(i);
                GameObject orb = UnityEngine.Object.Instantiate((visual ?? src.transform).gameObject, _ref.transform, false);
                foreach (var mb in orb.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.Destroy(mb);   // dry subtree: no flight, no damage, no owner bookkeeping
                orb.transform.position = p + player.transform.right * side + Vector3.up * 1.2f;
                orb.SetActive(true);
                note += $"{id} '{src.name}'{(visual != null ? "/" + visual.name : "")} ";
            }
            // With neither prefab reachable, the note says so instead of being empty.
            return note.Length > 0 ? note.Trim() : "no vanilla prefabs reachable";
        }
        catch (System.Exception e) { return "failed (" + e.Message + ")"; }
    }

    /// The vanilla Orb's glow meshes of one element beside Horatio
    static void ShowVanillaGlow(int element)
    {
        try
        {
            // Replaces any earlier reference display; nothing new appears when the player or the
            // prefab is missing.
            if (_ref != null) UnityEngine.Object.Destroy(_ref);
            NetworkObject player = Horatios.LocalHoratio != null ? Horatios.LocalHoratio.currentGameplayPlayer : null;
            SpellPrefabContainer orbs = CharacterInfoDisplay.GetSpellData(SpellType.MagicMissile)?.Configuration?.PrefabContainer;
            GameObject src = orbs?.GetPrefab((ElementType)element);
            if (player == null || src == null) return;
            _ref = new GameObject("HourglassMage_SelfTestVanillaOrb");
            _ref.transform.position = player.transform.position + player.transform.right * 1.5f + Vector3.up * 1.5f;
            // Only renderers on objects named "Glow" are copied, as fresh objects sharing the
            // prefab's mesh and material at 1.2 scale.
            foreach (MeshRenderer r in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || r.gameObject.name != "Glow") continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null) continue;
                var glow = new GameObject("Glow");
                glow.transform.SetParent(_ref.transform, false);
                glow.transform.localScale = Vector3.one * 1.2f;
                glow.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                glow.AddComponent<MeshRenderer>().sharedMaterial = r.sharedMaterial;
            }
            // The name comes from Names[_el]; step 8 passes Elements[_el], so the two match.
            ModLog.Info($"Visual self-test: vanilla Orb glow for {Names[_el]} shown beside Horatio ('{src.name}').");
        }
        catch (System.Exception e) { ModLog.Info("Visual self-test: vanilla Orb glow failed: " + e.Message); }
    }

    /// Logs what an element looks like and which effects it brings
    static void LogCombo(int v, string name)
    {
        ElementColors c = ElementColorsGame.For((ElementType)v);
        (int, int)? split = ElementLook.Split(v);
        // Ricochet is reported when either half of the split element is 3, and Dark when either
        // half is 15; an element that doesn't split reports neither.
        bool ricochet = split is { } s1 && (s1.Item1 == 3 || s1.Item2 == 3);
        bool dark = split is { } s2 && (s2.Item1 == 15 || s2.Item2 == 15);
        // Element 0 has no effect, ids up to 100 name the game's own effect type, and larger ids
        // belong to the Elements mod.
        string effect = v == 0 ? "none" : v <= 100 ? $"{(ElementType)v}Effect" : "the Elements mod's (Execute patch)";
        ModLog.Info($"Visual self-test: element {name} ({v}): field {c.Base}, swirl {c.Swirl1.Normalized(1f)}, sparks {c.Spark.Normalized(1f)}, "
            + $"halo {c.Base}, trail {(split.HasValue || v == 0 ? "vanilla Sawblade " + name : "Sawblade Default tinted " + c.Name)}; "
            + $"effect on cog hit / dot / pop: {effect}; per-tick ricochet {(ricochet ? "yes" : "no")}; "
            + $"Dark corruption recording {(dark ? (SpellConfig.DarkRecordsCorruptedDamage.Value ? "yes" : "yes when the toggle is on") : "n/a")}.");
    }

    /// Seconds since the local Last Grain bubble opened (0 while none is active)
    static float GrainAge(float now)
    {
        // Age is measured on the game clock (the caller passes Time.time). Before the bubble opens
        // and after it closes it reads 0, so waits on it need their own time limits.
        LastGrainState s = LastGrainSystem.LocalState;
        if (s == null || s.State != GrainState.Active) return 0f;
        return now - s.StateStart;
    }

    /// True when the Test Kit is loaded and raises enemy health (then Chain and Haste are skipped)
    static bool TestKitBlocks(out string why)
    {
        // Blocks only when the Test Kit assembly is loaded, its config file exists, the kit is
        // enabled and it raises enemy health.
        why = "";
        try
        {
            bool loaded = false;
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == "SpellBrigadeTestKit") loaded = true;
            // Reads the kit's config file directly, without needing its types.
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.zalrifen.spellbrigadetestkit.cfg");
            if (!loaded || !System.IO.File.Exists(path)) return false;
            string section = "";
            bool enabled = true, horde = false;
            float hordeHealth = 1f, enemyHealth = 1f;
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Tracks the current [section], so that the Enabled and HealthMultiplier keys are
                // told apart by section.
                if (line.StartsWith("[")) section = line;
                if (line.StartsWith("#") || !line.Contains("=")) continue;
                // Splits at the first '=' only, so a value may itself contain '='.
                string[] kv = line.Split('=', 2);
                string key = kv[0].Trim();
                string value = kv[1].Trim();
                if (section == "[General]" && key == "Enabled") enabled = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (section == "[Horde]" && key == "Enabled") horde = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                // An unparsable multiplier is left at 1 and doesn't block.
                if (section == "[Horde]" && key == "HealthMultiplier") float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hordeHealth);
                if (section == "[Enemies]" && key == "HealthMultiplier") float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out enemyHealth);
            }
            if (!enabled) return false;
            // The 1.01 threshold lets a stored 1.0 pass. The horde multiplier counts only with the
            // horde on, so horde off at 3x with enemies at 1x doesn't block.
            if ((horde && hordeHealth > 1.01f) || enemyHealth > 1.01f)
            {
                why = FormattableString.Invariant($"the Test Kit is on (horde {(horde ? "on" : "off")} at {hordeHealth:0.#}x health, enemies at {enemyHealth:0.#}x)");
                return true;
            }
        }
        catch (System.Exception e) { ModLog.Info("Visual self-test: couldn't read the Test Kit's settings (" + e.Message + ")."); }
        return false;
    }

    static void LogFrames(string what)
    {
        // Nothing collected: no log line.
        if (Frames.Count == 0) return;
        float max = 0f, total = 0f;
        foreach (float f in Frames) { total += f; if (f > max) max = f; }
        var sorted = new List<float>(Frames);
        sorted.Sort();
        // 99th percentile index = min(count − 1, floor(count × 0.99)); with 180 frames that is
        // index 178 of the sorted list.
        float p99 = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.99f))];
        ModLog.Info(FormattableString.Invariant($"Visual self-test: frame times {what}: {Frames.Count} frames, average {total / Frames.Count:0.0} ms, 99th percentile {p99:0.0} ms, max {max:0.0} ms."));
    }

    static void StartProjectileCheck()
    {
        // Clears both sample sets and turns on the probe for the Last Grain bubble;
        // EndProjectileCheck turns it off and logs.
        ProjectilePatches.Normal.Clear();
        ProjectilePatches.Homing.Clear();
        ProjectilePatches.Probe = true;
    }

    static void EndProjectileCheck()
    {
        // Runs only while the probe is on, so a second call logs nothing.
        if (!ProjectilePatches.Probe) return;
        ProjectilePatches.Probe = false;
        float k = LastGrainSystem.SpeedMultiplier;
        ModLog.Info("Visual self-test: projectile slow (normal): " + Describe(ProjectilePatches.Normal, k) + ".");
        ModLog.Info("Visual self-test: projectile slow (homing): " + Describe(ProjectilePatches.Homing, k) + ".");
    }

    static string Describe(SpeedSamples s, float k)
    {
        // No sample inside the open dial gives SKIP rather than a verdict.
        if (s.Inside == 0) return FormattableString.Invariant($"SKIP: no such projectile inside the open dial ({s.Outside} sample(s) outside)");
        // When nothing flew outside the dial, the outside figure is a reference value and is
        // labelled so.
        string outside = s.OutsideIsReference ? FormattableString.Invariant($"{s.OutsideAverage:0.###} without the dial (none flew outside it)") : FormattableString.Invariant($"{s.OutsideAverage:0.###} outside ({s.Outside} samples)");
        return FormattableString.Invariant($"{s.Verdict}: factor {s.InsideAverage:0.###} inside ({s.Inside} samples) vs {outside}; dial setting {k:0.###}");
    }

    static void StartBannerCheck() { Banner.Start(Time.unscaledTime); }

    static void TickChecks()
    {
        // Logs the result once the banner check is done, stating whether BannerGui ever switched
        // on after the grant.
        if (!Banner.Running) return;
        Banner.Observe(Time.unscaledTime, BannerSwitch.IsOn, WoundUpgrades.LastSayAt);
        if (!Banner.Done) return;
        ModLog.Info(Banner.SawOn
            ? FormattableString.Invariant($"Visual self-test: Ctrl+1 banner: {Banner.Verdict}: BannerGui on after the grant, off {Banner.OffAfter:0.00} s after the last message (expected 3 s).")
            : "Visual self-test: Ctrl+1 banner: " + Banner.Verdict + ": BannerGui never switched on after the grant.");
    }

    /// A run that never finishes must not keep the self-test on: after the configured minutes (off with 0) it switches itself back off and quits the game
    public static void Watchdog(float real)
    {
        // Independent of Run, so it fires even when a step waits forever.
        if (_done || !ModConfig.VisualSelfTest.Value) return;
        int minutes = ModConfig.SelfTestWatchdogMinutes.Value;
        // 0 or less turns it off; for example 20 minutes fires once real passes 1200.
        if (minutes <= 0 || real <= minutes * 60f) return;
        // Sets _done and switches the setting off before quitting, so the next start doesn't run
        // the test again.
        _done = true;
        ModConfig.VisualSelfTest.Value = false;
        ModLog.Warn($"Visual self-test: watchdog: not done after {minutes} min (step {_step}); Debug.VisualSelfTest switched off; quitting.");
        SelfTestAutoRun.RestoreAndQuit();
    }

    /// Every frame: waits until a run with enemies is going, then drives the steps (held while the game is paused or the level-up effect shows)
    public static void Tick(float real)
    {
        // Also runs before the start while conditions are checked; _done or the setting off stops
        // everything.
        if (_done || !ModConfig.VisualSelfTest.Value) return;
        // Frames right after a capture are left out, so the stall a capture causes doesn't count
        // in the frame statistics.
        if (_recording && Time.frameCount - DebugCapture.LastShotFrame > 1) Frames.Add(Time.unscaledDeltaTime * 1000f);
        if (!_started)
        {
            // A Soak as another character only needs this instance to be the server; otherwise the
            // wound host with a local Horatio is required.
            bool soakAsOther = ModConfig.SelfTestCharacter.Value >= 0 && ModConfig.SelfTestScope.Value == SelfTestScopeMode.Soak;
            bool inRun = (soakAsOther ? IsServer() : WoundSystem.IsHost && Horatios.LocalHoratio != null) && Enemy.AllEnemies != null && Enemy.AllEnemies.Count > 0;
            if (!inRun) { _inRunSince = -1f; return; }
            if (_inRunSince < 0f) _inRunSince = real;
            // The run must hold for 6 s of real time before the first step.
            if (real - _inRunSince < 6f) return;
            _started = true;
            _t0 = real;
            _t0Game = Time.time;
            // Captures go into a folder named after the local start time.
            _dir = $"selftest_{DateTime.Now:yyyyMMdd_HHmmss}";
            ModLog.Step("Visual self-test: start (captures in HourglassCaptures\\" + _dir + ").");
            var skins = new List<string>();
            foreach (SkinInfo skin in Skins.All)
                if (!ReferenceEquals(skin, Skins.Sandglass)) skins.Add($"{skin.Key} {skin.SkinId} {(ModConfig.SkinEnabled(skin.SkinId) ? "on" : "off")}");
            ModLog.Info($"Visual self-test: skins: {string.Join(", ", skins)}; registered with the character: {(CharacterSetup.BuiltSkins.Length > 0 ? CharacterSetup.BuiltSkins : "none yet")}.");
            try
            {
                PlayerStats stats = Horatios.LocalHoratio?.stats;
                if (stats != null)
                    ModLog.Info($"Visual self-test: Horatio's {ModConfig.PassiveStat.Value} in the run: {stats.GetCharacterValue(ModConfig.PassiveStat.Value):0.##} (passive {ModConfig.PassiveValue.Value:+0.##;-0.##}).");
            }
            catch (System.Exception e) { ModLog.Info("Visual self-test: couldn't read the passive stat (" + e.Message + ")."); }
        }
        // Real time since the previous Tick, used to push the timers forward while the game is
        // held.
        float dt = _lastReal > 0f ? real - _lastReal : 0f;
        _lastReal = real;
        // Held when the time scale is near zero or the level-up effect is visibly out.
        if (Time.timeScale < 0.01f || LevelUpShowing(real))
        {
            if (Time.timeScale < 0.01f && _pausedSince < 0f) _pausedSince = real;
            // Both timers move forward by the held time, so a 3 s wait interrupted by a 10 s pause
            // still waits 3 s of play.
            _waitUntil += dt;
            _deadline += dt;
            if (!_pauseLogged) { _pauseLogged = true; ModLog.Info("Visual self-test: the game is paused (a level-up?); waiting with the shots."); }
            return;
        }
        _pausedSince = -1f;
        // The Test Kit verdict is logged once, at the first unpaused frame after the start.
        if (!_kitLogged)
        {
            _kitLogged = true;
            ModLog.Info(TestKitBlocks(out string why) ? "Visual self-test: " + why + "; Chain and Haste will be skipped." : "Visual self-test: no Test Kit health change; Chain and Haste will run.");
        }
        // The lineup turns and the banner check is fed every unpaused frame, whatever Run does.
        TickLineup();
        TickChecks();
        try { Run(real); }
        catch (System.Exception e)
        {
            // A step that throws is logged and the next step number follows after 1 s; if that
            // number has no case, the default case ends the test.
            ModLog.Warn($"Visual self-test: step {_step} failed: {e}");
            _step++;
            _waitUntil = real + 1f;
        }
    }

    /// <summary>
    /// Full-screen capture into this test's folder.
    /// </summary>
    static void Shot(string tag) { DebugCapture.ShootInto(_dir, tag); }

    /// <summary>
    /// Capture that includes the UI, used for the icon captures.
    /// </summary>
    static void IconShot(string tag) { DebugCapture.ShootUi(_dir, tag); }

    /// True once this run has started the self-test
    public static bool Started => _started;

    /// <summary>
    /// Moves to the numerically next case and sets the wait.
    /// </summary>
    static void Next(float real, float wait) { _step++; _waitUntil = real + wait; }

    /// The steps: 0-27 the main pass, 100 TickProcs, 200 WoundOnly, 300 Soak (with matrix, release check, icon and burst captures), 999 done
    static void Run(float real)
    {
        // Runs every frame of step 301 ahead of the wait gate, so other enemies are despawned
        // throughout the final Soak wait.
        if (_step == 301 && ModConfig.SelfTestSingleTarget.Value) KeepOneEnemy();
        // Also ahead of the wait gate: during the matrix a long capture with counts is taken every
        // 5 s while the 30 s windows run.
        if (_step == 310 && ModConfig.SelfTestBurstCaptures.Value && real >= _nextLongShot)
        {
            _nextLongShot = real + 5f;
            var (split, flying, orb) = ProjectileLook.DebugCounts();
            ModLog.Info($"Visual self-test: long capture {_longShot}: {flying} bolt(s) of ours flying, {split} split, {orb} still showing the Orb; shrunk bolts' cogs hidden {ProjectileLook.TinyHidden}, cog guard hits {CogHitGuard.Hits}, pop shakes {WoundSystem.PopShakes.Allowed}/{WoundSystem.PopShakes.Skipped} skipped.");
            Shot($"long_{_longShot++:000}");
        }
        if (real < _waitUntil) return;
        float now = Time.time;
        // The scope jumps only apply while the step is below the block's start, so later steps in
        // the block are not reset.
        if (ModConfig.SelfTestScope.Value == SelfTestScopeMode.TickProcs && _step < 100) _step = 100;
        if (ModConfig.SelfTestScope.Value == SelfTestScopeMode.WoundOnly && _step < 200) _step = 200;
        if (ModConfig.SelfTestScope.Value == SelfTestScopeMode.Soak && _step < 300) _step = 300;
        switch (_step)
        {
            // scope WoundOnly: cogs at 0 / 50 / 100 %, the flicker, bolts, the vanilla comparison, the lineup, arcs and the structure
            case 200:
                // WoundOnly begins by running VariantDetailsGuard.Check.
                VariantDetailsGuard.Check();
                _el = 0;
                ModLog.Info("Visual self-test: scope WoundOnly: cogs at 0 / 50 / 100 % for ten elements, then the flicker.");
                Next(real, 1.5f);
                break;
            case 201:
                // All wound elements done: on to the flicker.
                if (_el >= WoundElements.Length) { _step = 203; return; }
                WoundSystem.DebugClearWounds();
                DebugElement = WoundElements[_el];
                DebugFill = null;
                // Three wounds with ticks at 0, half and the maximum, shown as the 0 / 50 / 100 %
                // cogs.
                WoundSystem.DebugWoundVisible(now, 3);
                WoundSystem.DebugSetTicks(new[] { 0, WoundSystem.MaxTicks / 2, WoundSystem.MaxTicks });
                // The first element also goes through 219 for a close-up 0.08 s after the wounds
                // appear, then 0.6 s more; the others wait 0.7 s.
                _step = _el == 0 ? 219 : 202;
                _waitUntil = real + (_el == 0 ? 0.08f : 0.7f);
                // Step 202 waits for a cog for up to 3 s.
                _deadline = real + 3f;
                break;
            case 219:
            {
                var burst = WoundSystem.DebugFullestCog();
                // Close-up at three times the fullest cog's size, to catch its appearance burst.
                if (burst.HasValue) DebugCapture.CloseUp(_dir, "stick_burst_0.08s", burst.Value.Item1, burst.Value.Item2 * 3f);
                ModLog.Info("Visual self-test: stick burst close-up " + (burst.HasValue ? "taken" : "skipped (no cog yet)") + ".");
                _step = 202;
                _waitUntil = real + 0.6f;
                break;
            }
            case 202:
            {
                // Polls every 0.1 s until a cog exists or the 3 s limit passes; after that the
                // shots are taken anyway.
                if (!WoundSystem.DebugFullestCog().HasValue && real < _deadline) { _waitUntil = real + 0.1f; return; }
                Shot("woundonly_" + WoundNames[_el]);
                var cog = WoundSystem.DebugFullestCog();
                bool close = cog.HasValue && DebugCapture.CloseUp(_dir, "closeup_" + WoundNames[_el], cog.Value.Item1, cog.Value.Item2 * 1.8f);
                ModLog.Info($"Visual self-test: WoundOnly {WoundNames[_el]} ({WoundElements[_el]}): cogs at 0 / 50 / 100 %{(close ? ", close-up of the full cog" : ", no close-up")}.");
                _el++;
                _step = 201;
                _waitUntil = real + 0.1f;
                break;
            }
            case 203:
                WoundSystem.DebugClearWounds();
                // Lightning (3) with one full wound, for the flicker frames.
                DebugElement = 3;
                WoundSystem.DebugWoundVisible(now, 1);
                WoundSystem.DebugSetTicks(new[] { WoundSystem.MaxTicks });
                _flick = 0;
                _step = 205;
                _waitUntil = real + 0.7f;
                break;
            case 205:
                // The cogs are parked 0.7 s after the wound, then four frames are taken 0.1 s
                // apart.
                ParkCogs = true;
                _step = 204;
                _waitUntil = real + 0.15f;
                break;
            case 204:
            {
                Shot($"woundonly_flicker_{_flick}");
                var cog = WoundSystem.DebugFullestCog();
                if (cog.HasValue) DebugCapture.CloseUp(_dir, $"flicker_close_{_flick}", cog.Value.Item1, cog.Value.Item2 * 1.8f);
                _flick++;
                _waitUntil = real + 0.1f;
                if (_flick >= 4)
                {
                    // After the fourth frame, parking ends, the wounds are cleared and the bolts
                    // begin.
                    ParkCogs = false;
                    WoundSystem.DebugClearWounds();
                    DebugElement = null;
                    _el = 0;
                    _step = 210;
                }
                break;
            }
            case 210:
                // All bolt elements done: on to the vanilla comparison.
                if (_el >= BoltElements.Length) { DebugElement = null; _step = 212; return; }
                DebugElement = BoltElements[_el];
                _deadline = real + 6f;
                _step = 211;
                break;
            case 211:
            {
                Transform bolt = ProjectileLook.BoltOf(BoltElements[_el], 0.02f, 0.6f);
                // The shot is taken when a matching bolt is found or after 6 s; the close-up needs
                // the bolt.
                if (bolt != null || real > _deadline)
                {
                    Shot("boltcore_" + BoltNames[_el]);
                    if (bolt != null) DebugCapture.CloseUp(_dir, "boltclose_" + BoltNames[_el], bolt.position, SpellConfig.BoltSize.Value * 1.4f);
                    else ModLog.Info("Visual self-test: no " + BoltNames[_el] + " bolt in flight within 6 s.");
                    _el++;
                    _step = 210;
                    _waitUntil = real + 0.1f;
                }
                break;
            }
            case 212:
                ModLog.Info("Visual self-test: vanilla comparison (Sawblade right, Magic Missile = Orb left): " + ShowVanillaPair() + ".");
                _step = 213;
                _waitUntil = real + 0.6f;
                break;
            case 213:
                Shot("vanilla_sawblade_orb");
                // The reference pair is removed right after its shot.
                if (_ref != null) UnityEngine.Object.Destroy(_ref);
                _el = 0;
                DebugElement = null;
                _step = 214;
                break;
            case 214:
                // All lineup elements done: the lineup is removed and the arcs begin.
                if (_el >= LineupElements.Length) { ClearLineup(); _step = 230; return; }
                ModLog.Info($"Visual self-test: side by side ({LineupNames[_el]}): {ShowLineup(LineupElements[_el])}.");
                _step = 215;
                // Waits 1 s so the new lineup can settle.
                _waitUntil = real + 1f;
                break;
            case 215:
                // Three close-ups: the whole lineup, the two cogs of this mod, and the stuck cog
                // alone, each at a smaller radius.
                if (_lineup != null) DebugCapture.CloseUp(_dir, "lineup_" + LineupNames[_el], _lineCentre, 1.7f);
                if (_lineup != null) DebugCapture.CloseUp(_dir, "lineup_ours_" + LineupNames[_el], (_lineCentre + _lineStuckAt) / 2f, 0.85f);
                if (_lineup != null) DebugCapture.CloseUp(_dir, "lineup_stuck_" + LineupNames[_el], _lineStuckAt, 0.62f);
                // First time at Lightning (3): the spin check runs and then comes back to this
                // step, which leads to the flicker.
                if (LineupElements[_el] == 3 && _lineup != null && !_spinDone)   // Lightning: the spin check first, then the flicker
                {
                    _spinDone = true;
                    SpinCheckBegin();
                    _step = 217;
                    _waitUntil = real + 0.3f;
                    return;
                }
                // Second time at Lightning: six stuck-cog frames 0.12 s apart, then the next
                // element.
                if (LineupElements[_el] == 3 && _lineup != null)
                {
                    _flick = 0;
                    _step = 216;
                    _waitUntil = real + 0.12f;
                    return;
                }
                _el++;
                _step = 214;
                _waitUntil = real + 0.1f;
                break;
            case 217:
                // Returns here 0.3 s after the spin check ends, so the lineup is captured again
                // with all layers shown.
                if (SpinCheckStep(real)) { _step = 215; _waitUntil = real + 0.3f; }
                break;
            case 216:
                DebugCapture.CloseUp(_dir, $"lineflicker_{_flick}", _lineStuckAt, 0.62f);
                _flick++;
                _waitUntil = real + 0.12f;
                if (_flick >= 6) { _el++; _step = 214; }
                break;
            case 230:
                WoundSystem.DebugClearWounds();
                // Lightning with Chain: first the bolt streak, then the cog arcs, then the
                // bounces.
                WoundUpgrades.Grant(WoundVariants.Chain);
                DebugElement = 3;
                _flick = 0;
                _deadline = real + 6f;
                ModLog.Info($"Visual self-test: arcs and streak: Lightning with Chain (SoftTrail {SpellConfig.SoftTrail.Value}, LightningTickBounces {SpellConfig.LightningTickBounces.Value}, LightningArcEvery {SpellConfig.LightningArcEvery.Value}).");
                _step = 231;
                break;
            case 231:
            {
                // Up to three streak close-ups 0.07 s apart while a bolt is found, polling every
                // 0.03 s; 6 s at most.
                Transform streak = ProjectileLook.BoltOf(3, 0.05f, 0.6f);
                if (streak != null)
                {
                    DebugCapture.CloseUp(_dir, $"streak_{_flick}", streak.position, SpellConfig.BoltSize.Value * 3f);
                    _flick++;
                    _waitUntil = real + 0.07f;
                }
                else _waitUntil = real + 0.03f;
                if (_flick >= 3 || real > _deadline)
                {
                    // Three full wounds, then six close-ups of the tick arcs 0.25 s apart.
                    WoundSystem.DebugWoundVisible(now, 3);
                    WoundSystem.DebugSetTicks(new[] { WoundSystem.MaxTicks, WoundSystem.MaxTicks, WoundSystem.MaxTicks });
                    _flick = 0;
                    _step = 232;
                    _waitUntil = real + 0.8f;
                }
                break;
            }
            case 232:
            {
                var cog = WoundSystem.DebugFullestCog();
                if (cog.HasValue) DebugCapture.CloseUp(_dir, $"tickarc_{_flick}", cog.Value.Item1, 2.6f);
                _flick++;
                _waitUntil = real + 0.25f;
                if (_flick >= 6)
                {
                    _flick = 0;
                    // Bounces are counted from here on.
                    _bounceSeen = LastBounceAt;
                    _deadline = real + 6f;
                    _step = 233;
                }
                break;
            }
            case 233:
            {
                // _bounceSeen is not advanced, so after the first new bounce every poll 0.06 s
                // apart captures until five frames.
                if (LastBounceAt > _bounceSeen && _flick < 5)
                {
                    var cog = WoundSystem.DebugFullestCog();
                    Camera cam = Camera.main;
                    // Falls back to 8 units in front of the camera when no cog exists.
                    Vector3 at = cog.HasValue ? cog.Value.Item1 : cam != null ? cam.transform.position + cam.transform.forward * 8f : Vector3.zero;
                    DebugCapture.CloseUp(_dir, $"chainbounce_{_flick}", at, 3f);
                    Shot($"chainbounce_wide_{_flick}");
                    _flick++;
                    _waitUntil = real + 0.06f;
                    return;
                }
                if (_flick >= 5 || real > _deadline)
                {
                    ModLog.Info("Visual self-test: arcs and streak done (" + (_flick > 0 ? _flick + " bounce frames" : "no Chain bounce seen") + ").");
                    // Grant(-1) takes the upgrade off again before the structure check.
                    WoundUpgrades.Grant(-1);
                    WoundSystem.DebugClearWounds();
                    DebugElement = null;
                    _step = 240;
                    return;
                }
                _waitUntil = real + 0.03f;
                break;
            }
            case 240:
            {
                // A wound is put on a structure near the local player; its health is read now and
                // again after the wound's duration.
                var (structure, health, name) = WoundSystem.DebugWoundStructure(now, LocalPlayerPos());
                _structure = structure;
                _structureBefore = health;
                _structureName = name;
                ModLog.Info("Visual self-test: structure: " + (structure != null ? $"cog on '{name}' ({health:0} health)" : name) + ".");
                // No structure found: the test ends.
                if (structure == null) { _step = 999; return; }
                var cog = WoundSystem.DebugFullestCog();
                if (cog.HasValue) DebugCapture.CloseUp(_dir, "structure_cog", cog.Value.Item1, 1.4f);
                _step = 241;
                // Waits the wound duration plus 1.2 s so the whole wound has run.
                _waitUntil = real + SpellConfig.WoundDuration.Value + 1.2f;
                break;
            }
            case 241:
            {
                // A destroyed, inactive or emptied structure counts as broken, and broken passes.
                bool broken = _structure == null || _structure.WasCollected || !_structure.gameObject.activeInHierarchy || _structure.CurrentHealth <= 0f;
                float after = broken ? 0f : _structure.CurrentHealth;
                bool pass = broken || after < _structureBefore;
                ModLog.Info($"Visual self-test: structure check {(pass ? "PASS" : "FAIL")}: '{_structureName}' {_structureBefore:0} -> {(broken ? "broken" : after.ToString("0"))}.");
                _structure = null;
                _step = 999;
                break;
            }

            // scope Soak
            case 300:
            {
                // Adds one level every 0.6 s until the party reaches SelfTestStartLevel.
                if (ModConfig.SelfTestStartLevel.Value > 0 && WoundSystem.PartyLevel() < ModConfig.SelfTestStartLevel.Value) { AddLevel(); _waitUntil = real + 0.6f; return; }
                // Grants each integer id in the comma list; entries that aren't numbers are
                // ignored.
                foreach (string grant in ModConfig.SelfTestGrants.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(grant.Trim(), out int id)) WoundUpgrades.Grant(id);
                string character = ModConfig.SelfTestCharacter.Value < 0 ? "Horatio" : ModConfig.SelfTestCharacter.Value.ToString();
                ModLog.Info($"Visual self-test: scope Soak: 75 s from run time {Time.timeSinceLevelLoad:0} s at party level {WoundSystem.PartyLevel()} as character {character} (PopMinTicks {SpellConfig.PopMinTicks.Value}, Cooldown {SpellConfig.Cooldown.Value}, BoltDamageFactor {SpellConfig.BoltDamageFactor.Value}, DotFraction {SpellConfig.DotFraction.Value}).");
                KitListVariants();
                // Without '~' the variants are granted now; stepped variants are granted later,
                // after Control windows.
                if (!ModConfig.SelfTestVariants.Value.TrimStart().StartsWith("~")) KitGrantVariants();
                // The options are checked in order (matrix, release check, icon captures, burst
                // captures), and only the first one that is on runs; without any, the Soak is a
                // plain 75 s wait.
                if (ModConfig.SelfTestMatrix.Value) { KitHold(true); _el = 0; LevelFreezePatch.Frozen = true; _step = 310; return; }
                if (ModConfig.SelfTestReleaseCheck.Value) { _step = 350; _waitUntil = real + 2f; return; }
                if (ModConfig.SelfTestIconCaptures.Value) { _iconEl = 0; _step = 341; _waitUntil = real + 2f; return; }
                // Burst captures begin 20 s in and the Soak ends 75 s after this step.
                if (ModConfig.SelfTestBurstCaptures.Value) { _burstShot = 0; _soakEnd = real + 75f; _step = 330; _waitUntil = real + 20f; return; }
                _step = 301;
                _waitUntil = real + 75f;
                break;
            }
            case 350:
                // 6 s of Earth bolts come before the first bubble.
                KitForce("Earth");
                ModLog.Info("Visual self-test: release check: Earth on the spell; 6 s of Earth bolts (their cracks load the Elements mod's materials) before Last Grain.");
                _step = 351;
                _waitUntil = real + 6f;
                break;
            case 351:
                _lgRound++;
                _lgShots = 0;
                ModLog.Info($"Visual self-test: release check: Last Grain bubble {_lgRound} (spell {(_lgRound == 1 ? "Earth" : "Ice")}).");
                // Requests a Last Grain bubble.
                LastGrainSystem.DebugRequest = true;
                _step = 352;
                _waitUntil = real + 0.05f;
                break;
            case 352:
            {
                float age = GrainAge(now);
                // Close-ups at these bubble ages; the full screen is shot only at the second one
                // (1.5 s).
                float[] at = { 0.3f, 1.5f, 3f, 5f };
                NetworkObject player = Horatios.LocalHoratio?.currentGameplayPlayer;
                if (_lgShots < at.Length && age >= at[_lgShots] && player != null)
                {
                    string tag = FormattableString.Invariant($"release_lg{_lgRound}_{at[_lgShots]:0.0}s");
                    DebugCapture.CloseUp(_dir, tag + "_close", player.transform.position, LastGrainSystem.Radius * 1.15f);
                    if (_lgShots == 1) Shot(tag + "_screen");
                    _lgShots++;
                }
                bool active = LastGrainSystem.LocalState?.State == GrainState.Active;
                // Ends when all four close-ups are done and the bubble has closed, or 20 s after
                // this step's wait time, which this step doesn't move.
                if ((_lgShots >= at.Length && !active) || real > _waitUntil + 20f)
                {
                    ModLog.Info($"Visual self-test: release check: bubble {_lgRound}: {_lgShots} close-ups; {BrassDialVisual.TemplateInfo()}.");
                    // After round 1 the spell is forced to Ice and the bubble runs again 4 s
                    // later.
                    if (_lgRound < 2) { KitForce("Ice"); _step = 351; _waitUntil = real + 4f; return; }
                    if (ModConfig.SelfTestIconCaptures.Value) { _iconEl = 0; _step = 341; }
                    else _step = 360;
                    _waitUntil = real + 2f;
                }
                break;
            }
            case 360:
            {
                // God mode off so the hits can land; the save is reset so the first hit finds it
                // ready.
                _godWas = KitGod(false);
                CheatDeathHook.Save.Reset();
                PlayerHealthContainer health = Horatios.LocalHoratio?.currentGameplayPlayer?.GetComponent<GameplayPlayer>()?.HealthContainer?.TryCast<PlayerHealthContainer>();
                if (health == null)
                {
                    ModLog.Warn("Visual self-test: release check: cheat-death: no local Horatio health; skipped.");
                    KitGod(_godWas);
                    _step = 301;
                    return;
                }
                float before = health.CurrentHealth;
                // A hit of twice the current health: the cheat-death save must keep the player
                // alive.
                try { health.RemoveHealthOnOwner(before * 2f, new EnemyDamageInfo()); }
                catch (System.Exception e) { ModLog.Warn("Visual self-test: release check: cheat-death hit 1 threw " + e.Message + "."); }
                ModLog.Info(FormattableString.Invariant($"Visual self-test: release check: cheat-death hit 1 ({before * 2f:0} on {before:0}): health now {health.CurrentHealth:0}, saves {CheatDeathHook.Save.Saves}, ")
                    + FormattableString.Invariant($"save ready {CheatDeathHook.Save.Ready(now)}, Last Grain {LastGrainSystem.LocalState?.State}."));
                _step = 361;
                _waitUntil = real + 0.25f;
                break;
            }
            case 361:
            {
                NetworkObject player = Horatios.LocalHoratio?.currentGameplayPlayer;
                if (player != null) DebugCapture.CloseUp(_dir, "release_cheatdeath_saved", player.transform.position, LastGrainSystem.Radius * 1.15f);
                Shot("release_cheatdeath_saved_screen");
                ModLog.Info($"Visual self-test: release check: cheat-death after hit 1: Last Grain {LastGrainSystem.LocalState?.State}, immune {CheatDeathHook.Save.Immune(now)}, blocked so far {CheatDeathHook.Blocked}.");
                _step = 362;
                _waitUntil = real + 1.5f;
                break;
            }
            case 362:
            {
                PlayerHealthContainer health = Horatios.LocalHoratio?.currentGameplayPlayer?.GetComponent<GameplayPlayer>()?.HealthContainer?.TryCast<PlayerHealthContainer>();
                float left = health != null ? health.CurrentHealth : -1f;
                // A second deadly hit 1.5 s later, within the cooldown; Math.Max(left, 1) still
                // gives a hit of 2 when health reads 0.
                try { if (health != null) health.RemoveHealthOnOwner(Math.Max(left, 1f) * 2f, new EnemyDamageInfo()); }
                catch (System.Exception e) { ModLog.Warn("Visual self-test: release check: cheat-death hit 2 threw " + e.Message + "."); }
                ModLog.Info(FormattableString.Invariant($"Visual self-test: release check: cheat-death hit 2 ({Math.Max(left, 1f) * 2f:0} on {left:0}, within the cooldown): health now {(health != null ? health.CurrentHealth : -1f):0}, saves {CheatDeathHook.Save.Saves} (1 = the second hit went through)."));
                _step = 363;
                _waitUntil = real + 2.5f;
                break;
            }
            case 363:
                Shot("release_cheatdeath_second_hit");
                // Puts god mode back as it was before step 360.
                KitGod(_godWas);
                ModLog.Info($"Visual self-test: release check done (god mode back to {_godWas}).");
                _step = 301;
                _waitUntil = real + 2f;
                break;
            case 341:
            {
                // Every icon element done: on to the cheat-death hits when the release check is
                // on, else the end of the Soak.
                if (_iconEl >= IconElements.Length)
                {
                    ModLog.Info($"Visual self-test: icon captures done ({_iconShots} store captures).");
                    DebugElement = null;
                    _step = ModConfig.SelfTestReleaseCheck.Value ? 360 : 301;
                    _waitUntil = real + 5f;
                    return;
                }
                int icon = IconElements[_iconEl];
                DebugElement = icon;
                // The element is set for this mod and forced on the spell through the Test Kit, so
                // the HUD shows its icon.
                KitForce(KitName(icon));
                ModLog.Info("Visual self-test: icon captures with " + KitName(icon) + ".");
                _step = 342;
                _waitUntil = real + 2.5f;
                break;
            }
            case 342:
            {
                string iconName = KitName(IconElements[_iconEl]);
                IconShot("icon_hud_" + iconName);
                // The level-up store capture is queued for StoreWatch before the level is added.
                PendingShots.Enqueue("icon_levelup_" + iconName);
                AddLevel();
                _step = 343;
                _waitUntil = real + 3f;
                break;
            }
            case 343:
            case 344:
            {
                string iconName = KitName(IconElements[_iconEl]);
                try
                {
                    StoreManager store = NetworkSingleton<StoreManager>.Instance;
                    // Only at 343 is a red store offered, with its capture queued; StoreWatch
                    // takes the shot 1.3 s after the store opens.
                    if (_step == 343)
                    {
                        PendingShots.Enqueue("icon_redstore_" + iconName);
                        store.OfferStoreToAllPlayers(StoreType.Red);
                    }
                }
                catch (System.Exception e) { ModLog.Warn("Visual self-test: couldn't open a store for the icon captures (" + e.Message + ")."); }
                _step = 345;
                _waitUntil = real + 4f;
                break;
            }
            case 345:
                _iconEl++;
                _step = 341;
                _waitUntil = real + 1f;
                break;
            case 330:
            {
                var (split, flying, orb) = ProjectileLook.DebugCounts();
                ModLog.Info($"Visual self-test: burst capture {_burstShot}: {flying} bolt(s) of ours flying, {split} split, {orb} still showing the Orb; pop shakes {WoundSystem.PopShakes.Allowed} shown, {WoundSystem.PopShakes.Skipped} skipped; split bolts dressed {ProjectileLook.SplitCogs}, pooled restored {ProjectileLook.Restored}; shrunk bolts' cogs hidden {ProjectileLook.TinyHidden}, cog guard hits {CogHitGuard.Hits}.");
                Shot($"burst_{_burstShot:00}");
                // Close-up of a split bolt on shots 1, 5, 9 and 13.
                if (_burstShot % 4 == 1)
                {
                    Transform splitBolt = ProjectileLook.DebugSplitBolt();
                    if (splitBolt != null) DebugCapture.CloseUp(_dir, $"splitbolt_{_burstShot:00}", splitBolt.position, SpellConfig.BoltSize.Value * 1.6f);
                }
                // After 16 shots 0.25 s apart, step 301 waits until the Soak's 75 s are over.
                if (++_burstShot >= 16) { _step = 301; _waitUntil = _soakEnd; return; }
                _waitUntil = real + 0.25f;
                break;
            }
            case 310:
            {
                // A boss or elite makes the window invalid in the log; the matrix still goes on.
                if (BossAlive(out string boss))
                    ModLog.Info($"Visual self-test: matrix window INVALID (boss '{boss}' alive) at run time {Time.timeSinceLevelLoad:0} s.");
                if (_matrixControl)
                {
                    ModLog.Info($"Visual self-test: matrix element Control (0) done at run time {Time.timeSinceLevelLoad:0} s: {WoundSystem.DebugPopStats()}.");
                    _matrixControl = false;
                    // With stepped variants, a stage is granted after every second Control window
                    // when there are several stages, otherwise only after the first; for "~a>b",
                    // after Controls 2 and 4.
                    if (ModConfig.SelfTestVariants.Value.TrimStart().StartsWith("~"))
                    {
                        _controlsDone++;
                        if (ModConfig.SelfTestVariants.Value.Contains('>') ? _controlsDone % 2 == 0 : _controlsDone == 1) KitGrantVariants();
                    }
                }
                // A skipped element had no window, so it has nothing done to log.
                else if (_el > 0 && !MatrixSkips(_el - 1))
                    ModLog.Info($"Visual self-test: matrix element {Names[_el - 1]} ({Elements[_el - 1]}) done at run time {Time.timeSinceLevelLoad:0} s: {WoundSystem.DebugPopStats()}.");
                // Aborts the matrix when more than one attack is equipped, releases the holds and
                // ends the Soak.
                if (!OneAttackOnly(out string attacks))
                {
                    ModLog.Warn("Visual self-test: matrix ABORTED: more than one attack equipped (" + attacks + "); Abstinence x3 didn't hold.");
                    KitHold(false);
                    DebugElement = null;
                    _step = 301;
                    return;
                }
                if (_el == 0) ModLog.Info("Visual self-test: matrix: attacks equipped: " + attacks + " (one attack only: OK).");
                // The last window uses index Elements.Length − 2; the closing Default entry is
                // never a matrix window.
                if (_el >= Elements.Length - 1)
                {
                    if (++_matrixPass < Math.Max(1, ModConfig.SelfTestMatrixPasses.Value))
                    {
                        // Later passes start at index 1 (Default skipped) unless the element list
                        // is set and names element 0.
                        _el = !string.IsNullOrWhiteSpace(ModConfig.SelfTestMatrixElements.Value) && !MatrixSkips(0) ? 0 : 1;
                        ModLog.Info($"Visual self-test: matrix pass {_matrixPass + 1}.");
                    }
                    else
                    {
                        DebugElement = null;
                        KitHold(false);
                        _step = 301;
                        return;
                    }
                }
                // A listed-out element is skipped with no window and no Control, and the next
                // index is tried right away.
                if (!_matrixControlDone && MatrixSkips(_el)) { _el++; _waitUntil = real; return; }
                WoundSystem.DebugResetPopStats();
                // Each window starts with fresh pop stats and an empty field, so the stats logged
                // at its end belong to that window alone.
                ModLog.Info($"Visual self-test: matrix: {ClearEnemies()} enemies cleared for the next window.");
                if (!_matrixControlDone)
                {
                    DebugElement = null;
                    // The Control window: no forced element, "None" on the spell, for 30 s.
                    KitForce("None");
                    _matrixControl = true;
                    _matrixControlDone = true;
                    ModLog.Info($"Visual self-test: matrix element Control (0) from run time {Time.timeSinceLevelLoad:0} s.");
                    _waitUntil = real + 30f;
                    return;
                }
                _matrixControlDone = false;
                // Element 0 leaves DebugElement unforced and gives "None" on the spell.
                DebugElement = Elements[_el] != 0 ? Elements[_el] : null;
                KitForce(KitName(Elements[_el]));
                ModLog.Info($"Visual self-test: matrix element {Names[_el]} ({Elements[_el]}) from run time {Time.timeSinceLevelLoad:0} s.");
                _el++;
                // Each element window lasts 30 s.
                _waitUntil = real + 30f;
                break;
            }
            case 301:
                // Last step of every Soak variant: logs the totals and ends the test.
                ModLog.Info($"Visual self-test: Soak done: {WoundSystem.DebugPopStats()} (grants '{ModConfig.SelfTestGrants.Value}'); shrunk bolts' cogs hidden {ProjectileLook.TinyHidden}, cog guard hits {CogHitGuard.Hits}, split bolts dressed {ProjectileLook.SplitCogs}.");
                _step = 999;
                break;

            // scope TickProcs
            case 100:
                _el = 0;
                ModLog.Info("Visual self-test: scope TickProcs: one wound per element for 3.5 s each (the last one pops first).");
                Next(real, 0f);
                break;
            case 101:
                // After the last entry (the closing Default) the test ends.
                if (_el >= Elements.Length) { DebugElement = null; _step = 999; return; }
                DebugElement = Elements[_el];
                ModLog.Info($"Visual self-test: tick procs for {Names[_el]} ({Elements[_el]}).");
                WoundSystem.DebugClearWounds();
                // One fresh wound per element; the log at step 100 says the last one pops first.
                WoundSystem.DebugWoundNearest(now, 1, true);
                _el++;
                _waitUntil = real + 3.5f;
                break;

            // main pass: Last Grain
            case 0:
                Frames.Clear();
                // 3 s of baseline frame times without a bubble.
                _recording = true;
                Next(real, 3f);
                break;
            case 1:
                LogFrames("baseline (3 s, no bubble)");
                Frames.Clear();
                // Two enemies are corrupted before the bubble, to see how they are treated when it
                // opens.
                ModLog.Info("Visual self-test: corrupted before Last Grain: " + WoundSystem.DebugCorrupt(2, false) + ".");
                LastGrainSystem.DebugRequest = true;
                StartProjectileCheck();
                Next(real, 0.1f);
                break;
            case 2:
                // First shot at bubble age 0.1 s, or after 12 s in case the bubble never opens.
                if (GrainAge(now) >= 0.1f || real > _waitUntil + 12f) { Shot("lastgrain_0.1s"); Next(real, 0f); }
                break;
            case 3:
                // One extra shot at 0.42 s of bubble age.
                if (!_beatShot && GrainAge(now) >= 0.42f) { _beatShot = true; Shot("lastgrain_start_beat_0.42s"); }
                if (GrainAge(now) >= 0.6f || real > _waitUntil + 12f)
                {
                    // Four wounds on the nearest enemies at 0.6 s, inside the open bubble.
                    WoundSystem.DebugWoundNearest(now, 4, false);
                    _step = 30;
                }
                break;
            case 30:
                if (GrainAge(now) >= 1.5f || real > _waitUntil + 12f)
                {
                    Shot("lastgrain_wounded_pack_rim");
                    var worm = GoldRim.Sample("Worm");
                    // Close-up of an enemy sampled with "Worm", with "(Clone)" removed from the
                    // file name; then one sampled with "#none#".
                    if (worm.HasValue) DebugCapture.CloseUp(_dir, "lastgrain_rim_close_" + worm.Value.Item2.Replace("(Clone)", ""), worm.Value.Item1, 1.3f);
                    var any = GoldRim.Sample("#none#");
                    if (any.HasValue) DebugCapture.CloseUp(_dir, "lastgrain_rim_close_any", any.Value.Item1, 1.3f);
                    ModLog.Info("Visual self-test: gold rim close-ups: " + (worm.HasValue ? worm.Value.Item2 : "no rimmed enemy") + ".");
                    ModLog.Info($"Visual self-test: Last Grain at 1.5 s: {WoundSystem.Count} wound(s), gold rim on {GoldRim.Count} enemies, biggest slowed enemy {LastGrainSystem.BiggestSlowed()}.");
                    _step = 33;
                }
                break;
            case 33:
                // Corruption during the bubble, 0.35 s before the shot of corrupted and slowed
                // enemies.
                ModLog.Info($"Visual self-test: corrupted during Last Grain: {WoundSystem.DebugCorrupt(0, true)} (rims {GoldRim.Count}).");
                _step = 34;
                _waitUntil = real + 0.35f;
                break;
            case 34:
                Shot("lastgrain_corrupted_slowed");
                ModLog.Info($"Visual self-test: corruption vs gold rim: skipped at the start {GoldRim.SkippedCorrupted}, handed back while lit {GoldRim.HandedBack}, rims now {GoldRim.Count}.");
                _step = 31;
                break;
            case 31:
                // Shot at 2 s of bubble age; this step also resets the closing state read by the
                // next step.
                if (GrainAge(now) >= 2f || real > _waitUntil + 12f)
                {
                    Shot("lastgrain_2.0s");
                    _closedAt = -1f;
                    _shotEnd = false;
                    Next(real, 0f);
                }
                break;
            case 32:
            {
                LastGrainState state = LastGrainSystem.LocalState;
                bool open = state != null && state.State == GrainState.Active;
                // One shot when less than 0.3 s of the bubble remains.
                if (open && !_shotEnd && state.ActiveRemaining(now) < 0.3f) { Shot("lastgrain_end"); _shotEnd = true; }
                if (!open && _closedAt < 0f) _closedAt = real;
                // 80 ms after the bubble closes: projectile results and the closing flash, then a
                // 2.5 s wait.
                if (_closedAt >= 0f && real - _closedAt >= 0.08f)
                {
                    EndProjectileCheck();
                    Shot("lastgrain_end_flash");
                    _step = 4;
                    _waitUntil = real + 2.5f;
                }
                break;
            }
            case 4:
                Next(real, 0f);
                break;
            case 5:
                // The Last Grain frame times are logged from the bubble request up to here,
                // leaving capture frames out.
                LogFrames("Last Grain (capture frames left out)");
                _recording = false;
                _el = 0;
                Next(real, 0f);
                // Scope LastGrainOnly ends here.
                if (ModConfig.SelfTestScope.Value == SelfTestScopeMode.LastGrainOnly)
                {
                    ModLog.Info("Visual self-test: scope LastGrainOnly: Last Grain done.");
                    _step = 999;
                }
                break;

            // main pass: bolt, wound and pop per element
            case 6:
                // Element of this round; the bolt must show up within 6 s.
                DebugElement = Elements[_el];
                DebugFill = null;
                _deadline = real + 6f;
                Next(real, 0f);
                break;
            case 7:
                // Shot once a bolt is in flight, or when the 6 s run out.
                if (ProjectileLook.BoltInFlight(0.14f, 0.3f) || real > _deadline) { Shot("bolt_" + Names[_el]); Next(real, 0.1f); }
                break;
            case 8:
                // Three wounds and the vanilla Orb glow beside Horatio, at fill 0.
                WoundSystem.DebugWoundNearest(now, 3, false);
                ShowVanillaGlow(Elements[_el]);
                DebugFill = 0f;
                Next(real, 0.4f);
                break;
            case 9:
                // Default (index 0) also gets a shot at fill 0 and one at full; the others go
                // straight to 50 %.
                if (_el == 0)
                {
                    Shot("wound_Default_0");
                    DebugFill = 1f;
                    _step = 10;
                    _waitUntil = real + 0.6f;
                    return;
                }
                DebugFill = 0.5f;
                _step = 11;
                _waitUntil = real + 0.5f;
                break;
            case 10:
                Shot("wound_Default_full");
                DebugFill = 0.5f;
                Next(real, 0.5f);
                break;
            case 11:
                Shot("wound_" + Names[_el] + "_50");
                LogCombo(Elements[_el], Names[_el]);
                DebugFill = null;
                // Fill released; a pop newer than this mark is waited for, 6 s for the single
                // elements and 0.3 s for the combos (from index FirstCombo).
                _mark = WoundSystem.LastPopAt;
                _deadline = real + (_el >= FirstCombo ? 0.3f : 6f);
                Next(real, 0f);
                break;
            case 12:
                // Lightning: one shot when a ricochet is under 0.25 s old and newer than the
                // test's start.
                if (Names[_el] == "Lightning" && !_shotRicochet && LastRicochetAt > _t0Game && Time.time - LastRicochetAt < 0.25f) { Shot("lightning_ricochet"); _shotRicochet = true; }
                // Fire: one shot 1 s after step 11, which only the single elements reach, as the
                // combos' limit is 0.3 s.
                if (Names[_el] == "Fire" && !_shotFire && real > _deadline - 5f) { Shot("fire_burning"); _shotFire = true; }
                // A new pop between 0.04 and 0.3 s old counts; younger ones are waited for, so the
                // shot shows the pop itself.
                if (WoundSystem.LastPopAt > _mark && Time.time - WoundSystem.LastPopAt < 0.3f)
                {
                    if (Time.time - WoundSystem.LastPopAt >= 0.04f)
                    {
                        // Pop shots only for Default, Fire and Dark; every pop waits 1.2 s.
                        if (_el == 0 || Names[_el] == "Fire" || Names[_el] == "Dark") Shot("pop_" + Names[_el]);
                        Next(real, 1.2f);
                    }
                }
                else if (real > _deadline) Next(real, 0f);
                break;
            case 13:
                if (_ref != null) UnityEngine.Object.Destroy(_ref);
                _el++;
                // After the last entry comes the mixed-fill part.
                _step = _el < Elements.Length ? 6 : 14;
                break;

            // main pass: mixed fills, dot numbers, Overkill, Chain, Haste
            case 14:
                DebugElement = null;
                WoundSystem.DebugWoundNearest(now, 5, false);
                // Five wounds with varied tick counts for the mixed fills.
                WoundSystem.DebugVaryTicks();
                Next(real, 0.6f);
                break;
            case 15:
                Shot("pack_mixed_fills");
                Next(real, 0.55f);
                break;
            case 16:
                Shot("dot_numbers");
                // The dot-number shot comes 0.55 s after the mixed fills, and then 3.5 s pass.
                ModLog.Info($"Visual self-test: dot numbers shot ({SpellConfig.DotMode.Value}, {SpellConfig.DotFraction.Value:0.##} x cog every {SpellConfig.DotInterval.Value:0.##} s).");
                _step = 20;
                _waitUntil = real + 3.5f;
                break;
            case 20:
                DebugElement = null;
                // Grant(-1) clears the granted upgrade before each new one.
                WoundUpgrades.Grant(-1);
                WoundUpgrades.Grant(WoundVariants.Overkill);
                // Overkill's grant starts the banner check, which watches BannerSwitch from here
                // on.
                StartBannerCheck();
                WoundSystem.DebugWoundNearest(now, 2, false);
                Next(real, 0.6f);
                break;
            case 21:
                _mark = LastOverkillAt;
                // The wounded enemies are killed so Overkill can jump.
                ModLog.Info("Visual self-test: Overkill: killed " + WoundSystem.DebugKillWounded() + ".");
                Next(real, 0.25f);
                break;
            case 22:
                Shot("overkill_jump");
                // Jumped means an Overkill stamp newer than before the kill.
                ModLog.Info($"Visual self-test: Overkill: jumped = {LastOverkillAt > _mark}; {WoundSystem.Count} wound(s).");
                Next(real, 4f);
                break;
            case 23:
            {
                // Raised enemy health makes the Chain and Haste windows miss, so both are skipped.
                if (TestKitBlocks(out string why))
                {
                    ModLog.Info("Visual self-test: Chain and Haste skipped: " + why + " (their pops can't land in the test's windows).");
                    _step = 27;
                    return;
                }
                WoundUpgrades.Grant(-1);
                WoundUpgrades.Grant(WoundVariants.Chain);
                WoundSystem.DebugWoundNearest(now, 1, false);
                _mark = Time.time;
                _deadline = real + 14f;
                Next(real, 0f);
                break;
            }
            case 24:
                // A shot per bounce under 0.3 s old and newer than the last; depth 2 or 14 s ends
                // it.
                if (LastBounceAt > _mark && Time.time - LastBounceAt < 0.3f)
                {
                    Shot($"chain_depth{LastBounceDepth}");
                    _mark = LastBounceAt;
                    if (LastBounceDepth >= 2) Next(real, 3.5f);
                }
                else if (real > _deadline) Next(real, 0f);
                break;
            case 25:
                WoundUpgrades.Grant(-1);
                WoundUpgrades.Grant(WoundVariants.Haste);
                WoundSystem.DebugWoundNearest(now, 1, false);
                _deadline = real + 6f;
                Next(real, 0f);
                break;
            case 26:
                // Haste counts once any player is hasted; otherwise a timeout shot after 6 s.
                if (WoundUpgrades.Hasted.Count > 0) { Shot("haste_horatio"); Next(real, 0.5f); }
                else if (real > _deadline) { Shot("haste_timeout"); Next(real, 0f); }
                break;
            case 27:
                VariantDetailsGuard.Check();
                WoundUpgrades.Grant(-1);
                // The step after this has no case, so the default case ends the main pass.
                Next(real, 0.5f);
                break;

            default:
                // Ends for good: forced elements are reset, the setting is switched off and the
                // game quits.
                _done = true;
                DebugElement = null;
                DebugFill = null;
                ModConfig.VisualSelfTest.Value = false;
                ModLog.Step($"Visual self-test: done after {real - _t0:0} s; Debug.VisualSelfTest switched back off; quitting.");
                SelfTestAutoRun.RestoreAndQuit();
                break;
        }
    }

    /// Position of the local living player (the place for the structure wound)
    static Vector3 LocalPlayerPos()
    {
        var pm = Singleton<GameplayPlayerManager>.Instance;
        // The first living player owned by this instance; with none, the world origin.
        if (pm?.AlivePlayers != null)
            foreach (var p in pm.AlivePlayers)
                if (p != null && p.IsOwner) return p.transform.position;
        return Vector3.zero;
    }

    /// True when at most one attack is equipped (list: the equipped spells; unreadable counts as true)
    static bool OneAttackOnly(out string list)
    {
        // Finds the last owned identity and counts its equipped spells.
        list = "?";
        try
        {
            var pm = Singleton<GameplayPlayerManager>.Instance;
            GameplayPlayerIdentity owner = null;
            if (pm?.Identities != null)
                foreach (var id in pm.Identities)
                    if (id != null && id.IsOwner) owner = id;
            var eq = owner?.stats?.GetEquippedSpells();
            // Unreadable spells count as one attack only, so the matrix goes on.
            if (eq == null) return true;
            var names = new System.Collections.Generic.List<string>();
            foreach (var s in eq) names.Add(s.ToString());
            list = names.Count == 0 ? "none" : string.Join(", ", names);
            return names.Count <= 1;
        }
        catch (System.Exception e)
        {
            list = "unreadable (" + e.Message + ")";
            return true;
        }
    }

    /// True for an enemy whose health container carries the boss flag
    static bool IsBossEnemy(Enemy e)
    {
        try
        {
            // Not an enemy health container, or an exception: not a boss.
            var hc = e.hitbox != null ? e.hitbox.HealthContainer?.TryCast<EnemyHealthContainer>() : null;
            return hc != null && hc.IsBoss;
        }
        catch (System.Exception) { return false; }
    }

    /// True while a boss or an elite is active (name: its object name)
    static bool BossAlive(out string name) { name = ""; var all = Enemy.AllEnemies; if (all == null) return false; foreach (var e in all) if (e != null && e.gameObject.activeInHierarchy && (IsBossEnemy(e) || e.gameObject.name.Contains("Elite"))) { name = e.gameObject.name; return true; } return false; }

    /// Host only: clears the wounds and despawns the active enemies, leaving hunt targets and bosses alone; returns how many were despawned.
    static int ClearEnemies()
    {
        // The wounds are cleared on every instance; despawning happens only on the server.
        int n = 0;
        try
        {
            WoundSystem.DebugClearWounds();
            var all = Enemy.AllEnemies;
            if (all == null || !IsServer()) return 0;
            // Despawns from a copy of the active enemies rather than the live collection.
            var picked = new System.Collections.Generic.List<Enemy>();
            foreach (var e in all)
                if (e != null && e.gameObject.activeInHierarchy) picked.Add(e);
            foreach (var e in picked)
            {
                // Enemies with a HuntTarget above or below them, and bosses, are left alone.
                if (e.GetComponentInParent<HuntTarget>() != null || e.GetComponentInChildren<HuntTarget>() != null || IsBossEnemy(e)) continue;
                var nob = e.NetworkObject;
                // Only spawned network objects are despawned and counted.
                if (nob != null && nob.IsSpawned) { nob.Despawn(true); n++; }
            }
        }
        catch (System.Exception e) { ModLog.WarnOnce("st-clear", "Visual self-test: matrix: couldn't clear the enemies (" + e.Message + ")."); }
        return n;
    }

    /// Soak with SelfTestSingleTarget, host only: the enemy nearest Horatio when none is kept becomes the dummy,
    /// and every other active enemy is despawned as it comes (hunt targets and bosses stay, as in ClearEnemies)
    static void KeepOneEnemy()
    {
        var me = Horatios.LocalHoratio?.currentGameplayPlayer;
        var all = Enemy.AllEnemies;
        // Runs on the server only, with a local player.
        if (me == null || all == null || !IsServer()) return;
        var others = new List<Enemy>();
        foreach (var e in all)
            if (e != null && e.gameObject.activeInHierarchy && e.GetComponentInParent<HuntTarget>() == null
                && e.GetComponentInChildren<HuntTarget>() == null && !IsBossEnemy(e)) others.Add(e);
        // A new dummy is chosen only when none is kept or it has gone inactive: the closest by
        // squared distance.
        if (_dummy == null || !_dummy.gameObject.activeInHierarchy)
        {
            _dummy = null;
            float best = float.MaxValue;
            foreach (var e in others)
            {
                float d = (e.transform.position - me.transform.position).sqrMagnitude;
                if (d < best) { best = d; _dummy = e; }
            }
        }
        foreach (var e in others)
        {
            var nob = e.NetworkObject;
            // Every other candidate is despawned, each frame.
            if (e != _dummy && nob != null && nob.IsSpawned) { nob.Despawn(true); _despawned++; }
        }
        // Logged once, at the first sweep that despawns anything; the count goes on growing unlogged.
        if (_despawned > 0 && _loggedDummy++ == 0)
            ModLog.Info($"Visual self-test: single target: kept {_dummy?.name} as the dummy, despawned {_despawned} other enemies.");
    }

    /// Switches the Test Kit's god mode in memory (its file untouched); returns the previous value
    static bool KitGod(bool on)
    {
        try
        {
            // The kit's GodMode entry is reached by reflection; not found gives false, which step
            // 363 passes back.
            var cfg = System.Type.GetType("SpellBrigadeTestKit.ModConfig, SpellBrigadeTestKit")
                ?.GetField("GodMode")?.GetValue(null) as ConfigEntry<bool>;
            if (cfg == null) { ModLog.Info("Visual self-test: Test Kit god mode not found; left as it is."); return false; }
            bool was = cfg.Value;
            // No change needed: nothing is written or logged.
            if (was == on) return was;
            var f = cfg.ConfigFile;
            bool save = f.SaveOnConfigSet;
            // SaveOnConfigSet is off during the change, so the kit's file is not rewritten;
            // finally restores it even if the set throws.
            f.SaveOnConfigSet = false;
            try { cfg.Value = on; } finally { f.SaveOnConfigSet = save; }
            ModLog.Info("Visual self-test: Test Kit god mode " + (on ? "on" : "off") + " (in memory, file untouched).");
            return was;
        }
        catch (System.Exception e) { ModLog.Warn("Visual self-test: Test Kit god mode switch failed (" + e.Message + ")."); return false; }
    }

    /// The Test Kit's name for an element id: the single elements, Earth+Earth / Air+Air, then the pairs
    static string KitName(int v)
    {
        // 0 gives "None"; a single element gives its name; 102 and 104 are the doubles.
        if (v == 0) return "None";
        if (v is 1 or 3 or 6 or 10 or 15 or 101 or 103) return N(v);
        if (v == 102) return "Earth+Earth";
        if (v == 104) return "Air+Air";
        // The mod's pairs are tried first and then the game's split, joined with '+'; anything
        // else is "None".
        if (ModPairs.Halves(v) is { } halves) return N(halves.Item1) + "+" + N(halves.Item2);
        if (ElementLook.Split(v) is { } split) return N(split.Item1) + "+" + N(split.Item2);
        return "None";
    }
    /// <summary>
    /// Names of the single elements in the Test Kit's terms; other ids give "None".
    /// </summary>
    static string N(int e) => e switch { 1 => "Fire", 3 => "Lightning", 6 => "Acid", 10 => "Ice", 15 => "Dark", 101 => "Earth", 103 => "Air", _ => "None" };

    /// Test Kit: boss and elite hold on or off for the matrix.
    public static void KitHold(bool on)
    {
        try
        {
            var api = System.Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit");
            // Boss and elite holds are looked up separately; only the ones found are called, and
            // the log says whether both were there.
            var boss = api?.GetMethod("HoldBoss", new[] { typeof(bool) });
            var elite = api?.GetMethod("HoldElites", new[] { typeof(bool) });
            boss?.Invoke(null, new object[] { on });
            elite?.Invoke(null, new object[] { on });
            ModLog.Info($"Visual self-test: matrix: Test Kit boss/elite hold {(on ? "on" : "off")} ({(boss != null && elite != null ? "done" : "not available: needs Test Kit 0.3.22")}).");
        }
        catch (System.Exception e) { ModLog.WarnOnce("st-kithold", "Visual self-test: matrix: Test Kit hold failed (" + (e.InnerException?.Message ?? e.Message) + ")."); }
    }
}
