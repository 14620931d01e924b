using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Items.Contracts;
using SteveTheTroll.Integrations.KydlCore;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>Troll Hubs as a feature. Starting it adds the hub tab and offers the hub
  /// as a station; stopping it removes both again. The Troll Hub PIECE itself is added
  /// at game start and cannot be withdrawn from a running game.</summary>
  internal sealed class HubsFeature : IFeature
  {
    internal const string FeatureId = "hubs";
    private readonly bool _installed;

    /// <summary>Whether the hub piece was installed when the game started decides the
    /// outcome of Start().</summary>
    internal HubsFeature(bool installedAtStart)
    {
      _installed = installedAtStart;
    }

    public string Id { get { return FeatureId; } }
    public bool IsEnabled() { return ModSettings.HubsOn; }

    public bool Start()
    {
      // The piece is only registered at game start, so turning the feature on mid-game cannot add
      // it.
      if (!_installed)
      {
        // The piece can only be added at game start: switching on later needs a restart.
        ModLog.Warn("HubsFeature: switched on, but the Troll Hub was not added to the game at start - restart the game to get it");
        return _installed;
      }
      bool tab = HubTabs.AddHub();
      // The station offer - same feature, same switch.
      bool station = KyItemsContributions.Want("hub", "STT_TrollHub", KyKind.Station);
      ModLog.Verbose("HubsFeature: started (tab " + tab + ", KY-Items " + station + ")");
      // True only when both the tab and the station offer succeeded.
      return tab && station;
    }

    public bool Stop()
    {
      bool tab = HubTabs.Remove(new[] { "trollhub" });
      // Stop withdraws the station offer as well.
      bool station = KyItemsContributions.Drop("hub");
      ModLog.Verbose("HubsFeature: stopped (tab removed " + tab + ", KY-Items dropped " + station + ")");
      // True only when both withdrawals succeeded.
      return tab && station;
    }
  }
}
