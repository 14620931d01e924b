using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Presentation.Hub.Commands;

/// <summary>
/// The follow, kill and distance commands behind the "my trolls" tab.
///
/// Moving a troll depends on whether it is loaded, and by whom:
/// - loaded and nearby:  when this client owns the troll, its follow target is set directly
/// - loaded but far away:  the body is moved behind the player and, for follow, given the player as follow target
/// - not loaded:  only the ZDO is moved; a kill waits until the troll is loaded
/// A troll run by another client is not moved.
/// </summary>
internal static class TrollCommands
{
    /// <summary>Kept a little behind and to the side, so the troll does not spawn on top of the player or at their feet.</summary>
    private const float BehindMetres = 4f;
    /// <summary>
    /// With 4 behind and 2 to the right, the spot is about 4.5 m from the player.
    /// </summary>
    private const float SideMetres = 2f;

    /// <summary>How long a queued kill waits for the troll to be loaded before it is given up.</summary>
    private const float PendingSeconds = 20f;

    /// <summary>Kill requests whose troll was not loaded, with the time they are given up.</summary>
    private static readonly Dictionary<string, float> PendingKill = new Dictionary<string, float>();

    /// <summary>The actions handed to the tab.</summary>
    internal static TrollActions Actions()
    {
        // Distance is passed as a method group; follow and kill are wrapped because they return
        // bool.
        return new TrollActions { Follow = id => Follow(id), Kill = id => Kill(id), Distance = Distance };
    }

    /// <summary>The troll's name in the panel, for log lines.</summary>
    private static string Shown(string id)
    {
        // The registry list is copied before walking it.
        foreach (TrollInfo troll in new List<TrollInfo>(TrollRegistry.Peek()))
        {
            if (troll.Id == id)
            {
                return troll.Shown(key => Loc.T(key));
            }
        }
        // An unknown id is shown as the id itself.
        return id;
    }

    /// <summary>Returns true when the troll was moved behind the player and given it as follow target (or moved there for the game to do it).</summary>
    internal static bool Follow(string id)
    {
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return false;
        }
        string shown = Shown(id);

        Character troll = TrollRegistry.FindLoaded(id);
        // A troll loaded but outside the player's active area is brought, as if it were far away.
        if (troll != null && ZNetScene.InActiveArea(troll.transform.position, me.transform.position))
        {
            MonsterAI monster = troll.GetComponent<MonsterAI>();
            if (monster == null)
            {
                return false;
            }
            ZNetView view = troll.GetComponent<ZNetView>();
            if (view == null || !view.IsOwner())
            {
                // not ours - run by another client
                return Other(shown);
            }
            monster.SetFollowTarget(me.gameObject);
            Notify.Show(Loc.T("stevethetroll_follow_now", shown), Notify.Kind.Good);
            ModLog.Info("TrollCommands: " + shown + " follows " + me.GetPlayerName() + " (near, "
                + Vector3.Distance(troll.transform.position, me.transform.position).ToString("F0") + " m)");
            // True only when the follow target really took.
            return monster.GetFollowTarget() == me.gameObject;
        }

        // far away, or not loaded: move the troll behind the player
        bool done = Bring(id, me, shown, true);
        if (done)
        {
            Notify.Show(Loc.T("stevethetroll_follow_brought", shown), Notify.Kind.Good);
        }
        return done;
    }

    /// <summary>Kills a loaded troll at once; one not loaded is moved behind the player and killed once it loads.</summary>
    internal static bool Kill(string id)
    {
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return false;
        }
        string shown = Shown(id);

        Character troll = TrollRegistry.FindLoaded(id);
        if (troll != null)
        {
            // A loaded troll is killed at once, whoever owns it.
            return Die(troll, shown);
        }
        if (!Bring(id, me, shown, false))
        {
            return false;
        }
        // The deadline counts from game time, so it only passes while Time.time moves on.
        PendingKill[id] = Time.time + PendingSeconds;
        Notify.Show(Loc.T("stevethetroll_kill_brought", shown), Notify.Kind.Death);
        return PendingKill.ContainsKey(id);
    }

    /// <summary>Kills queued trolls that have loaded and drops those that timed out; returns how many are still queued.</summary>
    internal static int Tick()
    {
        // Meant to be called often; with nothing queued it returns at once.
        if (PendingKill.Count == 0)
        {
            return 0;
        }
        var ready = new List<string>();
        foreach (var pending in PendingKill)
        {
            Character troll = TrollRegistry.FindLoaded(pending.Key);
            if (troll != null)
            {
                // A troll already dead is still taken off the queue.
                if (!troll.IsDead())
                {
                    Die(troll, Shown(pending.Key));
                }
                ready.Add(pending.Key);
            }
            else if (Time.time > pending.Value)
            {
                ModLog.Warn("TrollCommands: " + Shown(pending.Key) + " was not loaded within " + PendingSeconds + " s - not killed");
                ready.Add(pending.Key);
            }
        }
        // Removed after the loop, as the dictionary cannot change while it is enumerated.
        foreach (string id in ready)
        {
            PendingKill.Remove(id);
        }
        return PendingKill.Count;
    }

    /// <summary>Deals more than the troll's health as damage; true when the hit exceeds its health.</summary>
    private static bool Die(Character troll, string shown)
    {
        var hit = new HitData();
        hit.m_point = troll.transform.position;
        hit.m_dir = Vector3.down;
        float was = troll.GetHealth();
        // Ten times the larger of max and current health, e.g. 10000 for a troll at 1000 of 1000.
        hit.m_damage.m_damage = Mathf.Max(troll.GetMaxHealth(), was) * 10f;
        troll.Damage(hit);
        Notify.Show(Loc.T("stevethetroll_kill_done", shown), Notify.Kind.Death);
        ModLog.Info("TrollCommands: " + shown + " killed from the My trolls tab (health " + was.ToString("F0") + ", hit " + hit.m_damage.m_damage.ToString("F0") + " true damage)");
        return hit.m_damage.m_damage > was;
    }

    /// <summary>Move the troll's body next to the player, or only its ZDO when nobody has it loaded; follow sets the follow target the game itself uses.</summary>
    private static bool Bring(string id, Player p, string shown, bool follow)
    {
        Vector3 spot = Spot(p);

        Character troll = TrollRegistry.FindLoaded(id);
        if (troll != null)
        {
            ZNetView view = troll.GetComponent<ZNetView>();
            // Only the owning client may move the body, or the other client's copy would pull it
            // back.
            if (view == null || !view.IsOwner())
            {
                return Other(shown);
            }
            Vector3 from = troll.transform.position;
            troll.transform.position = spot;
            Rigidbody body = troll.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = spot;
            }
            // The ZDO is moved too so the networked position matches the body.
            view.GetZDO().SetPosition(spot);
            MonsterAI monster = troll.GetComponent<MonsterAI>();
            if (follow && monster != null)
            {
                monster.SetFollowTarget(p.gameObject);
            }
            TrollRegistry.MovedTo(id, spot);
            ModLog.Info("TrollCommands: " + shown + " (loaded, outside the player's area) moved from " + from.ToString("F0") + " to " + spot.ToString("F1")
                + (follow ? ", follows" : ", to die"));
            return true;
        }

        ZDO zdo = Find(id);
        if (zdo == null)
        {
            Notify.Show(Loc.T("stevethetroll_order_unknown"), Notify.Kind.Warn);
            ModLog.Warn("TrollCommands: no troll data with id " + id + " in this world");
            return false;
        }
        // A ZDO with no owner may be moved; one owned by another client may not.
        if (zdo.HasOwner() && !zdo.IsOwner())
        {
            return Other(shown);
        }
        Vector3 before = zdo.GetPosition();
        zdo.SetPosition(spot);
        // An empty follow name clears any follow target; a kill sets the troll to patrol at the
        // spot instead.
        zdo.Set(ZDOVars.s_follow, follow ? p.GetPlayerName() : "");
        zdo.Set(ZDOVars.s_patrol, !follow);
        if (!follow)
        {
            zdo.Set(ZDOVars.s_patrolPoint, spot);
        }
        TrollRegistry.MovedTo(id, spot);
        ModLog.Info("TrollCommands: " + shown + " (not loaded) moved from " + before.ToString("F0") + " (" + Vector3.Distance(before, p.transform.position).ToString("F0")
            + " m) to " + spot.ToString("F1") + (follow ? ", follow target '" + p.GetPlayerName() + "'" : ", to die when loaded"));
        return true;
    }

    /// <summary>The other-client answer, shown and logged the same way for follow and kill.</summary>
    private static bool Other(string shown)
    {
        Notify.Show(Loc.T("stevethetroll_order_other", shown), Notify.Kind.Warn);
        ModLog.Info("TrollCommands: " + shown + " is run by another client - not moved");
        return false;
    }

    /// <summary>A point a few metres behind the player, on the ground.</summary>
    private static Vector3 Spot(Player p)
    {
        Transform t = p.transform;
        Vector3 spot = t.position - t.forward * BehindMetres + t.right * SideMetres;
        // Without a zone system the player's height is kept.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
        // Never more than 2 m below the player, and lifted 0.2 m so the troll is not sunk in the
        // ground.
        spot.y = Mathf.Max(ground, t.position.y - 2f) + 0.2f;
        return spot;
    }

    /// <summary>The troll's ZDO - walks the world's troll ZDOs and matches the saved id.</summary>
    private static ZDO Find(string id)
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null)
        {
            return null;
        }
        var found = new List<ZDO>();
        int cursor = 0;
        // The iterative search is called until it reports done, at most 10001 times, so a search
        // that never finishes cannot hang the game.
        for (int guard = 0; guard <= 10000 && !man.GetAllZDOsWithPrefabIterative("Troll", found, ref cursor); guard++)
        {
        }
        foreach (ZDO zdo in found)
        {
            // Trolls are matched by the saved "stt_id" string; those without one read as empty.
            if (zdo != null && zdo.GetString("stt_id", "") == id)
            {
                return zdo;
            }
        }
        return null;
    }

    /// <summary>Metres from the player; -1 when there is no player or the troll is not known.</summary>
    internal static float Distance(string id)
    {
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return -1f;
        }
        Character troll = TrollRegistry.FindLoaded(id);
        if (troll != null)
        {
            return Vector3.Distance(troll.transform.position, me.transform.position);
        }
        // An unloaded troll is measured from its last position in the registry.
        foreach (TrollInfo info in new List<TrollInfo>(TrollRegistry.Peek()))
        {
            if (info.Id == id)
            {
                return Vector3.Distance(new Vector3(info.X, info.Y, info.Z), me.transform.position);
            }
        }
        return -1f;
    }
}
