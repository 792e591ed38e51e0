/*
 * Stand-in for the cloud fleet web API that the driver talks to, which cannot be reached here.
 * It serves the cars of a JSON data file on this machine: a bearer token check, the car list,
 * each car's data document, the commands the driver sends (changing the stored car), wake up,
 * and a line-by-line streaming feed that writes one JSON line per change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApi
{
    public class CloudServer : IDisposable
    {
        private readonly string token;
        private readonly Dictionary<string, JObject> cars = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private readonly List<BlockingCollection<string>> streams = new List<BlockingCollection<string>>();
        private readonly HttpListener listener = new HttpListener();

        /// <param name="token">The only bearer token accepted.</param>
        /// <param name="dataFile">The JSON array of cars served.</param>
        public CloudServer(string token, string dataFile)
        {
            this.token = token;
            foreach (JObject car in JArray.Parse(File.ReadAllText(dataFile)).OfType<JObject>())
            {
                cars[(string)car["vin"]] = car;
            }
        }

        /// <summary>Listens on this machine at the port given, until Dispose.</summary>
        public void Start(int port)
        {
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        private void accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => serve(context)) { IsBackground = true }.Start();
            }
        }

        private void serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
            try
            {
                if (request.Headers["Authorization"] != "Bearer " + token || string.IsNullOrWhiteSpace(token))
                {
                    reply(context, 401, new JObject { ["error"] = "invalid bearer token" });
                }
                else if (parts.Length == 3 && parts[0] == "api" && parts[1] == "1" && (parts[2] == "products" || parts[2] == "vehicles"))
                {
                    JArray results;
                    lock (cars)
                    {
                        results = new JArray(cars.Values.Select(c => new JObject { ["vin"] = c["vin"], ["display_name"] = c["display_name"], ["state"] = c["state"] }));
                    }
                    reply(context, 200, new JObject { ["results"] = results, ["count"] = results.Count });
                }
                else if (parts.Length == 3 && parts[0] == "api" && parts[2] == "streaming")
                {
                    stream(context);
                }
                else if (parts.Length >= 5 && parts[0] == "api" && parts[2] == "vehicles")
                {
                    vehicle(context, parts);
                }
                else
                {
                    reply(context, 404, new JObject { ["error"] = "no such path" });
                }
            }
            catch (Exception e)
            {
                try
                {
                    reply(context, 500, new JObject { ["error"] = e.Message });
                }
                catch (Exception)
                {
                }
            }
        }

        private void vehicle(HttpListenerContext context, string[] parts)
        {
            JObject body = null;
            if (context.Request.HttpMethod == "POST")
            {
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
            lock (cars)
            {
                JObject car;
                if (!cars.TryGetValue(parts[3], out car))
                {
                    reply(context, 404, new JObject { ["error"] = "vehicle not found" });
                    return;
                }
                bool asleep = (string)car["state"] != "online";
                string what = parts[4];
                if (what == "vehicle_data" && context.Request.HttpMethod == "GET")
                {
                    if (asleep && context.Request.QueryString["wakeup"] == "true")
                    {
                        wake(car);
                    }
                    else if (asleep)
                    {
                        reply(context, 408, new JObject { ["error"] = "vehicle unavailable: vehicle is offline or asleep" });
                        return;
                    }
                    reply(context, 200, new JObject { ["results"] = car.DeepClone() });
                }
                else if (what == "wake_up" && body != null)
                {
                    wake(car);
                    reply(context, 200, new JObject { ["results"] = new JObject { ["vin"] = car["vin"], ["state"] = car["state"] } });
                }
                else if (what == "command" && parts.Length == 6 && body != null)
                {
                    if (asleep)
                    {
                        reply(context, 408, new JObject { ["error"] = "vehicle unavailable: vehicle is offline or asleep" });
                        return;
                    }
                    JObject changed = new JObject();
                    string reason = command(car, parts[5], body, changed);
                    if (reason == null && changed.Count > 0)
                    {
                        publish(new JObject { ["vin"] = car["vin"], ["createdAt"] = now(), ["data"] = changed });
                    }
                    reply(context, 200, new JObject { ["results"] = new JObject { ["result"] = reason == null, ["reason"] = reason ?? string.Empty } });
                }
                else
                {
                    reply(context, 404, new JObject { ["error"] = "no such path" });
                }
            }
        }

        private void wake(JObject car)
        {
            // Waking here is instant: the stored car turns online within the same request. A real
            // car comes online only some seconds after a wake request.
            car["state"] = "online";
            publish(new JObject { ["vin"] = car["vin"], ["createdAt"] = now(), ["state"] = "online" });
        }

        /// <summary>
        /// Carries out one command on the stored car; null when done, else why not. Each value
        /// changed is put into changed under the name the stream gives it.
        /// </summary>
        private static string command(JObject car, string name, JObject body, JObject changed)
        {
            JObject charge = (JObject)car["charge_state"];
            JObject climate = (JObject)car["climate_state"];
            JObject state = (JObject)car["vehicle_state"];
            string charging = (string)charge["charging_state"];
            switch (name)
            {
                case "charge_start":
                    if (charging == "Disconnected")
                        return "not_plugged_in";
                    if (charging == "Charging" || charging == "Starting")
                        return "is_charging";
                    if ((int)charge["battery_level"] >= (int)charge["charge_limit_soc"])
                        return "complete";
                    charge["charging_state"] = "Charging";
                    changed["DetailedChargeState"] = "DetailedChargeStateCharging";
                    return null;
                case "charge_stop":
                    if (charging != "Charging" && charging != "Starting")
                        return "not_charging";
                    charge["charging_state"] = "Stopped";
                    changed["DetailedChargeState"] = "DetailedChargeStateStopped";
                    return null;
                case "door_lock":
                case "door_unlock":
                    state["locked"] = name == "door_lock";
                    changed["Locked"] = name == "door_lock";
                    return null;
                case "auto_conditioning_start":
                case "auto_conditioning_stop":
                    climate["is_climate_on"] = name == "auto_conditioning_start";
                    changed["HvacPower"] = name == "auto_conditioning_start" ? "HvacPowerStateOn" : "HvacPowerStateOff";
                    return null;
                case "set_sentry_mode":
                    bool? on = (bool?)body["on"];
                    if (on == null)
                        return "missing on";
                    state["sentry_mode"] = on.Value;
                    changed["SentryMode"] = on.Value ? "SentryModeStateArmed" : "SentryModeStateOff";
                    return null;
                case "charge_port_door_open":
                case "charge_port_door_close":
                    if (name == "charge_port_door_close" && charging == "Charging")
                        return "is_charging";
                    charge["charge_port_door_open"] = name == "charge_port_door_open";
                    changed["ChargePortDoorOpen"] = name == "charge_port_door_open";
                    return null;
                case "set_charge_limit":
                    int? percent = (int?)body["percent"];
                    if (percent == null || percent < 50 || percent > (int)charge["charge_limit_soc_max"])
                        return "invalid charge limit";
                    charge["charge_limit_soc"] = percent.Value;
                    changed["ChargeLimitSoc"] = percent.Value;
                    return null;
                case "set_charging_amps":
                    int? amps = (int?)body["charging_amps"];
                    if (amps == null || amps < 0 || amps > (int)charge["charge_current_request_max"])
                        return "invalid charging amps";
                    charge["charge_current_request"] = amps.Value;
                    changed["ChargeCurrentRequest"] = amps.Value;
                    return null;
                case "set_temps":
                    double? temp = (double?)body["driver_temp"];
                    if (temp == null || temp < (double)climate["min_avail_temp"] || temp > (double)climate["max_avail_temp"])
                        return "invalid temperature";
                    climate["driver_temp_setting"] = temp.Value;
                    changed["HvacLeftTemperatureRequest"] = temp.Value;
                    return null;
                case "actuate_trunk":
                    string which = (string)body["which_trunk"];
                    if (which != "front" && which != "rear")
                        return "invalid which_trunk";
                    // the front trunk only opens; the rear one opens and closes
                    string key = which == "front" ? "ft" : "rt";
                    state[key] = which == "front" ? 1 : 1 - (int)state[key];
                    changed["DoorState"] = new JObject { ["TrunkFront"] = (int)state["ft"] != 0, ["TrunkRear"] = (int)state["rt"] != 0 };
                    return null;
                // These two commands change nothing in the stored car and publish no stream line.
                // A real car flashes its lights or sounds its horn.
                case "flash_lights":
                case "honk_horn":
                    return null;
                default:
                    return "unknown command " + name;
            }
        }

        private static string now()
        {
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        private void publish(JObject line)
        {
            string text = line.ToString(Formatting.None);
            lock (streams)
            {
                foreach (BlockingCollection<string> stream in streams)
                {
                    if (!stream.IsAddingCompleted)
                        stream.TryAdd(text);
                }
            }
        }

        /// <summary>Writes each published line to one client until it goes or the server stops.</summary>
        private void stream(HttpListenerContext context)
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            lock (streams)
            {
                streams.Add(lines);
            }
            try
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/x-ndjson";
                context.Response.SendChunked = true;
                Stream output = context.Response.OutputStream;
                // a blank line first, so the answer's headers go out at once
                output.Write(new byte[] { (byte)'\n' }, 0, 1);
                output.Flush();
                foreach (string line in lines.GetConsumingEnumerable())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (streams)
                {
                    streams.Remove(lines);
                }
                context.Response.Abort();
            }
        }

        private static void reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            lock (streams)
            {
                foreach (BlockingCollection<string> stream in streams)
                {
                    stream.CompleteAdding();
                }
            }
            listener.Close();
        }
    }
}
