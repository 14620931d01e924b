using System.Collections.Generic;
using Jotunn.Managers;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;

namespace SteveTheTroll.Integrations.KydlCore
{
    /// <summary>
    /// Proposes Steve's items to KY-Items under ids of their own. An item whose prefab is
    /// not registered yet waits until PrefabManager reports the prefabs registered.
    /// </summary>
    internal static class KyItemsContributions
    {
        /// <summary>One wanted entry: which prefab, and how KY-Items should deal with it.</summary>
        private sealed class Wish
        {
            internal string Id;
            internal string Prefab;
            internal KyKind Kind;
        }

        /// <summary>Everything I still want listed, keyed by id.</summary>
        private static readonly Dictionary<string, Wish> Wanted =
            new Dictionary<string, Wish>();

        private static bool _hooked;

        internal static string IdOf(string item)
        {
            return "stevethetroll:" + item;
        }

        /// <summary>
        /// Proposes the item to KY-Items under its own id. A prefab that is not registered
        /// yet is proposed when the registration is seen. While it is not listed, it waits.
        /// </summary>
        internal static bool Want(string item, string prefabName, KyKind kind)
        {
            string id = IdOf(item);
            // A repeated call with the same item replaces the earlier wish, so the last prefab
            // name and kind given are the ones proposed.
            Wanted[id] = new Wish { Id = id, Prefab = prefabName, Kind = kind };
            // The hook goes on before the first attempt, so a prefab that is missing now is still
            // picked up when registration finishes.
            EnsureHook();
            bool now = TryContribute(Wanted[id]);
            ModLog.Verbose("KyItemsContributions: want " + id + " (" + kind + " '" + prefabName
                + "') - " + (now ? "listed" : "waiting for the prefab"));
            // True while the wish is still kept; a listing that fails only logs a warning and
            // leaves it waiting.
            return Wanted.ContainsKey(id);
        }

        /// <summary>
        /// Takes the item's listing back on its id, and stops waiting for one.
        /// </summary>
        internal static bool Drop(string item)
        {
            string id = IdOf(item);
            // The wish is removed first, so a later registration signal cannot list the item again
            // after it was withdrawn.
            Wanted.Remove(id);
            // Nothing listed counts as withdrawn; otherwise the result of Withdraw decides.
            bool withdrawn = KyItems.FindById(id) == null || KyItems.Withdraw(id);
            ModLog.Verbose("KyItemsContributions: drop " + id + " - "
                + (withdrawn ? "not listed" : "STILL listed"));
            return withdrawn && !Wanted.ContainsKey(id);
        }

        /// <summary>
        /// Whether Steve's item is listed under this id right now.
        /// </summary>
        internal static bool Listed(string item)
        {
            return KyItems.FindById(IdOf(item)) != null;
        }

        /// <summary>PrefabManager's "it's done" signal — the prefabs are registered now.</summary>
        private static void ContributePending()
        {
            int listed = 0;
            // The values are copied into a new list before the loop, so changes to Wanted during
            // it cannot break the enumeration.
            foreach (Wish w in new List<Wish>(Wanted.Values))
            {
                if (TryContribute(w))
                {
                    listed++;
                }
            }
            ModLog.Verbose("KyItemsContributions: prefabs registered - " + listed + " of "
                + Wanted.Count + " wanted id(s) listed");
        }

        /// <summary>
        /// Returns true only when the id can be found in KY-Items afterwards; an id that is already
        /// listed is never contributed twice.
        /// </summary>
        private static bool TryContribute(Wish w)
        {
            if (KyItems.FindById(w.Id) != null)
            {
                return true; // listed already
            }
            // If PrefabManager has no instance yet, this counts as a missing prefab and the wish
            // keeps waiting.
            GameObject raw = PrefabManager.Instance != null
                ? PrefabManager.Instance.GetPrefab(w.Prefab) : null;
            if (raw == null)
            {
                return false; // not built yet — waiting for the prefab registration
            }

            KyResult answer = KyItems.Contribute(new KyContribution
            {
                Id = w.Id,
                ModGuid = "com.velvemex.SteveTheTroll",
                Prefab = raw,
                Kind = w.Kind,
                RegisterInGame = false,
                Tags = new[] { "SteveTheTroll" }
            });
            if (!answer.Accepted)
            {
                ModLog.Warn("KyItemsContributions: KY-Items refused " + w.Id + ": " + answer.Reason);
            }
            // Acceptance alone is not enough; the id must also be found by lookup.
            return answer.Accepted && KyItems.FindById(w.Id) != null;
        }

        private static void EnsureHook()
        {
            // Runs once per process, so ContributePending is subscribed a single time however many
            // items are wanted.
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            PrefabManager.OnPrefabsRegistered += ContributePending;
        }
    }
}
