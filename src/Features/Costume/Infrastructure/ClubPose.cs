/*
 * Keeps a cloned club model posed from four settings and records, in the local player's custom
 * data, that the slippers have been equipped. ClubPose stores the model's rest rotation and
 * position once. On every LateUpdate it rebuilds the pose from that rest pose, but only when a
 * setting has changed. CostumeUnlock writes or removes a key in the player's custom data and then
 * calls the player's recipe refresh through reflection. A Harmony postfix on Humanoid.EquipItem
 * passes the equip outcome to CostumeUnlockRules.ShouldMark and calls Mark when that returns true.
 */
using System;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Domain;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    // Applies the configured outward/up/twist angles and slide distance to the club
    // model, relative to its rest pose, whenever one of the values changes.
    internal sealed class ClubPose : MonoBehaviour
    {
        /// <summary>
        /// The two axes are unit vectors at right angles to each other: the dot product of (-0.77,
        /// 0.64, 0) and (-0.64, -0.77, 0) is 0.4928 - 0.4928 = 0.
        /// </summary>
        private static readonly Vector3 UpAxis = new Vector3(-0.77f, 0.64f, 0f).normalized;
        private static readonly Vector3 SideAxis = -new Vector3(0.64f, 0.77f, 0f).normalized;
        /// <summary>
        /// NaN never compares as approximately equal to anything, so the first LateUpdate always
        /// applies a pose, even when every setting is zero.
        /// </summary>
        private float _o = float.NaN;
        private float _u, _t, _s;
        private Quaternion _rest; private Vector3 _restPos;
        /// <summary>
        /// Each pose is built from this captured rest pose rather than from the current transform,
        /// so repeated setting changes do not pile up.
        /// </summary>
        private void Awake() { _rest = transform.localRotation; _restPos = transform.localPosition; }
        private void LateUpdate()
        {
            float o = ModSettings.ClubOutward.Value, u = ModSettings.ClubUp.Value, t = ModSettings.ClubTwist.Value;
            float l = ModSettings.ClubSlide.Value;
            if (Mathf.Approximately(o, _o) && Mathf.Approximately(u, _u) && Mathf.Approximately(t, _t)
                && Mathf.Approximately(l, _s)) return;
            _o = o; _u = u; _t = t; _s = l;
            // The up angle turns about SideAxis first, then the outward angle turns about UpAxis;
            // both axes are in the parent's space.
            Quaternion tilt = Quaternion.AngleAxis(o, UpAxis) * Quaternion.AngleAxis(u, SideAxis);
            // Tilt sits left of the rest rotation and so acts in parent space, while twist sits
            // right of it and turns about the model's own up axis.
            transform.localRotation = tilt * _rest * Quaternion.AngleAxis(t, Vector3.up);
            // Slide runs along the tilted parent-space forward and ignores the rest rotation; with
            // zero angles and l = 0.1 the model sits at restPos + (0, 0, 0.1).
            transform.localPosition = _restPos + tilt * Vector3.forward * l;
            ModLog.Verbose("ClubPose: " + name
                + " outward " + o.ToString("F0") + ", up " + u.ToString("F0") + ", twist " + t.ToString("F0") + " deg"
                + ", slide " + l.ToString("F2") + " m");
        }
    }

    // The costume recipes unlock once the local player has equipped the slippers. The
    // condition is a mark in the player's custom data; after setting it the known recipes
    // are refreshed (Player.UpdateKnownRecipesList is private) so the pieces show at once.
    internal static class CostumeUnlock
    {
        /// <summary>
        /// Cached after the first successful lookup; while it stays null, every call repeats the
        /// lookup.
        /// </summary>
        private static MethodInfo _updateRecipes;
        /// <summary>
        /// Only the presence of the key counts; its stored value is never read.
        /// </summary>
        internal static bool WornOnce(Player p)
            => p != null && p.m_customData != null && p.m_customData.ContainsKey(CostumeUnlockRules.WornKey);
        /// <summary>
        /// Returns whether the key is present afterwards; calling it again shows the notification
        /// again, so callers check WornOnce first.
        /// </summary>
        internal static bool Mark(Player p, string why)
        {
            if (p == null || p.m_customData == null) return false;
            p.m_customData[CostumeUnlockRules.WornKey] = "1";
            bool refreshed = RefreshRecipes(p);
            ModLog.Info("CostumeUnlock: " + p.GetPlayerName() + " " + why
                + " - costume recipes unlocked (known recipes refreshed " + refreshed + ")");
            if (ModSettings.CostumeOn)
                Notify.Show(Loc.T("stevethetroll_msg_costume_unlocked", Array.Empty<string>()), Notify.Kind.Good);
            return WornOnce(p);
        }
        /// <summary>
        /// Returns true whenever the key is absent afterwards, including when it was never set.
        /// </summary>
        internal static bool Forget(Player p)
        {
            if (p == null || p.m_customData == null) return false;
            p.m_customData.Remove(CostumeUnlockRules.WornKey);
            ModLog.Verbose("CostumeUnlock: mark removed for " + p.GetPlayerName());
            return !WornOnce(p);
        }
        internal static bool RefreshRecipes(Player p)
        {
            if (_updateRecipes == null)
                _updateRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
            if (_updateRecipes == null)
            {
                ModLog.Warn("CostumeUnlock: Player.UpdateKnownRecipesList not found - the recipes show on the game's next update");
                return false;
            }
            // Invoked on the given player with no arguments.
            _updateRecipes.Invoke(p, null);
            return true;
        }

        // The mark is set when the local player equips the slippers for the first time.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        internal static class Equip
        {
            /// <summary>
            /// Runs after EquipItem; __result is that method's own return value. WornOnce is
            /// evaluated only for the local player, because of the &amp;&amp; short-circuit.
            /// </summary>
            internal static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!ModSettings.On) return;
                var p = __instance as Player;
                bool local = p != null && p == Player.m_localPlayer;
                if (!CostumeUnlockRules.ShouldMark(local, SlipperStatsPatch.IsSlippers(item), __result,
                    local && CostumeUnlock.WornOnce(p))) return;
                CostumeUnlock.Mark(p, "equipped the Fluffy Slippers for the first time");
            }
        }
    }
}
