/*
 * Runs one recovery evaluation per tick: an OperationPipeline checks the alive and owner rules on
 * a RecoveryInput and only then calls Decide, which steps the shared RecoveryMachine once and
 * wraps the resulting command together with a snapshot of the machine. BeginCycle and Abort reset
 * that same machine between evaluations, so callers read Stage or Machine to see the current
 * attempt.
 */
using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Recovery.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Application
{
    using Dec = KydlCore.Core.OperationResponse<Domain.RecoveryDecision>;

    // The machine behind the bridge: rules in front of the transition.  Alive
    // and owner are command-level rules checked before the machine steps.
    internal sealed class RecoveryPipeline
    {
        internal const string NotAlive = "the troll is dead or gone";
        internal const string NotOwner = "another client owns the troll";

        private readonly OperationPipeline<RecoveryInput, RecoveryDecision> _pipeline;

        internal RecoveryMachine Machine { get; } = new RecoveryMachine();

        internal RecoveryStage Stage { get { return Machine.Stage; } }

        internal RecoveryPipeline(Action<string> trace = null)
        {
            // Decide is the pipeline's final step. The validators are registered in order, alive
            // then owner; the alive rule is built with IgnoreUnless and the owner rule with
            // RejectUnless, so the two failures produce different kinds of ValidationResult.
            _pipeline = new OperationPipeline<RecoveryInput, RecoveryDecision>(
                    "RecoveryPipeline",
                    Decide)
                .Validate("alive", i => ValidationResult.IgnoreUnless(i.IsAlive, NotAlive))
                .Validate("owner", i => ValidationResult.RejectUnless(i.IsOwner, NotOwner));
            _pipeline.Trace = trace;
        }

        // One evaluation of the tick.  The machine always transitions; the
        // response carries its decision.
        internal Dec Evaluate(RecoveryInput input)
        {
            return _pipeline.Run(input);
        }

        internal RecoveryStage BeginCycle(int failedCycles)
        {
            // The machine's parity rule picks the first side of a detour: for example,
            // failedCycles 1 gives left first and 2 gives right first. The returned stage is
            // always Travel.
            Machine.BeginCycle(failedCycles);
            return Machine.Stage;
        }

        internal RecoveryStage Abort()
        {
            // Only the stage and the current detour are cleared; Raged, LedgeUsed and DetoursDone
            // survive, so the next Travel step carries on with the same attempt's counters.
            Machine.Abort();
            return Machine.Stage;
        }

        private Dec Decide(RecoveryInput i)
        {
            // Of reads the machine after Step has run, so the decision shows the post-transition
            // stage and leg. The response is always Success, even when the command is None.
            return Dec.Success(RecoveryDecision.Of(Machine.Step(
                    i.Now, i.StuckSeconds, i.SustainedSeconds, i.Rageable,
                    i.HeadOn, i.LegDone,
                    i.CliffAhead, i.LedgeOk, i.LedgeDone),
                Machine));
        }
    }
}
