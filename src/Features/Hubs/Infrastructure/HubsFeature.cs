/*
 * Implements the hubs switch as a feature with Start and Stop hooks keyed by the hubs setting. The
 * constructor records whether the piece was installed at startup, and Start returns false without
 * adding anything when it was not.
 */
using KydlCore.Core;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Integrations.KydlCore;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // The hubs switch: adds the hub's tab and its KY-Items contribution on start and takes
    // them away on stop. The building itself is added to the game at start only, so switching
    // on later needs a restart to get it.
    internal sealed class HubsFeature : IFeature
    {
        internal const string FeatureId = "hubs";

        readonly bool _installed;

        internal HubsFeature(bool installedAtStart)
        {
            _installed = installedAtStart;
        }

        public string Id { get { return FeatureId; } }
        public bool IsEnabled() { return ModSettings.HubsOn; }

        public bool Start()
        {
            if (!_installed)
            {
                ModLog.Warn("HubsFeature: switched on, but the Troll Hub was not added to the game at start - restart the game to get it");
                // Always false here, reporting the start as failed.
                return _installed;
            }
            bool tab = HubTabs.AddHub();
            bool ky = KyItemsContributions.Want("hub", "STT_TrollHub", KyKind.Structure);
            ModLog.Verbose("HubsFeature: started (tab " + tab + ", KY-Items " + ky + ")");
            // Succeeds only if both the tab and the KY-Items entry were added.
            return tab && ky;
        }

        public bool Stop()
        {
            // The tab is removed by the id "trollhub"; success again needs both removals.
            bool tab = HubTabs.Remove("trollhub");
            bool ky = KyItemsContributions.Drop("hub");
            ModLog.Verbose("HubsFeature: stopped (tab removed " + tab + ", KY-Items dropped " + ky + ")");
            return tab && ky;
        }
    }
}
