/*
 * Switches riding on and off. The constructor records whether the halter was installed at game
 * start. Start refuses with a warning when it was not. Otherwise Start plugs RideSession.IsRidden
 * into TrollFrozenWatch.Excluded and TrollRiding.Ridden. Stop unplugs both and ends any ride of
 * the local player as a dismount.
 */
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    internal sealed class RidingFeature : IFeature
    {
        internal const string FeatureId = "riding";

        /// <summary>True when the halter was added to the game at start.</summary>
        private readonly bool _installed;

        internal RidingFeature(bool installedAtStart)
        {
            _installed = installedAtStart;
        }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            return Configuration.ModSettings.RidingOn;
        }

        public bool Start()
        {
            if (!_installed)
            {
                ModLog.Warn("RidingFeature: switched on, but the halter was not added to the game at start - restart the game to get it");
                // _installed is false here, so Start reports failure.
                return _installed;
            }
            TrollFrozenWatch.Excluded = RideSession.IsRidden;
            TrollRiding.Ridden = RideSession.IsRidden;
            ModLog.Verbose("RidingFeature: started");
            return true;
        }

        public bool Stop()
        {
            TrollFrozenWatch.Excluded = null;
            TrollRiding.Ridden = null;
            // End returns false when nothing is ridden; Stop reports true regardless.
            RideSession.End(Player.m_localPlayer, Domain.EndReason.PlayerDismounted);
            ModLog.Verbose("RidingFeature: stopped (a ride in progress ended; the item stays in the game until restart)");
            return true;
        }
    }
}
