// Stand-in for UnityEngine.Networking (UnityWebRequest, UploadHandlerRaw, DownloadHandlerBuffer): a real HTTP
// request through System.Net.Http, finished on the engine's main thread as Unity finishes it in its player loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP request and its response.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private const string FormContentType = "application/x-www-form-urlencoded";
        private static readonly HttpClient client = new HttpClient();

        private readonly string url;
        private readonly HttpMethod method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private string defaultContentType;
        private bool sent;

        private UnityWebRequest(string url, HttpMethod method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        /// <summary>A POST of a URL-encoded form, with a buffer for the answer.</summary>
        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            var request = new UnityWebRequest(uri, HttpMethod.Post) { downloadHandler = new DownloadHandlerBuffer() };
            if (!string.IsNullOrEmpty(form))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form));
            }
            request.defaultContentType = FormContentType;
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            // No check is made on the name or value, unlike Unity, which throws ArgumentException
            // for a null or empty header name.
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be changed.");
            }
            headers[name] = value;
        }

        /// <summary>Starts the request; the operation is done on the main thread in a later frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent.");
            }
            sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            _ = SendAsync(operation);
            return operation;
        }

        private async Task SendAsync(UnityWebRequestAsyncOperation operation)
        {
            Result outcome;
            string failure = null;
            long code = 0;
            byte[] body = null;
            try
            {
                using var message = new HttpRequestMessage(method, url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (var header in headers)
                {
                    if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (message.Content != null && message.Content.Headers.ContentType == null)
                {
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(defaultContentType);
                }

                using var response = await client.SendAsync(message, abort.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync(abort.Token).ConfigureAwait(false);
                // IsSuccessStatusCode covers only codes 200 to 299. A 3xx response that HttpClient
                // does not follow therefore counts as ProtocolError here, unlike Unity, which
                // reports ProtocolError only for codes of 400 and up.
                if (response.IsSuccessStatusCode)
                {
                    outcome = Result.Success;
                }
                else
                {
                    outcome = Result.ProtocolError;
                    failure = $"HTTP/{response.Version} {code} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                failure = e.Message;
            }

            EngineHost.Post(() =>
            {
                responseCode = code;
                error = failure;
                result = outcome;
                downloadHandler?.Receive(body);
                operation.Finish();
            });
        }

        /// <summary>Aborts a request still running and releases its handlers.</summary>
        public void Dispose()
        {
            abort.Cancel();
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
            // The download handler is always disposed. Unity skips that when
            // disposeDownloadHandlerOnDispose is false, a property this stub does not have.
            downloadHandler?.Dispose();
        }
    }

    /// <summary>A sent request; done, and its completed event raised, on the main thread.</summary>
    public class UnityWebRequestAsyncOperation
    {
        private readonly object gate = new object();
        private Action<UnityWebRequestAsyncOperation> onCompleted;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
        public bool isDone { get; private set; }

        /// <summary>Raised once when done; a handler added after that is called at once.</summary>
        public event Action<UnityWebRequestAsyncOperation> completed
        {
            add
            {
                lock (gate)
                {
                    if (!isDone)
                    {
                        onCompleted += value;
                        return;
                    }
                }
                value?.Invoke(this);
            }
            remove
            {
                lock (gate)
                {
                    onCompleted -= value;
                }
            }
        }

        internal void Finish()
        {
            Action<UnityWebRequestAsyncOperation> handlers;
            lock (gate)
            {
                isDone = true;
                handlers = onCompleted;
                onCompleted = null;
            }
            handlers?.Invoke(this);
        }
    }

    /// <summary>What is sent as the request body.</summary>
    public abstract class UploadHandler : IDisposable
    {
        internal abstract byte[] data { get; }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>A body sent as the bytes given.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        private readonly byte[] bytes;

        public UploadHandlerRaw(byte[] data)
        {
            bytes = data ?? Array.Empty<byte>();
        }

        internal override byte[] data => bytes;
    }

    /// <summary>Where the response body goes.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        /// <summary>The body as UTF-8 text.</summary>
        public abstract string text { get; }

        internal abstract void Receive(byte[] body);

        public virtual void Dispose()
        {
        }
    }

    /// <summary>Keeps the whole response body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler
    {
        private byte[] body;

        public override string text => body == null ? null : Encoding.UTF8.GetString(body);

        internal override void Receive(byte[] data)
        {
            body = data;
        }
    }
}
