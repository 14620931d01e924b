/*
 * Walks a freshly tamed troll to a player and, once it is close or time runs out, stops the follow
 * and leaves it standing. Begin attaches the component, stores the player, AI and start time and
 * sets the follow target. Update then polls every half second until it stops the troll and removes
 * itself.
 */
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    // A troll just tamed walks to its player, then stops and waits. Ends when it is in
    // range, gives up after a while, or the player or its AI is gone.
    internal sealed class TrollArrival : MonoBehaviour
    {
        /// <summary>
        /// The test is inclusive: at exactly 5 m the troll counts as arrived, because Update keeps
        /// walking only while the distance is above this.
        /// </summary>
        private const float ArriveMetres = 5f;
        private const float GiveUpSeconds = 180f;
        private const float CheckSeconds = 0.5f;

        private MonsterAI _ai;
        private Player _player;
        private float _start;
        private float _next;

        private void Update()
        {
            if (ModLog.IsDue(nameof(TrollArrival) + ".status", 5.0))
                ModLog.Every(nameof(TrollArrival) + ".status", 5.0,
                             "TrollArrival: " + TrollTaming.Tag(this) + " walking to its player, "
                             + (Time.time - _start).ToString("F1") + " s so far (gives up after " + GiveUpSeconds.ToString("F0") + " s)");
            // _next starts at zero, so the first Update checks at once; after that, checks run at
            // most every half second.
            if (Time.time < _next)
                return;
            _next = Time.time + CheckSeconds;

            // Unity's overloaded == makes a destroyed player or AI compare equal to null, so a
            // player who left or a troll whose AI went away ends the walk here.
            if (_player == null || _ai == null)
            {
                ModLog.Verbose("TrollArrival: " + TrollTaming.Tag(this) + " lost its player / AI - done");
                Destroy(this);
                return;
            }
            float d = Vector3.Distance(transform.position, _player.transform.position);
            // Example: if the walk started at 10 s, then at 190.3 s the elapsed time is 180.3,
            // which is above 180, so the troll stops wherever it is, even if it is still 30 m
            // away.
            bool gaveUp = Time.time - _start > GiveUpSeconds;
            if (d > ArriveMetres && !gaveUp)
                return;

            TrollTaming.StopFollow(_ai);
            _ai.SetPatrolPoint();
            ModLog.Info("TrollArrival: " + TrollTaming.Tag(this)
                        + (gaveUp ? " gave up walking after " + GiveUpSeconds + " s"
                           : " arrived (" + d.ToString("F1") + " m)") + " - stays and waits for orders");
            // Only the local player it walked to is told, and only when it arrived.
            if (!gaveUp && _player == Player.m_localPlayer)
                Notify.Show(Loc.T("stevethetroll_troll_waits", Shown()), Notify.Kind.Good);
            Destroy(this);
        }

        internal static TrollArrival Begin(Character troll, Player player)
        {
            MonsterAI ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            if (ai == null || player == null)
            {
                ModLog.Warn("TrollArrival: no AI / player - the troll stays where it is");
                return null;
            }
            TrollArrival a = troll.gameObject.AddComponent<TrollArrival>();
            a._player = player;
            a._ai = ai;
            a._start = Time.time;
            ai.SetFollowTarget(player.gameObject);
            ModLog.Info("TrollArrival: " + TrollTaming.Tag(troll) + " walks to " + player.GetPlayerName() + " ("
                        + Vector3.Distance(troll.transform.position, player.transform.position).ToString("F1") + " m)");
            return a;
        }

        // The troll's shown name.
        private string Shown() => TrollTaming.ShownName(this);
    }
}
