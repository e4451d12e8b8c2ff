/*
 * Declares an asynchronous HTTP client in which every call takes a path and returns a typed
 * Result. Request bodies go as objects, form fields, or raw bytes with a content type. One GET
 * overload also carries a bearer token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Http
{
    public interface IApiClient
    {
        Task<Result<T>> GetAsync<T>(string path);
        Task<Result<T>> GetAsync<T>(string path, string bearerToken);
        Task<Result<T>> PostAsync<T>(string path, object body);

        /// Full-object PUT — a full-resource update by id, not PATCH.
        Task<Result<T>> PutAsync<T>(string path, object body);
        Task<Result<T>> PatchAsync<T>(string path, object body);
        Task<Result<T>> PostFormAsync<T>(string path, Dictionary<string, string> fields);
        Task<Result<T>> PatchFormAsync<T>(string path, Dictionary<string, string> fields);
        Task<Result<T>> PostBinaryAsync<T>(string path, byte[] body, string contentType);
        Task<Result<T>> DeleteAsync<T>(string path);
    }
}
