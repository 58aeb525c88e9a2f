// Stand-in for the Calvonex cloud relay server: TLS on its own loopback address (127.0.0.2 by default) with a self-signed certificate made at start. It answers
// ServerInfo, checks ServerIdentity by logging in to the named gateway (TCP, address per serial from a setting) with the
// given user and password (the demo login's serial "UNKNOWN" names the first gateway), then passes each command (its
// "Target" removed) to that gateway and each gateway message back behind a text header. Sends only to 127.0.0.1/8.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Relay
{
    public class RelayServer : IDisposable
    {
        public const int DefaultPort = 8001;
        /// <summary>The relay's own address, apart from the gateway's 127.0.0.1: the app uses TLS for the relay's host only.</summary>
        public const string DefaultHost = "127.0.0.2";
        /// <summary>The relay's own replies; gateway messages go behind "Gateway SERIAL ".</summary>
        const string ServerHeader = "Server ";
        /// <summary>The serial the app's demo login identifies with; it reaches the first gateway unless the setting names it.</summary>
        const string DemoSerial = "UNKNOWN";

        readonly Dictionary<string, IPEndPoint> gateways = new Dictionary<string, IPEndPoint>();
        readonly List<Link> links = new List<Link>();
        TcpListener listener;
        X509Certificate2 certificate;

        /// <summary>Where received and sent messages are printed; null prints nothing.</summary>
        public TextWriter Log = Console.Out;

        /// <param name="gatewaySetting">"SERIAL=HOST:PORT;..." (loopback hosts only; "UNKNOWN=..." sets the demo gateway)</param>
        /// <param name="host">the address listened on (loopback only)</param>
        public RelayServer(string gatewaySetting, int port = DefaultPort, string host = DefaultHost)
        {
            Port = port;
            Host = IPAddress.Parse(host);
            if (!IPAddress.IsLoopback(Host))
                throw new ArgumentException("relay address must be on 127.0.0.1/8: " + host);
            foreach (string entry in gatewaySetting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = entry.Split('=', 2);
                var address = IPEndPoint.Parse(parts[1]);
                if (!IPAddress.IsLoopback(address.Address))
                    throw new ArgumentException("gateway address must be on 127.0.0.1/8: " + entry);
                gateways[parts[0]] = address;
                gateways.TryAdd(DemoSerial, address);
            }
        }

        public int Port { get; }
        public IPAddress Host { get; }

        public void Start()
        {
            certificate = MakeCertificate();
            listener = new TcpListener(Host, Port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "Relay accept" }.Start();
        }

        public void Stop()
        {
            listener?.Stop();
            foreach (var link in Links())
                Close(link);
        }

        public void Dispose()
        {
            Stop();
        }

        #region Inputs (stdin and tests)
        /// <summary>Sends a header message ("Restart", "Disconnected") to every identified client; returns how many.</summary>
        public int SendToClients(string header, string message)
        {
            var targets = Links().Where(l => l.Gateway != null).ToArray();
            foreach (var link in targets)
                Send(link, header + " ", new JObject { { "Command", header }, { "Message", message } });
            return targets.Length;
        }

        /// <summary>Drops every gateway link, as when the gateways go off line; the clients get "Offline".</summary>
        public int DropGateways()
        {
            var targets = Links().Where(l => l.Gateway != null).ToArray();
            foreach (var link in targets)
                link.Gateway.Close();
            return targets.Length;
        }

        public string Clients()
        {
            return string.Join("\n", Links().Select(l => l.Client.Client.RemoteEndPoint + " -> " + (l.Serial ?? "(not identified)")));
        }
        #endregion

        class Link
        {
            public TcpClient Client;
            public SslStream Stream;
            public string Serial;
            public TcpClient Gateway;
            public readonly object WriteLock = new object();
        }

        /// <summary>Splits a byte stream into messages on a terminator.</summary>
        class MessageReader
        {
            readonly Stream stream;
            readonly string terminator;
            readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            readonly byte[] buffer = new byte[4096];
            readonly char[] chars = new char[4096];
            string pending = string.Empty;

            public MessageReader(Stream stream, string terminator)
            {
                this.stream = stream;
                this.terminator = terminator;
            }

            /// <summary>The next non-empty message, or null when the other side has closed.</summary>
            public string Next()
            {
                while (true)
                {
                    int end = pending.IndexOf(terminator, StringComparison.Ordinal);
                    if (end >= 0)
                    {
                        string message = pending.Substring(0, end);
                        pending = pending.Substring(end + terminator.Length);
                        if (message.Length > 0)
                            return message;
                        continue;
                    }
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                        return null;
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                }
            }
        }

        Link[] Links()
        {
            lock (links)
                return links.ToArray();
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var link = new Link { Client = client };
                lock (links)
                    links.Add(link);
                new Thread(() => Serve(link)) { IsBackground = true, Name = "Relay client" }.Start();
            }
        }

        void Serve(Link link)
        {
            Print("connected: " + link.Client.Client.RemoteEndPoint);
            try
            {
                link.Stream = new SslStream(link.Client.GetStream(), false);
                link.Client.ReceiveTimeout = 15000;
                link.Stream.AuthenticateAsServer(certificate, false, false);
                link.Client.ReceiveTimeout = 0;
                var reader = new MessageReader(link.Stream, "\r\n");
                string line;
                while ((line = reader.Next()) != null)
                    Receive(link, line);
            }
            catch (Exception e)
            {
                Print("client link: " + e.Message);
            }
            Close(link);
            Print("connection closed");
        }

        void Receive(Link link, string line)
        {
            Print("<< " + line);
            if (line == "ServerPing")
            {
                Write(link, "ServerPong");
                return;
            }
            JObject request;
            try
            {
                request = JObject.Parse(line);
            }
            catch (JsonException)
            {
                Print("not a command: ignored");
                return;
            }
            string command = (string)request["Command"];
            if (command == "ServerInfo")
            {
                Send(link, ServerHeader, new JObject { { "Command", "ServerInfo" }, { "ServerVersion", 1.0 }, { "ProtocolVersion", 1.0 } });
            }
            else if (command == "ServerIdentity")
            {
                Identify(link, (string)request["UserName"], (string)request["Password"], (string)request["SerialNo"]);
            }
            else if (link.Gateway == null || (string)request["Target"] != link.Serial)
            {
                Send(link, ServerHeader, new JObject
                {
                    { "Command", "status" },
                    { "Value", "Server side error occurred: " + (link.Gateway == null ? "identify first" : "unknown target " + request["Target"]) }
                });
            }
            else
            {
                request.Remove("Target");
                WriteGateway(link.Gateway, request);
            }
        }

        /// <summary>
        /// Logs in to the gateway on the client's behalf with the Seed it pushes. An unknown serial ends in "Disconnected",
        /// an unreachable gateway in "Offline", refused credentials in the gateway's own Login reply; on success the
        /// client gets the ServerIdentity reply and the Login reply, and from then on every gateway message.
        /// </summary>
        void Identify(Link link, string userName, string password, string serialNo)
        {
            link.Gateway?.Close();
            link.Gateway = null;
            link.Serial = null;
            if (serialNo == null || !gateways.TryGetValue(serialNo, out var address))
            {
                Send(link, "Disconnected ", Reply("ServerIdentity", false, "Unknown gateway " + serialNo));
                return;
            }
            string header = "Gateway " + serialNo + " ";
            var gateway = new TcpClient(AddressFamily.InterNetwork) { ReceiveTimeout = 15000 };
            JObject login = null;
            try
            {
                if (!gateway.ConnectAsync(address.Address, address.Port).Wait(5000))
                    throw new TimeoutException();
                var reader = new MessageReader(gateway.GetStream(), "\n\r\n");
                string seed = (string)JObject.Parse(reader.Next())["Seed"];
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((password ?? string.Empty) + seed))).ToLowerInvariant();
                WriteGateway(gateway, new JObject { { "Command", "Login" }, { "UserName", userName }, { "Hash", hash } });
                while (login == null)
                {
                    var message = JObject.Parse(reader.Next());
                    if ((string)message["Command"] == "Login")
                        login = message;
                }
                if ((bool?)login["Status"] != true)
                {
                    gateway.Close();
                    Send(link, header, login);
                    return;
                }
                gateway.ReceiveTimeout = 0;
                link.Serial = serialNo;
                link.Gateway = gateway;
                new Thread(() => ForwardGateway(link, gateway, reader, header)) { IsBackground = true, Name = "Relay gateway" }.Start();
            }
            catch (Exception e)
            {
                Print("gateway " + serialNo + " at " + address + ": " + e.Message);
                gateway.Close();
                Send(link, "Offline ", Reply("ServerIdentity", false, "Gateway " + serialNo + " is offline"));
                return;
            }
            Send(link, ServerHeader, Reply("ServerIdentity", true, "OK"));
            Send(link, header, login);
        }

        void ForwardGateway(Link link, TcpClient gateway, MessageReader reader, string header)
        {
            try
            {
                string message;
                while ((message = reader.Next()) != null)
                    Write(link, header + message);
            }
            catch (Exception)
            {
            }
            gateway.Close();
            // Only a link still served by this gateway connection is told; a new identity has replaced it otherwise.
            if (link.Gateway == gateway)
            {
                link.Gateway = null;
                Send(link, "Offline ", new JObject { { "Command", "Offline" }, { "Message", "Gateway " + link.Serial + " is offline" } });
            }
        }

        static JObject Reply(string command, bool status, string message)
        {
            return new JObject { { "Command", command }, { "Reply", true }, { "Status", status }, { "Message", message } };
        }

        void WriteGateway(TcpClient gateway, JObject request)
        {
            string json = request.ToString(Formatting.None);
            byte[] bytes = Encoding.UTF8.GetBytes(json + "\r\n");
            gateway.GetStream().Write(bytes, 0, bytes.Length);
            Print("gateway << " + json);
        }

        void Send(Link link, string header, JObject message)
        {
            Write(link, header + message.ToString(Formatting.None));
        }

        void Write(Link link, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\n\r\n");
            try
            {
                lock (link.WriteLock)
                    link.Stream.Write(bytes, 0, bytes.Length);
                Print(">> " + text);
            }
            catch (Exception e)
            {
                Print("send failed: " + e.Message);
            }
        }

        void Close(Link link)
        {
            lock (links)
                links.Remove(link);
            var gateway = link.Gateway;
            link.Gateway = null;
            gateway?.Close();
            link.Client.Close();
        }

        X509Certificate2 MakeCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Calvonex relay stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(Host);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            }
        }

        void Print(string text)
        {
            var log = Log;
            if (log != null)
                lock (log)
                    log.WriteLine(text);
        }
    }
}
