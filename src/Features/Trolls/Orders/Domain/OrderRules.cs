namespace SteveTheTroll.Features.Trolls.Orders.Domain
{
    /// <summary>
    /// Which command one attack-key press becomes, on ONE own troll - attack wins over
    /// a source, a source over plain farming.
    /// </summary>
    internal enum OrderKind
    {
        /// <summary>Attack that creature (the combat-AI path).</summary>
        Attack,
        /// <summary>Chop that tree / mine that ore, from the crosshair.</summary>
        BreakSource,
        /// <summary>Tear down the troll's own salt wall, not broad farming.</summary>
        BreakWall,
        /// <summary>Plain farming around the troll.</summary>
        FarmFocus
    }

    internal static class OrderRules
    {
        /// <summary>
        /// Decide does not look at the key, player, UI or troll facts, so those gates have to be
        /// checked before Decide is called. A creature beats a source, and a source beats farming.
        /// </summary>
        internal static OrderKind Decide(OrderInput input)
        {
            if (input.HasCreature)
            {
                return OrderKind.Attack;
            }

            if (input.HasSource)
            {
                return input.SourceIsWall ? OrderKind.BreakWall : OrderKind.BreakSource;
            }

            return OrderKind.FarmFocus;
        }
    }
}
