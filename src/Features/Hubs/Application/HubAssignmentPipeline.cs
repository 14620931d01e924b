using System;
using KydlCore.Core;

namespace SteveTheTroll.Features.Hubs.Application
{
    /// <summary>
    /// The facts of one troll's hub choice: hubs on, its owner, the owner's pick (distance -1 when that hub is gone)
    /// and the nearest own hub (number 0 when none), and whether unassigned trolls use the nearest.
    /// </summary>
    internal readonly struct HubAssignmentInput
    {
        internal HubAssignmentInput(bool hubsOn, long owner, int manual, float manualDistance, int nearestNumber, float nearestDistance, bool auto)
        {
            HubsOn = hubsOn; Owner = owner; Manual = manual; ManualDistance = manualDistance;
            NearestNumber = nearestNumber; NearestDistance = nearestDistance; Auto = auto;
        }
        internal bool HubsOn { get; }
        internal long Owner { get; }
        internal int Manual { get; }
        internal float ManualDistance { get; }
        internal int NearestNumber { get; }
        internal float NearestDistance { get; }
        internal bool Auto { get; }
    }

    /// <summary>
    /// Which hub a troll answers to, as a pipeline: hubs on and an owner, then the owner's pick while that hub exists,
    /// else the nearest one when auto-assign is on. The value is the hub number; 0 is the bed.
    /// </summary>
    internal sealed class HubAssignmentPipeline
    {
        internal const string HubsOff = "troll hubs are off";
        internal const string NoOwner = "the troll has no owner";

        private readonly OperationPipeline<HubAssignmentInput, int> _pipeline;

        internal HubAssignmentPipeline(Action<string> trace = null)
        {
            _pipeline = new OperationPipeline<HubAssignmentInput, int>("HubAssignmentPipeline", i => OperationResponse<int>.Success(Pick(i), ""))
                .Validate("hubs on", i => ValidationResult.IgnoreUnless(i.HubsOn, HubsOff))
                .Validate("owner", i => ValidationResult.IgnoreUnless(i.Owner != 0L, NoOwner));
            _pipeline.Trace = trace;
        }

        internal OperationResponse<int> Evaluate(HubAssignmentInput input) { return _pipeline.Run(input); }

        private static int Pick(HubAssignmentInput i)
        {
            // A pick whose hub is gone (distance -1) counts as no pick.
            if (i.Manual > 0 && i.ManualDistance >= 0f) return i.Manual;
            return i.Auto && i.NearestNumber > 0 && i.NearestDistance >= 0f ? i.NearestNumber : 0;
        }
    }
}
