// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest over HttpClient (and file://), with its handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// An HTTP request. SendWebRequest starts it on HttpClient; the engine loop waits for it before the next
    /// frame and then fills in the result on the main thread, so each answer lands on a fixed frame.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient s_Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        UnityWebRequestAsyncOperation m_Operation;

        public string url { get; set; }
        public string method { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }

        public bool isDone
        {
            get { return m_Operation != null && m_Operation.isDone; }
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Head(string uri)
        {
            return new UnityWebRequest(uri, "HEAD");
        }

        public void SetRequestHeader(string name, string value)
        {
            // No check is made on the name or on whether the request has been sent. The headers
            // are copied into the message as soon as SendWebRequest runs, so a header set
            // afterwards is silently ignored here, unlike Unity, which throws an
            // InvalidOperationException once the request has been sent.
            m_Headers[name] = value;
        }

        /// <summary>Starts the request; yield the returned operation to wait for it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            }
            m_Operation = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            var done = new Outcome();
            Task task = Run(done);
            EngineLoop.TrackRequest(task, () => Complete(done));
            return m_Operation;
        }

        sealed class Outcome
        {
            public long code;
            public byte[] body;
            public string error;
            public Result result;
        }

        async Task Run(Outcome o)
        {
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = new Uri(url).LocalPath;
                    if (!File.Exists(path))
                    {
                        o.result = Result.ConnectionError;
                        o.error = "Cannot connect to destination host";
                        return;
                    }
                    o.body = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                    o.code = 200;
                    o.result = Result.Success;
                    return;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(method), url))
                using (var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
                {
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                    }
                    foreach (var h in m_Headers)
                    {
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                        {
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    try
                    {
                        using (HttpResponseMessage resp = await s_Http.SendAsync(msg, cts.Token).ConfigureAwait(false))
                        {
                            o.code = (long)resp.StatusCode;
                            o.body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                            if (o.code >= 400)
                            {
                                o.result = Result.ProtocolError;
                                o.error = "HTTP/1.1 " + o.code + " " + resp.ReasonPhrase;
                            }
                            else
                            {
                                o.result = Result.Success;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        o.result = Result.ConnectionError;
                        o.error = "Request timeout";
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is InvalidOperationException)
            {
                o.result = Result.ConnectionError;
                o.error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
        }

        void Complete(Outcome o)
        {
            responseCode = o.code;
            error = o.error;
            result = o.result;
            if (downloadHandler != null && o.body != null)
            {
                string failure = downloadHandler.Receive(o.body);
                if (failure != null && result == Result.Success)
                {
                    result = Result.DataProcessingError;
                    error = failure;
                }
            }
            m_Operation.Finish();
        }

        /// <summary>
        /// This does nothing here, whereas Unity's Dispose releases the request's native resources
        /// and, by default, its handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The operation SendWebRequest returns; it is done when the answer has been read.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    /// <summary>Receives a response body.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        byte[] m_Data;

        public byte[] data
        {
            get { return m_Data; }
        }

        /// <summary>The body as UTF-8 text.</summary>
        public string text
        {
            get { return m_Data != null ? Encoding.UTF8.GetString(m_Data) : null; }
        }

        /// <summary>Keeps the body; returns an error message when it can't be turned into the handler's content.</summary>
        internal virtual string Receive(byte[] body)
        {
            m_Data = body;
            return null;
        }

        /// <summary>
        /// This is empty here, while Unity's Dispose frees the handler's native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Keeps the body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Decodes the body into a Texture2D.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            m_Texture = new Texture2D(2, 2);
            return m_Texture.LoadImage(body) ? null : "Failed to decode texture";
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerTexture)www.downloadHandler).m_Texture;
        }
    }

    /// <summary>Turns the body into an AudioClip (RIFF WAV headers are read; nothing is heard).</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Url;
        AudioClip m_Clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            // The audioType argument is ignored, and this stub reads only RIFF WAV headers,
            // whereas Unity decodes the body according to the given audio type.
            m_Url = url;
        }

        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            if (body.Length < 44 || Encoding.ASCII.GetString(body, 0, 4) != "RIFF" || Encoding.ASCII.GetString(body, 8, 4) != "WAVE")
            {
                return "Failed to decode audio: only WAV can be read by the stand-in";
            }
            int channels = BitConverter.ToInt16(body, 22);
            int frequency = BitConverter.ToInt32(body, 24);
            int bits = BitConverter.ToInt16(body, 34);
            int dataBytes = BitConverter.ToInt32(body, 40);
            int samples = channels > 0 && bits > 0 ? dataBytes / (channels * bits / 8) : 0;
            m_Clip = AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(m_Url).LocalPath), samples, Math.Max(1, channels), frequency, false);
            return null;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerAudioClip)www.downloadHandler).m_Clip;
        }
    }

    /// <summary>Sends a request body.</summary>
    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    /// <summary>Sends the given bytes.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>A GET whose body is decoded into a Texture2D.</summary>
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
        }

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            // The nonReadable argument is ignored and the texture is built as in the one-argument
            // overload, unlike Unity, where passing true leaves the texture without CPU-readable
            // pixel data.
            return GetTexture(uri);
        }
    }

    /// <summary>A GET whose body is turned into an AudioClip.</summary>
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
