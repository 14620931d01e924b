namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>What the farm gate lets the troll do this tick, in the order FarmGateRules.Decide tests them.</summary>
    internal enum FarmAction { Stop, StopFollow, YieldToFight, RecoveryDrives, CheckFull, GoHome, NoWeapon, Work }

    internal static class FarmGateRules
    {
        /// <summary>The pure judgement. The order is the decision: death, then a follow order yields, then a fight, then the two steps that run inside a tick, then home and weapon.</summary>
        internal static FarmAction Decide(FarmGateInput i)
        {
            // A follow order yields only outside an unload; an unloading troll falls through to
            // the fight check and the rest.
            if (!i.Alive) return FarmAction.Stop;
            if (i.FollowOrder && !i.Unloading) return FarmAction.StopFollow;
            if (i.Fighting) return FarmAction.YieldToFight;
            if (i.RecoveryBusy) return FarmAction.RecoveryDrives;
            if (i.FullCheckDue) return FarmAction.CheckFull;
            if (i.Home) return FarmAction.GoHome;
            if (!i.HasWeapon) return FarmAction.NoWeapon;
            return FarmAction.Work;
        }

        /// <summary>True for the two steps that run and then judge again.</summary>
        internal static bool MayFallThrough(FarmAction a)
        {
            // Only these two steps are cleared by Without, so a caller may run one, strike it off
            // and decide again; any other verdict is final.
            return a == FarmAction.RecoveryDrives || a == FarmAction.CheckFull;
        }
    }
}
