// The stand-in host's controls (no counterpart in the real host): what a test or the example does
// from outside the game: point at the game folder, run frames, press keys, see whether it quit.
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandInHost
{
    public static partial class Host
    {
        /// <summary>Points the loader at a game folder (BepInEx/ and its config folder live under it).</summary>
        public static void PointAt(string gameFolder)
        {
            Directory.CreateDirectory(gameFolder);
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
        }

        /// <summary>Runs up to <paramref name="frames"/> frames; stops early when the game quits. Returns the frames run.</summary>
        public static int RunFrames(int frames)
        {
            int run = 0;
            for (; run < frames && !Engine.HasQuit; run++) Engine.Frame();
            return run;
        }

        /// <summary>Holds <paramref name="key"/> and the <paramref name="modifiers"/> down during the next frame.</summary>
        public static void Press(Key key, params Key[] modifiers)
        {
            Keyboard.current.Hold(new[] { key });
            Keyboard.current.Hold(modifiers);
        }

        /// <summary>The player closes the game: the quit runs as Application.Quit's does, to the end of its frame.</summary>
        public static void Close()
        {
            Application.Quit();
            Engine.Frame();
        }

        /// <summary>True once Application.Quit was called and its frame has ended.</summary>
        public static bool HasQuit => Engine.HasQuit;
    }
}
