using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Recovery.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Application
{
    // Pipeline stage for one RecoveryMachine.Step evaluation. Owns the machine instance so the side effects
    // of a successful decision (entering a stage, picking a side) stay local.
    internal sealed class RecoveryPipeline
    {
        internal const string NotAlive = "the troll is dead or gone";
        internal const string NotOwner = "another client owns the troll";

        // RULE: validators are NON-mutating, NON-bookkeeping predicates only. A validator still runs when
        // the pipeline ends with Ignored, so recording or logging belongs in the caller, not in a validator.
        private readonly OperationPipeline<RecoveryInput, RecoveryDecision> _pipeline;

        internal RecoveryMachine Machine { get; } = new RecoveryMachine();

        internal RecoveryPipeline(System.Action<string> trace = null)
        {
            _pipeline = new OperationPipeline<RecoveryInput, RecoveryDecision>("RecoveryPipeline", Decide)
                .Validate("alive", i => ValidationResult.IgnoreUnless(i.IsAlive, NotAlive))
                .Validate("owner", i => ValidationResult.RejectUnless(i.IsOwner, NotOwner));
            _pipeline.Trace = trace;
        }

        internal RecoveryStage Stage => Machine.Stage;

        internal OperationResponse<RecoveryDecision> Evaluate(RecoveryInput input)
        {
            return _pipeline.Run(input);
        }

        // A NEW cycle begins: fresh detours, first side chosen from the failed-cycle count.
        internal RecoveryStage BeginCycle(int failedCycles)
        {
            Machine.BeginCycle(failedCycles);
            return Machine.Stage;
        }

        internal RecoveryStage Abort()
        {
            Machine.Abort();
            return Machine.Stage;
        }

        private OperationResponse<RecoveryDecision> Decide(RecoveryInput i)
        {
            // Step changes the machine, and the decision is built afterwards. The snapshot
            // therefore already reflects the stage that was entered.
            var decision = RecoveryDecision.Of(
                Machine.Step(i.Now, i.StuckSeconds, i.SustainedSeconds, i.Rageable, i.HeadOn, i.LegDone),
                Machine);
            return OperationResponse<RecoveryDecision>.Success(decision);
        }
    }
}
