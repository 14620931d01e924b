using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Application;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Orders.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Orders.Infrastructure
{
    /// <summary>
    /// D-139: the attack key doubles as the troll order - on a creature it orders an attack,
    /// on a tree, ore or wall "break that", on nothing it drops back to farming around the troll.
    /// The press is handled by evaluating runtime facts into an OrderInput and running the
    /// OrderPipeline; the transition is a command on the application layer. Every press logs
    /// its full story.
    /// </summary>
    internal static class TrollOrders
    {
        /// <summary>
        /// The ray reaches 80 m but the troll is looked for within 100 m, so a troll can be ordered
        /// at a spot farther than the player can aim.
        /// </summary>
        private const float RayMetres = 80f;
        private const float OrderRange = 100f;

        /// <summary>
        /// Shared buffer for RaycastNonAlloc: at most 32 hits are kept per cast, and any beyond
        /// that are dropped before sorting.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// Zero means "not yet built"; the layer mask is built on the first Look and reused after
        /// that.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// One pipeline for the whole session; Evaluate is given a fresh OrderInput on every frame.
        /// </summary>
        private static readonly OrderPipeline Pipeline = new OrderPipeline(null);
        /// <summary>
        /// Cleared at the start of every TickCore, so the key record only ever reports the ray of
        /// the current frame.
        /// </summary>
        private static string _lastRay = "";

        private sealed class Comparer : IComparer<RaycastHit>
        {
            internal static readonly Comparer Instance = new Comparer();

            /// <summary>
            /// Sorts by distance because RaycastNonAlloc returns hits in no fixed order, and Look
            /// treats the first hit as the one that decides.
            /// </summary>
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }

        // D-077: test/diagnostic seams - a test stands in for the key, or the ray is aimed at
        // something, and the resulting state is watched afterwards; the owner never sets these.
        internal static GameObject AimOverride;
        /// <summary>
        /// Each pending fake press is used up by one frame's Pressed call, so N fake presses fire
        /// on N successive frames.
        /// </summary>
        internal static int FakePresses;
        private static bool _probing;
        private static bool _fakeThisFrame;

        // D-088: what the command made of the troll is watched a moment afterwards in the log -
        // so "it went for the player" is told apart from "the hold did not take".
        private static Character _watch;
        /// <summary>
        /// Watching stops once Time.time passes this value; it is set 2 s after an attack order.
        /// </summary>
        private static float _watchUntil;
        /// <summary>
        /// Throttles the watch to one Describe call every 0.05 s.
        /// </summary>
        private static float _nextWatch;
        /// <summary>
        /// Only a change in the description is logged, so an unchanged hold writes nothing.
        /// </summary>
        private static string _watchLast = "";

        /// <summary>
        /// ResetTestInput leaves _fakeThisFrame alone; TickCore clears that flag again on the next
        /// frame.
        /// </summary>
        internal static void ResetTestInput()
        {
            FakePresses = 0;
            AimOverride = null;
            _probing = false;
        }

        private static string KeyLog
        {
            get { return _probing ? "TrollOrders: test probe - the crosshair is on " : "TrollOrders: attack key on "; }
        }

        // D-139: the attack key doubles as the troll order - on a creature it attacks that, on
        // a tree, ore or wall it breaks that, on nothing it farms. Runs every frame; the press
        // is recorded and logged whenever the key went down.
        internal static bool Tick()
        {
            // Runs before TickCore, so the watch started by this frame's attack order is first
            // checked on a later frame.
            Watch();
            KeyRecord rec = new KeyRecord();
            bool ordered = TickCore(rec);
            // Frames without a press write nothing, so the log carries one line per press and none
            // per frame.
            if (rec.Pressed)
            {
                ModLog.Info(
                    "TrollOrders: key record - press " + (rec.Fake ? "by a test" : "real") + ", player alive " +
                    rec.Alive + ", UI blocked " + rec.Blocked + ", nearest troll " + rec.Troll + ", owner here " +
                    rec.Owner + ", steerable " + rec.Steer + ", camera " + rec.Camera + ", ray: " +
                    (_lastRay.Length > 0 ? _lastRay : "not cast") + ", creature " + rec.Candidate +
                    ", decision " + rec.Decision + ", command accepted " +
                    (rec.SentKnown ? rec.Sent.ToString() : "n/a") + ", troll now: " + rec.Now +
                    ", gave an order " + ordered);
            }
            return ordered;
        }

        private static void Watch()
        {
            // Returns early when nothing is watched, the window is over, or the 0.05 s throttle is
            // still running. The watched troll is dropped only once the window has expired.
            if (_watch == null || Time.time > _watchUntil || Time.time < _nextWatch)
            {
                if (_watch != null && Time.time > _watchUntil)
                {
                    _watch = null;
                }

                return;
            }

            _nextWatch = Time.time + 0.05f;
            string now = TrollGuard.Describe(_watch);
            if (now != _watchLast)
            {
                ModLog.Info(
                    "TrollOrders: watch (" + (_watchUntil - Time.time).ToString("F1") + " s left) - " +
                    TrollTaming.Tag(_watch) + " holds: " + now);
                _watchLast = now;
            }
        }

        // D-139: the key's facts are evaluated into an OrderInput, the pipeline decides, the
        // handlers - as commands - act. One command each (attack / break source or wall /
        // plain farming), all from the pipeline.
        private static bool TickCore(KeyRecord rec)
        {
            // A missing setting is handled as an unbound key, which means no press is ever seen.
            KeyCode key = ModSettings.AttackKey != null ? ModSettings.AttackKey.Value : KeyCode.None;
            _fakeThisFrame = false;
            _lastRay = "";
            // Pressed can use up a fake press and sets _fakeThisFrame, so the flag is read only
            // after this call.
            bool pressed = key != KeyCode.None && Pressed(key);
            rec.Pressed = pressed;
            rec.Fake = _fakeThisFrame;

            Player p = Player.m_localPlayer;
            // Each fact depends on the one before it, so a frame without a press leaves every
            // later fact false and the record keeps its defaults.
            bool alive = pressed && p != null && !p.IsDead();
            rec.Alive = alive;
            bool blocked = alive && (KyHub.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() ||
                  Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible());
            rec.Blocked = blocked;

            Character troll = null;
            Character creature = null;
            GameObject source = null;
            ZNetView view = null;
            bool steer = false;

            if (alive && !blocked)
            {
                troll = Nearest(p);
                // D-144: a troll whose network object is owned by another client is taken over
                // by this player before the order, so the order is steered from here.
                view = troll != null ? troll.GetComponent<ZNetView>() : null;
                rec.Troll = troll != null ? TrollTaming.Tag(troll) : "none";
                rec.Owner = view != null && view.IsValid() ? view.IsOwner().ToString() : "no valid view";
                // ClaimOwnership is requested before steer is read. Steer therefore reflects
                // IsOwner straight after the claim, and the pipeline refuses the press if
                // ownership has not yet moved.
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    ModLog.Info(
                        "TrollOrders: " + TrollTaming.Tag(troll) + " was steered by client " +
                        view.GetZDO().GetOwner() + " - " + p.GetPlayerName() + " takes it over");
                    view.ClaimOwnership();
                }
                steer = view != null && view.IsValid() && view.IsOwner();
                rec.Steer = steer;
                rec.Camera = GameCamera.instance != null;
                if (steer)
                {
                    // The ray is cast only for a troll that can be steered; otherwise _lastRay
                    // stays empty and the key record shows "not cast".
                    creature = Look(p, out source);
                    rec.Candidate = creature != null ? creature.name :
                        source != null ? source.name + " (a source)" : "none";
                }
            }

            // Evaluate runs even on frames without a press; an input with no facts set is refused
            // by the pipeline, and the caller only logs that refusal.
            OperationResponse<OrderKind> decision = Pipeline.Evaluate(new OrderInput
            {
                KeyPressed = pressed,
                PlayerAlive = alive,
                UiBlocked = blocked,
                HasTroll = troll != null,
                CanSteer = steer,
                HasCreature = creature != null,
                HasSource = source != null,
                SourceIsWall = source != null && TrollWalls.IsWall(source)
            });
            rec.Decision = decision.IsSuccess ? decision.Value.ToString() : "refused: " + decision.Reason;

            if (!decision.IsSuccess)
            {
                // The log lines depend on exact matches with the pipeline's reason text, so a
                // change to that wording silently removes these lines.
                if (decision.Reason == "no own tamed troll within the order range")
                {
                    ModLog.Info("TrollOrders: attack key - no own tamed troll within " + OrderRange + " m");
                }
                else if (decision.Reason == "the troll cannot be steered from this client")
                {
                    ModLog.Warn("TrollOrders: " + TrollTaming.Tag(troll) + " cannot be steered here (valid " +
                        (view != null && view.IsValid()) + ")");
                }

                return decision.IsSuccess;
            }

            // From here on the decision succeeded, which took a steerable troll, so troll and view
            // are known to be non-null.
            string shown = Shown(troll);
            // The focus is read from the troll's ZDO under the key "stt_focus" and normalized; the
            // break and farm commands carry this value along.
            string focus = TrollFocus.Normalize(view.GetZDO().GetString("stt_focus", ""));
            ModLog.Verbose("TrollOrders: " + TrollTaming.Tag(troll) + " order " + decision.Value);
            switch (decision.Value)
            {
                case OrderKind.Attack:
                    rec.Sent = TrollOrderService.Send(new AttackTargetCommand(troll, creature));
                    rec.SentKnown = true;
                    rec.Now = TrollGuard.Describe(troll);
                    // The watch is armed even when the order is refused, so the log also shows
                    // what the troll held after a rejection.
                    _watch = troll;
                    _watchUntil = Time.time + 2f;
                    _nextWatch = 0f;
                    _watchLast = rec.Now;
                    if (!rec.Sent)
                    {
                        ModLog.Warn("TrollOrders: the attack order was not accepted by " +
                            TrollTaming.Tag(troll) + " -> " + creature.name);
                        return false;
                    }

                    Notify.Show(Loc.T("stevethetroll_order_attack", shown, creature.GetHoverName()), Notify.Kind.Attack);
                    return true;
                case OrderKind.BreakSource:
                case OrderKind.BreakWall:
                {
                    // A wall goes to the wall handler and any other source to BreakSource. The
                    // break notification is shown only when the command was accepted.
                    bool sent = decision.Value == OrderKind.BreakWall
                        ? TrollOrderService.Send(new BreakWallCommand(troll, source, focus))
                        : TrollOrderService.Send(new BreakSourceCommand(troll, source, focus));
                    rec.Sent = sent;
                    rec.SentKnown = true;
                    if (sent)
                    {
                        Notify.Show(Loc.T("stevethetroll_order_break", shown, Localization.instance.Localize(Name(source))), Notify.Kind.Farm);
                    }

                    return sent;
                }
                default:
                {
                    bool sent = TrollOrderService.Send(new FarmFocusCommand(troll, focus));
                    rec.Sent = sent;
                    rec.SentKnown = true;
                    if (sent)
                    {
                        Notify.Show(
                            Loc.T("stevethetroll_gofarm_started", shown, Loc.T(TrollFocus.KeyOf(focus))),
                            Notify.Kind.Farm);
                    }

                    ModLog.Info("TrollOrders: attack key on nothing - " + TrollTaming.Tag(troll) +
                        " farms (focus '" + focus + "') " + sent);
                    return sent;
                }
            }
        }

        private static bool Pressed(KeyCode key)
        {
            // A fake press skips the real key check for that frame completely. The check after the
            // decrement is always true at that point.
            if (FakePresses > 0)
            {
                FakePresses--;
                _fakeThisFrame = true;
                ModLog.Info("TrollOrders: attack key " + key + " pressed by a test (" + FakePresses + " left)");
                return FakePresses >= 0;
            }

            // ZInput is tried first. If it throws or reports no press, Unity's Input is the
            // fallback, and an exception there counts as no press.
            try
            {
                if (ZInput.GetKeyDown(key))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                return Input.GetKeyDown(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Character Nearest(Player p)
        {
            Character best = null;
            // Starting at OrderRange makes the range an exclusive limit: a troll exactly 100 m
            // away is not picked.
            float bestDistance = OrderRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead())
                {
                    continue;
                }

                // D-134: one predicate - own, tamed and TROLL-SPECIFIC (the old form counted
                // every tamed character of the owner, so a stock Greydwarf took the order).
                if (!c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != p.GetPlayerID())
                {
                    continue;
                }

                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>What the ray would hit, logged as a test probe.</summary>
        internal static string Aimed(Player p)
        {
            // The try/finally puts _probing back even when Look throws, so later log lines from
            // real presses are not marked as probes.
            _probing = true;
            try
            {
                GameObject source;
                Character c = Look(p, out source);
                return c != null ? c.name : source != null ? source.name : "";
            }
            finally
            {
                _probing = false;
            }
        }

        /// <summary>
        /// The crosshair ray (camera forward, 80 m, the creature layers), sorted by distance:
        /// the first hit decides - a creature, a source, or nothing to attack; a dead, player
        /// or tamed character in the way does not do.
        /// </summary>
        /// <returns>the hit creature, else null.</returns>
        private static Character Look(Player p, out GameObject source)
        {
            source = null;
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "character", "character_net", "character_noenv",
                    "hitbox", "vehicle");
            }

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                _lastRay = "no camera";
                return null;
            }

            Vector3 dir = cam.forward;
            if (AimOverride != null)
            {
                // D-088 test seam: aimed at the override itself, as a crosshair would be.
                Vector3 aim = AimOverride.transform.position + Vector3.up * 1.5f;
                // D-141: the height is not the collider's. The troll is ~30 cm taller than the
                // salt wall, so a ray aimed at the troll's own chest went past the wall - and
                // the key attacked it instead of ordering (measured on a wall-standing troll).
                // The aim is made of the collider: the closest point of the nearest wall
                // collider to that ray-top is where the crosshair is meant, and the direction
                // is taken there (the ray still travels to the troll, so a creature sitting
                // between the troll and the wall is still found first).
                Vector3 aimPoint = aim;
                float best = float.MaxValue;
                foreach (Collider c in AimOverride.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger || !c.enabled)
                    {
                        continue;
                    }
                    Vector3 point = c.ClosestPoint(aim);
                    float d = (point - aim).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        aimPoint = point;
                    }
                }
                dir = (aimPoint - cam.position).normalized;
                _lastRay = "aimed by a test at " + AimOverride.name + "; ";
                ModLog.Info("TrollOrders: attack-key ray aimed at " + AimOverride.name + " by a test (" +
                    Vector3.Distance(cam.position, aimPoint).ToString("F1") + " m)");
                // The override is used by one cast only and is cleared afterwards.
                AimOverride = null;
            }

            int count = Physics.RaycastNonAlloc(cam.position, dir, Hits, RayMetres, _mask);
            Array.Sort(Hits, 0, count, Comparer.Instance);
            // Only the nearest hit that counts decides the result. Null colliders and the player's
            // own body are skipped, and every other hit ends the loop on that hit.
            for (int i = 0; i < count; i++)
            {
                Collider collider = Hits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                Character c = collider.GetComponentInParent<Character>();
                if (c == p)
                {
                    continue;
                }

                if (c != null)
                {
                    // A dead, player or tamed character blocks the ray: it returns no creature and
                    // no source, so the press falls back to farming instead of reaching whatever
                    // lies behind it.
                    if (c.IsDead() || c.IsPlayer() || c.IsTamed())
                    {
                        _lastRay += "first hit " + c.name + " at " + Hits[i].distance.ToString("F1") +
                            " m ignored (" + (c.IsDead() ? "dead" : c.IsPlayer() ? "a player" : "tamed") + ")";
                        return null;
                    }

                    _lastRay += "hit creature " + c.name + " (" + collider.name + ") at " +
                        Hits[i].distance.ToString("F1") + " m";
                    ModLog.Info(KeyLog + c.name + " at " + Hits[i].distance.ToString("F1") + " m");
                    return c;
                }

                // Sources are found through the parent ZNetView, so a hit on a child collider
                // still points at the networked root object.
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                GameObject obj = view != null ? view.gameObject : null;
                if (obj != null)
                {
                    // D-085: trees, logs, rocks and destructibles are sources to break.
                    // D-124: a salt wall is the troll's own wall too.
                    bool isSource =
                        obj.GetComponent<TreeBase>() != null ||
                        obj.GetComponent<TreeLog>() != null ||
                        obj.GetComponent<MineRock5>() != null ||
                        obj.GetComponent<MineRock>() != null ||
                        obj.GetComponent<Destructible>() != null ||
                        TrollWalls.IsWall(obj);
                    if (isSource)
                    {
                        source = obj;
                        _lastRay += "hit source " + obj.name + " at " + Hits[i].distance.ToString("F1") + " m";
                        ModLog.Info(KeyLog + obj.name + " (" + TrollFarming.KindOf(obj) + ") at " +
                            Hits[i].distance.ToString("F1") + " m");
                        return null;
                    }
                }

                // Terrain or any other non-source object blocks the ray and produces "nothing",
                // which the pipeline turns into farming.
                _lastRay += "hit " + collider.name + " of " + collider.transform.root.name + " at " +
                    Hits[i].distance.ToString("F1") + " m (nothing to attack)";
                ModLog.Info(KeyLog + collider.name + " (nothing to attack) at " +
                    Hits[i].distance.ToString("F1") + " m");
                return null;
            }

            _lastRay += "nothing hit within " + RayMetres.ToString("F0") + " m";
            return null;
        }

        private static string Name(GameObject g)
        {
            HoverText h = g.GetComponent<HoverText>();
            // HoverText is used when it has text, otherwise the prefab name; the caller passes the
            // result through Localize.
            return h != null && !string.IsNullOrEmpty(h.m_text) ? h.m_text : Utils.GetPrefabName(g);
        }

        internal static string Shown(Character troll)
        {
            return TrollTaming.ShownName(troll);
        }

        private sealed class KeyRecord
        {
            internal bool Pressed;
            internal bool Fake;
            internal bool Alive;
            internal bool Blocked;
            internal bool Camera;
            internal bool Steer;
            internal bool Sent;
            internal bool SentKnown;
            /// <summary>
            /// These defaults show up in the log for every step the press never got to, for example
            /// "none" when no troll was looked for.
            /// </summary>
            internal string Troll = "none";
            internal string Owner = "-";
            internal string Candidate = "none";
            internal string Decision = "-";
            internal string Now = "-";
        }
    }
}
