using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Application;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Orders.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Orders.Infrastructure;

/// <summary>
///     A tamed troll's orders, given by hand: look at a thing, press the attack key, the troll does it. Attack a creature, break a rock,
///     knock down a tree, clear a stump or break a wall, and pressing it on nothing sends the troll back to farming.
///     The look is a raycast from the camera against the world, pieces and characters, and only the nearest hit counts.
///     The key is polled every frame.
/// </summary>
internal static class TrollOrders
{
    /// <summary>
    /// The ray reaches 80 m from the camera, while a troll is looked for within 100 m of the
    /// player. The two distances are measured from different points.
    /// </summary>
    private const float RayMetres = 80f;
    private const float OrderRange = 100f;
    /// <summary>
    /// Zero means the mask is not built yet. Look builds it on its first call.
    /// </summary>
    private static int _mask;
    /// <summary>
    /// One buffer shared by every cast. A cast fills at most 32 hits, and anything beyond that is
    /// lost.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    /// <summary>
    /// Puts hits nearest first, because the non-allocating raycast gives them in no set order.
    /// </summary>
    private sealed class Comparer : IComparer<RaycastHit>
    {
        internal static readonly Comparer Instance = new Comparer();

        public int Compare(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }
    }

    private static readonly OrderPipeline Pipeline = new OrderPipeline(null);

    /// <summary>States a test may set so the logic here runs without holding the key: when above zero the attack key reads as
    /// pressed that many more times; <c>AimOverride</c> is a thing aimed at instead of what the crosshair is on, for the next look only.</summary>
    internal static GameObject AimOverride;

    internal static int FakePresses;

    /// <summary>The key a player attacks with, read from this frame's input. Every press is logged with what was decided about it.</summary>
    internal static bool Tick()
    {
        // Runs before the key is read, so an attack watch goes on logging on frames with no press.
        Watch();
        KeyRecord record = Record;
        // The one record is reused every frame. Without this reset, the last press's values would
        // show up in this press's log.
        record.Reset();
        var handled = TickCore(record);
        // Only presses are logged, so polling every frame stays quiet.
        if (record.Pressed)
        {
            ModLog.Info(
                $"TrollOrders: key record - press {(record.Fake ? "by a test" : "real")}, player alive {record.Alive}, UI blocked {record.Blocked}, nearest troll {record.Troll}, owner here {record.Owner}, steerable {record.Steer}, camera {record.Camera}, ray: {(_lastRay.Length > 0 ? _lastRay : "not cast")}, creature {record.Candidate}, decision {record.Decision}, command accepted {(record.SentKnown ? record.Sent.ToString() : "n/a")}, troll now: {record.Now}, gave an order {handled}");
        }

        return handled;
    }

    /// <summary>For two seconds after an attack order, the troll's state is logged whenever it changes.</summary>
    private static void Watch()
    {
        // Checks at most every 0.05 s. Once the two seconds are over, the troll reference is
        // dropped.
        if (_watch == null || Time.time > _watchUntil || Time.time < _nextWatch)
        {
            if (_watch != null && Time.time > _watchUntil) _watch = null;
            return;
        }

        _nextWatch = Time.time + 0.05f;
        var now = TrollGuard.Describe(_watch);
        if (now == _watchLast) return;
        ModLog.Info($"TrollOrders: watch ({(_watchUntil - Time.time).ToString("F1")} s left) - {TrollTaming.Tag(_watch)} holds: {now}");
        _watchLast = now;
    }

    private static Character _watch;
    private static float _watchUntil;
    private static float _nextWatch;
    private static string _watchLast = "";

    /// <summary>Clears what a test has set.</summary>
    internal static void ResetTestInput()
    {
        FakePresses = 0;
        AimOverride = null;
        _probing = false;
    }

    private static string _lastRay = "";
    /// <summary>
    /// Changes nothing but the prefix of the hit log.
    /// </summary>
    private static bool _probing;

    /// <summary>The troll's name as it is shown to the player.</summary>
    internal static string Shown(Character troll)
    {
        return TrollTaming.ShownName(troll);
    }

    private static string KeyLog => _probing ? "TrollOrders: test probe - the crosshair is on " : "TrollOrders: attack key on ";

    private sealed class KeyRecord
    {
        internal bool Pressed;
        internal bool Fake;
        internal bool Alive;
        internal bool Blocked;
        internal string Troll = "none";
        internal string Owner = "-";
        internal bool Camera;
        internal bool Steer;
        internal string Candidate = "none";
        internal string Decision = "-";
        internal bool Sent;
        internal bool SentKnown;
        internal string Now = "-";

        internal void Reset()
        {
            Pressed = Fake = Alive = Blocked = Camera = Steer = Sent = SentKnown = false;
            Troll = "none";
            Owner = "-";
            Candidate = "none";
            Decision = "-";
            Now = "-";
        }
    }

    private static readonly KeyRecord Record = new KeyRecord();

    private static bool TickCore(KeyRecord rec)
    {
        var key = ModSettings.AttackKey != null ? ModSettings.AttackKey.Value : KeyCode.None;
        // Cleared before the key is read, so the record marks a fake press only on the frame it
        // was used.
        _fakeThisFrame = false;
        _lastRay = "";
        // With no key bound, Pressed is never called, so a pending fake press is not used up.
        var pressed = key != KeyCode.None && Pressed(key);
        rec.Pressed = pressed;
        rec.Fake = _fakeThisFrame;

        var player = Player.m_localPlayer;
        // Each flag also needs the one before it. On a frame with no press, everything stays false
        // and no troll search or raycast runs.
        var alive = pressed && player != null && !player.IsDead();
        rec.Alive = alive;
        // Any open menu, console, inventory, chat or text field holds the key. Typing there must
        // not order the troll.
        var blocked = alive && (KyHub.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                      || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible());
        rec.Blocked = blocked;

        Character troll = null, creature = null;
        GameObject source = null;
        ZNetView view = null;
        var steerable = false;
        if (alive && !blocked)
        {
            troll = Nearest(player);
            view = troll != null ? troll.GetComponent<ZNetView>() : null;
            rec.Troll = troll != null ? TrollTaming.Tag(troll) : "none";
            rec.Owner = view != null && view.IsValid() ? view.IsOwner().ToString() : "no valid view";

            // A troll owned by another client is claimed first, so the order is given on this machine.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                ModLog.Info($"TrollOrders: {TrollTaming.Tag(troll)} was steered by client {view.GetZDO().GetOwner()} - {player.GetPlayerName()} takes it over");
                // Steerable is read after the claim, so a troll taken over this way can be ordered
                // in the same press.
                view.ClaimOwnership();
            }

            steerable = view != null && view.IsValid() && view.IsOwner();
            rec.Steer = steerable;

            rec.Camera = GameCamera.instance != null;
            // The raycast, and the use of a test's aim, happen only for a troll that can be
            // steered.
            if (steerable)
            {
                creature = Look(player, out source);
                rec.Candidate = creature != null ? creature.name
                    : source != null ? $"{source.name} (a source)"
                    : "none";
            }
        }

        // Evaluated every frame. On a frame with no press, it refuses.
        var decision = Pipeline.Evaluate(new OrderInput
            {
                KeyPressed = pressed,
                PlayerAlive = alive,
                UiBlocked = blocked,
                HasTroll = troll != null,
                CanSteer = steerable,
                HasCreature = creature != null,
                HasSource = source != null,
                SourceIsWall = source != null && TrollWalls.IsWall(source)
            });

        if (!decision.IsSuccess)
        {
            rec.Decision = $"refused: {decision.Reason}";
            // Reasons are matched by their exact text. If that wording changes, these two log
            // lines go silent.
            if (decision.Reason == "no own tamed troll within the order range")
                ModLog.Info($"TrollOrders: attack key - no own tamed troll within {OrderRange} m");
            else if (decision.Reason == "the troll cannot be steered from this client")
                ModLog.Warn($"TrollOrders: {TrollTaming.Tag(troll)} cannot be steered here (valid {view != null && view.IsValid()})");
            return decision.IsSuccess;
        }

        rec.Decision = decision.Value.ToString();
        var name = Shown(troll);
        // The troll's saved farming focus, empty when unset. It goes with break and farm orders.
        var focus = TrollFocus.Normalize(view.GetZDO().GetString("stt_focus", ""));
        ModLog.Verbose($"TrollOrders: {TrollTaming.Tag(troll)} order {decision.Value}");
        switch (decision.Value)
        {
            case OrderKind.Attack:
                rec.Sent = TrollOrderService.Send(new AttackTargetCommand(troll, creature));
                rec.SentKnown = true;
                rec.Now = TrollGuard.Describe(troll);
                // The watch starts even if the order is refused. Setting _nextWatch to 0 makes the
                // next tick check at once. Seeding _watchLast keeps the watch from logging again
                // the state the key record already shows.
                _watch = troll;
                _watchUntil = Time.time + 2f;
                _nextWatch = 0f;
                _watchLast = rec.Now;
                if (!rec.Sent)
                {
                    ModLog.Warn($"TrollOrders: the attack order was not accepted by {TrollTaming.Tag(troll)} -> {creature.name}");
                    // A refused attack shows no notification and counts as no order given.
                    return false;
                }

                Notify.Show(Loc.T("stevethetroll_order_attack", name, creature.GetHoverName()), Notify.Kind.Attack);
                return true;

            case OrderKind.BreakWall:
            case OrderKind.BreakSource:
                rec.Sent = decision.Value == OrderKind.BreakWall
                    ? TrollOrderService.Send(new BreakWallCommand(troll, source, focus))
                    : TrollOrderService.Send(new BreakSourceCommand(troll, source, focus));
                rec.SentKnown = true;
                // The shown name comes from Name, then goes through the game's localization.
                if (rec.Sent) Notify.Show(Loc.T("stevethetroll_order_break", name, Localization.instance.Localize(Name(source))), Notify.Kind.Farm);
                return rec.Sent;

            default:
                var go = TrollOrderService.Send(new FarmFocusCommand(troll, focus));
                rec.Sent = go;
                rec.SentKnown = true;
                if (go) Notify.Show(Loc.T("stevethetroll_gofarm_started", name, Loc.T(TrollFocus.KeyOf(focus))), Notify.Kind.Farm);
                ModLog.Info($"TrollOrders: attack key on nothing - {TrollTaming.Tag(troll)} farms (focus '{focus}') {go}");
                return go;
        }
    }

    /// <summary>Whether the key went down this frame: a fake press from a test is used up first, then <c>ZInput</c> is asked,
    /// and <c>UnityEngine.Input</c> is the fallback only.</summary>
    private static bool Pressed(KeyCode key)
    {
        // A fake press takes the place of the real key for this frame. The real key is not read
        // until the fakes run out.
        if (FakePresses > 0)
        {
            FakePresses--;
            _fakeThisFrame = true;
            ModLog.Info($"TrollOrders: attack key {key} pressed by a test ({FakePresses} left)");
            return FakePresses >= 0;
        }

        try
        {
            // If ZInput throws, the code falls through to UnityEngine.Input, not out of the tick.
            if (ZInput.GetKeyDown(key)) return true;
        }
        catch (Exception ex)
        {
            ModLog.Warn($"TrollOrders: ZInput.GetKeyDown({key}) threw {ex.GetType().FullName}: {ex.Message} - falling back to UnityEngine.Input");
        }

        var pressed = false;
        try
        {
            pressed = Input.GetKeyDown(key);
        }
        catch (Exception ex)
        {
            ModLog.Warn($"TrollOrders: Input.GetKeyDown({key}) threw {ex.GetType().FullName}: {ex.Message} - the key counts as not pressed this frame");
        }

        return pressed;
    }

    private static bool _fakeThisFrame;

    private static Character Nearest(Player p)
    {
        Character best = null;
        // Starting at the range means only trolls strictly closer than 100 m count. On a tie, the
        // first one found is kept.
        var bestDistance = OrderRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != p.GetPlayerID()) continue;
            // A troll being ridden is not given orders.
            if (TrollRiding.Is(c)) continue;
            var d = Vector3.Distance(c.transform.position, p.transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }

        return best;
    }

    /// <summary>What the crosshair is on, named for a test: the creature's or the source's name, or empty when it is on nothing.</summary>
    internal static string Aimed(Player p)
    {
        // Look also uses up AimOverride. The finally puts the normal log prefix back even if Look
        // throws.
        _probing = true;
        try
        {
            var c = Look(p, out var source);
            return c != null ? c.name : source != null ? source.name : "";
        }
        finally
        {
            _probing = false;
        }
    }

    /// <summary>The nearest thing the camera ray hits. A creature that is not dead, a player or tamed is returned; a tree, log, rock,
    /// destructible or wall is handed back as the source; anything else ends the look with nothing.</summary>
    private static Character Look(Player p, out GameObject source)
    {
        source = null;
        if (_mask == 0)
            _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "character", "character_net", "character_noenv", "hitbox", "vehicle");

        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
        {
            _lastRay = "no camera";
            return null;
        }

        var direction = cam.forward;
        if (AimOverride != null)
        {
            // A point 1.5 m above the target's pivot. Of the target's solid, enabled colliders,
            // the point nearest this one is aimed at. If there are none, this point itself is the
            // aim.
            var middle = AimOverride.transform.position + Vector3.up * 1.5f;
            var aimPoint = middle;
            var best = float.MaxValue;
            foreach (var c in AimOverride.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                var point = ColliderPoints.Closest(c, middle, "TrollOrders.Aim");
                var d = (point - middle).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    aimPoint = point;
                }
            }

            // The ray is aimed at the nearest of the target's own colliders rather than at its middle.
            direction = (aimPoint - cam.position).normalized;
            _lastRay = $"aimed by a test at {AimOverride.name}; ";
            ModLog.Info($"TrollOrders: attack-key ray aimed at {AimOverride.name} by a test ({Vector3.Distance(cam.position, aimPoint).ToString("F1")} m)");
            AimOverride = null; // one read, the next key press is read on its own
        }

        var hits = Physics.RaycastNonAlloc(cam.position, direction, Hits, RayMetres, _mask);
        // Only the first hit-count entries are sorted. Later slots still hold hits from earlier
        // casts.
        Array.Sort(Hits, 0, hits, Comparer.Instance);
        for (var i = 0; i < hits; i++)
        {
            var collider = Hits[i].collider;
            if (collider == null) continue;
            // The player's own colliders are passed over, so a camera behind the player still
            // reaches past them.
            var c = collider.GetComponentInParent<Character>();
            if (c == p) continue;
            if (c != null)
            {
                // The first other character hit decides. A dead, tamed or player character in
                // front hides whatever is behind it.
                if (c.IsDead() || c.IsPlayer() || c.IsTamed())
                {
                    _lastRay += $"first hit {c.name} at {Hits[i].distance:F1} m ignored ({(c.IsDead() ? "dead" : c.IsPlayer() ? "a player" : "tamed")})";
                    return null;
                }

                _lastRay += $"hit creature {c.name} ({collider.name}) at {Hits[i].distance:F1} m";
                ModLog.Info($"{KeyLog}{c.name} at {Hits[i].distance:F1} m");
                return c;
            }

            // A source is found through its network view, so a hit on any child collider counts
            // for the whole object.
            var z = collider.GetComponentInParent<ZNetView>();
            var go = z != null ? z.gameObject : null;
            if (go != null && (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null
                    || go.GetComponent<MineRock5>() != null || go.GetComponent<MineRock>() != null
                    || go.GetComponent<Destructible>() != null || Combat.Infrastructure.TrollWalls.IsWall(go)))
            {
                source = go;
                _lastRay += $"hit source {go.name} at {Hits[i].distance:F1} m";
                ModLog.Info($"{KeyLog}{go.name} ({TrollFarming.KindOf(go)}) at {Hits[i].distance:F1} m");
                return null;
            }

            // Any other solid hit, such as terrain, ends the look, so things behind it are not
            // reached.
            _lastRay += $"hit {collider.name} of {collider.transform.root.name} at {Hits[i].distance:F1} m (nothing to attack)";
            ModLog.Info($"{KeyLog}{collider.name} (nothing to attack) at {Hits[i].distance:F1} m");
            return null;
        }

        _lastRay += $"nothing hit within {RayMetres:F0} m";
        return null;
    }

    // The name shown for a source: its hover text, else the rock's or piece's name, else one read from its prefab name.
    private static string Name(GameObject g)
    {
        // Checked in order: hover text, then a rock, then a piece, then a name made from the
        // prefab. The first name that is not empty wins.
        var hover = g.GetComponent<HoverText>();
        if (hover != null && !string.IsNullOrEmpty(hover.m_text)) return hover.m_text;
        var rock5 = g.GetComponentInParent<MineRock5>();
        if (rock5 != null && !string.IsNullOrEmpty(rock5.m_name)) return rock5.m_name;
        var rock = g.GetComponentInParent<MineRock>();
        if (rock != null && !string.IsNullOrEmpty(rock.m_name)) return rock.m_name;
        var piece = g.GetComponentInParent<Piece>();
        if (piece != null && !string.IsNullOrEmpty(piece.m_name)) return piece.m_name;
        return ReadableName.FromPrefab(Utils.GetPrefabName(g));
    }
}
