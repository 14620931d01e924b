using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// Exposes the troll backpack store through an abstract
    /// contract.
    /// Uses the stored encumbrance percentage to avoid realizing all bags only
    /// for pickup-space checks.
    /// </summary>
    internal sealed class ValheimTrollInventory : ITrollInventory
    {
        private readonly ZNetView _view;

        internal ValheimTrollInventory(ZNetView view)
        {
            _view = view;
        }

        /// <summary>
        /// Both IsFull and HasSpace are false when the view is missing or invalid, so they are not
        /// opposites then.
        /// </summary>
        public bool IsFull => _view != null && _view.IsValid()
                              && BackpackStore.IsFullCached(_view.GetZDO(), 5f);

        public bool HasSpace => _view != null && _view.IsValid()
                                && !BackpackStore.IsFullCached(_view.GetZDO(), 5f);
    }
}
