using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// One ground slam order: the troll faces its aim point and slams a set number of times, then the order ends.
    /// </summary>
    internal sealed class TrollSlam : MonoBehaviour
    {
        /// <summary>
        /// Default number of slams in one order.
        /// </summary>
        private const int SlamCount = 4;

        /// <summary>
        /// Seconds between two slams.
        /// </summary>
        private const float Gap = 0.1f;

        /// <summary>
        /// How far off the troll may look from the aim point before a slam starts.
        /// </summary>
        private const float LookAngle = 30f;

        /// <summary>
        /// Timeout after which the order ends as it is.
        /// </summary>
        private const float MaxSeconds = 16f;

        /// <summary>
        /// How close the player has to stand for a club troll to slam towards the player instead of into the crowd.
        /// </summary>
        private const float PlayerAimRange = 15f;
        private Vector3 _aim;
        private bool _counter;
        private TrollContext _ctx;
        private float _start;
        private float _next;

        /// <summary>
        /// Starts a slam order on a troll and writes its trace line - null when one is already running there.
        /// </summary>
        internal static TrollSlam Begin(Character troll, Player towards, Vector3 crowd, int mobs, int count = SlamCount, bool counter = false)
        {
            // Only one slam order per troll. A second Begin while one runs returns null, so
            // callers must handle null and not assume a slam started.
            if (troll.GetComponent<TrollSlam>() != null) return null;
            var slam = troll.gameObject.AddComponent<TrollSlam>();
            slam._start = Time.time;
            // _count keeps the ordered total and _left counts down, so _count - _left is the
            // number of slams done, used in the logs.
            slam._count = count;
            slam._left = count;
            slam._counter = counter;
            var club = TrollWeapons.HasClub(troll as Humanoid);
            // The player is aimed at only when the troll holds a club and the player stands within
            // PlayerAimRange. Otherwise _towards stays null and the troll slams at the crowd
            // point.
            slam._towards = club && towards != null && Vector3.Distance(towards.transform.position, troll.transform.position) <= PlayerAimRange ? towards : null;
            slam._aim = crowd;
            // The log says "towards the player" for any club troll, even when the player was out
            // of range and _towards stayed null.
            ModLog.Info("TrollSlam: " + TrollTaming.Tag(troll) + " - " + mobs + " mobs on " + (towards != null ? towards.GetPlayerName() : "?") + " / the troll: " + count + " ground slams " + (club ? "towards the player" : "into the crowd"));
            return slam;
        }
        private int _count = SlamCount;
        private int _left = SlamCount;
        private Player _towards;

        /// <summary>
        /// One tick - faces the aim point and slams; false once the order has ended.
        /// </summary>
        internal bool Step(MonsterAI ai)
        {
            var me = GetComponent<Humanoid>();
            // The component removes itself when the troll is gone or dead, so a stale order never
            // outlives its troll.
            if (me == null || me.IsDead())
            {
                Destroy(this);
                return false;
            }
            // This is worked out before Done only so the log can say whether the timeout ended the
            // order.
            var expired = Time.time - _start > MaxSeconds;
            // Done waits for the last swing to finish (InAttack false) before ending. The timeout
            // ends the order even mid-swing or with slams left.
            if (SlamRules.Done(_left, me.InAttack(), Time.time - _start, MaxSeconds))
            {
                ModLog.Info("TrollSlam: " + TrollTaming.Tag(this) + " done (" + (_count - _left) + " slam(s)" + (expired ? ", time up" : "") + ")");
                // This runs only for counter slams, so the counter state is released when the
                // order ends.
                if (_counter) TrollCounter.Done(me);
                Destroy(this);
                return false;
            }
            // Movement is stopped every tick, so the AI cannot walk the troll away between slams.
            ai.StopMoving();
            // The player's position is read fresh each tick, so a club troll follows a moving
            // player.
            var aim = _towards != null ? _towards.transform.position : _aim;
            // The context is built lazily on the first tick and then reused.
            if (_ctx == null) _ctx = new TrollContext(GetComponent<Character>());
            ITrollMovement move = _ctx.Capabilities.Movement; if (move != null) move.LookAt(aim);
            // Returning true keeps the order alive while the troll waits to face the aim point,
            // for the gap, or for the current swing to end.
            if (!SlamRules.Ready(_left, me.InAttack(), Time.time >= _next, ai.IsLookingAt(aim, LookAngle, false)))
                return true;
            // With tool false, Pick takes any melee item, prefers a vertical swing, and falls back
            // to a horizontal one.
            var swing = TrollWeapons.Pick(me, Attack.AttackType.Vertical, false);
            if (swing == null)
            {
                ModLog.Warn("TrollSlam: " + TrollTaming.Tag(this) + " has no melee attack");
                Destroy(this);
                return false;
            }
            if (!me.IsItemEquiped(swing)) me.EquipItem(swing, false);
            // _left and the gap change only when an attack really started. A refused start is
            // retried on the next tick.
            if (me.StartAttack(null, false))
            {
                _left--;
                // With a Gap of 0.1 s, the pace mostly comes from waiting out each attack through
                // InAttack.
                _next = Time.time + Gap;
                ModLog.Verbose("TrollSlam: " + TrollTaming.Tag(this) + " slam " + (_count - _left) + " / " + _count + " (" + swing.m_shared.m_name + ")");
            }
            return true;
        }
    }

    /// <summary>
    /// Fortress wall breaking by two-star tamed trolls: their hits on fortress walls get a high tool tier and their best damage as chop and pickaxe, and the local player's hit on such a wall sends their own nearby trolls at it. Level 3 is two stars.
    /// </summary>
    internal static class TrollWalls
    {
        /// <summary>
        /// The wall assist's search pause.
        /// </summary>
        private const float AssistSeconds = 5f;
        private static float _nextAssist;
        private static float _nextLog;

        /// <summary>
        /// True when the setting allows it and the troll is tamed and wall-breaking (two stars).
        /// </summary>
        internal static bool Breaks(Character troll)
        {
            return ModSettings.WallsOn && troll != null && TrollTaming.IsTroll(troll) && troll.IsTamed() && BreakRules.BreaksWalls(troll.GetLevel());
        }

        /// <summary>
        /// True when a game object is a fortress wall piece.
        /// </summary>
        internal static bool IsWall(GameObject g)
        {
            return g != null && g.GetComponent<WearNTear>() != null && BreakRules.FortressWall(g.name);
        }

        /// <summary>
        /// Sends a wall-breaking troll at a fortress wall and logs the outcome.
        /// </summary>
        internal static bool Order(Character troll, GameObject wall, string focus)
        {
            if (!Breaks(troll) || !IsWall(wall))
            {
                ModLog.Info("TrollWalls: " + (troll != null ? TrollTaming.Tag(troll) : "?") + " (level " + (troll != null ? troll.GetLevel() : 0) + ") cannot break " + (wall != null ? wall.name : "?") + " - only 2-star trolls break fortress walls");
                return false;
            }
            var sent = TrollOrderService.Send(new BreakSourceCommand(troll, wall, focus));
            ModLog.Info("TrollWalls: " + TrollTaming.Tag(troll) + " sent at fortress wall " + wall.name + " " + sent);
            return sent;
        }

        /// <summary>
        /// Sends the local player's own nearby wall-breaking trolls at the wall the player hits - returns how many joined.
        /// </summary>
        private static int Assist(GameObject wall)
        {
            // A single static throttle is shared by all walls. After one search, further hits
            // within AssistSeconds (5 s) call in no trolls.
            if (Time.time < _nextAssist) return 0;
            _nextAssist = Time.time + AssistSeconds;
            var me = Player.m_localPlayer;
            var helped = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Only the local player's own living two-star trolls within DefendRange of the
                // player join.
                if (c == null || c.IsDead() || !Breaks(c) || TrollTaming.Owner(c) != me.GetPlayerID() || Vector3.Distance(c.transform.position, me.transform.position) > ModSettings.DefendRange.Value)
                    continue;
                var ai = c.GetComponent<MonsterAI>();
                var view = c.GetComponent<ZNetView>();
                // Trolls already fighting a creature are left alone. Only the network owner of a
                // troll may give it an order.
                if (ai == null || ai.GetTargetCreature() != null || view == null || !view.IsValid() || !view.IsOwner())
                    continue;
                // The troll's stored focus goes along with the order. A missing value is read as
                // "" and passed through Normalize.
                var focus = TrollFocus.Normalize(view.GetZDO().GetString("stt_focus", ""));
                if (TrollOrderService.Send(new BreakSourceCommand(c, wall, focus)))
                    helped++;
            }
            if (helped > 0)
                ModLog.Info("TrollWalls: " + me.GetPlayerName() + " hits fortress wall " + wall.name + " - " + helped + " own 2-star troll(s) join in");
            return helped;
        }

        /// <summary>
        /// Prefix on a fortress wall's damage: a wall-breaking troll's hit gets a high tool tier and its best damage as chop and pickaxe; the local player's hit calls in their trolls.
        /// </summary>
        internal static class WallHit
        {
            internal static void Prefix(WearNTear __instance, HitData hit)
            {
                if (hit == null || __instance == null || !ModSettings.On || !BreakRules.FortressWall(__instance.name))
                    return;
                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                // The player's own hit keeps its damage unchanged. It only calls in helpers.
                if (attacker == Player.m_localPlayer)
                {
                    Assist(__instance.gameObject);
                    return;
                }
                if (!Breaks(attacker)) return;
                var orig = hit.m_toolTier;
                var power = BreakRules.BreakDamage(hit.m_damage.m_blunt, hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
                // A tool tier of 100 lets the troll's hit pass the wall's tool tier check. Chop
                // and pickaxe both get the troll's best damage, so whichever the wall takes counts
                // in full.
                hit.m_toolTier = 100;
                hit.m_damage.m_chop = power;
                hit.m_damage.m_pickaxe = power;
                // The log is throttled to one line every 3 s, shared by all trolls.
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 3f;
                    ModLog.Info("TrollWalls: " + attacker.name + " (level " + attacker.GetLevel() + ") hits fortress wall " + __instance.name + ": tool tier " + orig + " -> " + hit.m_toolTier + ", chop / pickaxe " + power.ToString("0"));
                }
            }
        }
    }
}
