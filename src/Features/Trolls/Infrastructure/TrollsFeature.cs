using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Trolls.Infrastructure
{
    // The troll side as a feature: its hub tabs and its ticks, switched together.
    internal sealed class TrollsFeature : IFeature
    {
        internal const string FeatureId = "trolls";

        /// <summary>
        /// Static, so it is shared across instances and not tied to this object.
        /// </summary>
        internal static bool Running { get; private set; }

        // Whether the trolls were set up at start - enabling them later needs a restart.
        private readonly bool _installed;

        internal TrollsFeature(bool installedAtStart) => _installed = installedAtStart;

        public string Id => FeatureId;

        public bool IsEnabled() => ModSettings.TrollsOn;

        public bool Start()
        {
            // Without setup at start, no tabs are added, Running is left as it was, and false is
            // returned.
            if (!_installed)
            {
                ModLog.Warn("TrollsFeature: switched on, but the trolls were not set up at start - restart the game to get them");
                return _installed;
            }

            bool tabs = HubTabs.AddTrolls();
            // Running becomes true even when the tabs failed, though Start then reports false.
            Running = true;
            ModLog.Verbose("TrollsFeature: started (tabs " + tabs + ", ticks on)");
            return tabs && Running;
        }

        public bool Stop()
        {
            // The ticks are switched off before the tabs are removed. All three tab ids go in one
            // call.
            Running = false;
            bool removed = HubTabs.Remove(new[] { "mytrolls", "work", FeatureId });
            ModLog.Verbose("TrollsFeature: stopped (tabs removed " + removed + ", ticks off)");
            return removed && !Running;
        }
    }
}
