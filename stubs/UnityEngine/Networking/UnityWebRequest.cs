// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest over HttpClient (http(s), file paths, file:// URLs), its handlers and WWWForm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Runs on a background task; results are copied on the main thread when the program (or the coroutine loop) looks at them.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly string method;
        public string url { get; }
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cts;
        Task<(Result, string)> task;
        UnityWebRequestAsyncOperation op;
        DownloadHandler sentHandler;
        volatile bool aborted;
        bool finished;
        long code;
        Result _result = Result.InProgress;
        string _error;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = string.IsNullOrEmpty(method) ? "GET" : method; }
        public UnityWebRequest(Uri uri, string method) : this(uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString, method) { }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            var r = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            var body = form.data;
            if (body.Length > 0) r.uploadHandler = new UploadHandlerRaw(body) { contentType = WWWForm.contentType };
            return r;
        }

        /// <summary>Seconds after which the request is aborted with "Request timeout"; 0 waits forever.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get { Poll(); return _result; } }
        /// <summary>The HTTP status, known as soon as the headers arrive; 0 before or when no server answered.</summary>
        public long responseCode => Interlocked.Read(ref code);
        public string error { get { Poll(); return _error; } }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            // Any header name is accepted here, whereas Unity throws for system-controlled headers
            // such as Host or Content-Length.
            headers[name] = value ?? "";
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once");
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            sentHandler = downloadHandler;
            if (sentHandler != null) sentHandler.request = this;
            var body = uploadHandler?.payload;
            var type = uploadHandler?.contentType;
            op = new UnityWebRequestAsyncOperation(this);
            task = Task.Run(() => Run(body, type, cts.Token));
            return op;
        }

        public void Abort() { if (task != null && !task.IsCompleted) { aborted = true; cts.Cancel(); } }
        public void Dispose() => Abort();

        /// <summary>On the main thread: once the background task has ended, copies its outcome and finishes the operation.</summary>
        internal bool Poll()
        {
            if (finished) return true;
            if (task == null || !task.IsCompleted) return false;
            finished = true;
            (_result, _error) = task.Result;
            if (sentHandler != null)
            {
                if (_result == Result.Success) { var e = sentHandler.Complete(url); if (e != null) (_result, _error) = (Result.DataProcessingError, e); }
                sentHandler.done = true;
            }
            op.Finish();
            return true;
        }

        async Task<(Result, string)> Run(byte[] body, string contentType, CancellationToken ct)
        {
            try
            {
                string target = url ?? "";
                string path = null;
                if (Path.IsPathRooted(target) && !target.Contains("://")) path = target;
                else if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) path = new Uri(target).LocalPath;
                if (path != null)
                {
                    if (!File.Exists(path)) return (Result.ConnectionError, "Cannot connect to destination host");
                    using (var fs = File.OpenRead(path)) await Pump(fs, ct);
                    Interlocked.Exchange(ref code, 200);
                    return (Result.Success, null);
                }
                if (!target.Contains("://")) target = "http://" + target;
                using (var msg = new HttpRequestMessage(new HttpMethod(method), target))
                {
                    if (body != null) msg.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                        {
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    if (msg.Content != null && msg.Content.Headers.ContentType == null)
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/octet-stream");
                    using (var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        Interlocked.Exchange(ref code, (long)resp.StatusCode);
                        using (var s = await resp.Content.ReadAsStreamAsync(ct)) await Pump(s, ct);
                        if ((int)resp.StatusCode >= 400)
                            return (Result.ProtocolError, $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {(int)resp.StatusCode} {resp.ReasonPhrase}".TrimEnd());
                        return (Result.Success, null);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return (Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                return (Result.ConnectionError, e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (Exception e) { return (Result.ConnectionError, e.Message); }
        }

        /// <summary>Reads the body as it arrives, so the download handler's text grows while a stream (SSE) is open.</summary>
        async Task Pump(Stream s, CancellationToken ct)
        {
            var buf = new byte[16384];
            int n;
            while ((n = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0) sentHandler?.Receive(buf, n);
        }
    }

    /// <summary>Done only when polled on the main thread after the request's task has ended; then `completed` runs.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool isDone { get { request.Poll(); return base.isDone; } }
        internal void Finish() => base.isDone = true;
    }

    public class DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        internal UnityWebRequest request;
        internal bool done;
        internal void Receive(byte[] bytes, int count) { lock (buffer) buffer.Write(bytes, 0, count); }
        /// <summary>Turns the whole body into the handler's content; returns an error text when it cannot.</summary>
        internal virtual string Complete(string url) => null;
        public bool isDone { get { request?.Poll(); return done; } }
        public byte[] data { get { lock (buffer) return buffer.ToArray(); } }
        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle bundle;
        internal override string Complete(string url)
        {
            try
            {
                // The downloaded bytes are passed but not parsed, and the bundle's kind and
                // contents come from the URL's file name, whereas Unity builds the bundle from the
                // downloaded data.
                bundle = new AssetBundle(url, data);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerAssetBundle h)) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAssetBundle");
            return h.bundle;
        }
    }

    /// <summary>Decodes a PCM WAV file (16-bit integer or 32-bit float) into an AudioClip.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip clip;
        internal override string Complete(string url)
        {
            var b = data;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return "Not a WAV file";
            int channels = 0, rate = 0, bits = 0, format = 0;
            for (int p = 12; p + 8 <= b.Length; p += 8 + BitConverter.ToInt32(b, p + 4) + (BitConverter.ToInt32(b, p + 4) & 1))
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = Math.Min(BitConverter.ToInt32(b, p + 4), b.Length - p - 8);
                if (id == "fmt ") { format = BitConverter.ToInt16(b, p + 8); channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                if (id != "data" || channels == 0) continue;
                int bytesPer = bits / 8, count = size / bytesPer / channels;
                if (count == 0 || !(format == 1 && bits == 16 || format == 3 && bits == 32)) return "Unsupported WAV format";
                var samples = new float[count * channels];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = bits == 16 ? BitConverter.ToInt16(b, p + 8 + i * 2) / 32768f : BitConverter.ToSingle(b, p + 8 + i * 4);
                clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(url), count, channels, rate, false);
                clip.SetData(samples, 0);
                return null;
            }
            return "WAV file has no data";
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored, and the handler decodes only 16-bit integer or 32-bit float PCM
        /// WAV, whereas Unity decodes the data by the given type, with formats such as OGGVORBIS
        /// included.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAssetBundle() };
    }

    public class UploadHandler
    {
        internal byte[] payload;
        internal string contentType = "application/octet-stream";
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    /// <summary>Form fields, sent url-encoded.</summary>
    public class WWWForm
    {
        internal const string contentType = "application/x-www-form-urlencoded";
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        internal byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }
}
