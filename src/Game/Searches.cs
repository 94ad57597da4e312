using SpellBrigadeHourglassMage.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpellBrigadeHourglassMage.Game
{
    // Whether a search under a key may run now, as the gate decides for the
    // active scene and the real time.
    internal static class Searches
    {
        private static readonly SearchGate Gate = new SearchGate();

        public static bool Allow(string key)
        {
            int scene = 0;
            // If the active scene can't be read, handle 0 is passed. Real time keeps counting
            // while timeScale is 0.
            try { scene = SceneManager.GetActiveScene().handle; }
            catch { }
            return Gate.Allow(key, scene, Time.realtimeSinceStartup);
        }
    }
}
