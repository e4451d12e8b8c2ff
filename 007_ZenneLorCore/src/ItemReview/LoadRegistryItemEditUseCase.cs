using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Opens one registry item for editing: the choices it can be given
    /// (read once), then its record from the registry and its downloaded
    /// icon. Offline there's nothing to open - the registry's record of
    /// its own item can't be had.
    /// </summary>
    public sealed class LoadRegistryItemEditUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly IImageLoader _imageLoader;
        private readonly RegistryItemEditStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public LoadRegistryItemEditUseCase(IItemAdminRepository itemAdminRepository, IImageLoader imageLoader, RegistryItemEditStore store, SessionStore sessionStore, ILogger logger)
        { _itemAdminRepository = itemAdminRepository; _imageLoader = imageLoader; _store = store; _sessionStore = sessionStore; _logger = logger; }

        /// <summary>Starts a load for the given item, unless that one's
        /// already there or already loading. Null closes the editor. Editing
        /// the registry is for admins only, so this does nothing unless one
        /// is signed in.</summary>
        public async Task ExecuteAsync(string itemId)
        {
            if (!_sessionStore.IsAdmin) return;
            if (itemId == null) { if (_store.ItemId != null) _store.Cleared(); return; }
            if (itemId == _store.ItemId && (_store.Record != null || _store.IsLoading)) return;
            await LoadAsync(itemId);
        }

        /// <summary>Re-reads the open item, past anything held, unless a
        /// save is going. The draft is replaced by the record read.</summary>
        public async Task ReloadAsync()
        {
            if (_sessionStore.IsAdmin && _store.ItemId != null && !_store.IsSaving)
                await LoadAsync(_store.ItemId);
        }

        private async Task LoadAsync(string itemId)
        {
            _store.Loading(itemId);

            if (_sessionStore.IsOffline)
            { _store.LoadFailed(Localizable.Text("Offline: the registry's record of it can't be read until the registry's back.")); return; }

            if (!_store.ChoicesLoaded)
            {
                var slots = _itemAdminRepository.ListSlotsAsync();
                var licenses = _itemAdminRepository.ListLicensesAsync();
                var categories = _itemAdminRepository.ListCategoriesAsync();
                await Task.WhenAll(slots, licenses, categories);
                if (!slots.Result.IsSuccess || !licenses.Result.IsSuccess || !categories.Result.IsSuccess)
                {
                    var reason = "The registry's slots, licences or categories couldn't be read: " + (slots.Result.Error ?? licenses.Result.Error ?? categories.Result.Error);
                    _logger.LogWarning("[RegistryItem] " + reason);
                    if (_store.ItemId == itemId) _store.LoadFailed(reason);
                    return;
                }
                _store.ChoicesRead(slots.Result.Value, licenses.Result.Value, categories.Result.Value);
            }

            var record = await _itemAdminRepository.GetItemAsync(itemId);
            if (_store.ItemId != itemId) return;
            if (!record.IsSuccess)
            {
                var reason = "The registry's record of it couldn't be read: " + (record.ServerMessage ?? record.Error);
                _logger.LogWarning("[RegistryItem] " + reason);
                _store.LoadFailed(reason);
                return;
            }
            var icon = await IconOf(record.Value);
            if (_store.ItemId == itemId) _store.Loaded(record.Value, icon);
        }

        /// <summary>The record's own icon, fetched from where the record
        /// has it (null: none, or it couldn't be downloaded).</summary>
        internal async Task<byte[]> IconOf(RegistryItemDto record)
        {
            if (string.IsNullOrWhiteSpace(record?.icon_url)) return null;
            var icon = await _imageLoader.FetchAsync(record.icon_url);
            if (!icon.IsSuccess) _logger.LogWarning("[RegistryItem] Couldn't download " + record.name + "'s icon (" + record.icon_url + "): " + icon.Error);
            return icon.IsSuccess ? icon.Value : null;
        }
    }
}
