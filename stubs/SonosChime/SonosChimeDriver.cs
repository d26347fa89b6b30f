// Stand-in for the SELLEVAN Sonos Chime driver, another driver on the processor, as SonosChimeClient
// reaches it at http://127.0.0.1:<CWS port>/cws/LCDSONOS/play. It registers on the CWS server
// stand-in (HttpCwsServer, port CWS_PORT). GET play lists the presets of a JSON data file (read at
// each request); POST play/{id} answers success for an enabled preset and a failure status with
// the reason otherwise. It plays no sound: Played records what it was asked to play.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json.Linq;

namespace Stubs.SonosChime
{
    public sealed class SonosChimeDriver : IDisposable
    {
        private readonly string _dataPath;
        private readonly HttpCwsServer _server = new HttpCwsServer("LCDSONOS");

        /// <summary>Preset ids played, in order.</summary>
        public readonly ConcurrentQueue<int> Played = new ConcurrentQueue<int>();

        /// <param name="dataPath">The presets: {"chimes":[{"Id":1,"Name":..,"SelectedChime":..,"Enabled":true}, ...]}.</param>
        public SonosChimeDriver(string dataPath)
        {
            _dataPath = dataPath;
            _server.AddRoute(new HttpCwsRoute("play"));
            _server.AddRoute(new HttpCwsRoute("play/{id}"));
            _server.ReceivedRequestEvent += OnRequest;
        }

        public void Start()
        {
            _server.Register();
        }

        private void OnRequest(object sender, HttpCwsRequestEventArgs e)
        {
            HttpCwsResponse response = e.Context.Response;
            string[] parts = e.Context.Request.Path.Trim('/').Split('/');
            JObject data = JObject.Parse(File.ReadAllText(_dataPath));
            response.ContentType = "application/json";
            if (e.Context.Request.HttpMethod == "GET" && parts.Length == 2)
            {
                response.Write(data.ToString(), false);
                return;
            }
            int id;
            if (e.Context.Request.HttpMethod != "POST" || parts.Length != 3 || !int.TryParse(parts[2], out id))
            {
                response.StatusCode = 405;
                return;
            }
            JToken preset = data["chimes"].FirstOrDefault(c => (int?)c["Id"] == id);
            string refusal = preset == null ? "there is no preset " + id
                : !(bool)preset["Enabled"] ? "preset " + id + " is disabled" : null;
            if (refusal == null) Played.Enqueue(id);
            response.Write(new JObject
            {
                ["status"] = refusal == null ? "success" : "failure",
                ["data"] = refusal ?? "playing " + preset["Name"],
            }.ToString(), false);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
