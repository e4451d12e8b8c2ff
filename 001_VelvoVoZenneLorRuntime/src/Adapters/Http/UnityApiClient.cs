/*
 * Sends the app's API calls through UnityWebRequest and turns each reply into a Result. Every
 * public verb ends in SendAsync, either directly, through SendJsonAsync (a serialized JSON body)
 * or through SendMultipartAsync (a hand-built form body). SendAsync sets the headers, starts the
 * request and returns a task that the request's completion event finishes with Read's verdict. The
 * base URL and install id are fixed at construction, while the access token and language are read
 * again for each request, so a refreshed token or a changed language applies to the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Http
{
    /// <summary>
    /// <see cref="IApiClient"/> over UnityWebRequest. Each request carries the stored access token
    /// (or the caller's own), the install id (X-Install-Id) and the current language (Accept-Language).
    /// A failure keeps the HTTP status and the error body's <c>detail</c>; no response at all has no
    /// status, which is how the app tells an unreachable server.
    /// </summary>
    public sealed class UnityApiClient : IApiClient
    {
        // A request is given up on after this (and counts as unreachable); uploads over a megabyte have no limit.
        private const int TimeoutSeconds = 30;
        private const int LargeUploadBytes = 1024 * 1024;

        private readonly string _baseUrl;
        private readonly ISessionTokenStore _tokens;
        private readonly string _installId;
        private readonly Func<string> _language;

        public UnityApiClient(string baseUrl, ISessionTokenStore tokens, string installId, Func<string> language)
        {
            // Paths are appended as they are and begin with a slash, as in /v1/auth/refresh, so
            // trailing slashes are dropped here: a base of "api/" and a path of "/v1/x" give
            // "api/v1/x", not "api//v1/x".
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _tokens = tokens;
            _installId = installId;
            _language = language;
        }

        /// <summary>
        /// The token is read from the store at call time; with no store or an empty token, the
        /// request goes out without an Authorization header.
        /// </summary>
        public Task<Result<T>> GetAsync<T>(string path) => SendAsync<T>("GET", path, null, null, _tokens?.AccessToken);

        public Task<Result<T>> GetAsync<T>(string path, string bearerToken) =>
            SendAsync<T>("GET", path, null, null, bearerToken);

        public Task<Result<T>> PostAsync<T>(string path, object body) => SendJsonAsync<T>("POST", path, body);

        public Task<Result<T>> PutAsync<T>(string path, object body) => SendJsonAsync<T>("PUT", path, body);

        public Task<Result<T>> PatchAsync<T>(string path, object body) => SendJsonAsync<T>("PATCH", path, body);

        public Task<Result<T>> PostFormAsync<T>(string path, Dictionary<string, string> fields) =>
            SendMultipartAsync<T>("POST", path, fields, null, null, null);

        public Task<Result<T>> PatchFormAsync<T>(string path, Dictionary<string, string> fields) =>
            SendMultipartAsync<T>("PATCH", path, fields, null, null, null);

        /// <summary>
        /// A null body becomes an empty array so that an upload handler, and with it the content
        /// type, is still attached.
        /// </summary>
        public Task<Result<T>> PostBinaryAsync<T>(string path, byte[] body, string contentType) =>
            SendAsync<T>("POST", path, body ?? Array.Empty<byte>(), contentType, _tokens?.AccessToken);

        public Task<Result<T>> PostFormFileAsync<T>(
            string path,
            Dictionary<string, string> fields,
            string fileField,
            string fileName,
            byte[] file)
        {
            // A null file becomes empty bytes, so this call always writes a file part, unlike
            // PostFormAsync, which passes null and writes none.
            return SendMultipartAsync<T>("POST", path, fields, fileField, fileName, file ?? Array.Empty<byte>());
        }

        public Task<Result<T>> DeleteAsync<T>(string path) => SendAsync<T>("DELETE", path, null, null, _tokens?.AccessToken);

        private Task<Result<T>> SendJsonAsync<T>(string method, string path, object body) =>
            SendAsync<T>(method, path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json",
                _tokens?.AccessToken);

        private Task<Result<T>> SendMultipartAsync<T>(string method, string path, Dictionary<string, string> fields,
            string fileField, string fileName, byte[] file)
        {
            // Each request gets a new random boundary; every part opens with --boundary, and the
            // body closes with --boundary--.
            string boundary = "zennelor-" + Guid.NewGuid().ToString("N");
            using (var stream = new MemoryStream())
            {
                foreach (var field in fields ?? new Dictionary<string, string>())
                {
                    Write(stream, $"--{boundary}\r\nContent-Disposition: form-data; name=\"{field.Key}\"\r\n\r\n{field.Value}\r\n");
                }
                if (file != null)
                {
                    // Quotes in the file name become %22 so that they cannot end the quoted
                    // filename early; a null name is sent as "file".
                    Write(stream, $"--{boundary}\r\nContent-Disposition: form-data; name=\"{fileField}\"; " +
                        $"filename=\"{(fileName ?? "file").Replace("\"", "%22")}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    stream.Write(file, 0, file.Length);
                    Write(stream, "\r\n");
                }
                Write(stream, $"--{boundary}--\r\n");
                // ToArray copies the bytes out before the using block disposes the stream.
                return SendAsync<T>(method, path, stream.ToArray(), "multipart/form-data; boundary=" + boundary,
                    _tokens?.AccessToken);
            }
        }

        private Task<Result<T>> SendAsync<T>(string method, string path, byte[] body, string contentType, string bearer)
        {
            var tcs = new TaskCompletionSource<Result<T>>();
            var request = new UnityWebRequest(_baseUrl + path, method) { downloadHandler = new DownloadHandlerBuffer() };
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(body) { contentType = contentType };
            }
            // Example: a 2,000,000-byte upload is over 1,048,576 bytes and gets a timeout of 0,
            // which UnityWebRequest treats as no limit. A 500,000-byte body, or a request with no
            // body, gets 30 seconds.
            request.timeout = body != null && body.Length > LargeUploadBytes ? 0 : TimeoutSeconds;
            request.SetRequestHeader("Accept", "application/json");
            if (!string.IsNullOrEmpty(bearer))
            {
                request.SetRequestHeader("Authorization", "Bearer " + bearer);
            }
            if (!string.IsNullOrEmpty(_installId))
            {
                request.SetRequestHeader("X-Install-Id", _installId);
            }
            string language = _language?.Invoke();
            if (!string.IsNullOrEmpty(language))
            {
                request.SetRequestHeader("Accept-Language", language);
            }

            // The returned task finishes only when this event fires; the request is disposed only
            // after Read, which still needs its download handler and response code.
            request.SendWebRequest().completed += _ =>
            {
                try
                {
                    tcs.SetResult(Read<T>(request, method, path));
                }
                finally
                {
                    request.Dispose();
                }
            };
            return tcs.Task;
        }

        private static Result<T> Read<T>(UnityWebRequest request, string method, string path)
        {
            // A connection error means no response arrived, so this failure carries no status,
            // which is how callers tell an unreachable server apart from an HTTP error.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                return Result<T>.Fail($"{method} {path}: no response ({request.error}).");
            }

            string text = request.downloadHandler?.text;
            int status = (int)request.responseCode;
            // Any other non-success, such as an error status, keeps the status code; its message
            // prefers the server's detail and falls back to Unity's error text.
            if (request.result != UnityWebRequest.Result.Success)
            {
                string detail = Detail(text);
                Debug.LogWarning($"[Api] {method} {path} -> {status}: {LogRedaction.Body(path, text)}");
                return Result<T>.Fail($"HTTP {status}: {detail ?? request.error}", status, detail);
            }

            try
            {
                // An empty or whitespace body, as from a 204 reply, succeeds with default(T): null
                // for reference types and zero for numbers.
                return Result<T>.Ok(string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text));
            }
            catch (JsonException e)
            {
                // The request itself succeeded, so this failure keeps the status, which lets a
                // caller tell a body mismatch from a missing response.
                return Result<T>.Fail($"{method} {path}: the response did not read as {typeof(T).Name}: {e.Message}", status);
            }
        }

        // The error body's "detail": a message, or a list of validation errors whose first "msg" is used.
        private static string Detail(string text)
        {
            try
            {
                // Examples: {"detail":"Email taken"} gives "Email taken", and
                // {"detail":[{"msg":"field required"}]} gives "field required". A top-level array
                // or a numeric detail gives null, and empty or non-JSON text throws into the catch
                // and also gives null.
                JToken detail = (JToken.Parse(text ?? "") as JObject)?["detail"];
                return detail?.Type == JTokenType.String ? (string)detail
                    : detail is JArray list && list.First is JObject first ? (string)first["msg"]
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
