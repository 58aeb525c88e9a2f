/*
 * Sets the collector host if unset, then drives Insights in order: initialize, optionally pause
 * transmission, identify a user, track an event and a timed span, report a handled exception and
 * save. Only an Initialize failure ends the run early, with exit code 1; otherwise an unhandled
 * exception ends it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin;

namespace Example
{
    /// <summary>
    /// Uses Xamarin.Insights as an app would. Arguments: [apikey] [--offline]. The collector is
    /// INSIGHTS_API_HOST, by default the stand-in at http://127.0.0.1:18090/api.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // A host already in the environment wins.
            if (Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") == null)
                Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", "http://127.0.0.1:18090/api");
            string apiKey = args.Length > 0 ? args[0] : "examplekey";
            // The flag may be at any position; as the only argument it also becomes the API key.
            bool offline = Array.IndexOf(args, "--offline") >= 0;

            try
            {
                Insights.Initialize(apiKey, new Android.App.Application());
            }
            catch (Exception e)
            {
                Console.WriteLine("Initialize refused: " + e.GetType().FullName + ": " + e.Message);
                return 1;
            }
            Insights.DisableDataTransmission = offline;

            Insights.Identify("user-42", new Dictionary<string, string>
            {
                { Insights.Traits.Email, "ada@example.com" },
                { Insights.Traits.Name, "Ada" }
            });
            Insights.Track("Switched", new Dictionary<string, string> { { "Device", "Lamp" }, { "State", "On" } });
            // The timed span covers the 300 ms sleep and ends when the using block disposes it.
            using (Insights.TrackTime("Discovery", "Gateways", "1"))
                Thread.Sleep(300);
            try
            {
                // This always throws FormatException, giving a handled exception to report.
                int.Parse("not a number");
            }
            catch (FormatException e)
            {
                Insights.Report(e, "Screen", "Login", ReportSeverity.Warning);
            }
            // Wait blocks until the save has finished.
            Insights.Save().Wait();
            Console.WriteLine("Saved; items go out about 5 s after they are queued");

            if (offline)
            {
                // Transmission stays off for 10 s, so queued items wait until it is enabled again.
                Thread.Sleep(10000);
                Console.WriteLine("Data transmission was disabled for 10 s; enabling it");
                Insights.DisableDataTransmission = false;
            }
            // Eight seconds exceeds the 5 s delay, so queued items can go out before the crash.
            Thread.Sleep(8000);

            // Not caught here: Insights saves it on the way down, and the next run sends it.
            Console.WriteLine("Throwing an unhandled exception");
            throw new InvalidOperationException("Example crash");
        }
    }
}
