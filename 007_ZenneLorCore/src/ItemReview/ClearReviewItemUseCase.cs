using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>Clears the worn review item.</summary>
    public sealed class ClearReviewItemUseCase
    {
        private readonly IItemPreviewer    _itemPreviewer;
        private readonly ItemReviewStore   _store;

        public ClearReviewItemUseCase(IItemPreviewer itemPreviewer, ItemReviewStore store)
        {
            _itemPreviewer = itemPreviewer;
            _store         = store;
        }

        public void Execute()
        {
            _itemPreviewer.Clear();

            // The store is only told when something was shown.
            if (_store.HasShown) _store.ClearShown();
        }
    }
}
