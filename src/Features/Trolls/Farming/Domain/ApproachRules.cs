using KydlCore.Common;

namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    // Where the walk to a target stands: still stepping, arrived, or walking on.
    internal enum ApproachAction { Stepping, AtTarget, Walk }

    // The troll stands at its working distance once the walk makes no further progress.
    internal static class ApproachRules
    {
        /// <summary>
        /// Up to 1 m beyond reach still counts as arrived once progress has stalled for more than
        /// 0.5 s.
        /// </summary>
        internal const float AtItSlack = 1f;
        internal const float CloseWaitSeconds = 0.5f;
        internal const float CloserBy = 0.2f;

        /// <summary>
        /// stepping takes priority over everything else; for example reach 2 and distance 2.8 with
        /// 0.6 s stuck gives AtTarget.
        /// </summary>
        internal static ApproachAction Decide(bool stepping, float distance, float reach, float stuckSeconds)
        {
            if (stepping)
            {
                return ApproachAction.Stepping;
            }

            if (distance <= reach)
            {
                return ApproachAction.AtTarget;
            }

            // close behind it and no longer getting closer: count it as arrived
            if (distance <= reach + AtItSlack && stuckSeconds > CloseWaitSeconds)
            {
                return ApproachAction.AtTarget;
            }

            return ApproachAction.Walk;
        }
    }

    // The stand-still observer - "progress" means the target got closer, not merely
    // "the troll moves". One meter per troll.
    internal sealed class ApproachMeter
    {
        internal float LastDistance { get; private set; } = float.MaxValue;
        internal float StuckSeconds { get; private set; }

        internal float Update(float distance, float dt)
        {
            // Only a gain of more than 0.2 m on the best distance so far resets the stall time;
            // small drifts keep it counting.
            if (distance < LastDistance - ApproachRules.CloserBy)
            {
                LastDistance = distance;
                StuckSeconds = 0f;
            }
            else
            {
                StuckSeconds += dt;
            }

            return StuckSeconds;
        }

        // starts the measuring over, e.g. for a new target
        internal float Reset()
        {
            StuckSeconds = 0f;
            LastDistance = float.MaxValue;
            return StuckSeconds;
        }
    }
}
