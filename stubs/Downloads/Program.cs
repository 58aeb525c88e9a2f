// Stand-in for the vendor's download sites: runs DownloadSite until Ctrl+C.
using System;
using System.Threading;

namespace Downloads
{
    static class Program
    {
        /// <summary>Port: first argument, else DOWNLOADS_PORT, else 8002.</summary>
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("DOWNLOADS_PORT") ?? DownloadSite.DefaultPort.ToString();
            using (var site = new DownloadSite(int.Parse(port)))
            {
                site.Start();
                Console.WriteLine("download site listening: BRALEFEN_VENDOR_SITE=" + site.Address + " BRALEFEN_FIRMWARE_SITE=" + site.Address);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
