/*
 * Runs a dedicated connect thread that, each time it is woken with ConnectIsRunning set, picks a
 * route to the gateway and opens the TcpClient held by NetworkComponent. On Wi-Fi whose SSID
 * matches the saved profile it tries the profile's address directly, then a broadcast search by
 * serial number, and finally the relay host on port 8001. On other Wi-Fi or on mobile data it goes
 * straight to the relay. ConnectSocket does the socket work with a 15-second connect timeout and,
 * for the relay host, wraps the socket in an SslStream through ConnectToSsl. Main then reports the
 * outcome through NetworkComponent, and on an unidentified TLS relay link it sends a server-info
 * command.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Android.Provider;
using Android.Net.Wifi;

namespace FenbeTra
{
    public class ConnectClientThreadController : ClientThreadController
    {
        /// <summary>
        /// Relay host name or address. It is also the TLS target host in ConnectToSsl, and
        /// ConnectSocket uses a substring match on it to decide whether a connection goes through
        /// the relay and so needs TLS.
        /// </summary>
        private String GatewayHostIP;
        /// <summary>
        /// Set by the TLS handshake callback to wake ConnectToSsl, and also by ResetThread, so a
        /// wait in ConnectToSsl ends on either one. As an AutoResetEvent it lets one waiter through
        /// per Set and then rearms itself.
        /// </summary>
        private AutoResetEvent asyncWaitEvent;

        // error message when connecting
        protected string ErrorMessage { get; set; }
        /// <summary>
        /// True from RunThread until Close. Main reports success or failure only while it is still
        /// true, so a Close during an attempt suppresses the result events.
        /// </summary>
        protected bool isConnecting;

        // running the connect thread
        protected bool ConnectIsRunning { get; set; }

        public ConnectClientThreadController() : base("ConnectClientThread")
        {
            asyncWaitEvent = new AutoResetEvent(false);
            // The relay server host: the setting FENBETRA_GATEWAY_HOST, by default the cloud host.
            GatewayHostIP = Environment.GetEnvironmentVariable("FENBETRA_GATEWAY_HOST") ?? "cloudhost.example";
        }

        /// <summary>
        /// Clears isConnecting before aborting the thread. The finally drops the thread reference
        /// even if Abort throws.
        /// </summary>
        public override void Close()
        {
            isConnecting = false;

            try { if (clientThread != null) clientThread.Abort(); }
            finally { clientThread = null; }
        }

        /// <summary>
        /// Sets both flags before the base RunThread, so that Main, once woken, sees
        /// ConnectIsRunning true and runs one connection attempt.
        /// </summary>
        public override void RunThread()
        {
            isConnecting = true;
            
            ConnectIsRunning = true;
            base.RunThread();
        }
        /// <summary>
        /// Clears ConnectIsRunning before the base reset, so a wake-up caused by the reset skips
        /// the connection body. It also sets asyncWaitEvent, so a thread blocked in ConnectToSsl is
        /// released.
        /// </summary>
        public override void ResetThread()
        {
            ConnectIsRunning = false;
            asyncWaitEvent.Set();
            base.ResetThread();
        }

        // communicate with TCP_Client sockets
        protected override void Main()
        {
            // Main proceeds only on the thread whose name matches clientThread. A call from any
            // other thread returns at once.
            if (Thread.CurrentThread.Name != clientThread.Name)
                return;

            // Each pass handles one connection request. It clears the flags, parks on
            // threadResetEvent, does the work, and loops back to park again until isAlive turns
            // false.
            while (isAlive)
            {
                try
                {
                    // Cleared before parking, so a wake-up not preceded by RunThread falls through
                    // without connecting.
                    ConnectIsRunning = false;
                    IsRunning = false;
                    threadResetEvent.WaitOne();
                    IsRunning = true;
              
                    CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) IsSocketShutDown? {1}", clientThread.Name, NetworkComponent.IsSocketShutDown), ELogType.Normal);
                    CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ReceiveCommandQueueController.WaitOne()", clientThread.Name), ELogType.Normal);

                    if (ConnectIsRunning)
                    {
                        bool hasConnected;

                        CalvonexLog.WriteLog(this, String.Format("If Wifi is connected AND SSID matches saved SSID:"), ELogType.Normal);
                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) ActiveNetwork? {1} | ActiveNetworkState? {2}", clientThread.Name, NetworkComponent.ActiveNetwork, NetworkComponent.ActiveNetworkState), ELogType.Normal);
                        // Route choice: Wi-Fi with the saved SSID tries the local gateway first.
                        // Any other connected Wi-Fi, or connected mobile data, uses the relay on
                        // port 8001. With neither connected, nothing is attempted.
                        if (NetworkComponent.ActiveNetwork == ENetworkType.Wifi && NetworkComponent.ActiveNetworkState == ENetworkState.Connected)
                        {
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) WifiNetworkSSID : {1} | CurrentProfile.SSID : {2}", clientThread.Name, NetworkComponent.WifiNetworkSSID, CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SSID), ELogType.Normal);
                            if (NetworkComponent.WifiNetworkSSID == CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SSID)
                            {
                                CalvonexLog.WriteLog(this, String.Format("Try connecting to saved IP."), ELogType.Normal);
                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);
                                // Direct attempt to the profile's saved address. A profile whose
                                // Port is null connects to that address on port 8000.
                                hasConnected = ConnectSocket(
                                    CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress,
                                    CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Port.HasValue ? CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Port.Value : 8000
                                );

                                // Set to Direct before the result is checked. On failure the
                                // branch below overwrites it with NotConnected, and later with
                                // Server if the relay is tried.
                                NetworkComponent.ConnectionType = EGatewayConnectionType.Direct;

                                CalvonexLog.WriteLog(this, String.Format("If failed, broadcast to search the first matched Serial No."), ELogType.Normal);
                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) hasConnected? {1}", clientThread.Name, hasConnected), ELogType.Normal);
                                if(!hasConnected)
                                {
                                    NetworkComponent.ConnectionType = EGatewayConnectionType.NotConnected;

                                    // Each stage appends one dot to the dialog text and
                                    // republishes it. A text T reads T. after this step and T..
                                    // after the broadcast wait, showing progress.
                                    NetworkComponent.ConnectDialogText += ".";
                                    NetworkComponent.EventManager.OnChangeDialogMessage(
                                        new ChangeConnectDialogMessageHandlerArgs(
                                            NetworkComponent.ConnectDialogText));

                                    CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) StartBroadCasting()", clientThread.Name), ELogType.Normal);
                                    NetworkComponent.StartBroadCasting();
                                    
                                    CalvonexLog.WriteLog(this, String.Format("Rebroadcasting."), ELogType.Normal);
                                    // Blocks until PendingBroadcastController is signalled, so the
                                    // broadcast replies in BroadcastClientHandler are in place
                                    // before the serial-number lookup below.
                                    NetworkComponent.PendingBroadcastController.WaitOne();

                                    NetworkComponent.ConnectDialogText += ".";
                                    NetworkComponent.EventManager.OnChangeDialogMessage(
                                        new ChangeConnectDialogMessageHandlerArgs(
                                            NetworkComponent.ConnectDialogText));
                                    
                                    CalvonexLog.WriteLog(this, String.Format("If has matching Serial No."), ELogType.Normal);
                                    // Logs the serial number of every broadcast reply, to show why
                                    // a match was or was not found.
                                    CalvonexGlobalComponents.BroadcastClientHandler.ForEach(
                                        client =>
                                        {
                                            CalvonexLog.WriteLog(this, String.Format("client.SerialNo: {0}", client.SerialNo), ELogType.Normal);
                                        }
                                    );

                                    // A reply whose SerialNo equals the profile's SerialNo means
                                    // the same gateway answered on this network, possibly at a new
                                    // address.
                                    if (
                                        CalvonexGlobalComponents.BroadcastClientHandler.Exists(
                                            client => client.SerialNo == CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SerialNo)
                                        )
                                    {
                                        CalvonexLog.WriteLog(this, String.Format("Connect to the new IP."), ELogType.Normal);
                                        CalvonexBroadcastClient client =
                                            CalvonexGlobalComponents.BroadcastClientHandler.Find(
                                                eachClient =>
                                                    eachClient.SerialNo ==
                                                    CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SerialNo);
                                        // Overwrites the current profile with the reply's address,
                                        // port, name and serial numbers. This retry and later
                                        // direct attempts then use the address the gateway
                                        // announced.
                                        CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress = client.GatewayAddress.ToString();
                                        CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Port = client.Port;
                                        CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Name = client.Name;
                                        CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SerialNo = client.SerialNo;
                                        CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserSerialNo = client.UserSerialNo;

                                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);
                                        // Second direct attempt, to the announced address. The
                                        // port falls back to 8000 if the reply carried none.
                                        hasConnected = ConnectSocket(
                                            CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress,
                                            CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Port.HasValue ? CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Port.Value : 8000
                                            );

                                        NetworkComponent.ConnectionType = EGatewayConnectionType.Direct;

                                        CalvonexLog.WriteLog(this, String.Format("Else if failed."), ELogType.Normal);
                                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) hasConnected? {1}", clientThread.Name, hasConnected), ELogType.Normal);

                                        if (!hasConnected)
                                        {
                                            CalvonexLog.WriteLog(this, String.Format("Connect through server."), ELogType.Normal);
                                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);
                                            // Last resort: the relay host on port 8001.
                                            // ConnectionType becomes Server whatever the outcome,
                                            // so after a failure it still reads Server while
                                            // hasConnected is false.
                                            hasConnected = ConnectSocket(GatewayHostIP, 8001);

                                            NetworkComponent.ConnectionType = EGatewayConnectionType.Server;
                                           
                                        }
                                    }
                                    else
                                    {
                                        CalvonexLog.WriteLog(this, String.Format("If no matching Serial No, connect through server."), ELogType.Normal);
                                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);
                                        // No reply matched the saved serial number, so the relay
                                        // is the only remaining route.
                                        hasConnected = ConnectSocket(GatewayHostIP, 8001);

                                        NetworkComponent.ConnectionType = EGatewayConnectionType.Server;
                                    }
                                }
                            }
                            else
                            {
                                CalvonexLog.WriteLog(this, String.Format("If Wifi is connected BUT SSID does not match, Connect through server."), ELogType.Normal);
                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);

                                // Wi-Fi is connected but on another SSID, so the saved local
                                // address is skipped and only the relay is tried.
                                hasConnected = ConnectSocket(GatewayHostIP, 8001);

                                NetworkComponent.ConnectionType = EGatewayConnectionType.Server;
                            }
                        }
                        else if (NetworkComponent.ActiveNetwork == ENetworkType.MobileData && NetworkComponent.ActiveNetworkState == ENetworkState.Connected)
                        {
                            CalvonexLog.WriteLog(this, String.Format("Connect through server. DO NOT connect through saved IP."), ELogType.Normal);
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);
                            hasConnected = ConnectSocket(GatewayHostIP, 8001);

                            NetworkComponent.ConnectionType = EGatewayConnectionType.Server;
                        }
                        else
                        {
                            CalvonexLog.WriteLog(this, String.Format("Not Connected."), ELogType.Normal);
                            // With no usable network ConnectSocket is not called. ErrorMessage
                            // therefore keeps whatever an earlier attempt left, possibly null, and
                            // that value goes to HandleConnectionFailed below.
                            hasConnected = false;

                            NetworkComponent.ConnectionType = EGatewayConnectionType.NotConnected;
                        }

                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) isConnecting? {1}", clientThread.Name, isConnecting), ELogType.Normal);
                        if (isConnecting)
                        {
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) hasConnected? {1}", clientThread.Name, hasConnected), ELogType.Normal);
                            if (hasConnected)
                            {
                                CalvonexLog.WriteLog(this, String.Format("{0}: Connection Success", DateTime.Now.ToString("T")), ELogType.Normal);
                                NetworkComponent.HandleConnectionSuccess();

                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) ConnectionType? {1} | IsUsingCloudServer? {2}", clientThread.Name, NetworkComponent.ConnectionType, NetworkComponent.IsUsingCloudServer), ELogType.Normal);
                                // Only a relay link whose TLS handshake succeeded
                                // (IsUsingCloudServer) and that has not yet identified itself
                                // sends ServerInfoCommand. A direct link, or a relay link left
                                // without TLS, skips this.
                                if (NetworkComponent.ConnectionType == EGatewayConnectionType.Server)
                                {
                                    if (NetworkComponent.IsUsingCloudServer)
                                    {
                                        NetworkComponent.ConnectDialogText += ".";
                                        NetworkComponent.EventManager.OnChangeDialogMessage(
                                            new ChangeConnectDialogMessageHandlerArgs(
                                                NetworkComponent.ConnectDialogText));

                                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) HasAlreadyIdentified? {1}", clientThread.Name, NetworkComponent.HasAlreadyIdentified), ELogType.Normal);
                                        if (!NetworkComponent.HasAlreadyIdentified)
                                        {
                                            NetworkComponent.ConnectDialogText += ".";
                                            NetworkComponent.EventManager.OnChangeDialogMessage(
                                                new ChangeConnectDialogMessageHandlerArgs(
                                                    NetworkComponent.ConnectDialogText));

                                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) NetworkComponent.IsConnected ()? {1}", clientThread.Name, NetworkComponent.IsConnected()), ELogType.Normal);
                                            // Checked again because the link may have dropped
                                            // since ConnectSocket returned. The command is sent
                                            // only on a live socket, with false and 15000 as its
                                            // other arguments.
                                            if (NetworkComponent.IsConnected())
                                            {
                                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ConnectSocket()", clientThread.Name), ELogType.Normal);

                                                NetworkComponent.SendCommand(CalvonexCommands.ServerInfoCommand(), false, 15000);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // ErrorMessage holds the message set by the most recent failed
                                // ConnectSocket call.
                                NetworkComponent.HandleConnectionFailed(ErrorMessage);
                            }
                        }
                        hasConnected = false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the attempt is printed to the console and raised as a
                    // Disconnected event with its message. The loop then goes back to wait for the
                    // next request.
                    Console.WriteLine("{0}: ConnectClientThread Exception: {1}", DateTime.Now.ToString("T"), ex.Message);
                    NetworkComponent.EventManager.OnDisconnected(
                        new DisconnectedHandlerArgs(ex.Message)
                    );
                }

                try
                {
                    // This log call is guarded by its own try, so a logging failure cannot escape
                    // the loop and end Main.
                    CalvonexLog.WriteLog(this, String.Format(" (( {0} )) : Thread lifecycle has ended", clientThread.Name), ELogType.Normal);
                }
                catch { }
            };
        }

        /// <summary>
        /// Connect to Server
        /// </summary>
        /// <param name="hostNameOrAddress">Gateway Server IP Address</param>
        /// <param name="port">Gateway Server Port</param>
        /// <returns>Boolean for connection</returns>
        private Boolean ConnectSocket(String hostNameOrAddress, Int32 port)
        {
            // if the information is not null
            if (String.IsNullOrEmpty(hostNameOrAddress))
            {
                // An empty host fails at once with this message, without reaching DNS.
                ErrorMessage = "An address incompatible with the requested protocol was used";
                return false;
            }

            if (NetworkComponent.AppClient == null)
            {
                // AppClient must already exist. This method only replaces it after a failed
                // attempt; it does not create the first one.
                ErrorMessage = "TCPClient is not initialized";
                return false;
            }

            try
            {
                // Tells the UI which host is being tried before any blocking work starts.
                NetworkComponent.EventManager.OnConnectDialog(
                    new ConnectDialogHandlerArgs(hostNameOrAddress)
                );

                IPAddress ipAddress;
                // A literal address parses directly. A host name makes Parse throw, and DNS then
                // supplies its first address. An empty address list throws, and the outer catch
                // turns that into a false result carrying the exception message.
                try
                {
                    ipAddress = IPAddress.Parse(hostNameOrAddress);
                }
                catch
                {
                    ipAddress = Dns.GetHostEntry(hostNameOrAddress).AddressList[0];
                }

                if (NetworkComponent.IsEmulator && hostNameOrAddress == "localhost")
                {
                    // special provision for testing locally using the emulator. It seems the emulator cannot perform Connect by using the hostNameOrAddress
                    ipAddress = IPAddress.Parse("10.0.2.2");
                }

                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, port);

                // Blocks for up to 15000 ms, which is 15 s, while connecting. A timeout throws,
                // and the outer catch then renews AppClient.
                CallWithTimeout(ConnectToHostname, 15000, NetworkComponent.AppClient, ipEndPoint);

                // Success is judged by NetworkComponent.IsConnected rather than by the connect
                // call returning.
                if (NetworkComponent.IsConnected())
                {
                    // Reset on every successful connect. Only a completed TLS handshake below sets
                    // it true, so a direct link always ends with it false.
                    NetworkComponent.IsUsingCloudServer = false;

                    // Only connections to the relay host get TLS. In demo mode with the default
                    // demo host name the link stays plain; otherwise ConnectToSsl runs.
                    if (hostNameOrAddress.Contains(GatewayHostIP))
                    {
                        try
                        {
                            if (NetworkComponent.IsConnectingToDemo)
                            {
                                if (NetworkComponent.UsingDefaultDemoHostname)
                                {
                                    // do nothing (this is the default demo mode)
                                }
                                else
                                {
                                    // Connect to ssl for registered user in demo mode
                                    var isSslSuccess = ConnectToSsl();

                                    if (isSslSuccess)
                                    {
                                        NetworkComponent.IsUsingCloudServer = true;
                                    }
                                    else
                                    {
                                        // After a failed handshake, IsUsingCloudServer stays
                                        // false. ClientStream is then replaced by a new SslStream
                                        // over the same socket, which has not been authenticated.
                                        NetworkComponent.IsUsingCloudServer = false;

                                        // reconnect back because connecting ssl may have already modify the connection
                                        if (NetworkComponent.ClientStream != null)
                                        {
                                            NetworkComponent.ClientStream.Close();
                                            NetworkComponent.ClientStream.Dispose();
                                            NetworkComponent.ClientStream = null;
                                        }
                                        NetworkComponent.ClientStream = new SslStream(NetworkComponent.AppClient.GetStream(), false,
                                            new RemoteCertificateValidationCallback(UserCertificateValidationCallback));
                                    }
                                }
                            }
                            else
                            {
                                // This is a relay connection outside demo mode. It uses the same
                                // TLS attempt and the same fallback as the registered-demo branch
                                // above.
                                var isSslSuccess = ConnectToSsl();

                                if (isSslSuccess)
                                {
                                    NetworkComponent.IsUsingCloudServer = true;
                                }
                                else
                                {
                                    NetworkComponent.IsUsingCloudServer = false;

                                    // reconnect back because connecting ssl may have already modify the connection
                                    if (NetworkComponent.ClientStream != null)
                                    {
                                        NetworkComponent.ClientStream.Close();
                                        NetworkComponent.ClientStream.Dispose();
                                        NetworkComponent.ClientStream = null;
                                    }
                                    NetworkComponent.ClientStream = new SslStream(NetworkComponent.AppClient.GetStream(), false,
                                        new RemoteCertificateValidationCallback(UserCertificateValidationCallback));
                                }
                            }
                        }
                        catch (System.Net.Sockets.SocketException e)
                        {
                            // A socket error during TLS setup is logged with its numeric code and
                            // the SocketError name cast from it. The method still returns true,
                            // because the TCP connect succeeded.
                            CalvonexLog.WriteLog(this,
                                "SocketException: ErrorCode=" + e.ErrorCode + ". " +
                                ((System.Net.Sockets.SocketError)e.ErrorCode)
                                , ELogType.Normal);
                        }
                    }

                    // True means the TCP connect succeeded. Whether TLS succeeded is reported
                    // separately through IsUsingCloudServer.
                    return true;
                }
                else
                {
                    if (NetworkComponent.AppClient != null)
                    {
                        // After a failed connect the client is closed and replaced. The new client
                        // is an IPv4 TcpClient with 5000 ms send and receive timeouts, so the next
                        // call starts with an unused client.
                        NetworkComponent.AppClient.Close();
                        NetworkComponent.AppClient = null;
                    } NetworkComponent.AppClient = new TcpClient(AddressFamily.InterNetwork) { SendTimeout = 5000, ReceiveTimeout = 5000 };

                    return false;
                }
            }
            catch (Exception ex)
            {
                // ErrorMessage takes the exception text, which Main passes to
                // HandleConnectionFailed. AppClient is then renewed as in the failure branch
                // above.
                ErrorMessage = ex.Message;

                if (NetworkComponent.AppClient != null)
                {
                    NetworkComponent.AppClient.Close();
                    NetworkComponent.AppClient = null;
                }
                NetworkComponent.AppClient = new TcpClient(AddressFamily.InterNetwork) { SendTimeout = 5000, ReceiveTimeout = 5000 };
                return false;
            }
        }

        /// <summary>
        /// Starts an asynchronous connect and waits on its handle for up to timeoutMiliseconds. On
        /// completion, EndConnect rethrows any connect error. When the wait expires, a
        /// TimeoutException is thrown to the caller.
        /// </summary>
        private void CallWithTimeout(Action<TcpClient, IPEndPoint> action, int timeoutMiliseconds, TcpClient client, IPEndPoint ipEndPoint)
        {
            IAsyncResult iar = client.BeginConnect(ipEndPoint.Address, ipEndPoint.Port, null, client);
            bool success = iar.AsyncWaitHandle.WaitOne(timeoutMiliseconds, false);
            if (success)
            {
                client.EndConnect(iar);
            }
            else
            {
                throw new TimeoutException("Connection through Emulator Timed Out");
            }      
        }
        private void ConnectToHostname(TcpClient client, IPEndPoint ipEndPoint)
        {
            if (client == null || ipEndPoint == null)
            {
                throw new NullReferenceException();
            }
            client.Connect(ipEndPoint);
        }

        /// <summary>
        /// Replaces ClientStream with a new SslStream over AppClient's network stream and runs the
        /// client handshake. It returns false after logging the error and any inner error;
        /// otherwise it returns true.
        /// </summary>
        private bool ConnectToSsl()
        {
            // Adds one progress dot to the connect dialog before the handshake starts.
            NetworkComponent.ConnectDialogText += ".";
            NetworkComponent.EventManager.OnChangeDialogMessage(
                new ChangeConnectDialogMessageHandlerArgs(
                    NetworkComponent.ConnectDialogText));

            if (NetworkComponent.ClientStream != null)
            {
                NetworkComponent.ClientStream.Close();
                NetworkComponent.ClientStream.Dispose();
                NetworkComponent.ClientStream = null;
            }
            // The false argument means closing this SslStream also closes the network stream under
            // it. Server certificates are checked by UserCertificateValidationCallback.
            NetworkComponent.ClientStream = new SslStream(NetworkComponent.AppClient.GetStream(), false,
                new RemoteCertificateValidationCallback(UserCertificateValidationCallback));

            try
            {
                // A failed handshake is passed to this thread: thrown in the callback it would end the process.
                Exception handshakeError = null;
                // GatewayHostIP is passed as the target host, the name the server certificate is
                // matched against. The callback records any failure and then sets asyncWaitEvent.
                NetworkComponent.ClientStream.BeginAuthenticateAsClient(GatewayHostIP, ar =>
                    {
                        try
                        {
                            NetworkComponent.ClientStream.EndAuthenticateAsClient(ar);
                            NetworkComponent.ClientStream.Flush();
                        }
                        catch (Exception e) { handshakeError = e; }
                        asyncWaitEvent.Set();
                    }, null);

                // Waits with no timeout. It returns when either the handshake callback or
                // ResetThread sets the event.
                asyncWaitEvent.WaitOne();
                if (handshakeError != null) throw handshakeError;

                // Read and write timeouts of 500000 ms, which is 500 seconds, are applied only
                // after a successful handshake.
                NetworkComponent.ClientStream.ReadTimeout = 500000;
                NetworkComponent.ClientStream.WriteTimeout = 500000;
            }
            catch (Exception e)
            {
                CalvonexLog.WriteLog(this, "Error when authenticating server: " + e.Message, ELogType.Normal);
                if (e.InnerException != null) CalvonexLog.WriteLog(this, "Error when authenticating server: " + e.InnerException.Message, ELogType.Normal);
                return false;
            }
            return true;
        }

        private bool UserCertificateValidationCallback(object sender, X509Certificate certificate,
                      X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (chain.ChainStatus.Length == 1)
            {
                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors ||
                    certificate.Subject == certificate.Issuer)
                {
                    if (chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot)
                        return true;
                }
            }

            return false;
        }

    }
}
