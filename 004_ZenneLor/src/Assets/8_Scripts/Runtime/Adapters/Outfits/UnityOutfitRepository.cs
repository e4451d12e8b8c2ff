/*
 * Wraps the outfits endpoints of the platform API: create by POST, replace by PUT, upload a PNG
 * thumbnail, list all outfits, and delete one. SaveOutfitsAsync returns the server-assigned id,
 * and that id is what the update, thumbnail and delete calls put in their paths. Each method
 * checks its arguments first and returns a failed result without sending a request. Failed
 * responses pass on only their error text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// Unity-side <see cref="IOutfitRepository"/> and <see cref="IRemoteOutfitCatalog"/>
    /// — both draw on the one cloud-outfits surface, GET /v1/outfits. HTTP goes through
    /// <see cref="IApiClient"/>; this layer only adds the outfits-specific typing and
    /// envelope unwrapping.
    /// </summary>
    public sealed class UnityOutfitRepository : IOutfitRepository, IRemoteOutfitCatalog
    {
        /// <summary>
        /// Base path; item calls append /{id}, and thumbnails go to /image/{id}.
        /// </summary>
        private const string OutfitsPath = "/v1/outfits";

        private readonly IApiClient _apiClient;

        public UnityOutfitRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <inheritdoc />
        public async Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit)
        {
            var response = await _apiClient.PostAsync<OutfitIdResponseDto>(OutfitsPath, outfit);
            if (!response.IsSuccess)
            {
                return Result<string>.Fail(response.Error);
            }

            // A success response without an id still counts as failure, since the id is this
            // method's only result.
            if (response.Value == null || string.IsNullOrEmpty(response.Value.id))
            {
                return Result<string>.Fail("POST /v1/outfits returned no id.");
            }

            return Result<string>.Ok(response.Value.id);
        }

        /// <inheritdoc />
        public async Task<Result<bool>> UpdateOutfitsAsync(string outfitId, EquippableGroupDto outfit)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // The response body is ignored; only whether the request succeeded is checked.
            var response = await _apiClient.PutAsync<object>($"{OutfitsPath}/{outfitId}", outfit);
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        /// <inheritdoc />
        public async Task<Result<bool>> UploadThumbnailAsync(string outfitId, byte[] pngBytes)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // Null and zero-length arrays are both rejected. The bytes are not checked to be PNG;
            // they are only sent labeled as image/png.
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return Result<bool>.Fail("pngBytes is empty.");
            }

            var response = await _apiClient.PostBinaryAsync<object>(
                $"{OutfitsPath}/image/{outfitId}", pngBytes, "image/png");
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        /// <inheritdoc />
        public async Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync()
        {
            // The server's array is passed on as the list; nothing is filtered or sorted here.
            var response = await _apiClient.GetAsync<EquippableGroupDto[]>(OutfitsPath);
            if (!response.IsSuccess)
            {
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail(response.Error);
            }

            return Result<IReadOnlyList<EquippableGroupDto>>.Ok(response.Value);
        }

        /// <inheritdoc />
        public async Task<Result<bool>> DeleteAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // Like update, delete needs a non-empty id, and its response body is ignored.
            var response = await _apiClient.DeleteAsync<object>($"{OutfitsPath}/{outfitId}");
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }
    }
}
