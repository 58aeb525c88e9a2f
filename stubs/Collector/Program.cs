// Stand-in for the Insights collector service: runs InsightsCollector until Ctrl+C.
using System;
using System.Threading;

namespace Collector
{
    static class Program
    {
        /// <summary>Port: first argument, else INSIGHTS_COLLECTOR_PORT, else 18090.</summary>
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("INSIGHTS_COLLECTOR_PORT") ?? "18090";
            using (var collector = new InsightsCollector(int.Parse(port)))
            {
                collector.Start();
                Console.WriteLine("collector listening: INSIGHTS_API_HOST=" + collector.ApiHost);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
