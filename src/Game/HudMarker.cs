/*
 * Each frame, Tick reads the local last-grain state and the config. It hides both markers when
 * there is no state or the HUD option is off. Otherwise it creates any missing marker, trying at
 * most once a second, and then Drive pushes the fill amount and the animator flags into it. Create
 * copies the scene's FrenzyMarker inside an inactive holder, strips every non-Unity script through
 * StripGameScripts, then moves the copy next to the template, positions it and tints it. The two
 * static Marker instances are the shared state: they hold the clone's references and the last
 * animator state written.
 */
using System;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeHourglassMage.Game;

// HUD cooldown markers for the last grain and the cheat-death save, cloned from the game's
// own Frenzy HUD marker, tinted, and placed along the bar. The clones appear only once a
// Frenzy marker exists in the scene.
internal static class HudMarker
{
    /// <summary>
    /// Holds one clone's object, its display child, its fill image and its animator, plus the last
    /// animator state written.
    /// </summary>
    private sealed class Marker
    {
        public GameObject Go;
        public GameObject Display;
        public Image Fill;
        public Animator Animator;
        public readonly string Name;
        public readonly Color Tint;
        /// <summary>
        /// Valid states run from 0 to 3, so -1 makes the next Drive always write the animator
        /// flags.
        /// </summary>
        public int Shown = -1;
        public Marker(string name, Color tint) { Name = name; Tint = tint; }
    }

    private static readonly Marker Grain = new("HourglassMage_LastGrain", new Color(0.75f, 0.55f, 1f));
    private static readonly Marker Save = new("HourglassMage_CheatDeath", new Color(1f, 0.82f, 0.35f));

    public static void Tick(float now)
    {
        LastGrainState grain = LastGrainSystem.LocalState;
        // Hide resets Shown, so when a marker is shown again its animator flags are written
        // afresh.
        if (grain == null || !ModConfig.ShowHudMarker.Value) { Hide(Grain); Hide(Save); return; }
        // The save marker is wanted only when the option is on and the hook is installed;
        // otherwise it stays hidden.
        bool savePresent = ModConfig.CheatDeath.Value && CheatDeathHook.Installed;

        if (Grain.Go == null || (savePresent && Save.Go == null))
        {
            // _nextSearch starts at 0, so the first search runs at once, and later searches are at
            // least one second of now apart.
            if (now < _nextSearch) return;
            _nextSearch = now + 1f;
            if (!Searches.Allow("hud-frenzy")) return;
            if (Grain.Go == null) Create(Grain, ModConfig.HpThreshold.Value);
            if (savePresent && Save.Go == null) Create(Save, SaveAt);
            // Without the grain marker nothing is driven this frame, even if the save marker
            // already exists.
            if (Grain.Go == null) return;
        }

        // The Active state maps to the animator's active flag and the Available state to its ready
        // flag.
        Drive(Grain, grain.CooldownFill(now), grain.State == Core.GrainState.Active, grain.State == Core.GrainState.Available);
        if (!savePresent) { Hide(Save); return; }
        if (Save.Go != null)
        {
            float saveFill = CheatDeathHook.Save.CooldownFill(now);
            // The save counts as ready once its fill reaches 1, and it shows as active while
            // Immune is true.
            Drive(Save, saveFill, CheatDeathHook.Save.Immune(now), saveFill >= 1f);
        }
    }
    private static float _nextSearch;

    private const float SaveAt = 0.04f;

    private static void Hide(Marker m)
    {
        if (m.Go != null && m.Go.activeSelf) m.Go.SetActive(false);
        m.Shown = -1;
    }

    private static void Drive(Marker m, float fill, bool active, bool ready)
    {
        if (m.Go == null) return;
        if (!m.Go.activeSelf) m.Go.SetActive(true);
        if (m.Display != null && !m.Display.activeSelf) m.Display.SetActive(true);
        if (m.Fill != null) m.Fill.fillAmount = fill;
        // Packs the two flags into one number, so active plus ready gives 3, and the animator is
        // written only when that number changes.
        int state = (active ? 1 : 0) | (ready ? 2 : 0);
        if (m.Animator != null && m.Shown != state)
        {
            m.Animator.SetBool(FrenzyMarker.FrenzyActiveHash, active);
            m.Animator.SetBool(FrenzyMarker.FrenzyReadyHash, ready);
            m.Shown = state;
        }
    }

    // Strip the copied game scripts in up to three passes, then check for leftovers.
    private static bool StripGameScripts(GameObject clone)
    {
        // Each pass destroys the scripts it finds, and a pass that finds none returns true. For
        // example, if pass 0 removes two scripts and pass 1 finds none, the result is true.
        for (int pass = 0; pass < 3; pass++)
        {
            int destroyed = 0;
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Unity and TMPro components such as Image are kept so the clone still draws.
                if (mb == null || IsUnityOwn(mb)) continue;
                destroyed++;
                UnityEngine.Object.DestroyImmediate(mb);
            }
            if (destroyed == 0) return true;
        }
        foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && !IsUnityOwn(mb)) return false;
        return true;
    }

    private static bool IsUnityOwn(MonoBehaviour mb)
    {
        // A type with no namespace becomes an empty string, which counts as a game script and is
        // removed.
        string ns = mb.GetIl2CppType().Namespace ?? "";
        return ns.StartsWith("UnityEngine", StringComparison.Ordinal) || ns.StartsWith("TMPro", StringComparison.Ordinal);
    }

    private static void Create(Marker m, float at)
    {
        try
        {
            FrenzyMarker template = UnityEngine.Object.FindObjectOfType<FrenzyMarker>();
            if (template == null) return;
            ModLog.Step("HudMarker: cloning the Frenzy marker for " + m.Name);

            Transform holder = template.transform.parent;
            GameObject cloneHolder = new GameObject("HourglassMage_HudHolder");
            // Instantiating under an inactive parent keeps the copy's scripts from getting Awake
            // or OnEnable before they are stripped.
            cloneHolder.SetActive(false);
            if (cloneHolder.activeInHierarchy)
            {
                ModLog.WarnOnce("hud-holder", "HUD: the clone holder didn't go inactive; no markers (the copied Frenzy marker would wake).");
                UnityEngine.Object.Destroy(cloneHolder);
                return;
            }
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, cloneHolder.transform, false);
            // The display, fill and animator are read from the copy before stripping destroys it.
            // They are Unity components, so they survive the strip.
            FrenzyMarker copy = clone.GetComponent<FrenzyMarker>();
            GameObject display = copy != null ? copy.frenzyUIDisplay : null;
            Image fill = copy != null ? copy.frenzyCooldownIndicator : null;
            Animator animator = copy != null ? copy.animator : null;
            // A marker that still carries a game script is not placed.
            if (!StripGameScripts(clone))
            {
                ModLog.WarnOnce("hud-strip", "HUD: the copied Frenzy marker kept a game script; no " + m.Name + " marker this run.");
                UnityEngine.Object.Destroy(cloneHolder);
                return;
            }
            clone.name = m.Name;
            // With worldPositionStays false the clone keeps its local layout under the template's
            // parent, and the empty holder can then be destroyed.
            clone.transform.SetParent(holder, false);
            UnityEngine.Object.Destroy(cloneHolder);

            RectTransform rect = clone.GetComponent<RectTransform>();
            RectTransform holderRect = holder.GetComponent<RectTransform>();
            // Place the marker along the parent's bar width (1100 px if it can't be read).
            float width = holderRect != null && holderRect.rect.width > 1f ? holderRect.rect.width : 1100f;
            var p = rect.anchoredPosition;
            rect.anchoredPosition = new Vector2(BubbleMath.MarkerX(at, width), p.y);
            foreach (var img in clone.GetComponentsInChildren<Image>(true))
                img.color *= m.Tint;
            m.Go = clone; m.Display = display; m.Fill = fill; m.Animator = animator;
            // Forces the first Drive to write the animator flags.
            m.Shown = -1;
            ModLog.Info($"HUD: {m.Name} marker added at x = {rect.anchoredPosition.x:0} on a {width:0} px bar.");
        }
        catch (Exception e) { ModLog.ErrorThrottled("hud", e, Time.realtimeSinceStartup, 30f); }
    }
}
