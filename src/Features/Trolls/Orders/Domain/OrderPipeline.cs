namespace SteveTheTroll.Features.Trolls.Orders.Domain;

/// <summary>What was asked for, before the command for it is built.</summary>
internal struct OrderInput
{
    internal bool KeyPressed { get; set; }
    internal bool PlayerAlive { get; set; }
    internal bool UiBlocked { get; set; }
    internal bool HasTroll { get; set; }
    internal bool CanSteer { get; set; }
    internal bool HasCreature { get; set; }
    internal bool HasSource { get; set; }
    internal bool SourceIsWall { get; set; }

    public override string ToString()
    {
        return
            $"key {KeyPressed}, alive {PlayerAlive}, ui blocked {UiBlocked}, troll {HasTroll}, steer {CanSteer}, creature {HasCreature}, source {HasSource}, wall {SourceIsWall}";
    }
}

/// <summary>What the key meant. A creature wins over a source, a wall wins over an ordinary source, and pressing it on nothing is
/// the troll going back to farming.</summary>
internal static class OrderRules
{
    /// <summary>
    /// The order of the checks sets precedence. With no target flag set, the answer is FarmFocus.
    /// The key, player and UI flags are not read here.
    /// </summary>
    internal static OrderKind Decide(OrderInput i)
    {
        if (i.HasCreature) return OrderKind.Attack;
        if (i.HasSource) return i.SourceIsWall ? OrderKind.BreakWall : OrderKind.BreakSource;
        return OrderKind.FarmFocus;
    }
}
