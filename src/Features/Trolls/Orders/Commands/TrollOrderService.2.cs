/*
 * Routes troll order commands to their handlers through a single CommandDispatcher. The dispatcher
 * is built on first use with six handlers, each bound to one command type and answering with a
 * bool.
 */
using KydlCore.Common;
using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Orders.Commands
{
    internal static class TrollOrderService
    {
        private static CommandDispatcher _dispatcher;

        internal static CommandDispatcher Dispatcher
        {
            get
            {
                if (_dispatcher != null)
                    return _dispatcher;

                CommandDispatcher created = new CommandDispatcher(ModLog.Verbose);
                created.Register<FarmFocusCommand, bool>(
                    new TrollOrderHandlers.FarmFocus());
                created.Register<BreakSourceCommand, bool>(
                    new TrollOrderHandlers.BreakSource());
                created.Register<BreakWallCommand, bool>(
                    new TrollOrderHandlers.BreakWall());
                created.Register<AttackTargetCommand, bool>(
                    new TrollOrderHandlers.AttackTarget());
                created.Register<SendHomeCommand, bool>(
                    new TrollOrderHandlers.SendHome());
                created.Register<UnloadCommand, bool>(
                    new TrollOrderHandlers.Unload());

                // The dispatcher is cached only after all six registrations, and later reads
                // return the same instance.
                _dispatcher = created;
                return _dispatcher;
            }
        }

        internal static bool Send(ICommand<bool> command)
        {
            OperationResponse<bool> response = Dispatcher.Dispatch(command);
            // Only Failure responses are logged, naming the command's type, or "null" when there
            // is no command.
            if (response.Status == ResponseStatus.Failure)
            {
                ModLog.Warn(
                    "TrollOrderService: " + (command != null
                        ? command.GetType().Name
                        : "null") + " failed - " + response.Reason);
            }

            // Returns true only when the dispatch succeeded and the handler returned true. A
            // handled false, or any status other than Failure, returns false without a warning.
            return response.IsSuccess && response.Value;
        }
    }
}
