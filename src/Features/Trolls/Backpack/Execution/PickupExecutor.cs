using KydlCore.Core;

namespace SteveTheTroll.Features.Trolls.Backpack.Execution
{
    /// <summary>
    /// Acts on a <see cref="SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction"/> and
    /// reports the outcome. What actually touches the world is handed in as delegates, and
    /// only runs on the owner path.
    /// </summary>
    internal sealed class PickupExecutor
    {
        internal const string NotOwner = "not the troll's owner - nothing performed";
        internal const string Skipped = "nothing to do";
        internal const string NoRoom = "no room in any chest";

        private readonly System.Action _requestOwnership;
        private readonly System.Func<bool> _take;

        internal PickupExecutor(System.Action requestOwnership, System.Func<bool> take)
        {
            _requestOwnership = requestOwnership;
            _take = take;
        }

        internal OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction> Execute(
            SteveTheTroll.Features.Trolls.Contracts.ITrollOwnership troll,
            SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction action)
        {
            // None is checked before ownership, so a non-owner with nothing to do is reported as
            // Ignored rather than Rejected.
            if (action == SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction.None)
                return OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction>.Ignored(Skipped);

            if (troll == null || !troll.IsOwner)
                return OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction>.Rejected(NotOwner);

            // Asking for ownership counts as success even though nothing is taken; the take
            // happens on a later call once this client owns the troll.
            if (action == SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction.RequestOwnership)
            {
                _requestOwnership?.Invoke();
                return OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction>.Success(action, "");
            }

            // The take delegate re-reads the backpack right at the verb; if it takes nothing, there was no room.
            if (_take?.Invoke() != true)
                return OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction>.Rejected(NoRoom);

            return OperationResponse<SteveTheTroll.Features.Trolls.Backpack.Domain.PickupAction>.Success(action, "");
        }
    }
}
