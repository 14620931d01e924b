/*
 * Holds the flags FarmGateRules.Decide judges as a plain value. Without lets the caller strike off
 * a step it has just run and judge the rest again.
 */
namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>What the airlock may see, nothing else.</summary>
    internal struct FarmGateInput
    {
        internal bool Alive { get; set; }
        internal bool IsOwner { get; set; }
        internal bool FollowOrder { get; set; }
        internal bool Unloading { get; set; }
        internal bool Fighting { get; set; }
        internal bool RecoveryBusy { get; set; }
        internal bool FullCheckDue { get; set; }
        internal bool Home { get; set; }
        internal bool HasWeapon { get; set; }

        /// <summary>The same input with one owed step struck off: the caller ran it and the verdict moves it past.</summary>
        internal FarmGateInput Without(FarmAction done)
        {
            // Assigning a struct copies it, so the caller's input stays unchanged. For example,
            // Without(CheckFull) clears only FullCheckDue. Any action other than RecoveryDrives or
            // CheckFull returns an identical copy.
            FarmGateInput next = this;
            if (done == FarmAction.RecoveryDrives) next.RecoveryBusy = false;
            if (done == FarmAction.CheckFull) next.FullCheckDue = false;
            return next;
        }

        public override string ToString()
        {
            return "alive " + Alive +
                   ", owner " + IsOwner +
                   ", follow " + FollowOrder +
                   ", unloading " + Unloading +
                   ", fighting " + Fighting +
                   ", recovery " + RecoveryBusy +
                   ", full check " + FullCheckDue +
                   ", home " + Home +
                   ", weapon " + HasWeapon;
        }
    }
}
