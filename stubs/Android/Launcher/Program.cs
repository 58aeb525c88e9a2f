// Stand-in for the phone's launcher and touch screen: starts the app through AndroidHost, prints the screen as
// text and reads one command a line from standard input.
using System;
using System.IO;
using Android.Host;

/// <summary>
/// Fills in loopback address variables that are unset, starts the app through AndroidHost, then,
/// for each non-empty input line other than quit, runs the command via Run, waits briefly and
/// reprints the screen. An error prints the inner message when there is one, and the loop also ends
/// at end of input or when the app closes.
/// </summary>
static class Program
{
    const string Help = "commands: click <id> | longclick <id> | text <id> <value> | item <id> <row> | swipe <id> +1|-1 | menu <title> | pref <key> [value] | button <text> | back | network wifi [SSID]|mobile|off | wait <ms> | show | quit";

    static int Main(string[] args)
    {
        Console.WriteLine("BraleFen on the Android stand-in (text screen). " + Help);
        // The phone sits on the loopback network: the app's fixed addresses default to the stand-ins there.
        foreach (var setting in new[] { "FENBETRA_BROADCAST_BASE=127.0.0.1", "FENBETRA_GATEWAY_HOST=127.0.0.2",
            "BRALEFEN_VENDOR_SITE=http://127.0.0.1:8002", "BRALEFEN_FIRMWARE_SITE=http://127.0.0.1:8002" })
            if (Environment.GetEnvironmentVariable(setting.Split('=')[0]) == null)
                Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Split('=')[1]);
        var dataDir = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ANDROID_HOST_DATA") ?? Path.Combine(Path.GetTempPath(), "bralefen-data");
        AndroidHost.Start(typeof(BraleFen.SApplication).Assembly, dataDir);
        AndroidHost.Wait(300);
        Console.Write(AndroidHost.Screen());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            var parts = line.Split(new[] { ' ' }, 2);
            var cmd = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1].Trim() : null;
            if (cmd == "quit" || cmd == "exit") break;
            try
            {
                Run(cmd, rest);
                AndroidHost.Wait(200);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                if (Environment.GetEnvironmentVariable("ANDROID_HOST_TRACE") == "1") Console.Error.WriteLine(e.InnerException ?? e);
            }
            Console.Write(AndroidHost.Screen());
            if (AndroidHost.AppClosed) break;
        }
        return 0;
    }

    static void Run(string cmd, string rest)
    {
        string[] two = rest == null ? new string[0] : rest.Split(new[] { ' ' }, 2);
        switch (cmd)
        {
            case "click": AndroidHost.Click(rest); break;
            case "longclick": AndroidHost.LongClick(rest); break;
            case "text": AndroidHost.Text(two[0], two.Length > 1 ? two[1] : ""); break;
            case "item": AndroidHost.Item(two[0], int.Parse(two[1])); break;
            case "swipe": AndroidHost.Swipe(two[0], int.Parse(two[1])); break;
            case "menu": AndroidHost.Menu(rest); break;
            case "pref": AndroidHost.Pref(two[0], two.Length > 1 ? two[1] : null); break;
            case "button": AndroidHost.Button(rest); break;
            case "back": AndroidHost.Back(); break;
            case "network":
                if (two.Length > 1 && two[0] == "wifi") AndroidHost.Ssid = two[1];
                AndroidHost.SetNetwork(rest == "off" ? HostNetwork.Off : rest == "mobile" ? HostNetwork.Mobile : HostNetwork.Wifi);
                break;
            case "wait": AndroidHost.Wait(int.Parse(rest)); break;
            case "show": break;
            default: Console.WriteLine(Help); break;
        }
    }
}
