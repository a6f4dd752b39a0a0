// Stand-in for Google Sheets' CSV export (docs.google.com): a small HTTP server on 127.0.0.1 serving CSV files from a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GoogleSheets
{
    /// <summary>Serves GET /spreadsheets/d/{docId}/export?format=csv[&amp;gid={tabId}] from {folder}/{docId}/{tabId}.csv (tab "0" when none); 404 otherwise.</summary>
    public static class SheetsServer
    {
        static TcpListener s_listener;
        static string s_folder;

        /// <summary>Base URL while running ("http://127.0.0.1:port"), else null.</summary>
        public static string BaseUrl { get; private set; }

        /// <summary>Starts serving a folder on a free port and returns the base URL.</summary>
        public static string Start(string _folder)
        {
            Stop();
            s_folder = Path.GetFullPath(_folder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            s_listener = listener;
            // The stub serves plain HTTP on the loopback address only, while docs.google.com
            // serves the export over HTTPS.
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
            return BaseUrl;
        }

        /// <summary>Stops the server.</summary>
        public static void Stop()
        {
            s_listener?.Stop();
            s_listener = null;
            BaseUrl = null;
        }

        static void Serve(TcpClient _client)
        {
            try
            {
                using (_client)
                using (NetworkStream stream = _client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string file = request.Length > 1 && request[0] == "GET" ? FileFor(request[1]) : null;
                    bool found = file != null && File.Exists(file);
                    byte[] body = found ? File.ReadAllBytes(file)
                        : Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>Sheet not found</body></html>");
                    string head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: {(found ? "text/csv" : "text/html")}; charset=utf-8\r\n"
                        + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head));
                    stream.Write(body);
                }
            }
            catch (IOException)
            {
            }
        }

        static string FileFor(string _target)
        {
            Match match = Regex.Match(_target, @"^/spreadsheets/d/([\w-]+)/export\?(?=.*\bformat=csv\b)(?:.*(?<=[?&])gid=([\w-]+))?");
            if (!match.Success)
            {
                return null;
            }
            // With no gid, this stub always reads tab "0", while Google exports the document's
            // first sheet, whose gid need not be 0.
            string tab = match.Groups[2].Success ? match.Groups[2].Value : "0";
            return Path.Combine(s_folder, match.Groups[1].Value, tab + ".csv");
        }
    }
}
