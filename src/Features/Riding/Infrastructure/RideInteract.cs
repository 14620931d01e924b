using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// Mounting and dismounting a tamed troll on the alternative interact
    /// key. Prefix on Tameable's interaction: with the alternative key the
    /// local player mounts, dismounts or is refused, otherwise the vanilla
    /// interaction runs. Hover adds the matching prompt to the hover text.
    /// </summary>
    internal static class RideInteract
    {
        /// <summary>
        /// RiderOf returning 0 means nobody rides. Any other id that is not this player's marks the
        /// troll as taken.
        /// </summary>
        internal static MountVerdict VerdictFor(Tameable t, Player p)
        {
            Character ch = t.GetComponent<Character>();
            if (ch == null) return MountVerdict.NotRideable;
            long owner = RideSession.RiderOf(ch);
            bool another = owner != 0 && owner != p.GetPlayerID();
            return RideRules.Decide(true, RideItem.InInventory(p), t.IsTamed(), true,
                ch.IsDead(), another, RideSession.RidingId(), ch.GetInstanceID());
        }

        internal static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            // Returning true lets the vanilla interaction run for held keys, the normal key,
            // riding switched off and non-trolls.
            if (!alt || hold || !ModSettings.RidingOn
                || !TrollTaming.IsTroll(__instance)) return true;
            Player player = user as Player;
            // Only the local player acts here. Other humanoids fall through to vanilla.
            if (player == null || player != Player.m_localPlayer) return true;
            MountVerdict v = VerdictFor(__instance, player);
            ModLog.Verbose($"RideInteract: alt key on {__instance.name} -> {v}");
            Character troll = __instance.GetComponent<Character>();
            switch (v)
            {
                case MountVerdict.Mount:
                    __result = RideSession.Mount(player, troll);
                    // Returning false skips the vanilla interaction, and __result is what the
                    // interaction reports.
                    return false;
                case MountVerdict.Dismount:
                    __result = RideSession.End(player, EndReason.PlayerDismounted);
                    return false;
                case MountVerdict.RidingAnother:
                    // While riding another troll the key is consumed without any action, so
                    // vanilla does not act on it either.
                    __result = false;
                    return false;
                // Every other verdict hands the key back to the vanilla interaction.
                default:
                    return true;
            }
        }

        // The prompt is changed only for the local player, on a tamed troll,
        // and only while an action is possible: it replaces the rename line
        // or is appended at the end. Otherwise the hover text stays.
        internal static void Hover(Tameable __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(__result)
                || !ModSettings.RidingOn || !TrollTaming.IsTroll(__instance)
                || !__instance.IsTamed()) return;
            MountVerdict v = VerdictFor(__instance, player);
            if (!RideRules.PromptVisible(v)) return;
            string label = v == MountVerdict.Mount ? "Ride" : "Get off";
            string key = Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ");
            string rename = Localization.instance.Localize("$hud_rename");
            string[] lines = __result.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // An empty localised text would match every line, hence the length check. Only the
                // first matching line is replaced.
                if (rename.Length > 0 && lines[i].Contains(rename))
                {
                    lines[i] = key + label;
                    __result = string.Join("\n", lines);
                    return;
                }
            }
            __result = __result + "\n" + key + label;
        }
    }
}
