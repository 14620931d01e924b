using HarmonyLib;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>Keeps a SlipperWearer marker on the VisEquipment in step with
    /// whether the slippers are the equipped utility item.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetBeltEqipped), typeof(int))]
    internal static class SlipperVisualPatch
    {
        internal static void Postfix(VisEquipment __instance, int hash)
        {
            // A Hash of 0 means the item was never added, so no equipped hash can match.
            if (__instance == null || SlipperItem.Hash == 0)
            {
                return;
            }
            // With the mod switched off, the marker reads off even while the slippers are
            // equipped.
            bool inSlot = hash == SlipperItem.Hash && Configuration.ModSettings.On;
            if (!__instance.TryGetComponent(out SlipperWearer m))
            {
                // A marker is never added just to record "off". Equipment that never wore the
                // slippers gets none.
                if (!inSlot)
                {
                    return;
                }
                m = __instance.gameObject.AddComponent<SlipperWearer>();
            }
            m.Set(inSlot);
        }
    }
}
