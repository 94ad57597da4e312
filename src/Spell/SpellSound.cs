using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using FMODUnity;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Sound by searching the game's FMOD events. A setting may be a full
/// "event:/..." path or a few words to match (case-insensitively) against
/// every listed event; the first match wins and the result is logged.
/// </summary>
internal static class SpellSound
{
    private static List<string> _events;
    private static bool _broken;
    /// <summary>
    /// The last camera position, taken only in FlushHits while a hit is waiting.
    /// </summary>
    private static Vector3 _listener;
    private static bool _hasListener;
    private static int _hitsPlayed;
    private static int _hitsOffered;

    public static void Stick(Vector3 pos)
    {
        // Stick sounds go through a 0.08 s gate. _lastStick starts at -10, well before time zero.
        if (!SoundGate.Allow(ref _lastStick, Time.time, 0.08f)) return;
        // Event paths containing "final" are never chosen for the stick sound.
        Play(SpellConfig.SoundStick.Value, pos, "stick", "final");
    }

    /// <summary>
    /// Cog impacts: offered to the hit limiter with their squared distance to
    /// the last known listener; <see cref="FlushHits"/> plays what it lets through.
    /// </summary>
    public static void Hit(Vector3 pos)
    {
        // A rate of zero or below turns hit sounds off before they reach the limiter. Hits at
        // non-finite positions are dropped.
        if (!SpellConfig.Sounds.Value || SpellConfig.HitSoundsPerSecond.Value <= 0f
            || !SoundGate.Finite(pos.x, pos.y, pos.z)) return;

        // Before any listener is known, every hit counts as distance 0.
        float d2 = _hasListener ? (pos - _listener).sqrMagnitude : 0f;
        HitLimiter.Offer(pos.x, pos.y, pos.z, d2, Time.time);
        _hitsOffered++;
    }

    /// <summary>
    /// Resolves the configured cues ahead of time, once FMOD is initialized.
    /// </summary>
    public static void Prewarm()
    {
        if (!SpellConfig.Sounds.Value || _broken) return;
        try
        {
            // Returning before resolving caches nothing, so a later call tries again.
            if (!RuntimeManager.IsInitialized) return;
            Resolve(SpellConfig.SoundStick.Value, "stick", "final");
            Resolve(SpellConfig.SoundPop.Value, "pop", null);
            Resolve(SpellConfig.SoundHit.Value, "cog hit", null);
        }
        catch (Exception ex) { ModLog.Warn("Borrowed Time: FMOD warm-up failed (" + ex.Message + ")."); }
    }

    /// <summary>
    /// Plays the hit the limiter lets through, if any, and logs the played and
    /// offered rates every 30 seconds.
    /// </summary>
    public static void FlushHits()
    {
        float now = Time.time;
        if (HitLimiter.HasPending)
        {
            var cam = Camera.main;
            if (cam != null) { _listener = cam.transform.position; _hasListener = true; }
            if (HitLimiter.TryTake(now, SpellConfig.HitSoundsPerSecond.Value,
                out float x, out float y, out float z)
                && PlayAt(SpellConfig.SoundHit.Value, new Vector3(x, y, z), "cog hit",
                    SpellConfig.HitSoundVolume.Value)) _hitsPlayed++;
        }

        // The first call only starts the 30 s window.
        if (_hitLogAt < 0f) { _hitLogAt = now + 30f; return; }
        if (now < _hitLogAt) return;
        if (_hitsOffered > 0)
            ModLog.Info($"Borrowed Time: cog hit sounds {_hitsPlayed / 30f:0.0}/s played of {_hitsOffered / 30f:0.0}/s hits (limit {SpellConfig.HitSoundsPerSecond.Value:0.#}/s, volume {SpellConfig.HitSoundVolume.Value:0.##}).");
        _hitsPlayed = _hitsOffered = 0;
        _hitLogAt = now + 30f;
    }

    private static bool PlayAt(string setting, Vector3 pos, string what, float volume)
    {
        // A zero volume skips creating an FMOD instance at all.
        if (!SpellConfig.Sounds.Value || _broken || volume <= 0f) return false;
        if (!SoundGate.Finite(pos.x, pos.y, pos.z)) return false;
        try
        {
            if (!RuntimeManager.IsInitialized) return false;
            var path = Resolve(setting, what, null);
            if (path == null) return false;
            var ev = RuntimeManager.CreateInstance(path);
            ev.set3DAttributes(RuntimeUtils.To3DAttributes(pos));
            ev.setVolume(Mathf.Clamp01(volume));
            ev.start();
            // Releasing right after start lets FMOD free the instance once it finishes playing.
            ev.release();
            return true;
        }
        catch (Exception ex)
        {
            // One failure silences every cue for the session, since Play, PlayAt and Prewarm all
            // check _broken.
            _broken = true;
            ModLog.Warn($"Borrowed Time: FMOD sound '{what}' failed ({ex.Message}); its sounds are off for this session.");
            return false;
        }
    }

    /// <summary>
    /// Rate-limited pop.
    /// </summary>
    public static void Pop(Vector3 pos)
    {
        if (!SoundGate.Allow(ref _lastPop, Time.time, 0.05f)) return;
        Play(SpellConfig.SoundPop.Value, pos, "pop");
    }

    private static void Play(string setting, Vector3 pos, string what, string exclude = null)
    {
        if (!SpellConfig.Sounds.Value || _broken) return;
        if (!SoundGate.Finite(pos.x, pos.y, pos.z)) return;
        try
        {
            if (!RuntimeManager.IsInitialized) return;
            var path = Resolve(setting, what, exclude);
            if (path != null) RuntimeManager.PlayOneShot(path, pos);
        }
        catch (Exception ex)
        {
            _broken = true;
            ModLog.Warn($"Borrowed Time: FMOD sound '{what}' failed ({ex.Message}); its sounds are off for this session.");
        }
    }

    private static string Resolve(string setting, string what, string exclude)
    {
        // Keyed on the exclusion too, or a rejected cache entry poisons it.
        var key = setting + "|" + exclude;
        // A null result is cached too, so a setting that matched nothing stays silent without
        // rescanning. Example keys are "cog hit|" and "tick|final".
        if (Resolved.TryGetValue(key, out var done)) return done;

        string found = null;
        var s = setting.Trim();
        if (s.StartsWith("event:/", StringComparison.OrdinalIgnoreCase))
            found = s;
        else if (s.Length > 0)
        {
            // Every word must appear somewhere in the path. For example, "cog_hit" splits into
            // "cog" and "hit".
            var words = s.ToLowerInvariant().Split(new[] { ' ', '_', '/', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The event list is sorted ordinally, so the same setting always picks the same event.
            found = Events().FirstOrDefault(e =>
            {
                var l = e.ToLowerInvariant();
                if (!l.StartsWith("event:")) return false;
                if (exclude != null && l.Contains(exclude)) return false; // "final" must not answer "step"
                return words.All(w => l.Contains(w));
            });
        }

        Resolved[key] = found;
        ModLog.Info(found != null
            ? $"Borrowed Time sound '{what}': {found} (from '{setting}')."
            : $"Borrowed Time sound '{what}': nothing in the game's banks matches '{setting}' ({Events().Count} events); silent.");
        return found;
    }

    private static List<string> Events()
    {
        // The list is built only once. A list cut short by an exception is kept as it is for the
        // session.
        if (_events != null) return _events;
        _events = new List<string>();
        try { ListInto(_events); }
        catch (Exception ex) { ModLog.Warn("Borrowed Time: listing FMOD events failed (" + ex.Message + ")."); }
        _events.Sort(StringComparer.Ordinal);
        return _events;
    }

    // Split out and never inlined, so the FMOD marshalling stays in this method.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ListInto(List<string> result)
    {
        var studio = RuntimeManager.StudioSystem;
        studio.getBankList(out var banks);
        if (banks == null) return;
        // One array is reused for every bank through the ref argument.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.EventDescription> evs = default;
        foreach (var b in banks)
        {
            b.getEventList(ref evs);
            if (evs == null) continue;
            foreach (var ev in evs)
            {
                ev.getPath(out var path);
                if (!string.IsNullOrEmpty(path)) result.Add(path);
                // At most 8000 paths are listed across all banks.
                if (result.Count >= 8000) return;
            }
        }
    }

    // keyed by exclusion too; see Resolve
    private static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.Ordinal);
    private static float _lastStick = -10f;
    private static float _lastPop = -10f;
    private static readonly HitSoundLimiter HitLimiter = new();
    /// <summary>
    /// -1 marks that the logging window has not started yet.
    /// </summary>
    private static float _hitLogAt = -1f;
}
