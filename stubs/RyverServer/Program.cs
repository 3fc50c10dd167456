// Stand-in for the chat service's HTTP API (OData v2 under /<organisation>/api/1/odata.svc/),
// answering the requests of RyExportLibrary's RyverApi from the sample data beside it.
// Usage: RyverServer PORT [DATA_FILE]; point the exporter at it with
// RYVER_URL_FORMAT=http://127.0.0.1:PORT/{0}/
using System;
using System.IO;
using System.Threading;

namespace RyverServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: RyverServer PORT [DATA_FILE]");
                Environment.Exit(2);
            }
            string dataFile = args.Length > 1 ? args[1] : StandInServer.DefaultDataFile;
            using (var server = new StandInServer(port, File.ReadAllText(dataFile), Path.GetDirectoryName(Path.GetFullPath(dataFile))))
            {
                server.Start();
                Console.WriteLine($"Stand-in server for organisation '{server.Organisation}' listening on {server.BaseUrl}");
                Console.WriteLine("Press Ctrl+C to stop.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
