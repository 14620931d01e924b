namespace SteveTheTroll.Features.Riding.Domain
{
    // What one rider input on a troll does.
    internal enum MountVerdict { Mount, Dismount, RidingAnother, NotRideable, Occupied, Locked, NoHalter }

    // Why a ride ends.
    internal enum EndReason { PlayerDismounted, PlayerDied, TrollDied, Teleported }

    // Where the halter goes when a ride ends.
    internal enum EndOutcome { ItemToInventory, ItemToTombstone }

    // The login step for the troll the mount file names.
    internal enum LoginRecovery { None, WaitForTroll, YieldToNewRide, ReleaseTroll, LeaveToOtherRider }

    // The halter's ride rules, free of game calls.
    internal static class RideRules
    {
        // The verdict for one rider input.
        internal static MountVerdict Decide(bool unlocked, bool hasHalter, bool tamed,
            bool mine, bool dead, bool hasOtherRider, int ridingTroll, int thisTroll)
        {
            // A ridingTroll of 0 means no ride. Being on a troll is checked first, so getting off
            // never depends on the halter, the unlock or taming.
            if (ridingTroll != 0)
                return ridingTroll == thisTroll ? MountVerdict.Dismount : MountVerdict.RidingAnother;
            // A foreign, wild or dead troll is refused before occupancy, the lock or the halter
            // are considered.
            if (!tamed || !mine || dead) return MountVerdict.NotRideable;
            if (hasOtherRider) return MountVerdict.Occupied;
            if (!unlocked) return MountVerdict.Locked;
            if (!hasHalter) return MountVerdict.NoHalter;
            return MountVerdict.Mount;
        }

        // The prompt only shows mounting and getting off.
        internal static bool PromptVisible(MountVerdict verdict)
        {
            return verdict == MountVerdict.Mount || verdict == MountVerdict.Dismount;
        }

        // Collecting pauses while ridden with a full backpack.
        internal static bool CollectingPaused(bool ridden, bool backpackFull)
        {
            return ridden && backpackFull;
        }

        // Orders stay suspended while ridden.
        internal static bool OrdersSuspended(bool ridden)
        {
            return ridden;
        }

        // The order key makes only an unridden troll follow.
        internal static bool FollowsOrderKey(bool ridden)
        {
            return !ridden;
        }

        // An unridden troll guards the rider when he or his mount was attacked
        // within guard range.
        internal static bool GuardsTheRider(bool thisTrollRidden, bool riderOrMountAttacked,
            float distanceToRider, float guardRange)
        {
            // A rider at exactly the guard range still counts as in range.
            return !thisTrollRidden && riderOrMountAttacked && distanceToRider <= guardRange;
        }

        internal static bool DamageHitsPlayer(bool hitReachedPlayer)
        {
            return hitReachedPlayer;
        }

        // What happens to the item when the ride ends: on the rider's death it
        // goes to the tombstone, otherwise back to the inventory.
        internal static EndOutcome End(EndReason reason)
        {
            return reason == EndReason.PlayerDied
                ? EndOutcome.ItemToTombstone
                : EndOutcome.ItemToInventory;
        }

        // The login decision; a new ride on the named troll takes precedence.
        internal static LoginRecovery OnLogin(bool fileNamesTroll, bool newRide,
            bool trollLoaded, long riderOnTroll, long me)
        {
            if (fileNamesTroll && newRide) return LoginRecovery.YieldToNewRide;
            return OnLogin(fileNamesTroll, trollLoaded, riderOnTroll, me);
        }

        // The login decision for the troll the mount file names.
        internal static LoginRecovery OnLogin(bool fileNamesTroll, bool trollLoaded, long riderOnTroll, long me)
        {
            if (!fileNamesTroll) return LoginRecovery.None;
            if (!trollLoaded) return LoginRecovery.WaitForTroll;
            // A riderOnTroll of 0 means nobody is on the troll. The troll is released when it is
            // free or ridden by me.
            return riderOnTroll == 0 || riderOnTroll == me
                ? LoginRecovery.ReleaseTroll
                : LoginRecovery.LeaveToOtherRider;
        }

        // Waiting and yielding keep the mount file; every other step empties it.
        internal static bool EmptiesMountFile(LoginRecovery step)
        {
            return step != LoginRecovery.WaitForTroll
                && step != LoginRecovery.YieldToNewRide;
        }
    }
}
