/*
 * Defends a player against whatever hits them. The Harmony postfix on Player.RPC_Damage skips hits
 * from players, tamed creatures and self-hits, and passes the rest to TrollRage and then to
 * Defend. Defend collects the player's living, loaded tamed trolls and feeds each to the defence
 * pipeline: whether this client owns the troll's view and it has an AI, the slippers or raid
 * state, and the distance against the configured range. For each accepted troll it runs the combat
 * executor, whose callbacks read the troll, AI and attacker from static fields that Defend sets
 * just before the Attack call and clears right after. When at least one troll is told to defend,
 * the local player gets a throttled popup.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Application;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Combat.Execution;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Defence of the owner: when a player is hit, nearby tamed trolls of
    /// that player go into counter mode - their AI is pointed at the
    /// attacker and alerted.
    /// </summary>
    internal static class TrollDefend
    {
        /// <summary>MonsterAI.SetTarget, reached by reflection</summary>
        private static readonly Action<MonsterAI, Character> SetTarget =
            AccessTools.MethodDelegate<Action<MonsterAI, Character>>(
                AccessTools.Method(typeof(MonsterAI), "SetTarget", (Type[])null, (Type[])null));

        /// <summary>
        /// A shared buffer that Defend clears on every call. It holds every loaded tamed troll of
        /// the owner, whatever its distance, because range is judged later by the pipeline.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Stores the time of the last popup for each shown player name.
        /// </summary>
        private static readonly Dictionary<string, float> LastWarn = new Dictionary<string, float>();

        /// <summary>
        /// For example, hits at 100 s and 105 s give one popup, since 5 s is under 10 s, and a hit
        /// at 111 s shows a popup again.
        /// </summary>
        private const float WarnEverySeconds = 10f; // one popup per attack stint

        private static readonly DefencePipeline Defence = new DefencePipeline(null);

        /// <summary>The attacker under consideration, read by the executor</summary>
        private static Character _attacker;

        /// <summary>
        /// Gives the executor the ownership of the troll's network view. IsOwner is false whenever
        /// the view is null or invalid.
        /// </summary>
        internal readonly struct ViewOwner : ITrollOwnership
        {
            private readonly ZNetView _v;
            internal ViewOwner(ZNetView v) { _v = v; }
            public bool IsValid => _v != null && _v.IsValid();
            public bool IsOwner => IsValid && _v.IsOwner();
        }

        private static readonly CombatExecutor Executor =
            new CombatExecutor(ForceCurrent, SetCurrent);

        private static Character _troll;

        /// <summary>
        /// Only meaningful inside the Executor.Attack call in Defend, while _troll and _attacker
        /// are set.
        /// </summary>
        private static bool ForceCurrent() => TrollGuard.Order(_troll, _attacker);

        private static MonsterAI _ai;

        /// <summary>
        /// Points the AI at the attacker through the reflected SetTarget, then alerts it. It relies
        /// on _ai as Defend set it for the current troll.
        /// </summary>
        private static void SetCurrent()
        {
            SetTarget(_ai, _attacker);
            _ai.Alert();
        }

        /// <summary>
        /// True only when the reflection lookup above found MonsterAI.SetTarget.
        /// </summary>
        internal static bool SelfCheck() => SetTarget != null;

        internal static bool UnderAttack(string who)
        {
            float at;
            if (LastWarn.TryGetValue(who, out at) && Time.time - at < WarnEverySeconds)
                return false;
            // The time is stored before Notify.Show runs, so a popup that fails to show still
            // starts the 10 s wait.
            LastWarn[who] = Time.time;
            return Notify.Show(Loc.T("stevethetroll_under_attack", who), Notify.Kind.Attack);
        }

        /// <summary>
        /// Defend against an enemy hitting the owner: tamed trolls of that
        /// owner within range attack the enemy. Trolls only defend while the
        /// owner wears the slippers or a raid is on - otherwise they stay at
        /// the bed. Returns how many trolls were told to attack.
        /// </summary>
        internal static int Defend(Player owner, Character attacker)
        {
            // Compared with TrollTaming.Owner to pick out this player's trolls.
            var me = owner.GetPlayerID();
            if (!TrollTaming.Wears(owner) && !TrollHome.Raid())
            {
                ModLog.Verbose("TrollDefend: " + owner.GetPlayerName()
                               + " has no slippers on and there is no raid - trolls stay at the bed");
                return 0;
            }

            Near.Clear();
            foreach (var chr in Character.GetAllCharacters())
            {
                if (chr != null && !chr.IsDead() && TamedTrollStats.IsTamedTroll(chr)
                    && TrollTaming.Owner(chr) == me) Near.Add(chr);
            }

            int told = 0;
            var wears = TrollTaming.Wears(owner);
            // Raid is only counted when the slippers are off, so at most one of wears and raid is
            // true.
            var raid = !wears && TrollHome.Raid();
            foreach (var chr in Near)
            {
                var distance = Vector3.Distance(chr.transform.position, owner.transform.position);
                var view = chr.GetComponent<ZNetView>();
                var ai = chr.GetComponent<MonsterAI>();
                var target = Defence.Evaluate(new DefenceInput(
                    ai != null && view != null && view.IsValid() && view.IsOwner(),
                    wears, raid, distance, ModSettings.DefendRange.Value));
                if (!target.IsSuccess)
                {
                    ModLog.Verbose("TrollDefend: " + TrollTaming.Tag(chr) + " (" + distance.ToString("F1")
                                   + " m from " + owner.GetPlayerName() + ") does not defend - "
                                   + target.Reason);
                    continue;
                }

                // These fields set up the executor callbacks for this one troll. They are cleared
                // right after, so a stale troll or attacker is never reused.
                _troll = chr;
                _ai = ai;
                _attacker = attacker;
                var done = Executor.Attack(new ViewOwner(view));
                _troll = null;
                _ai = null;
                _attacker = null;
                if (done.IsSuccess)
                {
                    told++;
                    ModLog.Info("TrollDefend: " + owner.GetPlayerName() + " hit by " + attacker.name
                                + " - " + TrollTaming.Tag(chr) + " (" + distance.ToString("F1")
                                + " m) attacks it (" + done.Value + ")");
                }
            }

            ModLog.Verbose("TrollDefend: " + Near.Count + " own tamed troll(s) loaded, "
                           + told + " defending");

            // Only the player at this client's keyboard gets the popup.
            if (told > 0 && owner == Player.m_localPlayer)
                UnderAttack(owner.GetPlayerName());

            return told;
        }

        /// <summary>Player.RPC_Damage postfix: who hit the owner</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.RPC_Damage))]
        internal static class PlayerHit
        {
            internal static void Postfix(Character __instance, HitData hit)
            {
                var owner = __instance as Player;
                if (owner == null || hit == null || !ModSettings.On) return;
                var attacker = hit.GetAttacker();
                // Self-hits, player hits and hits from tamed creatures start no defence.
                if (attacker == null || attacker == __instance || attacker.IsPlayer()
                    || attacker.IsTamed()) return; // own troll, tame wolf etc.
                TrollRage.OwnerHit(owner, attacker);
                TrollDefend.Defend(owner, attacker);
            }
        }
    }
}
