// Runs the processor REST API stand-in on its own: mono ProcessorApi.exe [data.json] [port]
// (port also from PROCESSOR_API_PORT; default 443, as on a processor).
using System;
using System.IO;

namespace Stubs.ProcessorApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "processor-data.json");
            string port = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PROCESSOR_API_PORT");
            using (var server = new ProcessorApiServer(data, string.IsNullOrEmpty(port) ? 443 : int.Parse(port)))
            {
                server.Start();
                Console.WriteLine("Processor API stand-in on https://localhost:" + server.Port + "/cws/api/ (data " + data + ", token in " + ProcessorApiServer.DefaultSystemConfigPath + "). Enter stops it.");
                if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
