namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Narrows the list to one workflow stage — or lifts the filter again with <c>null</c>.
    /// </summary>
    public sealed class FilterItemReviewUseCase
    {
        private readonly ItemReviewStore _store;

        public FilterItemReviewUseCase(ItemReviewStore store) { _store = store; }

        public void Execute(int? flagId)
        {
            if (_store.FlagFilter == flagId) return;
            _store.SetFilter(flagId);
        }
    }
}
