// Stand-in of the Unity engine: UnityWebRequest over HttpClient, with Unity's result codes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] data; internal string contentType; }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] data = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;
        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }
        public override bool isDone => _task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string _url, _method;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        /// Seconds; 0 waits without limit.
        public int timeout;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest PostWwwForm(string url, string form) => new UnityWebRequest(url, "POST")
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form)) { contentType = "application/x-www-form-urlencoded" },
            downloadHandler = new DownloadHandlerBuffer(),
        };

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// Throws for a URL that cannot be sent, as Unity does; the request itself runs in the background.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!Uri.TryCreate(_url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new InvalidOperationException("Cannot send a request to " + _url);
            return new UnityWebRequestAsyncOperation(Task.Run(() => Send(uri)));
        }

        async Task Send(Uri uri)
        {
            using var message = new HttpRequestMessage(new HttpMethod(_method), uri);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            }
            foreach (var h in _headers)
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { if (message.Content != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value); }
                else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            try
            {
                using var response = await Http.SendAsync(message, cts.Token);
                var body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                if (downloadHandler != null) downloadHandler.data = body;
                responseCode = (long)response.StatusCode;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (OperationCanceledException) { error = "Request timeout"; result = Result.ConnectionError; }
            catch (HttpRequestException) { error = "Cannot connect to destination host"; result = Result.ConnectionError; }
        }

        /// <summary>
        /// Does nothing here and a send still underway keeps running, whereas Unity's Dispose
        /// releases the request and, by default, its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
