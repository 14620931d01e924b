/*
 * Five order records, each an ICommand<bool> whose constructor stores its arguments in get-only
 * properties, so a command cannot change once it is built and handed to the order service.
 */
using KydlCore.Core;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Orders.Commands;

/// <summary>Orders for a tamed troll. Each is sent through the order service, which answers whether the troll accepted it.</summary>
internal sealed class AttackTargetCommand : ICommand<bool>
{
    internal AttackTargetCommand(Character troll, Character target)
    {
        Troll = troll;
        Target = target;
    }

    internal Character Troll { get; }
    internal Character Target { get; }
}

internal sealed class BreakSourceCommand : ICommand<bool>
{
    internal BreakSourceCommand(Character troll, GameObject source, string focus)
    {
        Troll = troll;
        Source = source;
        // A null focus is stored as an empty string, so Focus is never null; BreakWallCommand and
        // FarmFocusCommand do the same.
        Focus = focus ?? "";
    }

    internal Character Troll { get; }
    internal GameObject Source { get; }
    internal string Focus { get; }
}

internal sealed class BreakWallCommand : ICommand<bool>
{
    internal BreakWallCommand(Character troll, GameObject wall, string focus)
    {
        Troll = troll;
        Wall = wall;
        Focus = focus ?? "";
    }

    internal Character Troll { get; }
    internal GameObject Wall { get; }
    internal string Focus { get; }
}

internal sealed class FarmFocusCommand : ICommand<bool>
{
    /// <summary>
    /// Announce is false unless the caller passes true.
    /// </summary>
    internal FarmFocusCommand(Character troll, string focus, bool announce = false)
    {
        Troll = troll;
        Focus = focus ?? "";
        Announce = announce;
    }

    internal Character Troll { get; }
    internal string Focus { get; }
    internal bool Announce { get; }
}

internal sealed class SendHomeCommand : ICommand<bool>
{
    /// <summary>
    /// Sending home needs no target or focus, so only the troll is carried.
    /// </summary>
    internal SendHomeCommand(Character troll)
    {
        Troll = troll;
    }

    internal Character Troll { get; }
}
