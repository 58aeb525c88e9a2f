// Stand-in for the vendor's download sites (www.gateway-vendor.example and firmware.example): HTTP on 127.0.0.1,
// GET /downloads/<file> from the site/ folder beside the program. "{site}" in a file becomes this site's address,
// so the version files' urls point back here.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Downloads
{
    public class DownloadSite : IDisposable
    {
        public const int DefaultPort = 8002;

        readonly HttpListener listener = new HttpListener();
        readonly string root;

        /// <summary>Where each request is printed; null prints nothing.</summary>
        public TextWriter Log = Console.Out;

        public DownloadSite(int port = DefaultPort, string root = null)
        {
            Port = port;
            this.root = root ?? Path.Combine(AppContext.BaseDirectory, "site");
            listener.Prefixes.Add(Address + "/");
        }

        public int Port { get; }

        /// <summary>The value for the app's BRALEFEN_VENDOR_SITE and BRALEFEN_FIRMWARE_SITE settings.</summary>
        public string Address { get { return "http://127.0.0.1:" + Port; } }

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
                var path = Path.GetFullPath(Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/')));
                var found = context.Request.HttpMethod == "GET" && path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path);
                Log?.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + (found ? " 200" : " 404"));
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    var body = Encoding.UTF8.GetBytes(File.ReadAllText(path).Replace("{site}", Address));
                    context.Response.ContentType = "text/plain";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
