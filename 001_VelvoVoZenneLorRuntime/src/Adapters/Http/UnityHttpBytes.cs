using System.Threading.Tasks;
using UnityEngine.Networking;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Http
{
    /// <summary>
    /// A plain GET of an absolute URL (a presigned bundle link, an image) for its bytes. A failure keeps
    /// the HTTP status (a presigned link answers 403 once it has expired); no response has no status.
    /// </summary>
    public static class UnityHttpBytes
    {
        public static Task<Result<byte[]>> GetAsync(string url)
        {
            var tcs = new TaskCompletionSource<Result<byte[]>>();
            var request = UnityWebRequest.Get(url);
            request.SendWebRequest().completed += _ =>
            {
                try
                {
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        tcs.SetResult(Result<byte[]>.Ok(request.downloadHandler.data));
                        return;
                    }
                    int? status = request.result == UnityWebRequest.Result.ConnectionError
                        ? (int?)null
                        : (int)request.responseCode;
                    tcs.SetResult(Result<byte[]>.Fail($"HTTP {request.responseCode}: {request.error}", status));
                }
                finally
                {
                    request.Dispose();
                }
            };
            return tcs.Task;
        }
    }
}
