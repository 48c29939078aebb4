// Stand-in for UnityEngine.Networking: UnityWebRequest and its handlers, doing real HTTP through HttpClient (and file:// reads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] data) => ValidateCertificate(data);
        public void Dispose() { }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => GetData();
        public string text => GetText();
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        protected virtual byte[] GetData() => bytes;
        protected virtual string GetText() => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        internal virtual Stream OpenTarget() => new MemoryStream();
        internal virtual void Received(Stream target, UnityWebRequest request) => bytes = ((MemoryStream)target).ToArray();
        internal virtual void Aborted() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        /// <summary>
        /// Ignores the append flag, because OpenTarget always uses File.Create, which truncates an
        /// existing file. Unity appends to the existing file when append is true.
        /// </summary>
        public DownloadHandlerFile(string path, bool append) { this.path = path; }
        internal override Stream OpenTarget()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return File.Create(path);
        }
        internal override void Received(Stream target, UnityWebRequest request) { }
        internal override void Aborted() { if (removeFileOnAbort) try { File.Delete(path); } catch (IOException) { } }
        protected override byte[] GetData() => null;
        protected override string GetText() => null;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri;
        readonly AudioType type;
        AudioClip clip;
        /// <summary>
        /// Stores streamAudio and compressed but never reads them, and Received always decodes the
        /// whole downloaded buffer. In Unity, streamAudio lets the clip start playing while it is
        /// still downloading.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; type = audioType; }
        public AudioClip audioClip => clip;
        internal override void Received(Stream target, UnityWebRequest request)
        {
            base.Received(target, request);
            if (request.result != UnityWebRequest.Result.Success) return;
            var name = Path.GetFileNameWithoutExtension(new Uri(uri, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(uri).AbsolutePath : uri);
            clip = AudioClip.FromEncoded(name, bytes, type);
            if (clip == null) { error = "Failed to decode audio"; request.MarkDecodeError(error); }
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Stores this flag but never applies it in Received, so a request made through GetTexture
        /// with nonReadable true gets the same texture as a readable one. In Unity, the pixel data
        /// of such a texture is not accessible from script.
        /// </summary>
        readonly bool readable;
        Texture2D tex;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }
        public Texture2D texture => tex;
        internal override void Received(Stream target, UnityWebRequest request)
        {
            base.Received(target, request);
            if (request.result != UnityWebRequest.Result.Success) return;
            var t = new Texture2D(2, 2);
            if (t.LoadImage(bytes)) tex = t;
            else { error = "Failed to decode image"; request.MarkDecodeError(error); }
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.tex;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        static readonly HttpClient shared = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        long received;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }
        public UnityWebRequest(Uri uri) : this(uri.AbsoluteUri) { }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public int timeout { get; set; }
        /// <summary>
        /// Run never reads this limit, so redirects follow HttpClient's default handling of up to
        /// 50 hops. Unity enforces redirectLimit.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        /// <summary>
        /// Defaults to false and is never read. Unity defaults it to true and uses it to send an
        /// Expect: 100-continue header.
        /// </summary>
        public bool useHttpContinue { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => operation != null && operation.isDone;
        public bool isModifiable => operation == null;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        /// <summary>
        /// Upload and download progress report either nothing or everything: 0 until the request
        /// finishes, then the full body length or 1. Unity updates these values as bytes are
        /// transferred, so a progress bar driven by this stub jumps straight from 0 to 1.
        /// </summary>
        public ulong uploadedBytes => operation != null && operation.isDone ? (ulong)(uploadHandler?.data?.Length ?? 0) : 0;
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(form ?? "")) { contentType = "application/x-www-form-urlencoded" });
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cancel.Token;
            Task.Run(() => Run(token));
            return operation;
        }

        public void Abort()
        {
            if (operation == null || operation.isDone) return;
            aborted = true;
            try { cancel?.Cancel(); } catch (ObjectDisposedException) { }
        }

        volatile bool aborted;

        internal void MarkDecodeError(string message)
        {
            result = Result.DataProcessingError;
            error = message;
        }

        async Task Run(CancellationToken token)
        {
            long code = 0;
            Result outcome;
            string err = null;
            Dictionary<string, string> headers = null;
            Stream target = null;
            try
            {
                target = downloadHandler?.OpenTarget();
                if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var path = new Uri(url).LocalPath;
                    if (!File.Exists(path)) { outcome = Result.ConnectionError; err = "Cannot connect to destination host"; }
                    else
                    {
                        using (var fs = File.OpenRead(path)) await Copy(fs, target, token);
                        code = 200;
                        outcome = Result.Success;
                    }
                }
                else
                {
                    using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                    var body = uploadHandler?.data;
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (var h in requestHeaders)
                    {
                        if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                            message.Content.Headers.Remove(h.Key);
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    var client = shared;
                    HttpClient own = null;
                    if (certificateHandler != null)
                    {
                        var ch = certificateHandler;
                        var handler = new HttpClientHandler
                        {
                            ServerCertificateCustomValidationCallback = (m, cert, chain, errors) =>
                                errors == System.Net.Security.SslPolicyErrors.None || (cert != null && ch.Validate(cert.GetRawCertData())),
                        };
                        client = own = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                    }
                    try
                    {
                        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                        code = (long)response.StatusCode;
                        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        using (var stream = await response.Content.ReadAsStreamAsync(token)) await Copy(stream, target, token);
                        if (code >= 400) { outcome = Result.ProtocolError; err = $"HTTP/1.1 {code} {response.ReasonPhrase}"; }
                        else outcome = Result.Success;
                    }
                    finally { own?.Dispose(); }
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                err = aborted ? "Request aborted" : "Request timed out";
                code = 0;
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is InvalidOperationException || e is NotSupportedException)
            {
                outcome = Result.ConnectionError;
                code = 0;
                err = e.InnerException is System.Security.Authentication.AuthenticationException
                    ? "Unable to complete SSL connection: certificate rejected"
                    : e is UriFormatException || e is InvalidOperationException || e is NotSupportedException ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            target?.Flush();
            if (downloadHandler is DownloadHandlerFile) target?.Dispose();

            StubLoop.Post(() =>
            {
                responseCode = code;
                responseHeaders = headers;
                result = outcome;
                error = err;
                if (downloadHandler != null)
                {
                    if (outcome == Result.ConnectionError) downloadHandler.Aborted();
                    downloadHandler.Received(target, this);
                    downloadHandler.isDone = true;
                }
                target?.Dispose();
                operation.Finish();
            });
        }

        async Task Copy(Stream from, Stream to, CancellationToken token)
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                if (to != null) await to.WriteAsync(buffer, 0, n, token);
                Interlocked.Add(ref received, n);
            }
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
