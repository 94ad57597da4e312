using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using FMODUnity;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeHourglassMage.Spell;
using StringComparer = System.StringComparer;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
///     What the hourglass FEELS like: sounds, the slow-time snapshot, a little camera shake
///     and controller rumble.
///     <para>Each sound is found by name in the game's own banks. A name that matches nothing
///         stays SILENT and is logged once; a wrong sound is worse than none.</para>
/// </summary>
internal static class GrainFeel
{
    /// <summary>
    ///     Walks FMOD's bank list and collects the path of every event in it, at most 8000.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ListInto(List<string> result)
    {
        // Not inlined, so an exception raised while this method is compiled surfaces at the call
        // in Events, inside its try.
        var system = RuntimeManager.StudioSystem;
        system.getBankList(out var banks);
        if (banks is null) return;
        foreach (var b in banks)
        {
            // getEventList fills this by ref; it stays null when a bank gives no list, and that
            // bank is skipped.
            Il2CppStructArray<EventDescription> events = default;
            b.getEventList(ref events);
            if (events is null) continue;
            foreach (var e in events)
            {
                e.getPath(out var path);
                if (!string.IsNullOrEmpty(path)) result.Add(path);
                // Returns out of both loops, so the list never passes 8000 paths even when later
                // banks hold more.
                if (result.Count >= 8000) return;
            }
        }
    }

    /// <summary>
    /// Null until the first lookup; filled once per session, and kept even if listing failed.
    /// </summary>
    private static List<string> _events;
    /// <summary>
    /// A miss is stored as null. TryGetValue still returns true for it, so a miss is never searched
    /// or logged again.
    /// </summary>
    private static readonly Dictionary<string, string> Resolved = new(StringComparer.Ordinal);
    private static bool _broken;

    public static void Activation(Vector3 pos, bool local) =>
        Play(ModConfig.SoundActivation.Value, pos, local, "activation");

    public static void Tick(Vector3 pos, bool local, bool final) =>
        Play(final ? ModConfig.SoundFinalTick.Value : ModConfig.SoundTick.Value, pos, local,
            final ? "final tick" : "tick", exclude: final ? null : "final");

    public static void End(Vector3 pos, bool local) =>
        Play(ModConfig.SoundEnd.Value, pos, local, "end");

    /// <summary>A save: its sound, plus a shake and a rumble for the person it lands on.</summary>
    public static void Save(Vector3 pos)
    {
        Play(ModConfig.SoundSave.Value, pos, true, "save");
        Shake(1.2f, 12, 0.45f, pos, true);
        Rumble(0.9f, 0.4f, true);
    }

    /// <summary>
    ///     The game's own camera shake; only for the local player, and only when enabled.
    /// </summary>
    public static void Shake(float amplitude, float frequency, float duration, Vector3 at, bool local)
    {
        if (!local || !ModConfig.FeelShake.Value) return;
        try
        {
            var shaker = Singleton<CameraShaker>.Instance;
            if (shaker != null) shaker.StartScreenShake(amplitude, frequency, duration, at);
        }
        catch (Exception e) { ModLog.WarnOnce("grain-shake", $"Last Grain: screen shake unavailable ({e.Message})."); }
    }

    /// <summary>
    ///     The game's own controller rumble; only for the local player, and only when enabled.
    /// </summary>
    public static void Rumble(float intensity, float duration, bool local)
    {
        if (!local || !ModConfig.FeelHaptics.Value) return;
        try
        {
            var haptics = SingletonPersistent<HapticsManager>.Instance;
            if (haptics != null) haptics.StartHapticFeedback(intensity, duration);
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("grain-haptics", $"Last Grain: haptics unavailable ({e.Message}).");
        }
    }

    /// <summary>
    ///     Starts or stops the slow-time snapshot found in the game's banks. A failure turns the
    ///     sounds off for the session.
    /// </summary>
    public static void Snapshot(bool on)
    {
        // Repeated calls with the same state do nothing, and once broken the snapshot is never
        // started again; a running one can still be stopped.
        if (on == _snapshotOn || (on && _broken)) return;
        if (on && !ModConfig.FeelSnapshot.Value) return;
        try
        {
            if (on)
            {
                var path = Resolve(ModConfig.SoundSnapshot.Value, "snapshot", null, true);
                // Leaves _snapshotOn false, so a later call asks again and gets the cached miss.
                if (path == null) return;
                _snapshot = RuntimeManager.CreateInstance(path);
                _snapshot.start();
            }
            else
            {
                if (_snapshot.isValid())
                {
                    _snapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _snapshot.release();
                }
                // Cleared even when invalid, so isValid is false until the next start.
                _snapshot.clearHandle();
            }
            _snapshotOn = on;
        }
        catch (Exception e)
        {
            // Shared with Play: a snapshot failure silences every sound too.
            _broken = true;
            ModLog.Warn($"Last Grain: FMOD snapshot failed ({e.Message}); sounds are off for this session.");
        }
    }

    private static bool _snapshotOn;
    private static EventInstance _snapshot;

    private static void Play(string setting, Vector3 pos, bool local, string what, string exclude = null)
    {
        if (!ModConfig.FeelSounds.Value || _broken) return;
        // Positions that SoundGate.Finite rejects never reach FMOD.
        if (!SoundGate.Finite(pos.x, pos.y, pos.z)) return;
        try
        {
            // Before FMOD is up the call just returns; it does not mark the session broken.
            if (!RuntimeManager.IsInitialized) return;
            var path = Resolve(setting, what, exclude, false);
            if (path == null) return;
            if (local)
            {
                RuntimeManager.PlayOneShot(path, pos);
                return;
            }
            // Someone else's sound: placed in the world, at half volume.
            var instance = RuntimeManager.CreateInstance(path);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(pos));
            instance.setVolume(0.5f);
            instance.start();
            // Releasing right after start lets FMOD free the instance once it finishes.
            instance.release();
        }
        catch (Exception e)
        {
            _broken = true;
            ModLog.Warn($"Last Grain: FMOD sound '{what}' failed ({e.Message}); sounds are off for this session.");
        }
    }

    /// <summary>
    ///     A full "event:/" or "snapshot:/" path is used as it is; otherwise the first event (or
    ///     snapshot) whose path holds every word of the setting, and not <paramref name="exclude" />.
    ///     The outcome, a miss included, is remembered and logged once.
    /// </summary>
    private static string Resolve(string setting, string what, string exclude, bool snapshot)
    {
        // The exclude word is part of the key, so "tick" with and without "final" are cached
        // apart; with no exclude the key ends in "|".
        var key = setting + "|" + exclude;
        if (Resolved.TryGetValue(key, out var cached)) return cached;
        string found = null;
        var name = setting.Trim();
        if (name.StartsWith("event:/", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("snapshot:/", StringComparison.OrdinalIgnoreCase))
        {
            found = name;
        }
        else if (name.Length > 0)
        {
            // "Clock Tick" gives the words "clock" and "tick", which match a path such as
            // "event:/sfx/clock_tick".
            var words = name.ToLowerInvariant().Split(new[] { ' ', '_', '/', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Events() is sorted, so the same setting picks the same path on every run.
            found = Events().FirstOrDefault(e =>
            {
                var lower = e.ToLowerInvariant();
                // A sound lookup never returns a snapshot path, and a snapshot lookup never
                // returns an event.
                if (snapshot != lower.StartsWith("snapshot:")) return false;
                if (exclude != null && lower.Contains(exclude)) return false;
                return words.All(w => lower.Contains(w));
            });
        }
        Resolved[key] = found;
        ModLog.Info(found != null
            ? $"Last Grain sound '{what}': {found} (from '{setting}')."
            : $"Last Grain sound '{what}': nothing in the game's banks matches '{setting}' ({Events().Count} events); silent.");
        return found;
    }

    private static List<string> Events()
    {
        if (_events != null) return _events;
        _events = new List<string>();
        try
        {
            ListInto(_events);
        }
        catch (Exception e)
        {
            ModLog.Warn($"Last Grain: listing FMOD events failed ({e.Message}).");
        }
        // Ordinal sort makes the first match independent of the order FMOD lists banks in.
        _events.Sort(StringComparer.Ordinal);
        return _events;
    }
}
