// The stand-in host's view of the game's feel (no counterpart in the real host): the controller rumble
// the game is playing now, for a test to read.
using UnityEngine;

namespace StandInHost
{
    public static partial class Host
    {
        /// <summary>The strength of the controller rumble running now; 0 when none runs.</summary>
        public static float Rumble =>
            SingletonPersistent<HapticsManager>.Instance is { } h && Time.unscaledTime < h.Until ? h.Intensity : 0f;
    }
}
