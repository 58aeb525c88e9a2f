using System;
using Newtonsoft.Json.Linq;
using FenbeTra.Utilities;

namespace FenbeTra
{
    public abstract class ClientThreadController
    {
        // Thread variables
        protected System.Threading.AutoResetEvent threadResetEvent;
        protected System.Threading.Thread clientThread;
        protected bool isAlive;

        public bool IsRunning { get; protected set; }

        protected CalvonexNetworkHandler2 NetworkComponent { get { return CalvonexGlobalComponents.Client; } }

        /// <summary>
        /// True on this controller's own thread.
        /// </summary>
        public bool IsCurrentThread { get { return System.Threading.Thread.CurrentThread == clientThread; } }

        /// <summary>True while this worker waits to stop the connection itself.</summary>
        public bool IsWaitingToStop { get; set; }

        /// <summary>
        /// Starts the worker as a named background thread; Main then waits for RunThread.
        /// </summary>
        protected ClientThreadController(string threadName)
        {
            threadResetEvent = new System.Threading.AutoResetEvent(false);
            isAlive = true;
            clientThread = new System.Threading.Thread(Main) { Name = threadName, IsBackground = true };
            clientThread.Start();
        }

        public abstract void Close();

        public virtual void RunThread()
        {
            this.threadResetEvent.Set();
        }

        public virtual void ResetThread()
        {
            this.threadResetEvent.Set();
        }

        protected abstract void Main();
    }

    public class BroadcastClientThreadController : ClientThreadController
    {
        protected bool BroadcastIsRunning { get; set; }

        // Broadcast Client

        protected System.Net.Sockets.UdpClient BroadcastClient { get; set; }

        /// <summary>
        /// This value is used both as the socket receive timeout and as the total wait for replies
        /// per address.
        /// </summary>
        protected int AutoDiscoveryTimeout { get { return 10000; } }

        public BroadcastClientThreadController() : base("BroadcastClientThread")
        {
        }

        protected override void Main()
        {
            // Only the thread with clientThread's name runs the loop. Any other caller returns
            // immediately.
            if (System.Threading.Thread.CurrentThread.Name != clientThread.Name)
                return;
            else
            {
                while (isAlive)
                {
                    try
                    {
                        // Only RunThread, which sets BroadcastIsRunning before signalling, leads
                        // to a send; Close clears it after each pass. A wake from ResetThread makes
                        // SendBroadcastSignals return at once and goes straight to Close.
                        CalvonexLog.WriteLog(this, string.Format("{0} - Broadcast Ready to start", clientThread.Name), ELogType.Normal);
                        this.IsRunning = false;
                        // AutoResetEvent releases one waiting thread and then resets itself, so
                        // each RunThread or ResetThread call allows exactly one pass through this
                        // loop.
                        threadResetEvent.WaitOne();
                        this.IsRunning = true;
                        
                        // Send request code to server via UDP
                        SendBroadcastSignals();
                        // Close clears BroadcastIsRunning and raises OnFinish after every run,
                        // whether it succeeded or failed.
                        Close();
                    }
                    catch (Exception ex)
                    {
                        CalvonexLog.WriteLog(this, string.Format("{0}: BroadcastClientThread Exception: {1}",
                            DateTime.Now.ToString("T"), ex.Message), ELogType.Normal);
                        Close();
                    }
                    try
                    {
                        CalvonexLog.WriteLog(this, string.Format(" (( {0} )) : Thread lifecycle has ended", clientThread.Name), ELogType.Normal);
                    }
                    catch { }
                }
            }
        }

        public override void RunThread()
        {
            this.BroadcastIsRunning = true;
            base.RunThread();
        }

        public override void ResetThread()
        {
            this.BroadcastIsRunning = false;
            base.ResetThread();
        }
       
        /////////////////////////// BROADCAST CLIENT ///////////////////////////

        #region BROADCAST CLIENT METHODS

        private void SendBroadcastSignals()
        {
            if (!BroadcastIsRunning)
                return;

            // get localip of all network interfaces
            var localIPs = IPAddressHelper.LocalIPList();
            string toastText = string.Empty;
            localIPs.ForEach(address => { toastText = string.Format("{0}\n+IPList: {1}", toastText, address); });
            CalvonexLog.WriteLog(this, string.Format("{0} : IPList? {1}", clientThread.Name, toastText), ELogType.Normal);
            foreach (var ip in localIPs)
            {
                // broadcast uses udp
                SendBroadcastSignalAndReceiveReply(ip);
            }
        }

        private void SendBroadcastSignalAndReceiveReply(System.Net.IPAddress ipAddress)
        {
            // change ip address to broadcast on ir something
            // The fixed base address is the setting FENBETRA_BROADCAST_BASE (default 192.168.0.17).
            var localIP = NetworkComponent.IsEmulator ? ipAddress : System.Net.IPAddress.Parse(Environment.GetEnvironmentVariable("FENBETRA_BROADCAST_BASE") ?? "192.168.0.17");

            // create a new UdpClient on the first run
            if (BroadcastClient == null)
                // create UDP object to send packets
                BroadcastClient = new System.Net.Sockets.UdpClient();

            BroadcastClient.EnableBroadcast = true;
            // With this timeout, Receive throws a SocketException instead of blocking forever, and
            // that is logged as a timeout below.
            BroadcastClient.Client.ReceiveTimeout = AutoDiscoveryTimeout;

            // Get Subnetmast
            System.Net.IPAddress subnetMask;
            try
            {
                CalvonexLog.WriteLog(this, string.Format("{0} : get subnetmast method1", clientThread.Name), ELogType.Normal);
                subnetMask = NetworkComponent.PlatformSubnetMask.GetSubnetMask(localIP);

                // A null mask counts as failure, so the next method is tried.
                if (subnetMask == null)
                    throw new NullReferenceException();
            }
            catch (Exception)
            {
                CalvonexLog.WriteLog(this, string.Format("{0} : get subnetmast method2", clientThread.Name), ELogType.Normal);
                subnetMask = IPAddressHelper.GetSubnetMask2(localIP);

                // A null here rethrows and leaves the method before any send. Main's catch then
                // logs it and calls Close.
                if (subnetMask == null)
                    throw;
            }
            catch
            {
                CalvonexLog.WriteLog(this, string.Format("{0} : get subnetmast method3", clientThread.Name), ELogType.Normal);
                subnetMask = System.Net.IPAddress.Parse(IPAddressHelper.GetSubnetMask1(localIP.ToString()));
            }

            CalvonexLog.WriteLog(this, string.Format("{0} : subnetmask? {1}", clientThread.Name, subnetMask), ELogType.Normal);
            // Get Broadcast Address.
            var broadcastIPAddress = IPAddressHelper.GetBroadcastAddress(localIP, subnetMask);

            /* Assuming we use a block of IPv4 addresses ended with X.X.X.-255 for a local segment,*/
            var ipBroadCast = new System.Net.IPEndPoint(broadcastIPAddress, 7999);

            // Packed data as array byte
            var sendbytes = System.Text.Encoding.ASCII.GetBytes("CalvonexGateway?");

            // Broadcast it.
            try
            {
                BroadcastClient.Send(sendbytes, sendbytes.Length, ipBroadCast);
                CalvonexLog.WriteLog(this, string.Format("{0} : Broadcast sent! command: {1}", clientThread.Name, System.Text.Encoding.ASCII.GetString(sendbytes)), ELogType.Normal);
            }
            catch (Exception ex)
            {
                CalvonexLog.WriteLog(this, string.Format("{0} : Exception: {1}", clientThread.Name, ex.Message), ELogType.Normal);
                return;
            }
            // Wait for response signal from server
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (BroadcastIsRunning)
            {
                try
                {
                    // Receive overwrites the endpoint with the sender's address, so the reply is
                    // tagged with the gateway's own address rather than the broadcast address.
                    var val = BroadcastClient.Receive(ref ipBroadCast);

                    string returnData = System.Text.Encoding.ASCII.GetString(val, 0, val.Length);
                    CalvonexLog.WriteLog(this, string.Format("{0} : Broadcast Received! command: {1}", clientThread.Name, returnData), ELogType.Normal);
                    this.ReceivedReplyFromBroadcast(returnData, ipBroadCast);
                }
                catch (System.Net.Sockets.SocketException sockex)
                {
                    CalvonexLog.WriteLog(this, string.Format("{0} : Timeout. {1}", clientThread.Name, sockex.Message), ELogType.Normal);
                }
                catch (Exception ex)
                {
                    CalvonexLog.WriteLog(this, string.Format("{0} : Exception. {1}", clientThread.Name, ex.Message), ELogType.Normal);
                }
                // The loop keeps reading while datagrams are still queued, even past the timeout.
                // It ends only when nothing is pending and more than 10000 ms have passed since
                // the send. A reply at 9.9 s followed by a timed-out Receive can stretch the wait
                // to about 20 s.
                if (BroadcastClient == null || BroadcastClient.Available <= 0)
                    // stop complete broadcast if nothing received from any broadcasts after 10 secs or Timeout
                    if (stopwatch.Elapsed.TotalMilliseconds > AutoDiscoveryTimeout)
                    {
                        CalvonexLog.WriteLog(this, string.Format("{0} : break broadcast loop", clientThread.Name), ELogType.Normal);
                        break;
                    }
            }

            // The socket is closed after each address, so the next address gets a new UdpClient.
            if (BroadcastClient != null)
            {
                // UDP is "connectionless" so there isn't technically a connection to close.
                BroadcastClient.Close();
                CalvonexLog.WriteLogAndToast(this, string.Format("{0}: {1}",
                    DateTime.Now.ToString("T"), "BroadcastClient is now closed"), ELogType.Normal);
                BroadcastClient = null;
            }
        }

        /// <summary>
        /// The JSON starts at the first space. For example, "CalvonexGateway {...}" yields " {...}",
        /// and Parse ignores the leading space. With no space, IndexOf gives -1 and Substring
        /// throws, which the caller's generic catch logs.
        /// </summary>
        private void ReceivedReplyFromBroadcast(string returnData, System.Net.IPEndPoint groupEp)
        {
            // remove "CalvonexGateway " from return data
            var jsonString = returnData.Substring(returnData.IndexOf(' '));

            // parse response to json
            var info = Newtonsoft.Json.Linq.JObject.Parse(jsonString);
            CalvonexBroadcastClient reply;
            // The first attempt includes UserSerialNo. If it throws, the reply is rebuilt from the
            // remaining fields.
            try
            {
                reply = CalvonexBroadcastClient.Create(
                info["Port"].Value<int>(),
                info["SerialNo"].Value<string>(),
                info["UserSerialNo"].Value<string>(),
                info["Name"].Value<string>(),
                groupEp.Address);
            }
            catch (Exception)
            {
                reply = CalvonexBroadcastClient.Create(
                info["Port"].Value<int>(),
                info["SerialNo"].Value<string>(),
                info["Name"].Value<string>(),
                groupEp.Address);
            }

            // serial number does not exists in the list, add to list
            if (!CalvonexGlobalComponents.BroadcastClientHandler.Exists(broadcastClient =>
                broadcastClient.SerialNo == reply.SerialNo &&
                object.Equals(broadcastClient.GatewayAddress, reply.GatewayAddress)))
            {
                CalvonexGlobalComponents.BroadcastClientHandler.Add(reply);
            }

            // listing process
            NetworkComponent.EventManager.OnBroadcastReceivedReply(new BroadcastReceivedReplyHandlerArgs(CalvonexGlobalComponents.BroadcastClientHandler));
        }

        #endregion

        public override void Close()
        {
            try
            {
                BroadcastIsRunning = false;
                if (BroadcastClient != null)
                {
                    BroadcastClient.Close();
                    CalvonexLog.WriteLog(this, string.Format("{0}: {1}",
                        DateTime.Now.ToString("T"), "BroadcastClient is now closed"), ELogType.Normal);
                    BroadcastClient = null;
                }
            }
            finally
            {
                // Placed in finally so listeners are told the run finished even if closing the
                // socket throws.
                NetworkComponent.EventManager.OnFinish();

            }
        }
    }
}
