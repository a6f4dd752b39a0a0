// Stand-in for Unity's WWW and UnityWebRequest (the real ones ship with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>A download running in the background: file:// URLs are read from disk, http(s) through HttpClient.</summary>
    internal sealed class Download
    {
        static readonly HttpClient s_http = new HttpClient();
        long m_read, m_total = -1;

        public byte[] bytes;
        public volatile bool done;
        public float progress => done ? 1f : m_total > 0 ? (float)m_read / m_total : 0f;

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
                    }
                    else
                    {
                        HttpResponseMessage resp = await s_http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                        m_total = resp.Content.Headers.ContentLength ?? -1;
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
                catch (Exception)
                {
                    bytes = bytes ?? new byte[0];
                }
                done = true;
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
        public WWW(string _url) { m_download = new Download(_url, null); }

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

        /// <summary>The body as UTF-8 text (empty until done).</summary>
        public string text => m_download.done ? Encoding.UTF8.GetString(m_download.bytes) : "";
        /// <summary>Waits while the download runs.</summary>
        public override bool keepWaiting => !m_download.done;

        /// <summary>Releases the request.</summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>A web (or file://) request.</summary>
    public class UnityWebRequest : IDisposable
    {
        Download m_download;

        /// <summary>A GET request for the URL.</summary>
        public static UnityWebRequest Get(string _uri) => new UnityWebRequest { url = _uri };

        /// <summary>The URL.</summary>
        public string url { get; set; }
        /// <summary>0..1 of the body received.</summary>
        public float downloadProgress => m_download?.progress ?? 0f;

        /// <summary>Starts the request; yield the result to wait for it.</summary>
        public AsyncOperation SendWebRequest()
        {
            AsyncOperation op = new AsyncOperation();
            m_download = new Download(url, _d => op.Complete());
            return op;
        }

        /// <summary>Releases the request.</summary>
        public void Dispose() { }
    }
}
