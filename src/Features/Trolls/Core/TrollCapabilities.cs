using SteveTheTroll.Features.Trolls.Contracts;

namespace SteveTheTroll.Features.Trolls.Core
{
    /// <summary>The three section capabilities one context carries: every field stays null when the Valheim parts it needs are unavailable, and Complete asks whether all three are usable.</summary>
    internal sealed class TrollCapabilities
    {
        internal TrollCapabilities(ITrollMovement movement, ITrollCombat combat, ITrollInventory inventory)
        {
            Movement = movement;
            Combat = combat;
            Inventory = inventory;
        }

        internal ITrollMovement Movement { get; }
        internal ITrollCombat Combat { get; }
        internal ITrollInventory Inventory { get; }

        /// <summary>
        /// Any missing capability makes the context incomplete; callers check this rather than each
        /// field.
        /// </summary>
        internal bool Complete { get { return Movement != null && Combat != null && Inventory != null; } }
    }
}
