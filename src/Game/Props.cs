using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game
{
    // Shader property ids, cached: the per-frame paths hand Unity an id that was
    // interned once, never a fresh string.
    internal static class Props
    {
        /// <summary>
        /// Keyed by the exact string: names that differ only in case get separate entries, but each
        /// maps to whatever id Unity returns for it.
        /// </summary>
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(System.StringComparer.Ordinal);

        public static int Id(string name)
        {
            // Only the first call for a name goes to Shader.PropertyToID; every later call is a
            // dictionary hit.
            if (!Ids.TryGetValue(name, out var id))
            {
                id = Shader.PropertyToID(name);
                Ids[name] = id;
            }
            return id;
        }
    }
}
