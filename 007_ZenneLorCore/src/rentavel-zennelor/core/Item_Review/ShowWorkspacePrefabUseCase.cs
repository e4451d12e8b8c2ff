/*
 * Shows a prefab file from the Asset Library workspace in the item previewer, synchronously, and
 * records it in ItemReviewStore together with the clone result. The slot comes from SlotFor, whose
 * static overload ShowBuiltBundleUseCase also uses. It tries the slot mapped from the path's top
 * folder if that slot is showable, then the last shown slot, then the first showable key. Unlike
 * the asynchronous show paths, this one calls no BeginShowing, and it refuses with a failure
 * rather than Ok(false) while another item is loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    // Shows a prefab the Asset Library workspace just made, or took off a bundle in it.
    public sealed class ShowWorkspacePrefabUseCase
    {
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ItemReviewStore _store;
        private readonly ShowReviewItemUseCase _showReviewItemUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ShowWorkspacePrefabUseCase(
            IItemPreviewer itemPreviewer,
            ItemReviewStore store,
            ShowReviewItemUseCase showReviewItemUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemPreviewer = itemPreviewer;
            _store = store;
            _showReviewItemUseCase = showReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public Result<ItemCloneDto> Execute(string prefabFile, string libraryPath, string slotKey = null)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<ItemCloneDto>.Fail(Localizable.Text("Reviewing items is for admins only."));
            }

            // This refusal leaves the store unchanged, since ShowFailed is not called for it.
            if (_store.IsShowing)
            {
                return Result<ItemCloneDto>.Fail(Localizable.Text("An item is loading."));
            }

            IReadOnlyList<string> showable = _showReviewItemUseCase.ShowableSlotKeys();
            if (slotKey == null)
            {
                slotKey = SlotFor(libraryPath, showable, _store.ShownSlotKey);
            }

            // Null means no slot was passed and the showable list was empty; the failure is
            // reported to the store as well as returned.
            if (slotKey == null)
            {
                string failure = Localizable.Text("The AR view has no slot to show it at.");
                _store.ShowFailed(failure);
                return Result<ItemCloneDto>.Fail(failure);
            }

            // The clone the previewer returns is both recorded in the store and handed back to the
            // caller as the result.
            Result<ItemCloneDto> shown = _itemPreviewer.ShowPrefab(slotKey, prefabFile);
            if (!shown.IsSuccess)
            {
                _logger.LogWarning("[ItemReview] Couldn't show " + prefabFile + " at '" + slotKey + "': " + shown.Error);
                _store.ShowFailed(shown.Error);
                return shown;
            }

            // The display name is the file name with its folders and extension removed.
            _store.ShownWorkspacePrefab(
                name: NameOf(prefabFile),
                slotKey: slotKey,
                showableSlotKeys: showable,
                liveTransform: _itemPreviewer.GetTransform(),
                appliedMaterials: _itemPreviewer.DescribeMaterials(),
                clone: shown.Value);
            return shown;
        }

        // The slot the file's own folder names, falling back to the last one the view used.
        public string SlotFor(string libraryPath)
        {
            return SlotFor(libraryPath, _showReviewItemUseCase.ShowableSlotKeys(), _store.ShownSlotKey);
        }

        public static string SlotFor(string libraryPath, IReadOnlyList<string> showable, string lastSlotKey)
        {
            // A null list behaves as empty, in which case every rule below finds nothing and the
            // method returns null.
            showable = showable ?? Array.Empty<string>();

            // Only the first path segment counts, after backslashes become slashes; for example
            // "Hats\Red\cap.prefab" gives the root "Hats".
            string root = string.IsNullOrEmpty(libraryPath)
                ? null
                : libraryPath.Replace('\\', '/').Split('/')[0];
            Slot? declared = AssetCategories.SlotOf(root);
            // The folder's slot is used only when the view can show it. Otherwise the last used
            // slot, if still showable, and then the first showable key take over.
            if (declared != null && showable.Contains(SlotRegistry.Kebab(declared.Value)))
            {
                return SlotRegistry.Kebab(declared.Value);
            }

            if (lastSlotKey != null && Enumerable.Contains(showable, lastSlotKey))
            {
                return lastSlotKey;
            }

            return Enumerable.FirstOrDefault(showable);
        }

        private static string NameOf(string file)
        {
            // For example "Library/hat.v2.prefab" becomes "hat.v2". A name whose only dot is its
            // first character, such as ".prefab", is kept whole, because dot must be above zero.
            string path = file.Replace('\\', '/');
            path = path.Substring(path.LastIndexOf('/') + 1);
            int dot = path.LastIndexOf('.');
            return dot > 0 ? path.Substring(0, dot) : path;
        }
    }
}
