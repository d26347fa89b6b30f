// Stand-in for the Crestron processor's REST API (https://localhost/cws/api/...), which Pyng.Library
// calls. HTTPS on loopback with a self-signed certificate made at start (openssl), the API token
// read from the processor's SystemConfig.cfg at each login, rooms, scenes and any other collection
// from a JSON data file read at each request, scene recall, and 401 for an unknown session key.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs.ProcessorApi
{
    /// <summary>
    /// Serves a JSON REST API over HTTPS on loopback, one request per connection. Start first
    /// writes a random token into the system config file if it holds none, makes a self-signed
    /// certificate with the openssl tool, then begins accepting. Each connection gets its own task:
    /// a TLS 1.2 handshake, one request read, routed by Handle, and answered with Connection:
    /// close. Login checks the token, which is reread from the config file each time, and issues a
    /// session key. Every route after login needs a known key. Logout removes that key, and
    /// ExpireSessions clears all keys. The data file is reread for each request past the session
    /// check.
    /// </summary>
    public sealed class ProcessorApiServer : IDisposable
    {
        public const string DefaultSystemConfigPath = "/user/Data/Configuration/SystemConfig.cfg";
        private const string Version = "2.000";

        private readonly string _dataPath;
        private readonly string _systemConfigPath;
        private readonly ConcurrentDictionary<string, bool> _sessions = new ConcurrentDictionary<string, bool>();
        private TcpListener _listener;
        private X509Certificate2 _certificate;

        /// <param name="dataPath">The JSON data file: {"rooms":[...],"scenes":[...], ...}.</param>
        /// <param name="port">443 on a processor; tests may use another.</param>
        public ProcessorApiServer(string dataPath, int port = 443, string systemConfigPath = DefaultSystemConfigPath)
        {
            _dataPath = dataPath;
            Port = port;
            _systemConfigPath = systemConfigPath;
        }

        public int Port { get; private set; }

        /// <summary>The processor's token: the one in SystemConfig.cfg, written there first when it has none.</summary>
        public string Token
        {
            get
            {
                try { return (string)JObject.Parse(File.ReadAllText(_systemConfigPath))["WebApiToken"]; }
                catch (Exception) { return null; }
            }
        }

        public void Start()
        {
            if (string.IsNullOrEmpty(Token))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_systemConfigPath));
                File.WriteAllText(_systemConfigPath, new JObject { ["WebApiToken"] = Guid.NewGuid().ToString("N") }.ToString());
            }
            _certificate = MakeCertificate();
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        /// <summary>Forgets every session key, as a processor restart does.</summary>
        public void ExpireSessions()
        {
            _sessions.Clear();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    string method, path, body;
                    var headers = ReadRequest(ssl, out method, out path, out body);
                    int status;
                    string answer = Handle(method, path, headers, out status);
                    byte[] content = Encoding.UTF8.GetBytes(answer);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + ((HttpStatusCode)status) +
                        "\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head);
                    ssl.Write(content);
                    ssl.Flush();
                }
                catch (Exception) { }
            }
        }

        private string Handle(string method, string path, ILookup<string, string> headers, out int status)
        {
            status = 200;
            string route = path.Split('?')[0];
            if (!route.StartsWith("/cws/api/", StringComparison.OrdinalIgnoreCase)) return Error(out status, 404, null, "no such route");
            string[] parts = route.Substring("/cws/api/".Length).Trim('/').ToLowerInvariant().Split('/');

            if (method == "GET" && parts[0] == "login")
            {
                string token = headers["Crestron-RestAPI-AuthToken"].FirstOrDefault();
                if (string.IsNullOrEmpty(token) || token != Token) return Error(out status, 401, null, "the API token is not valid");
                string key = Guid.NewGuid().ToString("N");
                _sessions[key] = true;
                return new JObject { ["version"] = Version, ["AuthKey"] = key }.ToString();
            }
            string authKey = headers["Crestron-RestAPI-AuthKey"].FirstOrDefault();
            if (authKey == null || !_sessions.ContainsKey(authKey)) return Error(out status, 401, 5001, "the session is not valid");
            if (method == "GET" && parts[0] == "logout")
            {
                bool gone;
                _sessions.TryRemove(authKey, out gone);
                return new JObject { ["version"] = Version, ["status"] = "success" }.ToString();
            }

            JObject data = JObject.Parse(File.ReadAllText(_dataPath));
            int id;
            if (method == "POST" && parts.Length == 3 && parts[0] == "scenes" && parts[1] == "recall" && int.TryParse(parts[2], out id))
            {
                bool known = (data["scenes"] ?? new JArray()).Any(s => (int?)s["id"] == id);
                return new JObject
                {
                    ["version"] = Version,
                    ["status"] = known ? "success" : "failure",
                    ["errorMessage"] = known ? null : "scene " + id + " does not exist",
                }.ToString();
            }
            JArray items = data[parts[0]] as JArray;
            if (method != "GET" || items == null || parts.Length > 2) return Error(out status, 404, null, "no such route");
            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[1], out id)) return Error(out status, 404, null, "no such route");
                items = new JArray(items.Where(i => (int?)i["id"] == id));
            }
            return new JObject { ["version"] = Version, [parts[0]] = items }.ToString();
        }

        private static string Error(out int status, int code, int? errorSource, string message)
        {
            status = code;
            return new JObject { ["version"] = Version, ["errorSource"] = errorSource, ["errorMessage"] = message }.ToString();
        }

        private static ILookup<string, string> ReadRequest(Stream stream, out string method, out string path, out string body)
        {
            var buffer = new MemoryStream();
            int end;
            while ((end = IndexOfHeaderEnd(buffer)) < 0)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("the request ended early");
                buffer.WriteByte((byte)b);
            }
            string[] lines = Encoding.ASCII.GetString(buffer.ToArray(), 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            method = first[0].ToUpperInvariant();
            path = first[1];
            ILookup<string, string> headers = lines.Skip(1).Where(l => l.Contains(':'))
                .ToLookup(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            int length;
            int.TryParse(headers["Content-Length"].FirstOrDefault(), out length);
            var content = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(content, read, length - read);
                if (n <= 0) break;
                read += n;
            }
            body = Encoding.UTF8.GetString(content);
            return headers;
        }

        private static int IndexOfHeaderEnd(MemoryStream buffer)
        {
            byte[] b = buffer.GetBuffer();
            long n = buffer.Length;
            return n >= 4 && b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n' ? (int)n - 4 : -1;
        }

        /// <summary>A self-signed certificate for localhost, made with openssl.</summary>
        private static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "processor-api-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string pfx = Path.Combine(dir, "cert.pfx");
                OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 365 -subj /CN=localhost");
                OpenSsl(dir, "pkcs12 -export -out cert.pfx -inkey key.pem -in cert.pem -passout pass:stand-in -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                return new X509Certificate2(pfx, "stand-in", X509KeyStorageFlags.Exportable);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static void OpenSsl(string dir, string arguments)
        {
            var info = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + " failed: " + error);
            }
        }

        public void Dispose()
        {
            if (_listener != null) _listener.Stop();
        }
    }
}
