// Stand-in for FMOD's Unity integration (FMODUnity): RuntimeManager with the game's banks (a small list
// of the game's sounds, by event path), one-shots and event instances; RuntimeUtils' conversion of a
// position into 3D attributes.
using System;
using System.Linq;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>The banks the game loads when it starts, with the paths of their events and snapshots.</summary>
        internal static readonly (string Name, string[] Paths)[] Banks =
        {
            ("Master", new[] { "snapshot:/DarkSludge", "event:/Music/Lobby" }),
            ("SFX", new[]
            {
                "event:/SFX/Spells/Bell/Bell_Spawn", "event:/SFX/Spells/Bell/Bell_Detonate",
                "event:/SFX/Spells/Buzzsaw/Buzzsaw_Throw", "event:/SFX/Spells/Buzzsaw/Buzzsaw_Impact",
                "event:/SFX/UI/TimerTick", "event:/SFX/UI/TimerTick_FinalSeconds",
                "event:/SFX/Props/Crystal_Shatter", "event:/SFX/Player/Player_Hurt", "event:/SFX/Enemies/Enemy_Death",
            }),
        };

        /// <summary>Up once the game's banks are loaded.</summary>
        public static bool IsInitialized => Banks.Length > 0;

        public static FMOD.Studio.System StudioSystem => default;

        /// <summary>An instance of the event at <paramref name="path"/>; a path in no bank is refused.</summary>
        public static EventInstance CreateInstance(string path)
        {
            if (!Known(path)) throw new ArgumentException($"[FMOD] Event not found: {path}");
            var handle = Handles.New();
            Handles.Instances[handle] = new Handles.Instance { Path = path };
            return new EventInstance { handle = handle };
        }

        /// <summary>Plays the event once at <paramref name="position"/>, at full volume; a path in no bank plays nothing.</summary>
        public static void PlayOneShot(string path, Vector3 position = new Vector3())
        {
            if (Known(path)) StandInHost.Host.Play(path, position, 1f);
        }

        private static bool Known(string path) => Banks.Any(b => b.Paths.Contains(path));
    }

    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(Vector3 pos) =>
            new() { position = new VECTOR { x = pos.x, y = pos.y, z = pos.z } };
    }
}
