/*
 * Sends partial edits of an asset bundle to the platform as a form-encoded PATCH on
 * /v1/assetbundles/{id}. Both update methods check the bundle first. Each then rebuilds the full
 * field set from the bundle as it was loaded and adds the one changed JSON field. They report only
 * success or failure and discard the bundle the server returns. The bundle passed in must already
 * carry correct flags, because every flag is written back exactly as it stands.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Inventory;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    /// <summary>
    /// Unity-side <see cref="IAssetBundleRepository"/> — talks to the platform API
    /// over HTTP via <see cref="IApiClient"/>.
    /// </summary>
    public sealed class UnityAssetBundleRepository : IAssetBundleRepository
    {
        private readonly IApiClient _apiClient;

        public UnityAssetBundleRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <inheritdoc/>
        public async Task<Result<bool>> UpdateColorOverridesAsync(
            InventoryAssetBundleDto bundle,
            IReadOnlyDictionary<string, string> colorOverrides)
        {
            // Both checks run before any request, so a missing bundle or id yields a failed result
            // without touching the network.
            if (bundle == null)
            {
                return Result<bool>.Fail("bundle is required.");
            }

            if (string.IsNullOrEmpty(bundle.id))
            {
                return Result<bool>.Fail("bundle.id is required.");
            }

            // Flags go through Bool so the form carries lowercase "true"/"false" rather than
            // bool.ToString()'s "True"/"False". colorOverrides is sent as a single JSON object
            // string, and a null dictionary serializes to the text null.
            var fields = new Dictionary<string, string>
            {
                ["id"] = bundle.id,
                ["active"] = Bool(bundle.active),
                ["is_mac"] = Bool(bundle.is_mac),
                ["is_win"] = Bool(bundle.is_win),
                ["is_urp"] = Bool(bundle.is_urp),
                ["is_builtin"] = Bool(bundle.is_builtin),
                ["apply_overrides"] = Bool(bundle.apply_overrides),
                ["color_overrides"] = JsonConvert.SerializeObject(colorOverrides)
            };

            // The server's PATCH is a full-overwrite endpoint: write back every
            // field the bundle already carries from GET so it isn't nulled out.
            if (!string.IsNullOrEmpty(bundle.bundle_id))
            {
                fields["bundle_id"] = bundle.bundle_id;
            }

            // The id goes into the path as it is. The response is typed as a bundle, but only its
            // success flag is read.
            var response = await _apiClient.PatchFormAsync<InventoryAssetBundleDto>(
                $"/v1/assetbundles/{bundle.id}", fields);
            if (!response.IsSuccess)
            {
                // Only the error text is carried over into the result; no status code is passed
                // along.
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        /// <inheritdoc/>
        public async Task<Result<bool>> UpdateDefaultPositionAsync(
            InventoryAssetBundleDto bundle,
            DefaultTransformDto defaultPosition)
        {
            if (bundle == null)
            {
                return Result<bool>.Fail("bundle is required.");
            }

            if (string.IsNullOrEmpty(bundle.id))
            {
                return Result<bool>.Fail("bundle.id is required.");
            }

            if (defaultPosition == null)
            {
                return Result<bool>.Fail("defaultPosition is required.");
            }

            // Same field set as the color update, with two differences: apply_overrides is always
            // sent as "true" whatever the bundle's own flag, and color_overrides is not sent.
            // defaultPosition is serialized to JSON.
            var fields = new Dictionary<string, string>
            {
                ["id"] = bundle.id,
                ["active"] = Bool(bundle.active),
                ["is_mac"] = Bool(bundle.is_mac),
                ["is_win"] = Bool(bundle.is_win),
                ["is_urp"] = Bool(bundle.is_urp),
                ["is_builtin"] = Bool(bundle.is_builtin),
                ["apply_overrides"] = "true",
                ["default_position"] = JsonConvert.SerializeObject(defaultPosition)
            };

            // The server's PATCH is a full-overwrite endpoint: write back every
            // field the bundle already carries from GET so it isn't nulled out.
            if (!string.IsNullOrEmpty(bundle.bundle_id))
            {
                fields["bundle_id"] = bundle.bundle_id;
            }

            var response = await _apiClient.PatchFormAsync<InventoryAssetBundleDto>(
                $"/v1/assetbundles/{bundle.id}", fields);
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Lowercase boolean text for form fields, e.g. true becomes "true" and false becomes
        /// "false".
        /// </summary>
        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
