/*
 * Maps each farming or swing decision to its bound delegate and runs that delegate only when the
 * troll's ownership reports this peer as owner. Both Execute overloads go through Run, which has
 * three outcomes. A non-owner gets Rejected with NotOwner. An owner with no delegate bound gets
 * Ignored. Otherwise the result is Success carrying the delegate's bool.
 */
using KydlCore.Core;

using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Farming.Domain;

namespace SteveTheTroll.Features.Trolls.Farming.Execution
{
    // Executes the farming domain's decision - only on the owner of the troll.
    internal sealed class FarmingExecutor
    {
        internal const string NotOwner = "not the owner - nothing performed";

        private readonly FarmingActions _a;
        private readonly ITrollOwnership _owner;

        internal FarmingExecutor(ITrollOwnership owner, FarmingActions actions)
        {
            _owner = owner;
            // When no actions are passed, a fresh FarmingActions leaves every delegate null, so
            // each call ends as Ignored for the owner or Rejected for anyone else.
            _a = actions ?? new FarmingActions();
        }

        /// <summary>
        /// A null ownership counts as not the owner, so nothing runs.
        /// </summary>
        private bool Mine
            => _owner != null && _owner.IsOwner;

        internal OperationResponse<bool> Execute(FarmAction action)
        {
            switch (action)
            {
                case FarmAction.Stop:
                    return Run(_a.Stop, action);
                case FarmAction.StopFollow:
                    return Run(_a.StopFollow, action);
                case FarmAction.YieldToFight:
                    return Run(_a.YieldToFight, action);
                case FarmAction.RecoveryDrives:
                    return Run(_a.RecoveryDrives, action);
                case FarmAction.CheckFull:
                    return Run(_a.CheckFull, action);
                case FarmAction.GoHome:
                    return Run(_a.GoHome, action);
                case FarmAction.NoWeapon:
                    return Run(_a.NoWeapon, action);
                // Work is the fallback, so any FarmAction value not listed above, Work included,
                // runs Work.
                default:
                    return Run(_a.Work, action);
            }
        }

        internal OperationResponse<bool> Execute(SwingAction action)
        {
            switch (action)
            {
                case SwingAction.StepForward:
                    return Run(_a.StepForward, action);
                case SwingAction.GiveUp:
                    return Run(_a.GiveUp, action);
                // Swing, and any other value not listed, runs Swing.
                default:
                    return Run(_a.Swing, action);
            }
        }

        /// <summary>
        /// Ownership is checked before a missing delegate is reported. With f null and no
        /// ownership, Run(f) refuses before it ever calls f, so a non-owner sees Rejected rather
        /// than Ignored.
        /// </summary>
        private OperationResponse<bool> Run(System.Func<bool> f, FarmAction a)
            => f != null ? Run(f) : (Mine ? OperationResponse<bool>.Ignored("no action bound for " + a) : Run(f));

        private OperationResponse<bool> Run(System.Func<bool> f, SwingAction a)
            => f != null ? Run(f) : (Mine ? OperationResponse<bool>.Ignored("no action bound for " + a) : Run(f));

        private OperationResponse<bool> Run(System.Func<bool> f)
        {
            if (!Mine)
            {
                return OperationResponse<bool>.Rejected(NotOwner);
            }

            // The delegate's own return value becomes the payload, and the delegate is only ever
            // called on the owner.
            return OperationResponse<bool>.Success(f(), "");
        }
    }
}
