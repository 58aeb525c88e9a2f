// Stand-in for the Calvonex gateway device: runs GatewayDevice and takes the device's buttons and events from
// standard input, one command a line.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    static class Program
    {
        const string Help =
            "commands: button | appear SERIAL [MODEL] | open SERIAL | close SERIAL | remote SERIAL 1-5 [long] | level SERIAL SWITCH 0-100\n" +
            "          siren on|off | ignore COMMAND | answer COMMAND | fail COMMAND | send JSON | state | help | quit";

        /// <summary>Options: --port N (else GATEWAY_PORT, else 8000), --data FILE (else GATEWAY_DATA, else gateway.json beside the program).</summary>
        static void Main(string[] args)
        {
            string port = Option(args, "--port") ?? Environment.GetEnvironmentVariable("GATEWAY_PORT") ?? "8000";
            string data = Option(args, "--data") ?? Environment.GetEnvironmentVariable("GATEWAY_DATA") ?? Path.Combine(AppContext.BaseDirectory, "gateway.json");
            Console.WriteLine("Stand-in Calvonex gateway (not a real device): discovery UDP 0.0.0.0:" + GatewayDevice.DiscoveryPort +
                              ", commands TCP 127.0.0.1:" + port + ", data " + data);
            using (var device = new GatewayDevice(data, int.Parse(port)))
            {
                device.Start();
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;
                    if (parts[0] == "quit")
                        break;
                    string rest = parts.Length > 1 ? parts[1] : string.Empty;
                    try
                    {
                        Console.WriteLine(Run(device, parts[0], rest, rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message + "\n" + Help);
                    }
                }
            }
        }

        static string Run(GatewayDevice device, string command, string rest, string[] w)
        {
            switch (command)
            {
                case "button": return device.PressSetupButton();
                case "appear": return device.DeviceAppears(w[0], w.Length > 1 ? int.Parse(w[1]) : 0);
                case "open": return device.SetSensor(w[0], true);
                case "close": return device.SetSensor(w[0], false);
                case "remote": return device.PressRemote(w[0], int.Parse(w[1]), w.Length > 2 && w[2] == "long");
                case "level": return device.SetLevel(w[0], int.Parse(w[1]), int.Parse(w[2]));
                case "siren": return device.SetSiren(w[0] == "on");
                case "ignore": device.Ignore(w[0]); return "not answering " + w[0];
                case "answer": device.Ignore(w[0], false); device.Fail(w[0], false); return "answering " + w[0];
                case "fail": device.Fail(w[0]); return "refusing " + w[0];
                case "send": device.Push(JObject.Parse(rest), false); return "sent";
                case "state":
                    lock (device.Sync)
                        return JsonConvert.SerializeObject(device.State, Formatting.Indented);
                default: return Help;
            }
        }

        static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
