using System.Collections.Generic;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>Memoised "what is this object" for trollfarming's Gather/FindIn: the component
    /// checks, collider and yields, paid once per source instead of per Find/gather call.</summary>
    internal sealed class FarmSourceCache : MonoBehaviour
    {
        internal UnityEngine.Collider Collider;

        internal bool IsTree;

        internal int MinTier;

        internal bool Young;

        /// <summary>
        /// Results are memoised per item, including false, for as long as the component lives.
        /// </summary>
        internal bool Yields(string item)
        {
            if (!_yields.TryGetValue(item, out bool y))
            {
                y = TrollFarming.Yields(gameObject, item);
                _yields[item] = y;
            }
            return y;
        }

        private readonly Dictionary<string, bool> _yields = new Dictionary<string, bool>();

        // -1 = not a usable source; the search passes it over.
        internal int Tier = -1;

        internal string PrefabName = "";

    }
}
