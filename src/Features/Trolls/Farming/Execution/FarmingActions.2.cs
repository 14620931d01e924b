using System;

namespace SteveTheTroll.Features.Trolls.Farming.Execution
{
    // What the farming tick does: one bound action per step of the farming decision.
    internal sealed class FarmingActions
    {
        /// <summary>
        /// An unbound (null) action is reported as ignored on the owner.
        /// </summary>
        internal Func<bool> Stop, StopFollow, YieldToFight, RecoveryDrives, CheckFull, GoHome, NoWeapon, Work, Swing, StepForward, GiveUp;
    }
}
