/*
 * Immutable command objects for the troll's order transitions, each an `ICommand<bool>` whose
 * get-only properties are set once in the constructor. They are built at the presentation side and
 * each is taken by the matching handler in `TrollOrderHandlers`. The handler's bool result says
 * whether the troll took the order.
 */
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Orders.Commands
{
    /// <summary>
    /// D-139: the steering transitions of the troll as commands (TS-Q2). Each carries exactly
    /// what its handler needs - the key's ray, sorting and notifications stay at the
    /// presentation edge (TrollOrders).
    /// </summary>
    internal sealed class AttackTargetCommand : KydlCore.Core.ICommand<bool>
    {
        internal AttackTargetCommand(Character troll, Character target)
        {
            Troll = troll;
            Target = target;
        }

        internal Character Troll { get; }
        internal Character Target { get; }
    }

    internal sealed class BreakWallCommand : KydlCore.Core.ICommand<bool>
    {
        internal BreakWallCommand(Character troll, GameObject wall, string focus)
        {
            Troll = troll;
            Wall = wall;
            // A null focus becomes an empty string, so handlers can read `Focus.Length` without a
            // null check.
            Focus = focus ?? "";
        }

        internal Character Troll { get; }
        internal GameObject Wall { get; }
        internal string Focus { get; }
    }

    internal sealed class BreakSourceCommand : KydlCore.Core.ICommand<bool>
    {
        internal BreakSourceCommand(Character troll, GameObject source, string focus)
        {
            Troll = troll;
            Source = source;
            // Same null-to-empty rule as the wall command, because `BreakSource` passes this focus
            // straight into a `FarmFocusCommand`.
            Focus = focus ?? "";
        }

        internal Character Troll { get; }
        internal GameObject Source { get; }
        internal string Focus { get; }
    }

    internal sealed class FarmFocusCommand : KydlCore.Core.ICommand<bool>
    {
        /// <summary>
        /// When `announce` is true, the `FarmFocus` handler also calls `ResumeSpotWalk` and its log
        /// adds "(no orders for a while)". `BreakSource` and the attack key leave it at false.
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

    internal sealed class SendHomeCommand : KydlCore.Core.ICommand<bool>
    {
        /// <summary>
        /// The command carries only the troll; whether it can be steered from this client is
        /// checked by the handler, not here.
        /// </summary>
        internal SendHomeCommand(Character troll)
        {
            Troll = troll;
        }

        internal Character Troll { get; }
    }
}
