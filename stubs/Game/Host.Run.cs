// The stand-in host's controls for a run (no counterpart in the real host): what a player does in a run that
// a test or the example needs: read and pick the open store's cards, end the run, leave the end screen; an
// enemy put down where wanted, and the damage numbers shown.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace StandInHost
{
    public static partial class Host
    {
        private static StorePanel OpenStore => Singleton<StorePanel>.Instance is { isOpen: true } p ? p : null;

        /// <summary>The titles of the open store's cards, in order; empty while no store is open.</summary>
        public static IReadOnlyList<string> StoreCards =>
            OpenStore?.activeImprovementCards is { } cards ? Enumerable.Range(0, cards.Count).Select(i => GameScenes.Text(cards[i].storeItem.Title)).ToList() : new List<string>();

        /// <summary>Picks the open store's card <paramref name="index"/>; false when there is no such card.</summary>
        public static bool PickStoreCard(int index)
        {
            var cards = OpenStore?.activeImprovementCards;
            if (cards == null || index < 0 || index >= cards.Count || OpenStore.HasChosenCard) return false;
            cards[index].ConfirmChoice();
            return true;
        }

        /// <summary>Ends the run now: the end screen shows.</summary>
        public static bool EndRun()
        {
            var run = Singleton<RunDirector>.Instance;
            if (run == null || run.Ended) return false;
            run.End();
            return true;
        }

        /// <summary>Leaves the end screen for the lobby.</summary>
        public static bool LeaveEndScreen()
        {
            var run = Singleton<RunDirector>.Instance;
            if (run == null || !run.Ended) return false;
            run.Leave();
            return true;
        }

        /// <summary>Puts an enemy down at <paramref name="at"/> in the run (on a client, as its host spawns it);
        /// returns its network id, 0 outside a run.</summary>
        public static ulong SpawnEnemy(Vector3 at) =>
            Singleton<RunDirector>.Instance != null ? RunDirector.SpawnEnemy(RunAssets.Grunt, at).NetworkObjectId : 0UL;

        /// <summary>The damage numbers shown so far (the last 200): amount, where, whether critical.</summary>
        public static IReadOnlyList<(float Damage, Vector3 At, bool Critical)> DamageNumbers =>
            DamagePopupManager.Shown.Select(s => (s.Damage, s.At, s.Critical)).ToList();
    }
}
