// Stand-in for the FMOD Studio API as the game's runtime wraps it (FMOD and FMOD.Studio): the studio
// system's banks, their event descriptions and paths, and event instances, which keep what they
// played in the host's sound list (StandInHost.Host.Sounds).
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position; }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT }

    /// <summary>The handles the studio system gave out (never zero) and what each stands for.</summary>
    internal static class Handles
    {
        private static long _next;
        internal static readonly Dictionary<global::System.IntPtr, Instance> Instances = new();

        internal static global::System.IntPtr New() => new(++_next);

        /// <summary>A live event instance: its event, where it is, how loud, and its record once started.</summary>
        internal sealed class Instance
        {
            internal string Path;
            internal ATTRIBUTES_3D Attributes;
            internal float Volume = 1f;
            internal StandInHost.PlayedSound Played;
        }
    }

    public struct System
    {
        /// <summary>The loaded banks, one handle each (the handle is the bank's index plus one).</summary>
        public RESULT getBankList(out Il2CppStructArray<Bank> array)
        {
            var banks = new Bank[FMODUnity.RuntimeManager.Banks.Length];
            for (int i = 0; i < banks.Length; i++) banks[i] = new Bank { handle = new global::System.IntPtr(i + 1) };
            array = banks;
            return RESULT.OK;
        }
    }

    public struct Bank
    {
        public global::System.IntPtr handle;

        /// <summary>The bank's events and snapshots; each description's handle indexes the bank's path list.</summary>
        public RESULT getEventList(ref Il2CppStructArray<EventDescription> array)
        {
            var i = (int)handle - 1;
            if (i < 0 || i >= FMODUnity.RuntimeManager.Banks.Length) return RESULT.ERR_INVALID_HANDLE;
            var paths = FMODUnity.RuntimeManager.Banks[i].Paths;
            var events = new EventDescription[paths.Length];
            for (int e = 0; e < paths.Length; e++)
                events[e] = new EventDescription { handle = new global::System.IntPtr(((long)(i + 1) << 16) | (uint)(e + 1)) };
            array = events;
            return RESULT.OK;
        }
    }

    public struct EventDescription
    {
        public global::System.IntPtr handle;

        public RESULT getPath(out string path)
        {
            long h = (long)handle;
            int bank = (int)(h >> 16) - 1, e = (int)(h & 0xFFFF) - 1;
            path = null;
            if (bank < 0 || bank >= FMODUnity.RuntimeManager.Banks.Length || e < 0 || e >= FMODUnity.RuntimeManager.Banks[bank].Paths.Length)
                return RESULT.ERR_INVALID_HANDLE;
            path = FMODUnity.RuntimeManager.Banks[bank].Paths[e];
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        public global::System.IntPtr handle;

        private Handles.Instance It => Handles.Instances.TryGetValue(handle, out var it) ? it : null;

        public bool isValid() => It != null;

        public void clearHandle() => handle = global::System.IntPtr.Zero;

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (It is not { } it) return RESULT.ERR_INVALID_HANDLE;
            it.Attributes = attributes;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (It is not { } it) return RESULT.ERR_INVALID_HANDLE;
            it.Volume = volume;
            if (it.Played != null) it.Played.Volume = volume;
            return RESULT.OK;
        }

        /// <summary>Plays the event from where it is, at its volume; the host's sound list keeps it.</summary>
        public RESULT start()
        {
            if (It is not { } it) return RESULT.ERR_INVALID_HANDLE;
            var p = it.Attributes.position;
            it.Played = StandInHost.Host.Play(it.Path, new UnityEngine.Vector3(p.x, p.y, p.z), it.Volume);
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (It is not { } it) return RESULT.ERR_INVALID_HANDLE;
            if (it.Played != null) it.Played.Stopped = true;
            return RESULT.OK;
        }

        /// <summary>The handle is given up: a started sound plays on, the instance can no longer be reached.</summary>
        public RESULT release() => Handles.Instances.Remove(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }
}
