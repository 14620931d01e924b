using SteveTheTroll.Features.Trolls.Combat.Domain;
using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Combat.Application
{
    /// <summary>
    /// The defence accept stages as a pipeline - slippers or raid, near the owner, troll owner - each with a typed reason.
    /// </summary>
    internal sealed class DefencePipeline
    {
        private readonly OperationPipeline<DefenceInput, bool> _pipeline;
        internal DefencePipeline(System.Action<string> trace = null)
        {
            // The stages run in order. The first two ignore the input and the last rejects it,
            // mirroring the messages of DefencePolicy.WhyNot.
            _pipeline = new OperationPipeline<DefenceInput, bool>("DefencePipeline", _ => OperationResponse<bool>.Success(true, ""))
                .Validate("slippers or raid", i => ValidationResult.IgnoreUnless(i.OwnerWears || i.Raid, DefencePolicy.NoSlippers))
                .Validate("near the owner", i => ValidationResult.IgnoreUnless(i.ToOwner <= i.Range, DefencePolicy.TooFar))
                .Validate("troll owner", i => ValidationResult.RejectUnless(i.TrollOwner, DefencePolicy.NotOwner));
            _pipeline.Trace = trace;
        }
        internal OperationResponse<bool> Evaluate(DefenceInput input) { return _pipeline.Run(input); }
    }
}
