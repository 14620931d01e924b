namespace SteveTheTroll.Features.Trolls.Backpack.Domain {
    /// <summary>
    /// Carries the checks both for the pipeline guards and for the drop rule.
    /// </summary>
    internal readonly struct PickupInput {
        internal bool TrollOwner { get; }
        internal bool ChestOpen { get; }
        internal bool Full { get; }
        internal bool BudgetUsed { get; }
        internal bool DropValid { get; }
        internal bool DropOwned { get; }
        internal PickupInput(bool trollOwner, bool chestOpen, bool full, bool budgetUsed, bool dropValid, bool dropOwned) {
            TrollOwner = trollOwner;
            ChestOpen = chestOpen;
            Full = full;
            BudgetUsed = budgetUsed;
            DropValid = dropValid;
            DropOwned = dropOwned;
        }
    }

    // What to do with one drop. Skip is None: an invalid drop is never taken.
    internal enum PickupAction { None, Skip = None, RequestOwnership, Take }

    // A drop is skipped when invalid, asked for when another client owns it, taken otherwise.
    internal static class PickupRules {
        /// <summary>
        /// Validity is checked before ownership, so an invalid drop never causes an ownership
        /// request.
        /// </summary>
        internal static PickupAction ForDrop(bool dropValid, bool dropOwned) {
            if (!dropValid) return PickupAction.Skip;
            if (!dropOwned) return PickupAction.RequestOwnership;
            return PickupAction.Take;
        }
    }
}
