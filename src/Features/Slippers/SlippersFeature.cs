using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Items.Contracts;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>The Slippers live switch: the hub tab and the KY-Items
    /// contribution; the item itself stays in the game until restart.</summary>
    internal sealed class SlippersFeature : IFeature
    {
        internal const string FeatureId = "slippers";

        /// <summary>Whether the item was added to the game at start - a runtime ON
        /// cannot add an item.</summary>
        private readonly bool _installed;

        /// <summary>
        /// This is fixed for the feature's lifetime. Switching the feature on later cannot change
        /// it.
        /// </summary>
        internal SlippersFeature(bool installedAtStart)
        {
            _installed = installedAtStart;
        }

        public string Id { get; } = FeatureId;

        public bool IsEnabled()
        {
            return Configuration.ModSettings.SlippersOn;
        }

        public bool Start()
        {
            if (!_installed)
            {
                ModLog.Warn("SlippersFeature: switched on, but the slippers were not added to the game at start - restart the game to get them");
                // This returns false: without the item added at start, the tab and the KY-Items
                // entry are not set up.
                return _installed;
            }
            bool tabOk = HubTabs.AddSlippers();
            bool itemsOk = KyItemsContributions.Want(FeatureId, SlipperItem.PrefabName, KyKind.HeldItem);
            ModLog.Verbose($"SlippersFeature: started (tab {tabOk}, KY-Items {itemsOk})");
            // Start succeeds only if both halves succeed. A half that did succeed is not undone
            // when the other fails.
            return tabOk && itemsOk;
        }

        /// <summary>
        /// Only the tab and the KY-Items entry are withdrawn. The item and its recipe remain until
        /// restart.
        /// </summary>
        public bool Stop()
        {
            bool tabOk = HubTabs.Remove(FeatureId);
            bool itemsOk = KyItemsContributions.Drop(FeatureId);
            ModLog.Verbose($"SlippersFeature: stopped (tab removed {tabOk}, KY-Items dropped {itemsOk}; the item stays in the game until restart)");
            return tabOk && itemsOk;
        }
    }
}
