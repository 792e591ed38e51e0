/*
 * Starts the cloud API stand-in on this machine: CloudApi <port> <token> [vehicles.json].
 * The token may come from the CLOUDAPI_TOKEN environment variable instead.
 */
using System;
using System.IO;

namespace CloudApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            string token = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("CLOUDAPI_TOKEN");
            if (args.Length < 1 || !int.TryParse(args[0], out port) || string.IsNullOrWhiteSpace(token))
            {
                Console.Error.WriteLine("usage: CloudApi <port> <token> [vehicles.json]");
                return 2;
            }
            string data = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "vehicles.json");
            CloudServer server = new CloudServer(token, data);
            server.Start(port);
            Console.WriteLine("Listening on http://localhost:{0}/ - press Ctrl+C to stop", port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
