using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Runtime.Adapters.PostEffects
{
    /// <summary>
    /// Unity adapter for <see cref="IPostFxRepository"/>. POSTs to the backend
    /// catalog's <c>/v1/postfx</c> and returns the server-assigned id on success.
    /// No local cache.
    /// </summary>
    public sealed class UnityPostFxRepository : IPostFxRepository
    {
        private const string PostFxPath = "/v1/postfx";

        private readonly IApiClient _apiClient;

        public UnityPostFxRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<Result<string>> SavePostFxAsync(PostFxSaveDto postFx)
        {
            var result = await _apiClient.PostAsync<PostFxIdResponse>(PostFxPath, postFx);
            if (!result.IsSuccess)
                return Result<string>.Fail(result.Error);
            if (result.Value == null || string.IsNullOrEmpty(result.Value.id))
                return Result<string>.Fail("POST /v1/postfx returned no id.");
            return Result<string>.Ok(result.Value.id);
        }

        // /v1/postfx returns just an id; a typed wire shape keeps the JSON parser happy.
        private sealed class PostFxIdResponse
        {
            public string id { get; init; }
        }
    }
}
