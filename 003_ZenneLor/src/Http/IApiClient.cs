using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Http;

public interface IApiClient
{
    Task<Result<T>> GetAsync<T>(string path);

    /// <summary>Same, but with a token the caller already has - not read from storage.</summary>
    Task<Result<T>> GetAsync<T>(string path, string? bearerToken);

    Task<Result<T>> PostAsync<T>(string path, object body);

    /// <summary>PUT, for endpoints that speak it rather than POST.</summary>
    Task<Result<T>> PutAsync<T>(string path, object body);

    /// <summary>PATCH, for partial updates (title/description editing).</summary>
    Task<Result<T>> PatchAsync<T>(string path, object body);

    /// <summary>POST with a multipart/form-data body - for uploads (new player, new package, image upload).</summary>
    Task<Result<T>> PostFormAsync<T>(string path, Dictionary<string, string> fields);

    /// <summary>PATCH with a multipart/form-data body - for uploads that spell an edit as a PATCH (a player's image).</summary>
    Task<Result<T>> PatchFormAsync<T>(string path, Dictionary<string, string> fields);

    /// <summary>POST with a raw byte body - for binary uploads (exchange request image upload).</summary>
    Task<Result<T>> PostBinaryAsync<T>(string path, byte[] body, string contentType);

    /// <summary>POST with multipart/form-data fields plus one file part — for uploads the server expects as form files (server bundle upload: -F file=@…).</summary>
    Task<Result<T>> PostFormFileAsync<T>(
        string path,
        Dictionary<string, string> fields,
        string fileField,
        string fileName,
        byte[] file);

    Task<Result<T>> DeleteAsync<T>(string path);
}
