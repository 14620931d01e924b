/*
 * Turns a RecoveryDecision into a call to one of the bound callbacks, after checking ownership.
 * Execute filters out None and non-owner cases, Run maps the command to its callback, and a
 * missing callback comes back as Ignored rather than Success.
 */
using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Recovery.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Execution
{
    // Applies a RecoveryDecision.  Only the machine decides; this only
    // dispatches, and only on the owner.
    internal sealed class RecoveryExecutor
    {
        private readonly ITrollOwnership _owner;

        private readonly Action<RecoveryDecision> _startLeg;
        /// <summary>
        /// The ledge callbacks are optional in the constructor, so the ledge commands can arrive
        /// with nothing bound.
        /// </summary>
        private readonly Action _startRage, _endRage, _endLeg, _cycleFailed, _cycleReset, _startLedge, _endLedge;

        internal RecoveryExecutor(ITrollOwnership owner,
                                  Action startRage, Action endRage, Action<RecoveryDecision> startLeg,
                                  Action endLeg, Action cycleFailed, Action cycleReset, Action startLedge = null, Action endLedge = null)
        {
            _startLedge = startLedge; _endLedge = endLedge;
            _owner = owner; _startRage = startRage; _endRage = endRage;
            _startLeg = startLeg; _endLeg = endLeg;
            _cycleFailed = cycleFailed; _cycleReset = cycleReset;
        }

        internal const string NothingToDo = "no command";
        internal const string NotOwner = "not the owner - nothing performed";

        /// <summary>
        /// None is checked before ownership, so even a non-owner gets Ignored for it. A null
        /// ownership counts as not the owner and gives Rejected.
        /// </summary>
        internal OperationResponse<RecoveryCmd> Execute(RecoveryDecision decision)
        {
            if (decision.IsNone)
            {
                return OperationResponse<RecoveryCmd>.Ignored(NothingToDo);
            }
            if (_owner == null || !_owner.IsOwner)
            {
                return OperationResponse<RecoveryCmd>.Rejected(NotOwner);
            }
            // A command with no bound callback is reported as Ignored, with the command named in
            // the message.
            if (!Run(decision))
            {
                return OperationResponse<RecoveryCmd>.Ignored(
                    "no action bound for " + decision.Command);
            }
            return OperationResponse<RecoveryCmd>.Success(decision.Command);
        }

        private bool Run(RecoveryDecision d)
        {
            switch (d.Command)
            {
                case RecoveryCmd.StartLedge: return Invoke(_startLedge);
                case RecoveryCmd.EndLedge: return Invoke(_endLedge);
                case RecoveryCmd.StartRage: return Invoke(_startRage);
                case RecoveryCmd.EndRage: return Invoke(_endRage);
                // StartLeg is the only callback that receives the decision itself, so it can read
                // LegSide, DetourNumber and HeadOn; all the others take no argument.
                case RecoveryCmd.StartLeg:
                    if (_startLeg != null)
                    {
                        _startLeg(d);
                    }
                    return _startLeg != null;
                case RecoveryCmd.EndLeg: return Invoke(_endLeg);
                case RecoveryCmd.CycleFailed: return Invoke(_cycleFailed);
                case RecoveryCmd.CycleReset: return Invoke(_cycleReset);
                // Any other value counts as run only when it is None, which Execute has already
                // filtered out.
                default: return d.Command == RecoveryCmd.None;
            }
        }

        /// <summary>
        /// Returns whether a callback was bound, which Run passes back to Execute.
        /// </summary>
        private static bool Invoke(Action a)
        {
            if (a != null) { a(); }
            return a != null;
        }
    }
}
