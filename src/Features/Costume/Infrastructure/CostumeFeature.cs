using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Items.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Integrations.KydlCore;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    // The costume switch: adds the costume tab and the KY-Items contributions of the four
    // costume items on start and takes them away on stop. The items themselves are added to the
    // game at start only, so switching on later needs a restart to get them.
    internal sealed class CostumeFeature : IFeature
    {
        internal const string FeatureId = "costume";

        static readonly string[] Items = { CostumeItems.HelmetName, CostumeItems.ChestName, CostumeItems.LegsName, CostumeItems.ClubName };

        readonly bool _installed;

        internal CostumeFeature(bool installedAtStart)
        {
            _installed = installedAtStart;
        }

        public string Id { get { return FeatureId; } }
        public bool IsEnabled() { return ModSettings.CostumeOn; }

        public bool Start()
        {
            if (!_installed)
            {
                ModLog.Warn("CostumeFeature: switched on, but the costume was not added to the game at start - restart the game to get it");
                return _installed;
            }
            bool tab = HubTabs.AddCostume();
            bool ky = true;
            foreach (string item in Items) ky &= KyItemsContributions.Want(item, item, KyKind.HeldItem);
            ModLog.Verbose("CostumeFeature: started (tab " + tab + ", KY-Items " + ky + ")");
            return tab && ky;
        }

        public bool Stop()
        {
            bool tab = HubTabs.Remove(FeatureId);
            bool ky = true;
            foreach (string item in Items) ky &= KyItemsContributions.Drop(item);
            ModLog.Verbose("CostumeFeature: stopped (tab removed " + tab + ", KY-Items dropped " + ky + "; the items stay in the game until restart)");
            return tab && ky;
        }
    }
}
