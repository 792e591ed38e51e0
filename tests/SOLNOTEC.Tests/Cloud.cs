/*
 * Runs a CloudServer on a free loopback port for one test, serving the cars of the vehicles.json
 * beside the test binary, and stops it on Dispose. A test gets a driver aimed at that server,
 * reads a car's stored document back over HTTP to see what a command did, and waits on slower
 * effects with Until.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using CloudApi;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Tests
{
    /// <summary>The cloud API stand-in on a free port of this machine, with its two cars.</summary>
    internal sealed class Cloud : IDisposable
    {
        public const string Token = "test-token";
        public const string Blue = "5YJ3E1EA7KF000001";
        public const string Red = "5YJYGDEE1MF000002";

        public readonly CloudServer server = new CloudServer(Token, Path.Combine(AppContext.BaseDirectory, "vehicles.json"));
        public readonly string url;

        public Cloud()
        {
            int port = FreePort();
            server.Start(port);
            url = "http://localhost:" + port;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port. The probe is stopped so the
        /// server can bind that port. A test also uses it as an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public SOLNOTECTeslemetry Driver(string token = Token)
        {
            // The default token is the one the server accepts; any other token gets 401 answers.
            return new SOLNOTECTeslemetry { baseUrl = url, token = token };
        }

        /// <summary>The car's document as the server holds it, woken if need be.</summary>
        public JObject Data(string vin)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                // With wakeup=true the server wakes an asleep car before answering. Reading a
                // document this way can therefore set that car online and publish a state line.
                return (JObject)JObject.Parse(client.GetStringAsync(url + "/api/1/vehicles/" + vin + "/vehicle_data?wakeup=true").Result)["results"];
            }
        }

        /// <summary>
        /// Checks the condition, then sleeps 50 ms, until the condition holds (true) or the
        /// deadline has passed at a failed check (false).
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
