using System;
using System.Collections.Generic;
using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>Where a successful search pass found something: the range it was found at and the goal that fit.</summary>
    internal readonly struct SelectionHit
    {
        /// <summary>
        /// Both indexes point into the lists the caller passed to FirstHit.
        /// </summary>
        internal SelectionHit(int rangeIndex, int goalIndex)
        {
            RangeIndex = rangeIndex;
            GoalIndex = goalIndex;
        }

        internal int RangeIndex { get; }
        internal int GoalIndex { get; }

        public override string ToString()
        {
            return "range #" + RangeIndex + ", goal #" + GoalIndex;
        }
    }

    /// <summary>Runs the search pass that chooses where to unload and reports which range and which goal fit: the first (range, goal) pair that tryFind accepts wins, ranges outside, goals within, in the orders the caller passes.</summary>
    internal static class TargetSelection
    {
        /// <summary>The reason given when no pair was accepted.</summary>
        internal const string NothingFound = "nothing in any range";

        /// <summary>Runs the pass and reports where it hit. Ok carries the hit; null lists or finder fail; a pass that hit nothing is ignored with NothingFound as reason.</summary>
        internal static OperationResponse<SelectionHit> FirstHit<TGoal>(
            IList<float> ranges, IList<TGoal> goals, Func<float, TGoal, bool> tryFind)
        {
            // All three are required; a missing one fails before any search.
            if (ranges == null || goals == null || tryFind == null)
                return OperationResponse<SelectionHit>.Failed("ranges, goals and the finder are needed");

            // Every goal is tried at the first range before any later range, so an earlier range
            // always wins over a better goal further out.
            for (int range = 0; range < ranges.Count; range++)
                for (int goal = 0; goal < goals.Count; goal++)
                    if (tryFind(ranges[range], goals[goal]))
                        return OperationResponse<SelectionHit>.Success(new SelectionHit(range, goal));

            // Empty lists end here as well, as an ignored pass rather than a failure.
            return OperationResponse<SelectionHit>.Ignored(NothingFound);
        }
    }
}
