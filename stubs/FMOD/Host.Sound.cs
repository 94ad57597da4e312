// The stand-in host's record of the game's sounds (no counterpart in the real host): every event the
// game's sound system played, where and how loud, for a test to read.
using System.Collections.Generic;
using UnityEngine;

namespace StandInHost
{
    /// <summary>One sound played: its event path, where, how loud, and whether it was stopped.</summary>
    public sealed class PlayedSound
    {
        public string Path { get; internal set; }
        public Vector3 Position { get; internal set; }
        public float Volume { get; internal set; }
        public bool Stopped { get; internal set; }
    }

    public static partial class Host
    {
        private static readonly List<PlayedSound> Played = new();

        /// <summary>The sounds played so far, in order.</summary>
        public static IReadOnlyList<PlayedSound> Sounds => Played;

        internal static PlayedSound Play(string path, Vector3 position, float volume)
        {
            var s = new PlayedSound { Path = path, Position = position, Volume = volume };
            Played.Add(s);
            return s;
        }
    }
}
