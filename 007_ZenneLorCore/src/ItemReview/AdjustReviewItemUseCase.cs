using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// A reviewer's positioning verb — nudges the shown item's local transform by a delta and records
    /// the transform the item ends up with. Only an admin can use it, and only while an item is shown.
    /// </summary>
    public sealed class AdjustReviewItemUseCase
    {
        private readonly IItemPreviewer    _itemPreviewer;
        private readonly ItemReviewStore   _store;
        private readonly SessionStore      _sessionStore;

        public AdjustReviewItemUseCase(
            IItemPreviewer  itemPreviewer,
            ItemReviewStore store,
            SessionStore    sessionStore)
        {
            _itemPreviewer = itemPreviewer;
            _store         = store;
            _sessionStore  = sessionStore;
        }

        /// <returns>false when nothing accepted the delta — no admin, nothing shown, or still showing</returns>
        public bool Execute(TransformDelta delta)
        {
            if (!_sessionStore.IsAdmin || !_store.HasShown || _store.IsShowing) return false;

            // Applied first, then read back, so the store records the transform the item actually holds.
            _itemPreviewer.ApplyDelta(delta);
            _store.Posed(delta, _itemPreviewer.GetTransform());
            return true;
        }
    }
}
