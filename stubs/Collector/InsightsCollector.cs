// Stand-in for the Insights collector service that Xamarin.Insights posts to: HTTP on 127.0.0.1,
// GET /api/ping and POST /api/collected?apikey=KEY (gzip or plain JSON array of queued items).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Collector
{
    /// <summary>One item of a posted journal: its endpoint ("track", "identity", "crash"...) and payload JSON.</summary>
    public class CollectedItem
    {
        public string ApiKey;
        public string Endpoint;
        public int ApiRevision;
        public string Payload;

        public JsonElement Json { get { return JsonDocument.Parse(Payload).RootElement; } }
    }

    public class InsightsCollector : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<CollectedItem> items = new List<CollectedItem>();

        /// <summary>Where each received item is printed; null prints nothing.</summary>
        public TextWriter Log = Console.Out;

        public InsightsCollector(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        /// <summary>While true, the ping answer asks the library to send its device info.</summary>
        public volatile bool RequestDeviceInfo;

        /// <summary>The value for the library's INSIGHTS_API_HOST setting.</summary>
        public string ApiHost { get { return "http://127.0.0.1:" + Port + "/api"; } }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { context.Response.StatusCode = Handle(context.Request, context.Response); }
                catch (Exception e) { context.Response.StatusCode = 400; Print("bad request: " + e.Message); }
                context.Response.Close();
            }
        }

        int Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/api/ping")
            {
                response.Headers["X-Pong"] = "1";
                if (RequestDeviceInfo)
                    response.Headers["X-Request-DeviceInfo"] = "1";
                return 200;
            }
            if (request.HttpMethod != "POST" || path != "/api/collected")
                return 404;
            string key = request.QueryString["apikey"];
            if (string.IsNullOrEmpty(key))
                return 400;

            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            byte[] bytes = body.ToArray();
            if (bytes.Length > 1 && bytes[0] == 0x1F && bytes[1] == 0x8B)
            {
                var plain = new MemoryStream();
                using (var zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                    zip.CopyTo(plain);
                bytes = plain.ToArray();
            }
            using (var journal = JsonDocument.Parse(Encoding.UTF8.GetString(bytes)))
            {
                foreach (var blob in journal.RootElement.EnumerateArray())
                {
                    var item = new CollectedItem
                    {
                        ApiKey = key,
                        Endpoint = blob.GetProperty("endpoint").GetString(),
                        ApiRevision = (int)blob.GetProperty("apiRevision").GetDouble(),
                        Payload = blob.GetProperty("dataString").GetString(),
                    };
                    lock (items)
                        items.Add(item);
                    Print("[" + key + "] " + item.Endpoint + ": " + item.Payload.Replace("\n", " "));
                }
            }
            return 200;
        }

        void Print(string line)
        {
            var log = Log;
            if (log != null)
                lock (log)
                    log.WriteLine("collector " + line);
        }

        /// <summary>Items received so far for an API key, in order.</summary>
        public List<CollectedItem> Received(string apiKey)
        {
            lock (items)
                return items.Where(i => i.ApiKey == apiKey).ToList();
        }

        /// <summary>The first item of apiKey that matches, waiting up to timeoutMs for it; null if none came.</summary>
        public CollectedItem WaitFor(string apiKey, Func<CollectedItem, bool> match, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var item = Received(apiKey).FirstOrDefault(match);
                if (item != null || DateTime.UtcNow > end)
                    return item;
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
