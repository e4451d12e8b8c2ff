/*
 * Maps outfit storage onto REST calls under one base path through the injected API client, serving
 * as both the repository and the remote catalog. Each method that takes an id or image bytes
 * checks them first and returns a failed result, without sending a request, when they are missing.
 * A failed request passes on the client's own error. Otherwise the response becomes a plain
 * result: the new id, true, or the list of outfits.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// <see cref="IOutfitRepository"/> backed by the REST API via IApiClient.
    /// </summary>
    public sealed class UnityOutfitRepository : IOutfitRepository, IRemoteOutfitCatalog
    {
        private const string OutfitsPath = "/v1/outfits";

        private readonly IApiClient _apiClient;

        public UnityOutfitRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit)
        {
            Result<OutfitIdResponseDto> response = await _apiClient.PostAsync<OutfitIdResponseDto>(OutfitsPath, outfit);
            if (!response.IsSuccess)
            {
                return Result<string>.Fail(response.Error);
            }

            // A successful POST without an id still counts as a failure, because that id is the
            // only value this method returns.
            if (response.Value == null || string.IsNullOrEmpty(response.Value.id))
            {
                return Result<string>.Fail("POST /v1/outfits returned no id.");
            }

            return Result<string>.Ok(response.Value.id);
        }

        public async Task<Result<bool>> UpdateOutfitsAsync(string outfitId, EquippableGroupDto outfit)
        {
            // An empty id is refused here; otherwise the path would be the bare collection path
            // with a trailing slash.
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // For id "abc" the target is "/v1/outfits/abc".
            string path = OutfitsPath + "/" + outfitId;
            // The response body is not used; any success becomes true.
            Result<object> response = await _apiClient.PutAsync<object>(path, outfit);
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        public async Task<Result<bool>> UploadThumbnailAsync(string outfitId, byte[] pngBytes)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // Null or zero-length bytes are refused before any upload is attempted.
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return Result<bool>.Fail("pngBytes is empty.");
            }

            // Thumbnails go to a separate route: for id "abc" that is "/v1/outfits/image/abc",
            // sent with the image/png content type.
            string path = OutfitsPath + "/image/" + outfitId;
            Result<object> response = await _apiClient.PostBinaryAsync<object>(path, pngBytes, "image/png");
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }

        public async Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync()
        {
            Result<EquippableGroupDto[]> response = await _apiClient.GetAsync<EquippableGroupDto[]>(OutfitsPath);
            if (!response.IsSuccess)
            {
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail(response.Error);
            }

            // The array from the response is handed on as the list itself.
            return Result<IReadOnlyList<EquippableGroupDto>>.Ok(response.Value);
        }

        public async Task<Result<bool>> DeleteAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            // Same per-id path as the update, so for "abc" the DELETE goes to "/v1/outfits/abc".
            string path = OutfitsPath + "/" + outfitId;
            Result<object> response = await _apiClient.DeleteAsync<object>(path);
            if (!response.IsSuccess)
            {
                return Result<bool>.Fail(response.Error);
            }

            return Result<bool>.Ok(true);
        }
    }
}
