// STAND-IN for the product's licensing server (the woo_sl_action API that
// Sellevan.LicencingServer.Client.LicencingServerClient posts its forms to). It is not the real
// server: it answers EVERY request with a refusal, a JSON array holding one entry with an error
// status and a message, so no key ever passes.
//
// Use: var server = LicenceServerStandIn.Start(port);   // HttpListener on http://127.0.0.1:<port>/ (0 picks a free port)
//      set SELLEVAN_LICENCE_SERVER_URL to server.Url before the driver is created (LicenceManager reads it);
//      server.Dispose() stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LicenceServer
{
    public sealed class LicenceServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        private LicenceServerStandIn(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public static LicenceServerStandIn Start(int port)
        {
            return new LicenceServerStandIn(port);
        }

        public int Port { get; }

        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>How many requests have been answered so far.</summary>
        public int RequestCount => _requests;

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                try { Refuse(context); }
                catch (Exception ex) { Console.WriteLine("[LicenceServer] " + ex.Message); }
            }
        }

        private void Refuse(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Dictionary<string, string> fields = Fields(body + "&" + context.Request.Url.Query.TrimStart('?'));
            string action, key, product;
            fields.TryGetValue("woo_sl_action", out action);
            fields.TryGetValue("licence_key", out key);
            fields.TryGetValue("product_unique_id", out product);

            string message = "Request '" + (action ?? "(none)") + "' for licence key '" + (key ?? "") + "' (product " + (product ?? "?") +
                ") refused: this stand-in licensing server accepts no key.";
            string json = JsonConvert.SerializeObject(new[] { new { status = "error", status_code = "e000", message = message } });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            Interlocked.Increment(ref _requests);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Reads a form or query string (a=1&amp;b=2) into its fields.</summary>
        private static Dictionary<string, string> Fields(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                fields[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : string.Empty;
            }
            return fields;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); }
            catch (ObjectDisposedException) { }
        }
    }
}
