/*
 * Admin-only commands that write search, place and field filters into the asset library store,
 * returning early for non-admins or when the requested values equal those the store already holds.
 */
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    public sealed class FilterAssetLibraryUseCase
    {
        private readonly AssetLibraryStore _store;
        private readonly SessionStore _sessionStore;

        public FilterAssetLibraryUseCase(AssetLibraryStore store, SessionStore sessionStore)
        {
            _store = store;
            _sessionStore = sessionStore;
        }

        public void Execute(string search, int? flagId)
        {
            if (!_sessionStore.IsAdmin)
            {
                return;
            }
            if (search == _store.Search && flagId == _store.FlagId)
            {
                return;
            }
            _store.Filtered(search, flagId);
        }

        public void FilterByPlace(AssetPlace place, bool? value)
        {
            if (!_sessionStore.IsAdmin || value == _store.PlaceFilter(place))
            {
                return;
            }
            _store.PlaceFiltered(place, value);
        }

        public void FilterByField(RegistryItemField field, bool? value)
        {
            // Price is never filtered here, so the call is ignored.
            if (!_sessionStore.IsAdmin || field == RegistryItemField.Price)
            {
                return;
            }
            // Only the named field takes the new value and the other keeps its current filter, so
            // setting Published to true while Free is false yields (true, false).
            var published = field == RegistryItemField.Published ? value : _store.PublishedFilter;
            var free = field == RegistryItemField.Free ? value : _store.FreeFilter;
            if (published == _store.PublishedFilter && free == _store.FreeFilter)
            {
                return;
            }
            // authored is true only when a non-null value arrives while neither published nor free
            // was filtered before, and at least one of the bundles, dvc or workspace filters is
            // set or the registry filter is false.
            var changed = _store.PublishedFilter != null || _store.FreeFilter != null;
            var authored = (value != null && !changed)
                && (_store.BundlesFilter != null || _store.DvcFilter != null || _store.WorkspaceFilter != null || _store.RegistryFilter == false);
            _store.FieldsFiltered(published, free, authored);
        }
    }
}
