using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Recovery.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Execution
{
    // Executes one RecoveryDecision: each command maps to an injected action from the caller. No Unity or
    // mover knowledge - only "which method do I call". The actions are supplied as delegates because the
    // caller owns mode/rage/rescore state.
    internal sealed class RecoveryExecutor
    {
        internal const string NothingToDo = "no command";
        internal const string NotOwner = "not the owner - nothing performed";

        // Held by reference so the ownership check sees the CURRENT claim, not the one taken at construction.
        private readonly ITrollOwnership _owner;
        private readonly System.Action<RecoveryDecision> _startLeg;
        private readonly System.Action _startRage;
        private readonly System.Action _endRage;
        private readonly System.Action _endLeg;
        private readonly System.Action _cycleFailed;
        private readonly System.Action _cycleReset;

        // `startLeg` receives the whole decision so the same method serves every leg.
        internal RecoveryExecutor(ITrollOwnership owner,
                                  System.Action startRage,
                                  System.Action endRage,
                                  System.Action<RecoveryDecision> startLeg,
                                  System.Action endLeg,
                                  System.Action cycleFailed,
                                  System.Action cycleReset)
        {
            _owner = owner;
            _startRage = startRage;
            _endRage = endRage;
            _startLeg = startLeg;
            _endLeg = endLeg;
            _cycleFailed = cycleFailed;
            _cycleReset = cycleReset;
        }

        internal OperationResponse<RecoveryCmd> Execute(RecoveryDecision decision)
        {
            if (decision.IsNone) return OperationResponse<RecoveryCmd>.Ignored(NothingToDo);
            // Ownership is checked again at execution, because the claim can change between the
            // pipeline decision and the action being run.
            if (_owner == null || !_owner.IsOwner) return OperationResponse<RecoveryCmd>.Rejected(NotOwner);

            var executed = Run(decision);
            // A command with no bound delegate comes back as Ignored, not Success. The caller can
            // tell that nothing happened.
            if (!executed) return OperationResponse<RecoveryCmd>.Ignored("no action bound for " + decision.Command);
            return OperationResponse<RecoveryCmd>.Success(decision.Command);
        }

        private bool Run(RecoveryDecision d)
        {
            switch (d.Command)
            {
                case RecoveryCmd.StartRage: return Invoke(_startRage);
                case RecoveryCmd.EndRage: return Invoke(_endRage);
                // StartLeg is the only action that receives the decision. It needs the side, the
                // detour number and the head-on flag.
                case RecoveryCmd.StartLeg: if (_startLeg != null) _startLeg(d); return _startLeg != null;
                case RecoveryCmd.EndLeg: return Invoke(_endLeg);
                case RecoveryCmd.CycleFailed: return Invoke(_cycleFailed);
                case RecoveryCmd.CycleReset: return Invoke(_cycleReset);
                default: return d.Command == RecoveryCmd.None;
            }
        }

        private static bool Invoke(System.Action a)
        {
            if (a != null) a();
            return a != null;
        }
    }
}
