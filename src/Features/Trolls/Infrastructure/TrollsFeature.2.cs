/*
 * Turns the trolls feature on and off at runtime by adding or removing its hub tabs and setting
 * the static Running flag. Whether the feature is enabled comes from ModSettings.TrollsOn, and
 * Start does its work only if the trolls were set up when the game started.
 */
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Presentation.Hub.Registration;

namespace SteveTheTroll.Features.Trolls.Infrastructure
{
    internal sealed class TrollsFeature : IFeature
    {
        internal const string FeatureId = "trolls";

        private readonly bool _installed;

        internal TrollsFeature(bool installedAtStart)
        {
            _installed = installedAtStart;
        }

        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            return ModSettings.TrollsOn;
        }

        /// <summary>
        /// When the trolls were not installed at start, this returns false without touching the
        /// tabs. Otherwise Running is set even if adding the tabs fails, and the result reports
        /// only whether the tabs were added.
        /// </summary>
        public bool Start()
        {
            if (!_installed)
            {
                ModLog.Warn(
                    "TrollsFeature: switched on, but the trolls were not set up "
                    + "at start - restart the game to get them");
                return _installed;
            }

            bool ok = HubTabs.AddTrolls();
            Running = true;
            ModLog.Verbose(
                "TrollsFeature: started (tabs " + ok + ", ticks on)");
            return ok && Running;
        }

        /// <summary>
        /// Clears Running first, then removes the three troll tab IDs, the last of which is the
        /// feature's own ID. The result is whether that removal succeeded.
        /// </summary>
        public bool Stop()
        {
            Running = false;
            bool ok = HubTabs.Remove(new[] { "mytrolls", "work", FeatureId });
            ModLog.Verbose(
                "TrollsFeature: stopped (tabs removed " + ok + ", ticks off)");
            return ok && !Running;
        }
    }
}
