using KydlCore.Core;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Features.Trolls.Orders.Commands;

/// <summary>
/// The order to empty the troll's backpack at the depot, in the KydlCore command shape: a command
/// object, a handler, and the dispatcher every order goes through.
/// </summary>
internal sealed class UnloadCommand : ICommand<bool>
{
    internal UnloadCommand(Character troll) { Troll = troll; }
    internal Character Troll { get; }
}

internal static class TrollOrderHandlers
{
    internal const string NotSteerable = "no AI / not the owner of the troll's network object";

    /// <summary>
    /// The AI is handed out even when this returns false, so a caller can log which half was
    /// missing. Only the owner of the troll's network object may steer it.
    /// </summary>
    private static bool Steerable(Character troll, out MonsterAI ai)
    {
        var zn = troll != null ? troll.GetComponent<ZNetView>() : null;
        ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
        return ai != null && zn != null && zn.IsValid() && zn.IsOwner();
    }

    /// <summary>
    /// Takes an order over from the arrival walk by destroying it, then gets or adds the farmer.
    /// </summary>
    private static TrollFarmer Farmer(Character troll)
    {
        // The arrival walk and the farmer must not both steer the troll. Object.Destroy takes
        // effect at the end of the frame, so the arrival still exists until then.
        var arrival = troll.GetComponent<TrollArrival>();
        if (arrival != null) Object.Destroy(arrival);
        var farmer = troll.GetComponent<TrollFarmer>();
        // Get-or-add, so repeated orders reuse one farmer instead of stacking a second one.
        return farmer != null ? farmer : troll.gameObject.AddComponent<TrollFarmer>();
    }

    /// <summary>Farm around the troll's spot, in general or with a focus.</summary>
    internal sealed class FarmFocus : ICommandHandler<FarmFocusCommand, bool>
    {
        public OperationResponse<bool> Handle(FarmFocusCommand c)
        {
            if (!Steerable(c.Troll, out var ai))
            {
                // Read again only for the warning, since Steerable does not hand out the network
                // view.
                var zn = c.Troll != null ? c.Troll.GetComponent<ZNetView>() : null;
                ModLog.Warn("TrollFarming: cannot send " + (c.Troll != null ? TrollTaming.Tag(c.Troll) : "?")
                    + " (ai " + (ai != null) + ", owner " + (zn != null && zn.IsOwner()) + ")");
                return OperationResponse<bool>.Rejected(NotSteerable);
            }

            // Following stops first, then the patrol point anchors the AI to where it stands now.
            TrollTaming.StopFollow(ai);
            ai.SetPatrolPoint();                  // "around here"

            var farmer = Farmer(c.Troll);
            // The troll's current position becomes the farming centre. An empty Focus means
            // default priority; the log line below reads Focus.Length, so Focus must not be null.
            farmer.Setup(c.Focus, c.Troll.transform.position, c.Announce);
            // Only an announced order resumes the spot walk; a source order (Announce false)
            // leaves it as Setup left it.
            if (c.Announce) farmer.ResumeSpotWalk();
            ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " farms '"
                + (c.Focus.Length > 0 ? c.Focus : "default priority") + (c.Announce ? " (no orders for a while)" : "") + "' around "
                + c.Troll.transform.position.ToString("F0"));
            // The value is whether a farmer is on the troll after setup, read again from the
            // component.
            return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
        }
    }

    /// <summary>Right-click a stone, a tree or a birch pole: farming, on that source.</summary>
    internal sealed class BreakSource : ICommandHandler<BreakSourceCommand, bool>
    {
        // Delegates to the FarmFocus handler so the AI steering and the error messages stay one path.
        private readonly FarmFocus _farm = new();

        public OperationResponse<bool> Handle(BreakSourceCommand c)
        {
            // Not announced: the forced source below takes over from the spot walk.
            var farming = _farm.Handle(new FarmFocusCommand(c.Troll, c.Focus, announce: false));
            // A rejection, or a success whose value is false, is passed on unchanged and nothing
            // is forced.
            if (!farming.IsSuccess || !farming.Value) return farming;
            var farmer = c.Troll.GetComponent<TrollFarmer>();
            // When Force fails the farming set up above stays in place; only the response says the
            // source was refused.
            var forced = farmer != null && farmer.Force(c.Source);
            return forced
                ? OperationResponse<bool>.Success(true)
                : OperationResponse<bool>.Rejected("the troll cannot break " + (c.Source != null ? c.Source.name : "that"));
        }
    }

    /// <summary>Right-click a wall or a workbench: eyes on that piece only. Refused on 1-star.</summary>
    internal sealed class BreakWall : ICommandHandler<BreakWallCommand, bool>
    {
        public OperationResponse<bool> Handle(BreakWallCommand c)
        {
            // One gate for the rule.
            var ok = TrollWalls.Order(c.Troll, c.Wall, c.Focus);
            return ok
                ? OperationResponse<bool>.Success(true)
                : OperationResponse<bool>.Rejected("the troll does not go for that wall (D-124: 2-star trolls only)");
        }
    }

    /// <summary>Right-click a character: guard or attack it, through the one gate that keeps the rule.</summary>
    internal sealed class AttackTarget : ICommandHandler<AttackTargetCommand, bool>
    {
        public OperationResponse<bool> Handle(AttackTargetCommand c)
        {
            var order = TrollGuard.Order(c.Troll, c.Target);
            ModLog.Verbose("TrollOrderHandlers: " + TrollTaming.Tag(c.Troll) + " attack order on "
                + (c.Target != null ? c.Target.name : "?") + " - TrollGuard took it " + order);
            return order
                ? OperationResponse<bool>.Success(true)
                : OperationResponse<bool>.Rejected("the troll's AI did not take the target (no AI / not the owner / target refused)");
        }
    }

    /// <summary>Right-click the bed: the troll leaves its work and walks to it.</summary>
    internal sealed class SendHome : ICommandHandler<SendHomeCommand, bool>
    {
        public OperationResponse<bool> Handle(SendHomeCommand c)
        {
            // Unlike FarmFocus, following and the patrol point are left as they are; only the
            // farmer's mode changes.
            if (!Steerable(c.Troll, out var ai)) return OperationResponse<bool>.Rejected(NotSteerable);
            Farmer(c.Troll).SetupHome();
            ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " walks to the owner's bed and waits");
            return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
        }
    }

    /// <summary>Right-click an own cart or the depot chest: empty the backpack at the depot.</summary>
    internal sealed class Unload : ICommandHandler<UnloadCommand, bool>
    {
        public OperationResponse<bool> Handle(UnloadCommand c)
        {
            if (!Steerable(c.Troll, out var ai)) return OperationResponse<bool>.Rejected(NotSteerable);
            Farmer(c.Troll).SetupUnload();
            ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " goes to empty its backpack at the depot");
            return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
        }
    }
}

/// <summary>One dispatcher for the order commands, registered once - the KydlCore shape.</summary>
internal static class TrollOrderService
{
    /// <summary>
    /// Built on first access. Each handler is registered once on one dispatcher.
    /// </summary>
    private static CommandDispatcher? _dispatcher;

    internal static CommandDispatcher Dispatcher
    {
        get
        {
            if (_dispatcher != null) return _dispatcher;
            var dispatcher = new CommandDispatcher(ModLog.Verbose);
            dispatcher.Register<FarmFocusCommand, bool>(new TrollOrderHandlers.FarmFocus());
            dispatcher.Register<BreakSourceCommand, bool>(new TrollOrderHandlers.BreakSource());
            dispatcher.Register<BreakWallCommand, bool>(new TrollOrderHandlers.BreakWall());
            dispatcher.Register<AttackTargetCommand, bool>(new TrollOrderHandlers.AttackTarget());
            dispatcher.Register<SendHomeCommand, bool>(new TrollOrderHandlers.SendHome());
            dispatcher.Register<UnloadCommand, bool>(new TrollOrderHandlers.Unload());
            // Stored only after every registration, so a throwing Register leaves it null and the
            // next access builds it again.
            _dispatcher = dispatcher;
            return _dispatcher;
        }
    }

    /// <summary>Dispatch an order; true when the troll took it.</summary>
    internal static bool Send(ICommand<bool> command)
    {
        var response = Dispatcher.Dispatch(command);
        // A Rejected or Failure status is logged; any other unsuccessful status returns false
        // without a line.
        if (response.Status == ResponseStatus.Rejected || response.Status == ResponseStatus.Failure)
            ModLog.Warn("TrollOrderService: " + (command != null ? command.GetType().Name : "null") + " failed - " + response.Reason);
        // A success whose value is false also counts as not taken.
        return response.IsSuccess && response.Value;
    }
}
