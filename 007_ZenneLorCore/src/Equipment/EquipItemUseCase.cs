using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>
    /// Mounts a bundle then records the id exactly when the mounter confirms it — never before, so the
    /// save and the feet on the ground cannot disagree. An unencrypted bundle carries its url; an
    /// encrypted one carries only requires_grant and the mounter fetches the URL behind a grant.
    /// </summary>
    public sealed class EquipItemUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;
        private readonly GearLoadStore _gearLoadStore;
        private readonly SessionStore _session;
        private readonly IAssetBundleRepository _assetBundles;
        private readonly ILogger _logger;

        public EquipItemUseCase(
            IGearMounter mounter,
            EquipmentStore store,
            GearLoadStore gearLoadStore,
            SessionStore session,
            IAssetBundleRepository assetBundles,
            ILogger logger)
        {
            _mounter = mounter;
            _store = store;
            _gearLoadStore = gearLoadStore;
            _session = session;
            _assetBundles = assetBundles;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(
            string slotKey,
            int subslotIndex,
            string itemId,
            string itemName,
            InventoryAssetBundleDto bundle)
        {
            if (string.IsNullOrEmpty(slotKey))
            {
                return Result<bool>.Fail("slotKey is required.");
            }

            if (bundle == null)
            {
                return Result<bool>.Fail("bundle is required.");
            }

            if (string.IsNullOrEmpty(bundle.id))
            {
                return Result<bool>.Fail("bundle with an id is required.");
            }

            if (!bundle.requires_grant && string.IsNullOrEmpty(bundle.url))
            {
                return Result<bool>.Fail("unencrypted bundle with a url is required.");
            }

            var reference = new BundleRef(bundle.id, bundle.url, bundle.content_hash, bundle.requires_grant);
            var transformOverride = BundleTransformOverride.From(bundle);

            var loadTicket = _gearLoadStore.Begin(itemName);
            Result<bool> mounted;
            try
            {
                mounted = await _mounter.MountAsync(slotKey, subslotIndex, reference, bundle.color_overrides, transformOverride);
            }
            finally
            {
                _gearLoadStore.End(loadTicket);
            }

            if (!mounted.IsSuccess)
            {
                _logger.LogWarning($"EquipItem failed for slot '{slotKey}'[{subslotIndex}] / item '{itemId}': {mounted.Error}");
                return mounted;
            }

            _store.SetAt(slotKey, subslotIndex, itemId);
            _logger.Log($"Equipped item '{itemId}' to slot '{slotKey}'[{subslotIndex}].");
            await RegisterDiscoveredColorablesAsync(slotKey, subslotIndex, bundle);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Admin-only: add discovered colorable names missing from color_overrides (empty value),
        /// keeping the admin's existing values. A failed write is logged, not returned.
        /// </summary>
        private async Task RegisterDiscoveredColorablesAsync(
            string slotKey,
            int subslotIndex,
            InventoryAssetBundleDto bundle)
        {
            if (!_session.IsAdmin)
            {
                return;
            }

            var discovered = _mounter.GetColorables(slotKey, subslotIndex);
            if (discovered == null || discovered.Count == 0)
            {
                return;
            }

            // Merge: keep every existing key + value exactly as admin set; add only missing discovered
            // names. Entries not on this model stay as they are.
            var merged = bundle.color_overrides != null
                ? new Dictionary<string, string>(bundle.color_overrides)
                : new Dictionary<string, string>();
            var changed = false;
            foreach (var descriptor in discovered)
            {
                if (string.IsNullOrEmpty(descriptor.RawName) || merged.ContainsKey(descriptor.RawName))
                {
                    continue; // already registered (admin value, or empty entry) — never overwrite
                }

                merged[descriptor.RawName] = "";
                changed = true;
            }

            if (!changed)
            {
                return;
            }

            var written = await _assetBundles.UpdateColorOverridesAsync(bundle, merged);
            if (!written.IsSuccess)
            {
                _logger.LogWarning($"[EquipItem] Failed to register colorables for bundle '{bundle.id}': {written.Error}");
            }
            else
            {
                _logger.Log($"[EquipItem] Registered {merged.Count} colorable(s) on bundle '{bundle.id}'.");
            }
        }
    }
}
