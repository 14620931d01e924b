/*
 * Carries out a troll attack through two injected delegates: a null or non-owned troll is
 * rejected, otherwise the force delegate is tried first and the plain set delegate runs only when
 * forcing is absent or returns false.
 */
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;

namespace SteveTheTroll.Features.Trolls.Combat.Execution
{
    /// <summary>
    /// The attack execution: only the troll's owner acts. Forcing and setting the target are injected.
    /// </summary>
    internal sealed class CombatExecutor
    {
        internal const string NotOwner = "not the troll's owner - nothing performed";
        internal const string Forced = "forced target";
        internal const string Plain = "target set";
        private readonly System.Func<bool> _forceTarget;
        private readonly System.Action _setTarget;
        internal CombatExecutor(System.Func<bool> forceTarget, System.Action setTarget)
        {
            _forceTarget = forceTarget;
            _setTarget = setTarget;
        }
        internal OperationResponse<string> Attack(ITrollOwnership troll)
        {
            if (troll == null || !troll.IsOwner) return OperationResponse<string>.Rejected(NotOwner);
            // When forcing reports true the setter is skipped; a false result falls through and
            // still runs it.
            if (_forceTarget != null && _forceTarget()) return OperationResponse<string>.Success(Forced, "");
            if (_setTarget != null) _setTarget();
            // Success with Plain is returned even when no setter was injected.
            return OperationResponse<string>.Success(Plain, "");
        }
    }
}
