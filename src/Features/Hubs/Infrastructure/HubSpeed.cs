using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>Troll Hub speed upkeep: the troll's work factor under its owner's costume
  /// set, and the message that names why own trolls have slowed down, through the
  /// <see cref="SteveTheTroll.Presentation.Notifications.Notify"/> band.</summary>
  internal static class HubSpeed
  {
    // The nearest-hub distance per troll, refreshed at most once a second.
    private sealed class Seen
    {
      public float At;
      public float Nearest;
    }
    private static readonly Dictionary<int, Seen> Cache = new Dictionary<int, Seen>();
    private static float _nextNotice;
    private static float _nextTick;

    /// <summary>The costume set effect is live on the owner's character. The effect is
    /// read from the owner's character, not the local player.</summary>
    private static bool SetActiveFor(long owner)
    {
      int effect = CostumeItems.SetEffectHash;
      // Hash 0 means the costume set has not been registered yet.
      if (effect == 0)
        return false; // the set is not built yet
      foreach (Player p in Player.GetAllPlayers())
      {
        // Only the owner's own status effects count; the owner must be in the player list here.
        if (p != null && p.GetPlayerID() == owner)
          return p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(effect);
      }
      return false; // the owner is not here
    }

    /// <summary>The troll's speed factor. <paramref name="tamed"/> is the config's
    /// ordinary factor, returned untouched whenever the hub does not apply.</summary>
    internal static float Factor(Character c, float tamed)
    {
      // Any case where the hub does not apply returns the ordinary factor, so trolls are slowed
      // only near this feature.
      if (c == null || !ModSettings.HubsOn)
        return tamed;
      long owner = TrollTaming.Owner(c);
      if (owner == 0L || !SetActiveFor(owner))
        return tamed;
      return HubRules.SpeedFactor(tamed, true, true, Nearest(c));
    }

    /// <summary>The flat distance to the owner's nearest Troll Hub from this troll,
    /// refreshed at most once a second.</summary>
    internal static float Nearest(Character c)
    {
      int id = c.GetInstanceID();
      // The cache is keyed by Unity instance ID.
      if (!Cache.TryGetValue(id, out Seen seen))
      {
        // At -10 forces a lookup on first use; -1 means no hub was found yet.
        seen = new Seen { At = -10f, Nearest = -1f };
        Cache[id] = seen;
      }
      if (Time.time - seen.At >= 1f)
      {
        seen.At = Time.time;
        HubRegistry.Nearest(TrollTaming.Owner(c), c.transform.position, out float distance);
        seen.Nearest = distance;
      }
      return seen.Nearest;
    }

    /// <summary>Counts the local player's trolls working below their ordinary factor,
    /// every two seconds, and tells the player at most every 30 seconds.</summary>
    internal static int Tick()
    {
      // Expired hub messages vanish even when no new one arrives.
      Notify.TickTimed();
      // Runs at most every two seconds, but the message expiry above still runs every call.
      if (Time.time < _nextTick || !ModSettings.HubsOn)
        return 0;
      _nextTick = Time.time + 2f;
      Player me = Player.m_localPlayer;
      if (me == null)
        return 0;
      long owner = me.GetPlayerID();
      int halved = 0;
      foreach (Character c in Character.GetAllCharacters())
      {
        if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != owner)
          continue;
        // A 0.001 tolerance, so rounding in the factor is not counted as slowed.
        if (Factor(c, ModSettings.TamedSpeedFactor.Value) < ModSettings.TamedSpeedFactor.Value - 0.001f)
          halved++;
      }
      if (halved > 0 && Time.time >= _nextNotice)
      {
        _nextNotice = Time.time + 30f;
        // Timed: the next hub message replaces it at once.
        Notify.Timed(
          Loc.T("stevethetroll_hub_msg_half", 1250f.ToString("0")),
          Notify.Kind.Bad,
          5f);
        ModLog.Info("HubSpeed: " + halved + " own troll(s) work at half speed - no Troll Hub within " + 1250f.ToString() + " m");
      }
      // The condition cleared: the next episode may talk again at once.
      if (halved == 0)
        _nextNotice = 0f;
      return halved;
    }
  }
}
