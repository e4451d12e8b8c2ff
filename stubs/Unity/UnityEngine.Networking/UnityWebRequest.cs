// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest and its handlers (Unity is not on this machine).
// Requests run on System.Net.Http.HttpClient (file:// URLs are read from disk); completion is delivered on the
// main thread by the frame loop (UnityEngine.StandIn.Player.Frame), as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private Dictionary<string, string> _responseHeaders;
        private UnityWebRequestAsyncOperation _operation;
        private long _downloaded;
        private long _length = -1;
        private volatile bool _aborted;
        private string _reason;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method)
            : this(uri.AbsoluteUri, method)
        {
        }

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public string url { get; set; }

        public string method { get; set; }

        // Seconds; 0 means no limit.
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public bool isDone { get; private set; }

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _downloaded);

        public float downloadProgress
        {
            get
            {
                if (isDone)
                {
                    return 1f;
                }
                long length = Interlocked.Read(ref _length);
                return length > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref _downloaded) / length) : 0f;
            }
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;

        public string GetResponseHeader(string name) =>
            _responseHeaders != null && _responseHeaders.TryGetValue(name, out string value) ? value : null;

        public Dictionary<string, string> GetResponseHeaders() =>
            _responseHeaders == null ? null : new Dictionary<string, string>(_responseHeaders, StringComparer.OrdinalIgnoreCase);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            }
            _operation = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0)
            {
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            Task.Run(RunAsync);
            return _operation;
        }

        public void Abort()
        {
            if (isDone)
            {
                return;
            }
            _aborted = true;
            _cancel.Cancel();
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        private async Task RunAsync()
        {
            Result outcome;
            string failure = null;
            long code = 0;
            try
            {
                Stream target = downloadHandler?.Open();
                try
                {
                    var uri = new Uri(url);
                    if (uri.IsFile)
                    {
                        await ReadFileAsync(uri.LocalPath, target);
                        code = 200;
                    }
                    else
                    {
                        code = await SendHttpAsync(uri, target);
                    }
                }
                finally
                {
                    target?.Dispose();
                }
                outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                failure = code >= 400 ? $"HTTP/1.1 {code} {_reason}" : null;
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                failure = _aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                failure = e is HttpRequestException || e is FileNotFoundException || e is DirectoryNotFoundException
                    ? "Cannot connect to destination host"
                    : e.Message;
            }
            Player.Post(() => Finish(outcome, failure, code));
        }

        private async Task<long> SendHttpAsync(Uri uri, Stream target)
        {
            using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (KeyValuePair<string, string> header in _requestHeaders)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using HttpResponseMessage response = await s_client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
            {
                headers[h.Key] = string.Join(", ", h.Value);
            }
            foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
            {
                headers[h.Key] = string.Join(", ", h.Value);
            }
            _responseHeaders = headers;
            _reason = response.ReasonPhrase;
            Interlocked.Exchange(ref _length, response.Content.Headers.ContentLength ?? -1);
            using Stream body = await response.Content.ReadAsStreamAsync(_cancel.Token);
            await CopyAsync(body, target);
            return (long)response.StatusCode;
        }

        private async Task ReadFileAsync(string path, Stream target)
        {
            using FileStream file = File.OpenRead(path);
            Interlocked.Exchange(ref _length, file.Length);
            await CopyAsync(file, target);
        }

        private async Task CopyAsync(Stream source, Stream target)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
            {
                if (target != null)
                {
                    await target.WriteAsync(buffer, 0, read, _cancel.Token);
                }
                Interlocked.Add(ref _downloaded, read);
            }
        }

        // Runs on the main thread.
        private void Finish(Result outcome, string failure, long code)
        {
            responseCode = code;
            if (outcome == Result.Success && downloadHandler != null && !downloadHandler.Complete())
            {
                outcome = Result.DataProcessingError;
                failure = downloadHandler.Error;
            }
            if (_aborted)
            {
                downloadHandler?.Aborted();
            }
            result = outcome;
            error = failure;
            isDone = true;
            _operation.Complete();
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest _request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => _request = request;

        public override float progress => _request.downloadProgress;
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;

        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);

        internal string Error { get; set; }

        // Where the body goes while it arrives (on a worker thread).
        internal abstract Stream Open();

        // On the main thread after a successful transfer; false is a data-processing error.
        internal virtual bool Complete() => true;

        internal virtual void Aborted()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private MemoryStream _buffer;

        // A MemoryStream still gives its bytes after the request has closed it.
        public override byte[] data => _buffer?.ToArray();

        internal override Stream Open() => _buffer = new MemoryStream();
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;

        public DownloadHandlerFile(string path) => _path = path;

        public bool removeFileOnAbort { get; set; }

        internal override Stream Open()
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(folder);
            return new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Aborted()
        {
            if (removeFileOnAbort && File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly DownloadHandlerBuffer _bytes = new DownloadHandlerBuffer();
        private readonly DownloadedTextureParams _params;
        private Texture2D _texture;

        public DownloadHandlerTexture(DownloadedTextureParams parameters) => _params = parameters;

        public override byte[] data => _bytes.data;

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?._texture;

        internal override Stream Open() => _bytes.Open();

        internal override bool Complete()
        {
            bool linear = (_params.flags & DownloadedTextureFlags.LinearColorSpace) != 0;
            bool mips = (_params.flags & DownloadedTextureFlags.MipmapChain) != 0;
            // This stub never reads the Readable flag or mipmapCount, while Unity applies both to
            // the texture it creates.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mips, linear);
            if (!texture.LoadImage(_bytes.data))
            {
                Error = "Failed to decode the downloaded image";
                return false;
            }
            _texture = texture;
            return true;
        }
    }

    public struct DownloadedTextureParams
    {
        public DownloadedTextureFlags flags { get; set; }

        public int mipmapCount { get; set; }
    }

    [Flags]
    public enum DownloadedTextureFlags : uint
    {
        Readable = 1,
        MipmapChain = 2,
        LinearColorSpace = 4
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }
}
