/*
 * Does the host's part for the driver: links it to the cloud service with the token and base URL
 * from the arguments (--token, --url) or the environment (SOLNOTEC_TOKEN, SOLNOTEC_URL), and the
 * polling interval in seconds from --poll or SOLNOTEC_POLL (0, no polling, when absent), prints
 * what the driver reports (its diagnostic text too with --console) and runs typed commands.
 */
using System;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out);
        }

        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string token = option(args, "--token") ?? Environment.GetEnvironmentVariable("SOLNOTEC_TOKEN");
            string url = option(args, "--url") ?? Environment.GetEnvironmentVariable("SOLNOTEC_URL");
            int poll;
            int.TryParse(option(args, "--poll") ?? Environment.GetEnvironmentVariable("SOLNOTEC_POLL"), out poll);
            TextWriter print = TextWriter.Synchronized(output);

            SOLNOTECTeslemetry driver = new SOLNOTECTeslemetry { baseUrl = url, token = token, pollingSeconds = poll };
            if (args.Contains("--console"))
                driver.setConsole(print.WriteLine);
            driver.onError = e => print.WriteLine("error: " + e);
            driver.onInvalidToken = () => print.WriteLine("invalid token");
            driver.onAdd = car => show("add", car, print);
            driver.onUpdate = car => show("update", car, print);
            driver.onAlert = (car, alert) => print.WriteLine("alert: " + car.Name + " " + alert);

            print.WriteLine("checkLogin: " + (driver.checkLogin(token)?.ToString() ?? "unknown"));
            driver.Link();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] word = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length == 0)
                    continue;
                if (word[0] == "quit")
                    break;
                TeslaVehicle car = null;
                if (word.Length > 1)
                    driver.Devices.TryGetValue(word[1], out car);
                double number;
                if (word[0] == "list")
                    foreach (TeslaVehicle each in driver.Devices.Values)
                        show("car", each, print);
                else if (word[0] == "relink")
                    driver.Link();
                else if (word[0] == "send" && word.Length > 2)
                    print.WriteLine("sent: " + driver.sendCommand(word[1], word[2], word.Length > 3 && double.TryParse(word[3], out number) ? number : 0));
                else if (car == null)
                    print.WriteLine("usage: list | send <vin> <id> [value] | start|stop <vin> | command <vin> <id> | setting <vin> <id> on|off | value <vin> <id> <number> | relink | quit");
                else if (word[0] == "start")
                    car.setStart();
                else if (word[0] == "stop")
                    car.setStop();
                else if (word[0] == "command" && word.Length > 2)
                    car.setCommand(word[2]);
                else if (word[0] == "setting" && word.Length > 3)
                    car.setSetting(word[2], word[3] == "on");
                else if (word[0] == "value" && word.Length > 3 && double.TryParse(word[3], out number))
                    car.setSettingValue(word[2], number);
                else
                    print.WriteLine("unknown: " + line);
            }
            driver.Dispose();
            return 0;
        }

        private static string option(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        private static void show(string what, SOLNOTECApplianceDevice device, TextWriter print)
        {
            TeslaVehicle car = (TeslaVehicle)device;
            print.WriteLine("{0}: {1} {2} {3} {4} | {5}", what, car.vin, car.Name, car.state, car.status, string.Join("; ", car.details));
        }
    }
}
