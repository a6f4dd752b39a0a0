// Stand-in for Unity's WWW and UnityWebRequest (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    /// <summary>A download running in the background: file:// URLs are read from disk, http(s) through HttpClient.</summary>
    internal sealed class Download
    {
        static readonly HttpClient s_http = new HttpClient();
        volatile bool m_done;
        long m_read, m_total = -1;

        public byte[] bytes;
        public string error;
        public long status;
        public bool done => m_done;
        public float progress => m_done ? 1f : m_total > 0 ? (float)m_read / m_total : 0f;

        public Download(string _url, Action<Download> _onDone)
        {
            Task.Run(async () =>
            {
                try
                {
                    Uri uri = new Uri(WWW.Redirect(_url));
                    Stream src;
                    if (uri.IsFile)
                    {
                        src = File.OpenRead(uri.LocalPath);
                        m_total = src.Length;
                        status = 200;
                    }
                    else
                    {
                        HttpResponseMessage resp = await s_http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                        status = (long)resp.StatusCode;
                        m_total = resp.Content.Headers.ContentLength ?? -1;
                        error = resp.IsSuccessStatusCode ? null : $"HTTP/1.1 {status} {resp.ReasonPhrase}";
                        src = await resp.Content.ReadAsStreamAsync();
                    }
                    using (src)
                    {
                        MemoryStream ms = new MemoryStream();
                        byte[] buf = new byte[65536];
                        for (int n; (n = await src.ReadAsync(buf, 0, buf.Length)) > 0; m_read += n)
                        {
                            ms.Write(buf, 0, n);
                        }
                        bytes = ms.ToArray();
                    }
                }
                catch (Exception e)
                {
                    error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot resolve destination host or file not found" : e.Message;
                    bytes = bytes ?? new byte[0];
                }
                m_done = true;
                _onDone?.Invoke(this);
            });
        }
    }

    /// <summary>A simple web (or file://) download; yield it to wait for the result.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        /// <summary>Hosts served elsewhere: "docs.google.com" -> "http://127.0.0.1:PORT" (path and query are kept).</summary>
        public static Dictionary<string, string> HostOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        readonly Download m_download;

        /// <summary>Starts downloading the URL.</summary>
        public WWW(string _url)
        {
            url = _url;
            m_download = new Download(_url, null);
        }

        internal static string Redirect(string _url)
        {
            if (Uri.TryCreate(_url, UriKind.Absolute, out Uri u) && !u.IsFile)
            {
                lock (HostOverrides)
                {
                    if (HostOverrides.TryGetValue(u.Host, out string to))
                    {
                        return to.TrimEnd('/') + u.PathAndQuery;
                    }
                }
            }
            return _url;
        }

        /// <summary>The requested URL.</summary>
        public string url { get; }
        /// <summary>Whether the download finished.</summary>
        public bool isDone => m_download.done;
        /// <summary>0..1.</summary>
        public float progress => m_download.progress;
        /// <summary>Error text, null on success.</summary>
        public string error => isDone ? m_download.error : null;
        /// <summary>The body (empty until done).</summary>
        public byte[] bytes => isDone ? m_download.bytes : new byte[0];
        /// <summary>The body as UTF-8 text.</summary>
        public string text => Encoding.UTF8.GetString(bytes);
        /// <summary>Waits while the download runs.</summary>
        public override bool keepWaiting => !isDone;

        /// <summary>Releases the request.</summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The body of a finished request.</summary>
    public class DownloadHandler
    {
        internal Download m_source;

        /// <summary>Body bytes (empty until done).</summary>
        public byte[] data => m_source != null && m_source.done ? m_source.bytes : new byte[0];
        /// <summary>Body as UTF-8 text.</summary>
        public string text => Encoding.UTF8.GetString(data);
    }

    /// <summary>The yieldable operation of a sent request.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        /// <summary>The request.</summary>
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>A web (or file://) request.</summary>
    public class UnityWebRequest : IDisposable
    {
        Download m_download;

        /// <summary>A GET request for the URL.</summary>
        public static UnityWebRequest Get(string _uri) => new UnityWebRequest { url = _uri };

        /// <summary>The URL.</summary>
        public string url { get; set; }
        /// <summary>The response body.</summary>
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        /// <summary>0..1 of the body received.</summary>
        public float downloadProgress => m_download?.progress ?? 0f;
        /// <summary>Whether it finished.</summary>
        public bool isDone => m_download != null && m_download.done;
        /// <summary>Error text, null on success.</summary>
        public string error => isDone ? m_download.error : null;

        /// <summary>Starts the request; yield the result to wait for it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_download = new Download(url, _d => op.Complete());
            downloadHandler.m_source = m_download;
            return op;
        }

        /// <summary>Releases the request.</summary>
        public void Dispose() { }
    }
}
