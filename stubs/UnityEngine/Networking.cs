// Stand-in for Unity's UnityEngine.Networking (Least Count runs without Unity): UnityWebRequest sent for real over HttpClient; plus an empty UnityEngine.SceneManagement.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Requests are really sent over HTTP. This scene always reports the name "Main", whereas Unity
    /// gives the loaded scene's own name.
    /// </summary>
    public struct Scene { public string name => "Main"; }
}

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        public string contentType { get; set; }
        public byte[] data => bytes;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { bytes = data; } }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        readonly HttpRequestMessage message;
        UnityWebRequestAsyncOperation op;

        public UnityWebRequest(string url, string method)
        {
            this.url = url; this.method = method;
            message = new HttpRequestMessage(new HttpMethod(method), url);
        }

        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 means none.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => op != null && op.isDone;
        /// <summary>
        /// Only 0 or 1 here, whereas Unity reports fractional progress while the body downloads.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;

        public void SetRequestHeader(string name, string value)
        {
            if (!message.Headers.TryAddWithoutValidation(name, value)) contentHeaders[name] = value;
        }
        readonly System.Collections.Generic.Dictionary<string, string> contentHeaders = new();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call returns the first operation, whereas Unity throws because the request
            // was already sent.
            if (op != null) return op;
            var content = new ByteArrayContent(uploadHandler?.bytes ?? Array.Empty<byte>());
            if (uploadHandler?.contentType != null) content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            foreach (var kv in contentHeaders) { content.Headers.Remove(kv.Key); content.Headers.TryAddWithoutValidation(kv.Key, kv.Value); }
            if (uploadHandler != null || contentHeaders.Count > 0) message.Content = content;
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.task = Send();
            return op;
        }

        async Task Send()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var resp = await client.SendAsync(message, cts.Token).ConfigureAwait(false);
                responseCode = (long)resp.StatusCode;
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (resp.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}"; }
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) { result = Result.ConnectionError; error = e.InnerException?.Message ?? e.Message; }
        }

        /// <summary>
        /// An empty body here, whereas Unity cancels an in-flight request.
        /// </summary>
        public void Abort() { }
        public void Dispose() { message.Dispose(); }
    }
}
