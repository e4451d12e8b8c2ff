using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Http
{
    /// <summary>
    /// Wraps an <see cref="IApiClient"/>: a 401 on a request sent with the stored token refreshes the
    /// session once and, if that worked, sends the request once more; a request that found the server
    /// unreachable is reported. The refresh endpoint itself goes straight through, since the refresh
    /// callback calls it (a 401 there would wait on its own refresh).
    /// </summary>
    public sealed class SessionRefreshingApiClient : IApiClient
    {
        private const int Unauthorized = 401;
        private const string RefreshPath = "/v1/auth/refresh";

        private readonly IApiClient _inner;
        private readonly ISessionTokenStore _tokens;
        private readonly Func<Task<bool>> _refresh;
        private readonly Action _reportUnreachable;

        public SessionRefreshingApiClient(IApiClient inner, ISessionTokenStore tokens, Func<Task<bool>> refresh,
            Action reportUnreachable)
        {
            _inner = inner;
            _tokens = tokens;
            _refresh = refresh;
            _reportUnreachable = reportUnreachable;
        }

        public Task<Result<T>> GetAsync<T>(string path) => SendAsync(path, true, () => _inner.GetAsync<T>(path));

        // The caller's own token is not the session's, so a refresh would not change what is sent.
        public Task<Result<T>> GetAsync<T>(string path, string bearerToken) =>
            SendAsync(path, false, () => _inner.GetAsync<T>(path, bearerToken));

        public Task<Result<T>> PostAsync<T>(string path, object body) =>
            SendAsync(path, true, () => _inner.PostAsync<T>(path, body));

        public Task<Result<T>> PutAsync<T>(string path, object body) =>
            SendAsync(path, true, () => _inner.PutAsync<T>(path, body));

        public Task<Result<T>> PatchAsync<T>(string path, object body) =>
            SendAsync(path, true, () => _inner.PatchAsync<T>(path, body));

        public Task<Result<T>> PostFormAsync<T>(string path, Dictionary<string, string> fields) =>
            SendAsync(path, true, () => _inner.PostFormAsync<T>(path, fields));

        public Task<Result<T>> PatchFormAsync<T>(string path, Dictionary<string, string> fields) =>
            SendAsync(path, true, () => _inner.PatchFormAsync<T>(path, fields));

        public Task<Result<T>> PostBinaryAsync<T>(string path, byte[] body, string contentType) =>
            SendAsync(path, true, () => _inner.PostBinaryAsync<T>(path, body, contentType));

        public Task<Result<T>> PostFormFileAsync<T>(
            string path,
            Dictionary<string, string> fields,
            string fileField,
            string fileName,
            byte[] file)
        {
            return SendAsync(path, true, () => _inner.PostFormFileAsync<T>(path, fields, fileField, fileName, file));
        }

        public Task<Result<T>> DeleteAsync<T>(string path) => SendAsync(path, true, () => _inner.DeleteAsync<T>(path));

        private async Task<Result<T>> SendAsync<T>(string path, bool refreshable, Func<Task<Result<T>>> send)
        {
            if (string.Equals(path, RefreshPath, StringComparison.OrdinalIgnoreCase))
            {
                return await send();
            }

            string sentToken = _tokens.AccessToken;
            Result<T> result = await send();
            if (refreshable && result.StatusCode == Unauthorized)
            {
                // Another request may have refreshed meanwhile; then the new token is simply tried.
                bool renewed = !string.Equals(_tokens.AccessToken, sentToken, StringComparison.Ordinal)
                    || await _refresh();
                if (renewed)
                {
                    result = await send();
                }
            }

            if (!result.IsSuccess && ServerFailure.IsUnreachable(result.StatusCode))
            {
                _reportUnreachable?.Invoke();
            }
            return result;
        }
    }
}
