/*
 * Carries the troll for the Unload handler registered in TrollOrderService's dispatcher.
 */
using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Orders.Commands
{
    internal sealed class UnloadCommand : ICommand<bool>
    {
        internal UnloadCommand(Character troll)
        {
            Troll = troll;
        }

        internal Character Troll { get; }
    }
}
