/*
 * Reports the troll's backpack as full or with space through BackpackStore's cached check, passing
 * 5f; both are false when the view is null or invalid.
 */
using SteveTheTroll.Features.Trolls.Contracts;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    internal sealed class ValheimTrollInventory : ITrollInventory
    {
        private readonly ZNetView _view;

        internal ValheimTrollInventory(ZNetView view)
        {
            _view = view;
        }

        public bool IsFull => _view != null && _view.IsValid() && BackpackStore.IsFullCached(_view.GetZDO(), 5f);
        public bool HasSpace => _view != null && _view.IsValid() && !BackpackStore.IsFullCached(_view.GetZDO(), 5f);
    }
}
