using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Orders.Domain;

namespace SteveTheTroll.Features.Trolls.Orders.Application;

/// <summary>
/// The validation chain for a keypress: each condition of "should a right-click order this troll" is
/// a named step whose reason travels with it, so a rejection can be explained instead of silently
/// swallowed.
/// </summary>
internal sealed class OrderPipeline
{
    internal const string NoKey = "attack key not pressed";
    internal const string Dead = "no living player";
    internal const string Blocked = "a menu, chat or the console is open";
    internal const string NoTroll = "no own tamed troll within the order range";
    internal const string NoSteer = "the troll cannot be steered from this client";

    private readonly OperationPipeline<OrderInput, OrderKind> _pipeline;

    internal OrderPipeline(Action<string>? trace = null)
    {
        // Order matters. The first failing step ends the chain. Key, player and UI are ignored
        // quietly, so ordinary keypresses leave no trace. Only then can the troll and steer checks
        // reject with a reason. OrderRules.Decide runs only when every step passes.
        _pipeline = new OperationPipeline<OrderInput, OrderKind>(
                "OrderPipeline", i => OperationResponse<OrderKind>.Success(OrderRules.Decide(i)))
            .Validate("key", i => ValidationResult.IgnoreUnless(i.KeyPressed, NoKey))
            .Validate("player", i => ValidationResult.IgnoreUnless(i.PlayerAlive, Dead))
            .Validate("ui", i => ValidationResult.IgnoreUnless(!i.UiBlocked, Blocked))
            .Validate("troll", i => ValidationResult.RejectUnless(i.HasTroll, NoTroll))
            .Validate("steer", i => ValidationResult.RejectUnless(i.CanSteer, NoSteer));
        // A null trace means the pipeline runs without tracing.
        _pipeline.Trace = trace;
    }

    /// <summary>Run the chain against a gathered target; the response says what to do, or why not.</summary>
    internal OperationResponse<OrderKind> Evaluate(OrderInput input) => _pipeline.Run(input);
}
