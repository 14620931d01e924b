using System;
using KydlCore.Core;
using SteveTheTroll.Features.Hubs.Domain;

namespace SteveTheTroll.Features.Hubs.Application
{
    /// <summary>The facts of a troll's walk back to its hub; Distance is flat from the hub's middle, -1 without a hub.</summary>
    internal struct HubReturnInput
    {
        internal bool TrollOwner { get; set; }
        internal bool HasHub { get; set; }
        internal float Distance { get; set; }
        internal bool FollowOrder { get; set; }
        internal bool Arriving { get; set; }
        internal bool OwnerWears { get; set; }
        internal bool Fighting { get; set; }
        internal bool Unloading { get; set; }
    }

    /// <summary>
    /// The walk back to the hub as pipelines: Start says whether a troll beyond the leash sets off (only this client's
    /// troll with a hub; not while it follows, arrives, fights or unloads, nor while its owner wears no slippers),
    /// Step what the walk does this frame. A missing hub is rejected.
    /// </summary>
    internal sealed class HubReturnPipeline
    {
        internal const string NotOwner = "owned by another client - not steered here";
        internal const string NoHub = "no hub";

        private readonly OperationPipeline<HubReturnInput, bool> _start;
        private readonly OperationPipeline<HubReturnInput, HubRules.ReturnStep> _step;

        internal HubReturnPipeline(Action<string> trace = null)
        {
            _start = new OperationPipeline<HubReturnInput, bool>("HubReturnPipeline.Start", i => OperationResponse<bool>.Success(
                    !i.FollowOrder && !i.Arriving && i.OwnerWears && !i.Fighting && !i.Unloading && HubRules.ShouldReturn(true, i.Distance, false), ""))
                .Validate("troll owner", i => ValidationResult.RejectUnless(i.TrollOwner, NotOwner))
                .Validate("hub", i => ValidationResult.RejectUnless(i.HasHub, NoHub));
            _start.Trace = trace;
            _step = new OperationPipeline<HubReturnInput, HubRules.ReturnStep>("HubReturnPipeline.Step", i => OperationResponse<HubRules.ReturnStep>.Success(
                    HubRules.NextStep(i.TrollOwner, i.FollowOrder, i.Fighting, i.Distance), ""))
                .Validate("hub", i => ValidationResult.RejectUnless(i.HasHub, NoHub));
            _step.Trace = trace;
        }

        internal OperationResponse<bool> Start(HubReturnInput input) { return _start.Run(input); }

        internal OperationResponse<HubRules.ReturnStep> Step(HubReturnInput input) { return _step.Run(input); }
    }
}
