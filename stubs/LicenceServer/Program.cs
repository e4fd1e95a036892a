// Stands in for the licence server, which is not here, and always refuses. It holds no accounts
// and has issued no tokens, so every sign-in and every token is refused; it signs nothing.
// Start: mono stubs/LicenceServer/bin/Debug/net48/LicenceServer.exe [port]   (8765 when none)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LicenceServer {
    public static class Program {
        private static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            Start(port);
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + port + " -- it refuses every request.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 and answers requests until the listener is stopped.</summary>
        public static HttpListener Start(int port) {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Task.Run(delegate {
                while (true) {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch { return; }
                    Answer(c);
                }
            });
            return l;
        }

        private static void Answer(HttpListenerContext c) {
            string login = null, code;
            try {
                using (var r = new StreamReader(c.Request.InputStream))
                    login = JsonDocument.Parse(r.ReadToEnd()).RootElement.GetProperty("login").GetString();
            } catch { }
            switch (c.Request.HttpMethod == "POST" ? c.Request.Url.AbsolutePath : "") {
                case "/api/plugin/v1/activate":
                case "/api/plugin/v1/trial": code = "BAD_LOGIN"; break;
                case "/api/plugin/v1/refresh":
                case "/api/plugin/v1/deactivate":
                case "/api/plugin/v1/download": code = "BAD_TOKEN"; break;
                default: c.Response.StatusCode = 404; c.Response.Close(); return;
            }
            string message = code == "BAD_LOGIN"
                ? "No account for " + login + " on this stand-in licence server."
                : "This stand-in licence server has issued no tokens.";
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object> {
                { "ok", false }, { "code", code }, { "message", message }
            }));
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
