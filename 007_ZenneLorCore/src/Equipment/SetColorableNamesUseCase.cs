/*
 * Saves an item's colorable region names for an admin session. The bundle's color_overrides
 * dictionary is copied, the edits are applied over the copy, and the whole merged dictionary goes
 * to the repository in one update call. Checks run in a fixed order: admin first, then the bundle
 * id, then the edits. A failed write is logged as a warning with the repository's error, and a
 * success is logged.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Admin-only — persists the item's colorable region names. A read-modify-write:
    ///  the bundle's current dictionary merged with the edits, written in one repository call.
    ///  Emits an audit entry via the logger and returns a Result.</summary>
    public sealed class SetColorableNamesUseCase
    {
        private readonly IAssetBundleRepository _assetBundles;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SetColorableNamesUseCase(
            IAssetBundleRepository assetBundles,
            SessionStore session,
            ILogger logger)
        {
            _assetBundles = assetBundles;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(
            InventoryAssetBundleDto? bundle,
            System.Collections.Generic.IReadOnlyDictionary<string, string>? nameEdits)
        {
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (bundle == null || string.IsNullOrEmpty(bundle.id))
                return Result<bool>.Fail("This item has no saveable asset bundle.");

            // A null or empty edit set returns success with no repository write.
            if (nameEdits == null || nameEdits.Count == 0)
                return Result<bool>.Ok(true);

            // Read-modify-write: the current dictionary with every edit that has a key applied.
            var merged = bundle.color_overrides != null
                ? new System.Collections.Generic.Dictionary<string, string>(bundle.color_overrides)
                : new System.Collections.Generic.Dictionary<string, string>();
            // Edits replace existing keys and add new ones, and keys absent from the edits keep
            // their current names. For example, current {a: Red} with edits {a: Crimson, b: null}
            // gives {a: Crimson, b: ""}.
            foreach (var edit in nameEdits)
            {
                // Empty keys are skipped, so an edit set holding only such keys still writes the
                // unchanged current dictionary.
                if (string.IsNullOrEmpty(edit.Key)) continue;
                merged[edit.Key] = edit.Value ?? string.Empty;
            }

            var result = await _assetBundles.UpdateColorOverridesAsync(bundle, merged);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"SetColorableNames failed for bundle '{bundle.id}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            _logger.Log($"Saved colorable names to registry for bundle '{bundle.id}'.");
            return Result<bool>.Ok(true);
        }
    }
}
