using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>A tamed troll's hit may not break a piece a player built. The prefix skips the damage for such a hit and logs each piece once; everything else, the troll's own containers included, keeps taking the hits exactly as before.</summary>
    internal static class PlayerPieceGuard
    {
        /// <summary>
        /// Instance ids of pieces already logged, so each guarded piece is reported once.
        /// </summary>
        private static readonly HashSet<int> Said = new HashSet<int>();

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        internal static class GuardDamage
        {
            internal static bool Prefix(WearNTear __instance, HitData hit)
            {
                // Any missing input or the mod being off lets the game's own damage run.
                if (hit == null || __instance == null || !ModSettings.On) return true;
                Character attacker = hit.GetAttacker();
                bool trollHit = attacker != null
                             && attacker.IsTamed()
                             && TrollTaming.IsTroll(attacker);
                // Only hits from tamed trolls are considered; all other attackers take the normal
                // path.
                if (!trollHit) return true;

                Piece piece = __instance.GetComponent<Piece>();
                bool playerPiece = piece != null && piece.IsPlacedByPlayer();
                // BreakRules has the final say; returning true lets the damage happen, as for
                // pieces not placed by a player.
                if (BreakRules.TrollHitDamagesPiece(trollHit, playerPiece)) return true;

                // Past 500 entries the set is emptied, so a piece may be logged again rather than
                // the set growing without bound.
                if (Said.Count > 500) Said.Clear();
                if (Said.Add(__instance.GetInstanceID()))
                    ModLog.Info("PlayerPieceGuard: " + TrollTaming.Tag(attacker) + " hit the player-built " + __instance.name + " - no damage (D-172)");
                // Returning false from a Harmony prefix skips the original Damage, so the piece
                // takes nothing.
                return false;
            }
        }
    }
}
