using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>Marks whether the slippers are worn on this VisEquipment.</summary>
    internal sealed class SlipperWearer : MonoBehaviour
    {
        public bool On { get; private set; }

        /// <summary>
        /// This only records the state, and the result is always true.
        /// </summary>
        public bool Set(bool on)
        {
            On = on;
            ModLog.Verbose($"SlipperWearer: {name} slippers {(on ? "on" : "off")}");
            return On == on;
        }
    }
}
