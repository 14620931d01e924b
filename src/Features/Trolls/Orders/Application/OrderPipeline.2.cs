/*
 * Decides which order a key press gives to a troll. The pipeline's final step returns
 * OrderRules.Decide with an empty reason, and five checks are registered before it: key, player,
 * UI, troll and steering. The string constants are the reasons those checks report.
 */
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Orders.Domain;

namespace SteveTheTroll.Features.Trolls.Orders.Application
{
    internal sealed class OrderPipeline
    {
        internal const string NoKey = "attack key not pressed";
        internal const string Dead = "no living player";
        internal const string Blocked = "a menu, chat or the console is open";
        internal const string NoTroll = "no own tamed troll within the order range";
        internal const string NoSteer = "the troll cannot be steered from this client";

        private readonly OperationPipeline<OrderInput, OrderKind> _pipeline;

        internal OrderPipeline(System.Action<string> trace = null)
        {
            // The first three checks use IgnoreUnless and the last two use RejectUnless. This
            // keeps a missing key press, a dead player or an open menu apart from having no troll
            // in range or no way to steer it.
            _pipeline = new OperationPipeline<OrderInput, OrderKind>(
                    "OrderPipeline",
                    i => OperationResponse<OrderKind>.Success(
                        OrderRules.Decide(i), ""))
                .Validate("key",
                    i => ValidationResult.IgnoreUnless(
                        i.KeyPressed, NoKey))
                .Validate("player",
                    i => ValidationResult.IgnoreUnless(
                        i.PlayerAlive, Dead))
                .Validate("ui",
                    i => ValidationResult.IgnoreUnless(
                        !i.UiBlocked, Blocked))
                .Validate("troll",
                    i => ValidationResult.RejectUnless(
                        i.HasTroll, NoTroll))
                .Validate("steer",
                    i => ValidationResult.RejectUnless(
                        i.CanSteer, NoSteer));

            // The optional trace callback goes straight to the inner pipeline, and null is
            // allowed.
            _pipeline.Trace = trace;
        }

        internal OperationResponse<OrderKind> Evaluate(OrderInput input)
        {
            return _pipeline.Run(input);
        }
    }
}
