// Engine stand-in: web requests. file:// reads the local file; http(s) goes through one shared
// HttpClient, with hosts mapped to other base addresses by the environment variable
// UNITY_WEB_HOSTS ("content.example=http://127.0.0.1:8642,other=..."). The transfer runs off the
// loop's thread; the request completes on it, at the start of the frame after it ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Host;

namespace UnityEngine.Networking {
    public class UnityWebRequestAsyncOperation : AsyncOperation {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest.downloadProgress;
    }

    public class UnityWebRequest : IDisposable {
        enum Result { InProgress, Success, ConnectionError, ProtocolError }
        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> running = new List<UnityWebRequest>();
        static UnityWebRequest() { Engine.BeforeUpdate += Poll; }

        readonly string m_Url;
        UnityWebRequestAsyncOperation op;
        CancellationTokenSource cts;
        volatile bool finished, aborted;
        Result m_Result;
        string m_Error;
        long received, contentLength = -1;

        /// <summary>In seconds; 0 waits for ever.</summary>
        public int timeout;
        public DownloadHandler downloadHandler { get; set; }
        public string url => m_Url;
        public bool isDone => op != null && op.isDone;
        public bool isNetworkError => isDone && m_Result == Result.ConnectionError;
        public bool isHttpError => isDone && m_Result == Result.ProtocolError;
        public string error => isDone ? m_Error : null;
        /// <summary>Bytes received over the content length (0 while that is unknown).</summary>
        public float downloadProgress => isDone ? 1f : contentLength > 0 ? Math.Min(1f, Interlocked.Read(ref received) / (float)contentLength) : 0f;

        internal UnityWebRequest(string url, DownloadHandler handler) { m_Url = url; downloadHandler = handler; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandlerBuffer());
        public static UnityWebRequest Get(Uri uri) => Get(uri.OriginalString);

        public UnityWebRequestAsyncOperation SendWebRequest() {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be changed");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            lock (running) running.Add(this);
            Task.Run(Transfer);
            return op;
        }
        public void Abort() {
            if (op == null || finished) return;
            aborted = true;
            cts.Cancel();
        }
        public void Dispose() {
            Abort();
            downloadHandler?.Dispose();
        }

        /// <summary>Completes the ended transfers on the loop's thread.</summary>
        static void Poll() {
            List<UnityWebRequest> done;
            lock (running) { done = running.FindAll(r => r.finished); running.RemoveAll(r => r.finished); }
            foreach (UnityWebRequest r in done) {
                try { r.op.Complete(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        async Task Transfer() {
            Stream s = null;
            HttpResponseMessage resp = null;
            try {
                string path = FilePath(m_Url);
                if (path != null) {
                    if (!File.Exists(path)) throw new IOException("Cannot connect to destination host");
                    s = File.OpenRead(path);
                    contentLength = s.Length;
                } else {
                    resp = await http.GetAsync(MapHost(m_Url), HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    contentLength = resp.Content.Headers.ContentLength ?? -1;
                    s = await resp.Content.ReadAsStreamAsync(cts.Token);
                }
                downloadHandler?.Open();
                var buf = new byte[81920];
                for (int n; (n = await s.ReadAsync(buf, cts.Token)) > 0;) {
                    downloadHandler?.Receive(buf, n);
                    Interlocked.Add(ref received, n);
                }
                if (resp != null && (int)resp.StatusCode >= 400) {
                    m_Result = Result.ProtocolError;
                    m_Error = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                } else m_Result = Result.Success;
            } catch (Exception ex) {
                m_Result = Result.ConnectionError;
                m_Error = aborted ? "Request aborted" : ex is OperationCanceledException ? "Request timeout"
                    : ex is HttpRequestException h && h.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host"
                    : ex is HttpRequestException h2 && h2.HttpRequestError == HttpRequestError.ConnectionError ? "Cannot connect to destination host"
                    : ex.Message;
            } finally {
                s?.Dispose();
                resp?.Dispose();
                try { downloadHandler?.Close(aborted); } catch (Exception ex) { Debug.LogException(ex); }
                finished = true;
            }
        }

        /// <summary>"file:///" + an absolute path names that path (also with more slashes, as
        /// "file:////abs/path" from a path that starts with one).</summary>
        static string FilePath(string url) =>
            url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? "/" + Uri.UnescapeDataString(url.Substring(5).TrimStart('/')) : null;

        static string MapHost(string url) {
            var u = new Uri(url);
            foreach (string pair in (Environment.GetEnvironmentVariable("UNITY_WEB_HOSTS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                int i = pair.IndexOf('=');
                if (i > 0 && string.Equals(pair.Substring(0, i).Trim(), u.Host, StringComparison.OrdinalIgnoreCase))
                    return pair.Substring(i + 1).Trim().TrimEnd('/') + u.PathAndQuery;
            }
            return url;
        }
    }

    /// <summary>Keeps the body's bytes as they arrive (on the transfer's thread).</summary>
    public class DownloadHandler : IDisposable {
        MemoryStream buffer;
        public byte[] data { get { lock (this) return buffer?.ToArray(); } }
        public string text { get { byte[] d = data; return d == null ? null : new StreamReader(new MemoryStream(d)).ReadToEnd(); } }
        internal virtual void Open() { lock (this) buffer = new MemoryStream(); }
        internal virtual void Receive(byte[] bytes, int count) { lock (this) buffer.Write(bytes, 0, count); }
        internal virtual void Close(bool aborted) { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the body to the file as it arrives; data and text stay null.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override void Open() => file = new FileStream(path, FileMode.Create, FileAccess.Write);
        internal override void Receive(byte[] bytes, int count) => file.Write(bytes, 0, count);
        internal override void Close(bool aborted) {
            file?.Dispose();
            if (aborted && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler {
        Texture2D m_Texture;
        public Texture2D texture {
            get {
                if (m_Texture == null && data != null) { m_Texture = new Texture2D(2, 2); m_Texture.LoadImage(data); }
                return m_Texture;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler {
        readonly string name;
        AudioClip m_Clip;
        internal DownloadHandlerAudioClip(string url) { name = Path.GetFileNameWithoutExtension(url); }
        /// <summary>Null when the data is not a WAV file the stand-in reads.</summary>
        public AudioClip audioClip => m_Clip ??= AudioClip.FromWav(data, name);
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler {
        AssetBundle m_Bundle;
        public AssetBundle assetBundle => m_Bundle ??= AssetBundle.FromBytes(data);
        public static AssetBundle GetContent(UnityWebRequest www) => ((DownloadHandlerAssetBundle)www.downloadHandler).assetBundle;
    }

    public static class UnityWebRequestTexture {
        public static UnityWebRequest GetTexture(Uri uri) => new UnityWebRequest(uri.OriginalString, new DownloadHandlerTexture());
    }
    public static class UnityWebRequestMultimedia {
        /// <summary>
        /// The audioType argument is ignored, and the body is always read as WAV when the clip is
        /// asked for. Unity decodes the body in the format that audioType names.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri));
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.OriginalString, audioType);
    }
    public static class UnityWebRequestAssetBundle {
        public static UnityWebRequest GetAssetBundle(Uri uri) => new UnityWebRequest(uri.OriginalString, new DownloadHandlerAssetBundle());
    }
}
