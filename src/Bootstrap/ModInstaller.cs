using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Presentation.Hub.Registration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Riding.Infrastructure;

namespace SteveTheTroll.Bootstrap
{
    // Installation of the mod into the game via the feature registry: slippers, costume, trolls, hubs and riding.
    internal sealed class ModInstaller
    {
        readonly ConfigFile _config;
        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            // Registry output goes to Verbose, so it appears only when DebugLog is on.
            Features = new FeatureRegistry(line => ModLog.Verbose(line));
        }

        // The active installation instance.
        internal static ModInstaller Current { get; private set; }

        internal FeatureRegistry Features { get; }

        // Registers the mod's menu page, adds all five features with their own switch and refreshes them.
        internal bool Install(bool slippers, bool costume, bool trolls, bool hubs, bool riding)
        {
            // Set first, so code run while the features are added can already reach this instance.
            Current = this;
            bool pageOk = HubTabs.RegisterModPage(_config);
            int okCount = 0;
            // The array order is the order the features are added and refreshed; the hubs feature
            // comes after trolls, matching HubsOn depending on TrollsOn.
            foreach (IFeature f in new IFeature[] { new SlippersFeature(slippers), new CostumeFeature(costume),
                new TrollsFeature(trolls), new HubsFeature(hubs), new RidingFeature(riding) })
            {
                OperationResponse<int> r = Features.Add(f);
                if (r.IsSuccess) { okCount++; }
                else { ModLog.Error("ModInstaller: " + r.Reason); }
            }
            // Expects exactly 5; a failed Add is logged but the loop carries on, so the other
            // features still get installed.
            ModLog.Check("ModInstaller: features added", okCount, 5, 0);
            // Refresh runs only when the page and all five adds succeeded, because && stops at the
            // first false.
            return pageOk && okCount == 5 && Refresh();
        }

        // Applies the current switch values to every installed feature.
        internal bool Refresh()
        {
            OperationResponse<int> r = Features.Refresh();
            // Only Failure is logged as a warning; any other status that is not success is logged
            // as verbose, yet still makes the method return false.
            if (r.Status == ResponseStatus.Failure) { ModLog.Warn("ModInstaller: " + r.Reason); }
            else { ModLog.Verbose("ModInstaller: refresh - " + r.ToString()); }
            return r.IsSuccess;
        }

        // Stops every feature and removes the mod's menu page.
        internal bool Uninstall()
        {
            OperationResponse<int> r = Features.StopAll();
            bool pageOk = HubTabs.UnregisterModPage();
            // Clears Current only if it still points here, so uninstalling an older instance
            // leaves a newer one in place.
            if (ReferenceEquals(Current, this)) { Current = null; }
            return r.IsSuccess && pageOk;
        }
    }
}
