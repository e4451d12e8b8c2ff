/*
 * Maps asset-bundle DTOs onto form-field dictionaries, sends them through the injected API client
 * and turns each reply into a Result. The two updates PATCH the bundle by id, resending its flags
 * plus one JSON field. Upload POSTs a multipart form that carries the file, and deactivation
 * issues a DELETE. Each method checks its input first and returns a failed Result, with no request
 * made, when a required value is missing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Inventory;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    // HTTP adapter for the browser bundle endpoints (/v1/assetbundles). Multipart + JSON
    // transport lives in the shared ApiClient; this class owns form/field mapping only, and
    // deliberately does not touch the inventory-item endpoints.
    public sealed class UnityAssetBundleRepository : IAssetBundleRepository
    {
        readonly IApiClient _apiClient;

        public UnityAssetBundleRepository(IApiClient apiClient) => _apiClient = apiClient;

        /// <summary>
        /// Sends the bundle's flags as the DTO holds them, plus the overrides serialized to JSON.
        /// apply_overrides is passed through unchanged. For example, is_win true and
        /// apply_overrides false become "is_win"="true" and "apply_overrides"="false". A null
        /// dictionary serializes to the JSON text null rather than being rejected.
        /// </summary>
        public async Task<Result<bool>> UpdateColorOverridesAsync(InventoryAssetBundleDto bundle, IReadOnlyDictionary<string, string> colorOverrides)
        {
            if (bundle == null) return Result<bool>.Fail("bundle is required.");
            if (string.IsNullOrEmpty(bundle.id)) return Result<bool>.Fail("bundle.id is required.");

            var fields = new Dictionary<string, string>
            {
                { "id", bundle.id },
                { "active", Bool(bundle.active) },
                { "is_mac", Bool(bundle.is_mac) },
                { "is_win", Bool(bundle.is_win) },
                { "is_urp", Bool(bundle.is_urp) },
                { "is_builtin", Bool(bundle.is_builtin) },
                { "apply_overrides", Bool(bundle.apply_overrides) },
                { "color_overrides", JsonConvert.SerializeObject(colorOverrides) }
            };
            // bundle_id is added only when set, so an empty value leaves the field out of the form
            // instead of sending it blank.
            if (!string.IsNullOrEmpty(bundle.bundle_id)) fields["bundle_id"] = bundle.bundle_id;

            // The bundle id appears both in the path and as the id form field. The returned bundle
            // body is discarded, and only success or the error text is passed on.
            var response = await _apiClient.PatchFormAsync<InventoryAssetBundleDto>($"/v1/assetbundles/{bundle.id}", fields);
            return response.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(response.Error);
        }

        /// <summary>
        /// Same PATCH shape as the color update, but it carries default_position in place of
        /// color_overrides and forces overrides on.
        /// </summary>
        public async Task<Result<bool>> UpdateDefaultPositionAsync(InventoryAssetBundleDto bundle, DefaultTransformDto defaultPosition)
        {
            if (bundle == null) return Result<bool>.Fail("bundle is required.");
            if (string.IsNullOrEmpty(bundle.id)) return Result<bool>.Fail("bundle.id is required.");
            // Unlike the color update, a null payload is rejected here instead of being
            // serialized.
            if (defaultPosition == null) return Result<bool>.Fail("defaultPosition is required.");

            var fields = new Dictionary<string, string>
            {
                { "id", bundle.id },
                { "active", Bool(bundle.active) },
                { "is_mac", Bool(bundle.is_mac) },
                { "is_win", Bool(bundle.is_win) },
                { "is_urp", Bool(bundle.is_urp) },
                { "is_builtin", Bool(bundle.is_builtin) },
                // Unlike color overrides, saving a position deliberately switches overrides on.
                { "apply_overrides", "true" },
                { "default_position", JsonConvert.SerializeObject(defaultPosition) }
            };
            if (!string.IsNullOrEmpty(bundle.bundle_id)) fields["bundle_id"] = bundle.bundle_id;

            var response = await _apiClient.PatchFormAsync<InventoryAssetBundleDto>($"/v1/assetbundles/{bundle.id}", fields);
            return response.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(response.Error);
        }

        /// <summary>
        /// Returns the server's bundle DTO from the client's Result directly, not a bool. The bytes
        /// travel as the multipart part named bundle_file.
        /// </summary>
        public async Task<Result<InventoryAssetBundleDto>> UploadAsync(AssetBundleUploadDto upload)
        {
            if (upload == null || string.IsNullOrEmpty(upload.ItemId))
                return Result<InventoryAssetBundleDto>.Fail("An item is required.");
            // An empty byte array counts as missing, just as null does.
            if (upload.File == null || upload.File.Length == 0 || string.IsNullOrEmpty(upload.FileName))
                return Result<InventoryAssetBundleDto>.Fail("A bundle file is required.");

            var fields = new Dictionary<string, string>
            {
                { "item_id", upload.ItemId },
                { "is_mac", Bool(upload.IsMac) },
                { "is_win", Bool(upload.IsWin) },
                { "is_urp", Bool(upload.IsUrp) },
                { "is_builtin", Bool(upload.IsBuiltin) },
                // Overrides are always off on upload.
                { "apply_overrides", Bool(false) }
            };
            // Null overrides leave the field out entirely, whereas the update path always sends
            // color_overrides.
            if (upload.ColorOverrides != null)
                fields["color_overrides"] = JsonConvert.SerializeObject(upload.ColorOverrides);

            return await _apiClient.PostFormFileAsync<InventoryAssetBundleDto>("/v1/assetbundles", fields, "bundle_file", upload.FileName, upload.File);
        }

        /// <summary>
        /// Deactivation is an HTTP DELETE on the bundle's path. The response body is dropped, and
        /// success maps to true.
        /// </summary>
        public async Task<Result<bool>> DeactivateAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId)) return Result<bool>.Fail("bundleId is required.");

            var response = await _apiClient.DeleteAsync<InventoryAssetBundleDto>($"/v1/assetbundles/{bundleId}");
            return response.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(response.Error);
        }

        /// <summary>
        /// Produces lowercase "true"/"false" for form fields, where bool.ToString() would give
        /// "True"/"False".
        /// </summary>
        static string Bool(bool value) => value ? "true" : "false";
    }
}
