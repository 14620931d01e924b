using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Farming.Domain;

namespace SteveTheTroll.Features.Trolls.Farming.Application
{
    /// <summary>The farming airlock as an operation: an owner guard in front of the FarmGateRules policy, under a trace. Only the owner computes: the guard rejects anyone else first.</summary>
    internal sealed class FarmingPipeline
    {
        /// <summary>
        /// Rejection reason the owner check reports to the caller and the trace.
        /// </summary>
        internal const string NotOwner = "another client owns the troll";

        private readonly OperationPipeline<FarmGateInput, FarmAction> _pipeline;

        /// <summary>Every run goes to the given trace, if any.</summary>
        internal FarmingPipeline(Action<string> trace = null)
        {
            // The decision only runs once the owner check passes; a non-owner gets the rejection,
            // never a FarmAction.
            _pipeline = new OperationPipeline<FarmGateInput, FarmAction>(nameof(FarmingPipeline),
                    i => OperationResponse<FarmAction>.Success(FarmGateRules.Decide(i)))
                .Validate("owner", i => ValidationResult.RejectUnless(i.IsOwner, NotOwner));
            _pipeline.Trace = trace;
        }

        internal OperationResponse<FarmAction> Evaluate(FarmGateInput input)
        {
            return _pipeline.Run(input);
        }
    }
}
