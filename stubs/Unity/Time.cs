// Stand-in for the engine's clock and surroundings (UnityEngine.Time, Application, Screen,
// Resources, AsyncOperation). The clock is the host's: each frame lasts 1/60 s of
// unscaled time, so a run is the same however fast the machine is.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static partial class Time
    {
        private const float FrameSeconds = 1f / 60f;
        private static float _levelLoadTime;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float timeSinceLevelLoad => time - _levelLoadTime;

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameSeconds;
            unscaledTime += FrameSeconds;
            deltaTime = FrameSeconds * timeScale;
            time += deltaTime;
        }

        internal static void LevelLoaded() => _levelLoadTime = time;
    }

    public static partial class Application
    {
        /// <summary>The game quits once the current frame is done.</summary>
        public static void Quit() => Engine.QuitAsked = true;
    }

    public static partial class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    /// <summary>An operation begun this frame, done from the next frame on.</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        private readonly int _frame = Time.frameCount;
        public bool isDone => Time.frameCount > _frame;
    }

    public static partial class Resources
    {
        /// <summary>Every live object of the type: assets, inactive and hidden ones included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.AllOf(type.Managed);
    }
}
