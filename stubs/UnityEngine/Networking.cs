// A plain stand-in for Unity: web requests over a shared HttpClient, awaited by coroutines.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] _data; }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { _data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>What SendWebRequest returns; a coroutine that yields it waits until the request is done.</summary>
    public sealed class UnityWebRequestAsyncOperation : YieldInstruction
    {
        volatile bool _done;
        public bool isDone => _done;
        internal void Finish() => _done = true;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient _http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly string _url, _method;
        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits forever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// A second call starts another request in this stub, unlike Unity, which throws an
        /// InvalidOperationException once the request has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            _ = Send(op);
            return op;
        }

        async Task Send(UnityWebRequestAsyncOperation op)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler._data);
                foreach (var h in _headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using var resp = await _http.SendAsync(msg, cts.Token);
                responseCode = (long)resp.StatusCode;
                string body = await resp.Content.ReadAsStringAsync(cts.Token);
                if (downloadHandler != null) downloadHandler.text = body;
                result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!resp.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (HttpRequestException) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            op.Finish();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which releases the request and, by default,
        /// disposes its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
