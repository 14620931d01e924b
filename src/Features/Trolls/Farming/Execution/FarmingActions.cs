/*
 * Groups eleven bool-returning delegates, one per farming step from Stop and YieldToFight through
 * Work, Swing and StepForward to GiveUp; the class only holds them and runs none itself.
 */
using System;

namespace SteveTheTroll.Features.Trolls.Farming.Execution
{
    internal sealed class FarmingActions
    {
        internal Func<bool> Stop;
        internal Func<bool> StopFollow;
        internal Func<bool> YieldToFight;
        internal Func<bool> RecoveryDrives;
        internal Func<bool> CheckFull;
        internal Func<bool> GoHome;
        internal Func<bool> NoWeapon;
        internal Func<bool> Work;
        internal Func<bool> Swing;
        internal Func<bool> StepForward;
        internal Func<bool> GiveUp;
    }
}
