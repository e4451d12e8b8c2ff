using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Sets one of an open item's fields on the registry, one at a
    /// time (<see cref="RegistryItemField"/> names which). The item must
    /// be shown as its registry bundle. The store learns the result (or
    /// the failure) from the registry's own answer.
    /// </summary>
    public sealed class SetReviewItemFieldUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly ItemReviewStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SetReviewItemFieldUseCase(IItemAdminRepository itemAdminRepository, ItemReviewStore store, SessionStore sessionStore, ILogger logger)
        { _itemAdminRepository = itemAdminRepository; _store = store; _sessionStore = sessionStore; _logger = logger; }

        /// <summary>True when there's a shown registry bundle and nothing's busy.</summary>
        public bool CanSet => _sessionStore.IsAdmin && _store.ShowsRegistryBundle && !_store.SavingField.HasValue;

        /// <summary>The result: true when written, false when another field
        /// is still being saved, or the failure.</summary>
        public async Task<Result<bool>> ExecuteAsync(string itemId, RegistryItemField field, bool value)
        {
            if (!_sessionStore.IsAdmin) return Result<bool>.Fail(Localizable.Text("Reviewing items is for admins only."));
            if (_store.SavingField.HasValue) return Result<bool>.Ok(false);

            var item = _store.Find(itemId);
            if (item is null) return Result<bool>.Fail(Localizable.Text("That item isn't in the list."));
            if (_store.ShownItemId != itemId || !_store.ShowsRegistryBundle)
                return Fail(item, Localizable.Text("Show its Registry version to change it."), "not shown as its registry bundle");

            _store.BeginSavingField(field);
            var result = await _itemAdminRepository.SetItemFieldAsync(itemId, field, value);
            if (!result.IsSuccess)
                return Fail(item, Localizable.Text("Couldn't write it to the registry."), result.ServerMessage ?? result.Error);

            var saved = ItemFields.Of(result.Value, item.Fields.With(field, value));
            _logger.Log($"[ItemReview] Set '{item.Name}' ({itemId}) {field} {(saved[field] ? "on" : "off")}.");
            _store.FieldSaved(itemId, saved);
            return Result<bool>.Ok(true);
        }

        private Result<bool> Fail(ReviewItem item, string message, string error)
        {
            _logger.LogWarning($"[ItemReview] {message} '{item.Name}' ({item.Id}): {error}");
            _store.FieldFailed(message);
            return Result<bool>.Fail(message);
        }
    }
}
