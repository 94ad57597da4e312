using System;
using Unity.Netcode;
using UnityEngine;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell
{
    /// <summary>
    /// Haste through the game's own temporary buff system (BuffApplier), as its fire-rate
    /// buff. The mod's own Haste code stays as the fallback for when the applier can't be reached.
    /// </summary>
    internal static class GameBuff
    {
        private static BuffApplier _applier;
        private static bool _logged;

        public static bool Available() => Find() != null;

        private static BuffApplier Find()
        {
            // Reused until the game object is collected. Each new search must pass Searches.Allow,
            // or it returns null without searching.
            if (_applier != null && !_applier.WasCollected) return _applier;
            _applier = null;
            if (!Searches.Allow("buff-applier")) return null;
            try { _applier = UnityEngine.Object.FindObjectOfType<BuffApplier>(); }
            catch (Exception e) { ModLog.WarnOnce("bt-buffapplier", "Borrowed Time: the game's buff applier isn't reachable (" + e.Message + "); Haste uses its fallback."); }
            // Only the first lookup result is logged, so a later success or failure goes
            // unreported.
            if (!_logged) { _logged = true; ModLog.Info(_applier != null
                ? "Borrowed Time: Haste uses the game's own fire-rate buff (BuffApplier)."
                : "Borrowed Time: no game BuffApplier in this scene yet; Haste falls back to this machine's own player."); }
            return _applier;
        }

        /// <summary>
        /// Host only. Applies the fire-rate (ReloadSpeed) buff to that player; false when
        /// this isn't the host, the applier can't be found or the call fails.
        /// </summary>
        public static bool Apply(ulong clientId, float percent, float seconds)
        {
            var nm = NetworkManager.Singleton;
            // Clients, a missing NetworkManager and durations of 0 or less all return false, which
            // sends the caller to its fallback.
            if (nm == null || !nm.IsServer || seconds <= 0f) return false;
            var applier = Find();
            if (applier == null) return false;
            try { applier.ApplyStatBuff(clientId, StatType.ReloadSpeed, percent, seconds); return true; }
            catch (Exception e) { ModLog.ErrorThrottled("bt-haste-buff", e, Time.unscaledTime, 30f); return false; }
        }
    }
}
