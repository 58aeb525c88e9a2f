using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading.Tasks;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Android.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using FenbeTra.Debug;
using FenbeTra.ConfigManager;

namespace FenbeTra
{
    /// <summary>
    /// Connection manager for one gateway link: owns the TCP/SSL client, the send and receive
    /// queues with their wake-up events, the five worker thread controllers and the one-minute
    /// keep-alive timer. Commands pass through SendCommand and replies come back as typed calls
    /// that raise EventManager events.
    /// </summary>
    public class CalvonexNetworkHandler2
    {
        /// <summary>
        /// Three-character sequence that ends each command on the wire.
        /// </summary>
        public const string CommandTerminator = "\n\r\n";

        #region API: Public Networking Member Variable Declarations
        public ENetworkType ActiveNetwork { get; set; }

        public ENetworkState ActiveNetworkState { get; set; }

        public ELoginState LoginStatus { get; set; }

        public EGatewayConnectionType ConnectionType { get; set; }

        public string WifiNetworkSSID { get; set; }

        public string ConnectDialogText { get; set; }

        #endregion

        #region Networking Member Variables
        
        protected System.Threading.Timer MinuteLoop { get; set; }
        
        public Stopwatch ProgressStopwatch { get; protected set; }
        
        public Stopwatch TimeoutStopwatch { get; set; }
        
        public bool IsSocketShutDown { get; protected set; }
        
        public bool IsAntennaAttached { get; protected set; }
        
        public bool IsEmulator { get; protected set; }
        
        public IOnSubnetMask PlatformSubnetMask { get; protected set; }
        
        public bool IsUsingCloudServer { get; set; }

        protected string EncryptionKey
        {
            get;
            set;
        }
        
        public SslStream ClientStream { get; set; }

        protected TcpClient Client { get; set; }

        public Queue<SendPairCommand> SendQueueCommand { get; protected set; }
        
        public AutoResetEvent SendCommandQueueController { get; protected set; }

        public Queue<string> ReceiveQueueCommand { get; protected set; }
        
        public AutoResetEvent ReceiveCommandQueueController { get; protected set; }

        public AutoResetEvent PendingBroadcastController { get; protected set; }

        protected ConnectClientThreadController ConnectClientThread { get; set; }
        protected SendClientThreadController SendClientThread { get; set; }
        protected ExecuteClientThreadController ExecuteClientThread { get; set; }
        protected ReceiveClientThreadController ReceiveClientThread { get; set; }
        protected BroadcastClientThreadController BroadcastClientThread { get; set; }

        public NetworkEventManager EventManager { get; protected set; }
        
        public bool IsReconnecting { get; set; }
        
        public string LastDisconnectedCommand { get; set; }

        public string ServerTargetSerialNo { get; set; }

        /// <summary>
        /// New for each StartConnect, to tell connections apart in logs.
        /// </summary>
        public string ConnectionTraceID { get; protected set; }
        #endregion

        #region Backward Compatibility
        /// <summary>
        /// This is a mapping of the old variable for backward compatibility
        /// </summary>
        public TcpClient AppClient { get { return Client; } set { Client = value; } }
        #endregion

        #region Logic Member Variables
        
        public AutoResetEvent TimeoutThreadController { get; protected set; }

        public AutoResetEvent PendingIdentifyController { get; set; }
        
        public int TimeoutThreshold { get; protected set; }

        private CalvonexSmartDataHandler smartData;
        public CalvonexSmartDataHandler SmartData {
            get { return smartData; }
            protected set { CalvonexGlobalComponents.SmartDataHandler = smartData = value; }
        }

        private static bool isStopping;

        public bool UsingDefaultDemoHostname { get; set; }

        public bool IsConnectingToDemo { get; set; }

        public bool HasAlreadyIdentified { get; set; }

        SynchronizationContext synchronizationContext;

        readonly object mylockObject;
        #endregion

        public CalvonexNetworkHandler2()
        {
            LastDisconnectedCommand = string.Empty;
            IsReconnecting = false;
            IsSocketShutDown = false;
            IsUsingCloudServer = false;

            ConnectionType = EGatewayConnectionType.NotConnected;

            LoginStatus = ELoginState.NotLoggedIn;

            // Created with a 5000 ms send timeout so the handler always has a client, and
            // IsConnected() returns false instead of failing before the first connect.
            Client = new TcpClient(AddressFamily.InterNetwork) { SendTimeout = 5000};

            UsingDefaultDemoHostname = false;
            IsConnectingToDemo = false;
            HasAlreadyIdentified = false;

            // isStopping is static, so it is shared by every instance. Constructing a second
            // handler clears the guard even if another instance is in the middle of StopConnect.
            isStopping = false;
            this.mylockObject = new object();

            synchronizationContext =  new SynchronizationContext();
            // Insert code required on object creation below this point.
            SendCommandQueueController = new AutoResetEvent(false);
            ReceiveCommandQueueController = new AutoResetEvent(false);

            PendingBroadcastController = new AutoResetEvent(false);
            PendingIdentifyController = new AutoResetEvent(false);

            SendQueueCommand = new Queue<SendPairCommand>();
            ReceiveQueueCommand = new Queue<string>();

            // Default 5000 ms. Each SendCommand call overwrites it with its own timeoutThreshold,
            // 15000 by default, so the value always belongs to the most recently queued command.
            TimeoutThreshold = 5000;
            TimeoutThreadController = new AutoResetEvent(false);

            BroadcastClientThread = new BroadcastClientThreadController();
            ConnectClientThread = new ConnectClientThreadController();
            ReceiveClientThread = new ReceiveClientThreadController();
            ExecuteClientThread = new ExecuteClientThreadController();
            SendClientThread = new SendClientThreadController();

            EventManager = new NetworkEventManager();
        }

        /// <summary>
        /// Connected reflects the state of the socket's last operation, so a silently dropped link
        /// can still read true here. Any exception counts as not connected.
        /// </summary>
        public bool IsConnected()
        {
            if (Client == null) return false;

            try
            {
                return Client.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// Tests if socket connection is still alive.
        public bool SocketIsStillConnected()
        {
            // Poll with SelectRead is true when data is waiting or when the peer has closed. If it
            // is true and Available is 0, the peer closed, so this returns false. The 1
            // microsecond timeout keeps the check close to non-blocking.
            return !(Client.Client.Poll(1, SelectMode.SelectRead) && Client.Client.Available == 0);
        }

        /// <summary>
        /// Close the thread safely.
        /// </summary>
        public void CloseClientThreads()
        {
            // The flag is set before any thread is reset so that worker loops and SendCommand see
            // the shutdown and stop taking new work.
            if (!IsSocketShutDown) IsSocketShutDown = true;

            // Each running worker is reset in turn. Workers that may be blocked on an
            // AutoResetEvent get that event set first, so they wake up and notice the reset.
            if (BroadcastClientThread.IsRunning)   BroadcastClientThread.ResetThread();
            if (ConnectClientThread.IsRunning)     ConnectClientThread.ResetThread();
            if (ExecuteClientThread.IsRunning) 
            {
                // Signal other threads to continue execution to avoid deadlocks
                ReceiveCommandQueueController.Set();
                ExecuteClientThread.ResetThread();
            }

            if (SendClientThread.IsRunning)        
            {
                // Signal other threads to continue execution to avoid deadlocks
                // because the timeout thread may be waiting while this sets IsSocketShutDown=true.
                TimeoutThreadController.Set();
                // Signal other threads to continue execution to avoid deadlocks
                // Just in case we are stuck waiting at SendCommandQueueController.WaitOne();
                SendCommandQueueController.Set();
                SendClientThread.ResetThread();
            }

            if (ReceiveClientThread.IsRunning)     ReceiveClientThread.ResetThread();
            
            // Busy-waits in 1 ms steps until all five workers report stopped. The events are set
            // again on every pass because an AutoResetEvent releases only one waiter per Set, and
            // a worker may block again after the first signal. If a worker never stops, this loop
            // never ends. A worker that called this itself is not waited for: it stops on return.
            Func<ClientThreadController, bool> busy = worker => worker.IsRunning && !worker.IsCurrentThread && !worker.IsWaitingToStop;
            while ( busy(BroadcastClientThread) || busy(ConnectClientThread) || 
                    busy(ExecuteClientThread) || busy(SendClientThread) || busy(ReceiveClientThread) )
            {
                Thread.Sleep(1);
                CalvonexLog.WriteLog(this, "☆", ELogType.Normal);
                if (BroadcastClientThread.IsRunning)
                    CalvonexLog.WriteLog(this, string.Format("¶¶¶¶¶¶¶¶ BroadcastClientThread.IsRunning? {0}",   BroadcastClientThread.IsRunning), ELogType.Normal);
                if (ConnectClientThread.IsRunning)
                    CalvonexLog.WriteLog(this, string.Format("¶¶¶¶¶¶¶¶ ConnectClientThread.IsRunning? {0}",   ConnectClientThread.IsRunning), ELogType.Normal);
                if (ExecuteClientThread.IsRunning)  
                {
                    // Signal other threads to continue execution to avoid deadlocks
                    ReceiveCommandQueueController.Set();
                    CalvonexLog.WriteLog(this, string.Format("¶¶¶¶¶¶¶¶ ExecuteClientThread.IsRunning? {0}",   ExecuteClientThread.IsRunning), ELogType.Normal);
                }
                if (SendClientThread.IsRunning)         
                {
                    // Signal other threads to continue execution to avoid deadlocks
                    // because the timeout thread may be waiting while this sets IsSocketShutDown=true.
                    TimeoutThreadController.Set();
                    // Signal other threads to continue execution to avoid deadlocks
                    // Just in case we are stuck waiting at SendCommandQueueController.WaitOne();
                    SendCommandQueueController.Set();
                    CalvonexLog.WriteLog(this, string.Format("¶¶¶¶¶¶¶¶ SendClientThread.IsRunning? {0}",   SendClientThread.IsRunning), ELogType.Normal);
                }
                if (ReceiveClientThread.IsRunning)  
                {
                    // Signal other threads to continue execution to avoid deadlocks
                    ReceiveCommandQueueController.Set();
                    CalvonexLog.WriteLog(this, string.Format("¶¶¶¶¶¶¶¶ ReceiveClientThread.IsRunning? {0}",   ReceiveClientThread.IsRunning), ELogType.Normal);
                }
            }
        }

        /// <summary>
        /// Start the Send, Receive, and Execute thread processing commands. This is invoke when the connection is sucessfull.
        /// </summary>
        public void StartThread()
        {
            // Order is receive, send, execute, so a reply to the first sent command already has a
            // reader. The broadcast and connect threads are not started here.
            ReceiveClientThread.RunThread();
            SendClientThread.RunThread();
            ExecuteClientThread.RunThread();
        }
        /// <summary>
        /// Stop the timer callback that executes every 1 minute
        /// </summary>
        public void StopMinuteLoop()
        {
            if (MinuteLoop != null)
            {
                // The timer is disabled before Dispose so that no further callbacks are scheduled.
                // A callback already running can still finish after this.
                MinuteLoop.Change(Timeout.Infinite, Timeout.Infinite);
                MinuteLoop.Dispose();
                MinuteLoop = null;
            }
        }
        /// <summary>
        /// Starts the timer callback that executes every minute.
        /// </summary>
        public void StartMinuteLoop()
        {
            // Ensure the timer is stopped
            if (MinuteLoop != null)
            {
                MinuteLoop.Change(Timeout.Infinite, Timeout.Infinite);
                MinuteLoop.Dispose();
                MinuteLoop = null;
            }

            // Start the minute timer loop
            MinuteLoop = new System.Threading.Timer(MinuteCallback, null, 60000, 60000);
        }


        /// <summary>
        /// Start the board cast thread and wait for Gateway to response to reponse of it's session information
        /// </summary>
        public void StartBroadCasting()
        {
            // Earlier broadcast results are discarded so that only gateways answering this run are
            // reported.
            CalvonexGlobalComponents.BroadcastClientHandler.Clear();
            BroadcastClientThread.RunThread();
        }
        /// <summary>
        /// Determine if the broadcast thread is still running
        /// </summary>
        /// <returns>true if it is still running; false if it stopped</returns>
        public bool IsBroadcasting()
        {
            return BroadcastClientThread.IsRunning;
        }
        /// <summary>
        /// Stop the broadcasting thread
        /// </summary>
        public void StopBroadcasting()
        {
            BroadcastClientThread.Close();
        }

        /// <summary>
        /// Method should be used before reconnecting or stop connection. This ensures the dead connection will be cleared as
        /// soon as possible. 
        /// </summary>
        public void StartConnect()
        {
            // The old client is closed before it is replaced, so a dead socket is released right
            // away instead of waiting for finalization.
            if (Client != null && Client.Client != null)
            {
                Client.Close();
                Client = null;
            }

            // A fresh client with IsSocketShutDown cleared is needed before the connect thread
            // starts. SendCommand returns early while the flag is still true.
            Client = new TcpClient(AddressFamily.InterNetwork) { SendTimeout = 5000};
            IsSocketShutDown = false;
            ConnectionTraceID = Guid.NewGuid().ToString("N");

            ConnectClientThread.RunThread();
        }

        /// <summary>
        /// Runs the action inline when already on the stored context, otherwise through Send, which
        /// blocks until the action has run. The context is a plain SynchronizationContext, whose
        /// Send runs the delegate on the calling thread.
        /// </summary>
        private void RunTask(Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            if (synchronizationContext == SynchronizationContext.Current) {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            } else {
                synchronizationContext.Send(
                    obj => {
                        try
                        {
                            action();
                            tcs.SetResult(null);
                        }
                        catch (Exception ex)
                        {
                            tcs.SetException(ex);
                        }
                    },
                    null
                );
            }
            // The TaskCompletionSource has already been completed above.
            tcs.Task.Start();
        }

        /// <summary>
        /// Stop the connection to the server.
        /// </summary>
        /// <code>
        ///  Thread thread=new Thread(StopConnect);
        ///  thread.Start(); 
        /// </code>
        public void StopConnect()
        {
            // A worker that stops the connection while another thread is stopping it waits for the
            // lock; that stop must not wait for the worker, and the worker then has nothing to stop.
            var worker = System.Linq.Enumerable.FirstOrDefault(new ClientThreadController[] { BroadcastClientThread, ConnectClientThread, ExecuteClientThread, SendClientThread, ReceiveClientThread },
                w => w != null && w.IsCurrentThread);
            if (worker != null) worker.IsWaitingToStop = true;
            try { StopConnect(worker); } finally { if (worker != null) worker.IsWaitingToStop = false; }
        }

        private void StopConnect(ClientThreadController worker)
        {
            // Shares mylockObject with SendCommand. SendCommand calls StopConnect while it holds
            // the lock, and that works only because Monitor locks are re-entrant on the same
            // thread.
            lock (mylockObject)
            {
                if (worker != null && worker.IsWaitingToStop && IsSocketShutDown && !isStopping) return;
                try
                {
                    // Guards against stopping again from the same thread while a stop is in
                    // progress, for example a re-entrant call through SendCommand.
                    if (isStopping)
                    {
                        return;
                    } else {
                        isStopping = true;
                    }

                    CalvonexLog.WriteLog(this, "████████ Stopping connection!", ELogType.Normal);
                    Console.WriteLine("\n{0}\n", CalvonexStackTrace.StackTraceLog());

                    // Signal that we are shutting down the connection... 
                    IsSocketShutDown = true;

                    // We reset the reconnecting flag so during the next time a commands fails, we try to reconnect
                    // IsReconnecting flag is only toggles when a send command operation fails to meet connectivity requirements
                    // Upon a successful connection, a command is sent to the server to identity the device with the location
                    // this also reset the IsReconnecting flag
                    IsReconnecting = false;

                    IsUsingCloudServer = false;

                    // Reset HasAlreadyIdentified flag so we can identify again for the next connection
                    HasAlreadyIdentified = false;

                    // Per-connection state is wiped so that the next session starts with no key,
                    // no relay target and a fresh identify.
                    EncryptionKey = string.Empty;

                    ServerTargetSerialNo = string.Empty;

                    // Stop timer loop
                    StopMinuteLoop();

                    if (SendQueueCommand != null)
                    {
                        if (SendQueueCommand.Count >= 0)
                        {
                            SendQueueCommand.Clear();
                        }

                        SendQueueCommand = null;
                    }

                    // Ensure command queue is reset
                    SendQueueCommand = new Queue<SendPairCommand>();

                    if (ReceiveQueueCommand != null)
                    {
                        if (ReceiveQueueCommand.Count >= 0)
                        {
                            ReceiveQueueCommand.Clear();
                        }

                        ReceiveQueueCommand = null;
                    }

                    // Ensure response queue is reset
                    ReceiveQueueCommand = new Queue<string>();

                    if (ProgressStopwatch != null)
                    {
                        ProgressStopwatch.Stop();
                        ProgressStopwatch.Reset();
                        ProgressStopwatch = null;
                    }

                    if (TimeoutStopwatch != null)
                    {
                        TimeoutStopwatch.Stop();
                        TimeoutStopwatch.Reset();
                        TimeoutStopwatch = null;
                    }


                    // The stream is closed before the socket it wraps. The client is replaced by a
                    // new unconnected one so that IsConnected() and StartConnect have a valid
                    // object to work with.
                    try
                    {
                        if (ClientStream != null)
                        {
                            ClientStream.Close();
                            ClientStream.Dispose();
                            ClientStream = null;
                        }

                        if (Client != null)
                        {
                            Client.Close();
                            Client = null;
                        }


                        Client = new TcpClient(AddressFamily.InterNetwork) { SendTimeout = 5000 , ReceiveTimeout = 5000 };
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("EXCEPTION EXCEPTION EXCEPTION EXCEPTION " + e);
                    }

                    // Threads are stopped after the socket is closed, so blocking reads and writes
                    // fail and return rather than waiting for data.
                    CloseClientThreads();

                    LoginStatus = ELoginState.NotLoggedIn;
                    ConnectionType = EGatewayConnectionType.NotConnected;
                    // The guard is only cleared on the success path. If an exception reaches the
                    // outer catch, isStopping stays true and every later StopConnect returns
                    // immediately.
                    isStopping = false;
                }
                catch (Exception e)
                {
                    CalvonexLog.WriteLog(this, string.Format("{0}: ({1}) Exception: {2}", DateTime.Now.ToString("T"), "CalvonexNetworkHandler2", e.Message), ELogType.Normal);
                }
            }

        }

        /// <summary>
        /// Send a command to server. It checks if the socket is still alive, if not, it will shutdown the connection and reconnect.
        /// This might cause delays so you can sent in false in the showProgress param not to display the progress indicator.
        /// 
        /// If add/edit an hierarchical command (aka jsonData[OuterMostCommand][InnerMostValue]), so the outer most command in included 
        /// on the list inside the if
        /// </summary>
        /// <code>
        ///     SendPairCommand newCommand;
        ///     newCommand.command      = command;
        ///     newCommand.needsPairing = showProgress;
        ///     newCommand.retryCount   = retryCount;
        ///     SendQueueCommand.Enqueue(newCommand);
        ///     SendCommandQueueController.Set();
        /// </code>
        /// <param name="command">A json string of the command to send</param>
        /// <param name="showProgress">True a busy indicator (default). False not to show anything</param>
        /// <param name="timeoutThreshold">Time in milliseconds to wait. This also includes the time it takes to get a response from the server</param>
        public void SendCommand(string command, bool showProgress = false, int timeoutThreshold = 15000, int retryCount = 0)
        {
            // Monitor.Enter with lockWasTaken guarantees the finally block releases the lock only
            // if it was actually acquired.
            bool lockWasTaken = false;
            try
            {
                Monitor.Enter(mylockObject, ref lockWasTaken);


                // On the cloud relay, each command except ServerPing and ServerInfo gets the
                // target gateway serial inserted, so the relay can route it. Those two are
                // addressed to the relay itself.
                if(IsUsingCloudServer)
                {
                    if (!command.Contains($"ServerPing") && !command.Contains($"ServerInfo"))
                    {
                        command  = CalvonexCommands.InsertTargetGatewayParam(command, ServerTargetSerialNo);
                    }
                }

                // Check if we are currently deep into the process of shutting down. It does not make any sense
                //  to send command while we are shutting down, it only creates problem
                if (IsSocketShutDown) return;

                // A dead link is not retried in place. The command is stored in
                // LastDisconnectedCommand and not queued. The connection is torn down and rebuilt,
                // and the caller gets no error.
                if (!IsConnected())
                {
                    LastDisconnectedCommand = command;
                    StopConnect();  // Call this because we detected the connection is dead

                    // Reconnect
                    IsReconnecting = true;
                    StartConnect();

                    return;
                }

                if (showProgress)
                {
                    // One stopwatch is shared by every command that shows progress. Calling Start
                    // again on a running stopwatch keeps it running and does not reset the elapsed
                    // time.
                    if (ProgressStopwatch == null)
                    {
                        ProgressStopwatch = new Stopwatch();
                    }
                    ProgressStopwatch.Start();

                    /// We no longer need to show "Sending" toast when when identity's being send. 
                    if (!command.Contains("ServerIdentity"))
                    {
                        EventManager.OnStartCommandProgressDialog(new StartCommandProgressDialogHandlerArgs("Sending Command", "Sending"));
                    }
                }

                SendPairCommand newCommand;

                newCommand.command      = command;
                newCommand.needsPairing = showProgress;
                newCommand.retryCount   = retryCount;

                // Set before the command is queued, so the send thread reads this command's
                // threshold when it wakes.
                TimeoutThreshold = timeoutThreshold;

                // Queue<T> is not thread-safe. Enqueue and the send thread's Dequeue, signalled by
                // the event below, both lock the queue.
                lock (SendQueueCommand) SendQueueCommand.Enqueue(newCommand);
                SendCommandQueueController.Set();
            }
            finally
            {
                if (lockWasTaken) Monitor.Exit(mylockObject);
            }
        }

        public void SetEmulatorInfo(IDeviceInfo deviceInfo)
        {
            IsEmulator = !deviceInfo.IsRunningOnDevice();
        }

        public void SetPlatformSubnetMask(IOnSubnetMask subnetMask)
        {
            PlatformSubnetMask = subnetMask;
        }

        /// <summary>
        /// Each minute if the cloud server is being used and the data connection is High Latency. Then we need to ping the server
        /// In order to keep the connection to the server from being terminated if the data connection has been idle too long.
        /// Each minute send a ping command to the gateway
        /// </summary>
        /// <param name="state"></param>
        private void MinuteCallback(object state)
        {
            // If the cloud server is connected via the HSPA network. We send this command
            // so that the cloud server can kept alive
            if (IsUsingCloudServer && ActiveNetwork == ENetworkType.MobileData)
            {
                // The relay ping is only sent over mobile data. The gateway ping below is sent on
                // every tick, for local and relay connections alike.
                SendCommand("ServerPing");
            }

            // This ensures that the connection is still alive by sending a fire
            // and forget type command. If the socket doesn't response, we throw
            // an exception and stop the connection. We wait again until we receive
            // a response from a gateway broadcast. This broadcast can either happen
            // in the local or data network
            SendCommand(CalvonexCommands.PingCommand());

            // Progress update tick
            EventManager.OnUpdateTick(new UpdateTickHandlerArgs(MinuteLoop, SmartData));
        }

        public void RestartService()
        {
            EventManager.OnGatewayRestart(EventArgs.Empty);
            StopConnect();
            IsReconnecting = true;
            StartConnect();
        }

        public void CheckGatewayProtocolVersion(GatewayInfo gateway)
        {
            // Gateway info with no seed is ignored, and the event is not raised.
            if (string.IsNullOrEmpty(gateway.Seed))
            {
                return;
            } 

            CalvonexGlobalComponents.GatewayInfo = gateway;

            string userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
            string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

            EventManager.OnRetrievedGatewayInfo();
        }

        public void CheckServerProtocolVersion(ServerInfo server)
        {
            // This prevents us from identifying multiple devices. Which
            // sometimes happens when using the PR/SC
            if (HasAlreadyIdentified)
            {
                return;
            }
            
            CalvonexGlobalComponents.ServerInfo = server;
            
            // Set flag that a server has been detected
            HasAlreadyIdentified = true;

            // Send identity to the server
            string serialNo  = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SerialNo;
            string userName  = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
            string password  = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

            // An empty serial in the profile means there is no gateway to target on the relay, so
            // the user is told to rebroadcast instead of being identified.
            if (!string.IsNullOrEmpty(serialNo))
            {
                /// We hard coded the location ID set to 2 because it's required 
                /// however, relay server ignored it anyways.
                ServerTargetSerialNo = serialNo;

                // Sent without progress display. Because the command contains "ServerIdentity",
                // the send toast is also skipped.
                SendCommand( CalvonexCommands.ServerIdentityCommand(2, userName, password,serialNo), false);

                EventManager.OnRetrievedServerInfo();

            }else{
                EventManager.OnDisconnected(new DisconnectedHandlerArgs("Corrupted Profile. Please Rebroadcast again."));
            }

        }

        public void AuthenticatingData(CalvonexLoginInfo calvonexLogin)
        {
            // Reply false means the server gave no usable answer. A null Status with Reply true is
            // treated as success, so replies without a Status field are accepted.
            if (calvonexLogin.Reply)
            {
                if (calvonexLogin.Status != null)
                {
                    if (!calvonexLogin.Status.Value)
                    {
                        LoginStatus = ELoginState.Failed;

                        EventManager.OnLoginFailed(new LoginFailedHandlerArgs(calvonexLogin.Message));
                    }
                    else
                    {
                        LoginStatus = ELoginState.Success;

                        EventManager.OnLoginSuccessful(new LoginSuccessfulHandlerArgs());
                    }
                }
                else
                {
                    // This is for backward compatibility
                    LoginStatus = ELoginState.Success;
                    EventManager.OnLoginSuccessful(new LoginSuccessfulHandlerArgs());
                }

            }
            else
            {
                LoginStatus = ELoginState.Failed;

                EventManager.OnLoginFailed(new LoginFailedHandlerArgs("Unable to get a response from server. Please try again"));
            }
        }

        public void GetSystemInfo(CalvonexGatewayInfoHandler gatewayInfoHandler)
        {
            CalvonexGlobalComponents.GatewayInfoHandler = gatewayInfoHandler;

            EventManager.OnUpdateSystemInfo(new UpdateSystemInfoHandlerArgs(gatewayInfoHandler));
        }

        public void GetDevices(CalvonexSmartDataHandler smartDataHandler)
        {
            SmartData = smartDataHandler;

            // Each button is linked back to its parent switch, because the deserialized data only
            // holds child lists.
            foreach (CalvonexSmartSwitch item in SmartData.SmartSwitchList)
            {
                foreach(CalvonexSmartButton smartBtn in item.SwitchList)
                {
                    smartBtn.SmartSwitch = item;
                }
            }
            
            EventManager.OnDisplayData(new DisplayDataHandlerArgs(SmartData));
        }


        public void GetFireLevel(JObject jsonData)
        {
            // With no device list cached, a full device fetch is requested and this update is
            // dropped. The later device list will contain the current level.
            if(SmartData == null || SmartData.SmartSwitchList.Count == 0)
            {
                SendCommand(CalvonexCommands.GetDevicesCommand());
                return;
            }
            foreach (CalvonexSmartSwitch item in SmartData.SmartSwitchList)
            {
                if (item.SerialNo == jsonData["SerialNo"].ToString())
                {
                    // clear the items on the list so they don't duplicate
                    item.SwitchList.Clear();
                    try
                    {
                        // Only the parsed JSON is applied to the matching switch. Buttons
                        // repopulated here do not get their SmartSwitch back-reference set the way
                        // GetDevices sets it.
                        JsonConvert.PopulateObject(jsonData.ToString(Formatting.None), item);
                    }
                    catch (Exception e)
                    {
                        EventManager.OnLogException(new LogExceptionHandlerArgs(e, typeof(CalvonexNetworkHandler).FullName));
                        // The exception is logged and then rethrown to the caller. The update
                        // event is not raised.
                        throw;
                    }
                    
                }
            }

                EventManager.OnUpdateData(new UpdateDataHandlerArgs(SmartData));
        }

        public void ServerReadSensorLog(CalvonexSensorLog sensorLog)
        {
            EventManager.OnReadSensorLog(new ReadSensorLogHandlerArgs(sensorLog.TotalSensorLogLoad, sensorLog.SensorLogList));
        }
        public void SensorStatus(JObject jsonData)
        {
            // Same rule as GetFireLevel: an empty sensor cache triggers a device fetch instead of
            // an update.
            if(SmartData == null || SmartData.SensorList.Count <= 0)
            {
                SendCommand(CalvonexCommands.GetDevicesCommand());
                return;
            }
            foreach(CalvonexWirelessSensor sensor in SmartData.SensorList)
            {
                
                if (sensor.SerialNo == jsonData["Sensor"]["SerialNo"].ToString())
                {
                    try
                    {
                        JsonConvert.PopulateObject(jsonData["Sensor"].ToString(Formatting.None), sensor);
                    }
                    catch (Exception e)
                    {
                        EventManager.OnLogException(new LogExceptionHandlerArgs(e, typeof(CalvonexNetworkHandler).FullName));
                        throw;
                    }
                }
            }

            EventManager.OnUpdateStatus(new UpdateStatusHandlerArgs(SmartData));
        }


        public void ServerReceivedRFComm(JObject jsonData)
        {
            try
            {
                string command      = jsonData["Command"].ToObject<string>();
                int rfChannel     = jsonData["RFChannel"].ToObject<int>();
                string rfId         = jsonData["RFID"].ToObject<string>();

                EventManager.OnReceivedRFComm(new ReceivedRFCommHandlerArgs(command, rfId, rfChannel));

            }
            catch
            {
                // Any missing or mistyped field makes this an unknown command and shows it as a
                // log toast. No event is raised.
                LogUnknownCommand(jsonData);
            }
        }

        public void ServerReceivedRID(JObject jsonData)
        {
            int rid         = jsonData["RID"].ToObject<int>();

            EventManager.OnReceivedRID(new ReceivedRIDHandlerArgs(rid));
        }

        public void ServerReply_PR(JObject jsonData)
        {
            try
            {
                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();
                bool status         = jsonData["Status"].ToObject<bool>();
                string success      = jsonData["Success"].ToObject<string>();
                string message      = jsonData["Message"].ToObject<string>();

                EventManager.OnPocketRemoteRHCReply(new BBReplyHandlerArgs_PR(command, reply, status, success, message));

            } catch (Exception)
            {

                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();

                EventManager.OnPocketRemoteRHCReply(new BBReplyHandlerArgs_PR(command, reply));

            }

        }

        public void ServerReply(JObject jsonData)
        {
            try
            {
                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();
                bool status         = jsonData["Status"].ToObject<bool>();
                string message      = jsonData["Message"].ToObject<string>();

                EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply, status, message));

            } catch (Exception)
            {

                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();

                EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply));

            }
        }

        public void EnterSetupModeReply(JObject jsonData)
        {

            try
            {
                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();
                bool status         = jsonData["Status"].ToObject<bool>();
                string message      = jsonData["Message"].ToObject<string>();

                if(jsonData.TryGetValue("InSetupMode", out JToken value))
                {
                    bool inSetupMode          = jsonData["InSetupMode"].ToObject<bool>();

                    EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply, status, message, inSetupMode));
                }else{

                    EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply, status, message));
                }
            } catch (Exception)
            {

                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();
                
                if(jsonData.TryGetValue("InSetupMode", out JToken value))
                {
                    bool inSetupMode          = jsonData["InSetupMode"].ToObject<bool>();
                    EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply, inSetupMode));
                }else{
                    EventManager.OnBBReply(new BBReplyHandlerArgs(command, reply));
                }
            }

        }

        public void ServerGetScheduleDeviceRTCSync(JObject jsonData)
        {
            try
            {
                string command              = jsonData["Command"].ToObject<string>();
                bool syncAtStartup          = jsonData["SyncAtStartup"].ToObject<bool>();
                int scheduleType            = jsonData["ScheduleType"].ToObject<int>();
                var time                    = jsonData["Time"].ToObject<DateTime>();
                EventManager.OnScheduleDeviceRtcSync(new ScheduleDeviceRTCSyncArgs(command, syncAtStartup, scheduleType, time));
            } catch
            {
                string command              = jsonData["Command"].ToObject<string>();
                bool syncAtStartup          = jsonData["SyncAtStartup"].ToObject<bool>();
                int scheduleType            = jsonData["ScheduleType"].ToObject<int>();
                var time                    = jsonData["Time"].ToObject<string>();
                EventManager.OnScheduleDeviceRtcSync(new ScheduleDeviceRTCSyncArgs(command, syncAtStartup, scheduleType, time));
            }
        }

        public void ServerGetSystemSetting(CalvonexSystemSettingsHandler systemSettings)
        {
            EventManager.OnSystemSettingsReceived(new ReceivedCalvonexSystemSettingsHandlerArgs(systemSettings));
        }

        public void ProcessUsername(JObject jsonData)
        {

            // Tried in order: a full user record, then a status reply, then Command and Reply
            // only. The first shape that parses is the one reported.
            try
            {
                string command      = jsonData["Command"].ToObject<string>();
                bool reply          = jsonData["Reply"].ToObject<bool>();
                string username     = jsonData["UserName"].ToObject<string>();
                string password     = jsonData["Password"].ToObject<string>();
                int userId          = jsonData["UserId"].ToObject<int>();

                EventManager.OnAddUsername(new AddUsernameHandlerArgs(command, reply, username, password, userId));

            } catch (Exception)
            {
                try
                {
                    string command          = jsonData["Command"].ToObject<string>();
                    bool reply              = jsonData["Reply"].ToObject<bool>();
                    bool status             = jsonData["Status"].ToObject<bool>();
                    string message          = jsonData["Message"].ToObject<string>();

                    EventManager.OnAddUsername(new AddUsernameHandlerArgs(command, reply, status, message));

                } catch (Exception)
                {
                    string command      = jsonData["Command"].ToObject<string>();
                    bool reply          = jsonData["Reply"].ToObject<bool>();

                    EventManager.OnAddUsername(new AddUsernameHandlerArgs(command, reply));
                }

            }
        }

        public void ErrorStatus(ErrorStatusHandler status)
        {
            // Only these two error kinds are passed on, both as a failed reply. For the queue
            // limit, the command name is replaced by "MaxOutQueueReachedException". Other error
            // texts are ignored.
            if (status.Value.Contains("MaxOutQueueReached"))
            {
                EventManager.OnBBReply(new BBReplyHandlerArgs("MaxOutQueueReachedException", true, false, status.Value));
            } else if (status.Value.StartsWith("Server side error occurred"))
            {
                EventManager.OnBBReply(new BBReplyHandlerArgs(status.Command, true, false, status.Value));
            }

        }

        ///////// DEPRECIATED
        [Obsolete("Antenna is no longer supported!")]
        public void AntennaStatus(bool isAttached)
        {

            // The event is raised only when the state changes.
            if (IsAntennaAttached == isAttached)
            {
                return;
            }
            IsAntennaAttached = isAttached;
            EventManager.OnAntennaStatusChanged(new AntennaAttachedHandlerArgs(isAttached));
        }

        /// <summary>
        /// Represent the alarm status on the Alarm screen
        /// </summary>
        /// <param name="wirelessAlarm"> </param>
        public void WirelessAlarmStatus(CalvonexWirelessAlarm wirelessAlarm)
        {
            if (SmartData == null)
            {
                SmartData = new CalvonexSmartDataHandler();
            }

            if (SmartData.AlarmData == null)
            {
                SmartData.AlarmData = new CalvonexWirelessAlarm();
            }

            // The incoming alarm replaces whatever was created or stored above.
            SmartData.AlarmData = wirelessAlarm;
            EventManager.OnUpdateWirelessAlarm(new UpdateWirelessAlarmHandlerArgs(SmartData));
        }

        /// <summary>
        /// Adds a detected device to the list of detected devices, unless it is already listed.
        /// </summary>
        /// <param name="deviceInfo">This is an information of the device that was detected</param>
        public void DeviceDetectResults(CalvonexDeviceInfo deviceInfo)
        {
            // Model 229 is reported through its own event and never added to the detected-device
            // list.
            if (deviceInfo.ModelNo == 229)
            {
                EventManager.OnEIDevDetected( new EIDevDetectedHandlerArgs(deviceInfo));
                return;
            }
            
            if (SmartData == null)
            {
                SmartData = new CalvonexSmartDataHandler();
            }

            if (SmartData.DeviceInfoList == null)
            {
                SmartData.DeviceInfoList = new List<CalvonexDeviceInfo>();
            }

            // Exclusive object list
            if (SmartData.DeviceInfoList.Exists(device => device.SerialNo == deviceInfo.SerialNo))
            {
                CalvonexLog.WriteLog(this, "Identical device Info !!!", ELogType.Normal);
                return;
            }

            SmartData.DeviceInfoList.Add(deviceInfo);

            EventManager.OnDeviceDetected(new DeviceDetectedHandlerArgs(SmartData.DeviceInfoList));
        }


        public void LogUnknownCommand(JObject jObject)
        {
            EventManager.OnLogToast(new LogToastHandlerArgs("-UNKNOWN COMMAND-\n" + jObject));
        }

        public void HandleSensorCommandMode(Newtonsoft.Json.Linq.JObject jObject)
        {
            CalvonexProgrammingModeHandler_WS scm = jObject.ToObject<CalvonexProgrammingModeHandler_WS>();
            EventManager.OnCommandModeReceived(new CommandModeReceivedHandlerArgs(scm));
        }

        public void HandlePocketRemoteCommandMode(Newtonsoft.Json.Linq.JObject jObject)
        {
            CalvonexProgrammingModeHandler_PR scm = jObject.ToObject<CalvonexProgrammingModeHandler_PR>();
            EventManager.OnCommandModeReceived(new CommandModeReceivedHandlerArgs(scm));
        }

        public void HandleIOInterfaceCommandMode(Newtonsoft.Json.Linq.JObject jObject)
        {
            CalvonexProgrammingModeHandler_WA scm = jObject.ToObject<CalvonexProgrammingModeHandler_WA>();
            EventManager.OnCommandModeReceived(new CommandModeReceivedHandlerArgs(scm));
        }

        public void CallbackNetworkStatus(INetworkStatus networkStatus)
        {
            if (networkStatus.IsNetworkConnected())
            {
                // Network is available
                EventManager.OnNetworkAvailable(new NetworkStatusHandlerArgs(networkStatus.IsNetworkConnected()));
            }
            else
            {
                // Network is not available
                EventManager.OnNetworkUnavailable(new NetworkStatusHandlerArgs(networkStatus.IsNetworkConnected()));
            }
        }

        public void HandleFirmwareStatus(CalvonexGatewayFirmwareStatus firmwareStatus)
        {
            EventManager.OnFirmwareStatus(new FirmwareStatusHandlerArgs(firmwareStatus));
        }

        public void HandleServerIdentity(JObject jObject)
        {
            // Here we send PC everytime until we get response back from the server
            // to ensure we have a healthy and live connection to the server
            SendCommand(CalvonexCommands.PingCommand());
        }

        public void HandleConnectionSuccess()
        {
            // Worker threads are started before listeners hear about the connection, so commands
            // sent from the success handler are processed.
            StartThread();
            EventManager.OnConnectionSuccess(new ConnectionSuccessHandlerArgs("Connected"));
        }

        public void HandleConnectionFailed(string errorMessage)
        {
            CalvonexLog.WriteLog(this, string.Format("Connection Failed."), ELogType.Normal);
            EventManager.OnLogToast(new LogToastHandlerArgs(errorMessage));
            ConnectionType = EGatewayConnectionType.NotConnected;
            CalvonexLog.WriteLog(this, string.Format("{0}: Connection failed", DateTime.Now.ToString("T")), ELogType.Normal);
            EventManager.OnConnectionFailed(new ConnectionFailedHandlerArgs(errorMessage));

        }

        /// <summary>
        /// Queued send item. needsPairing holds the showProgress flag from SendCommand, and
        /// retryCount is passed through unchanged.
        /// </summary>
        public struct SendPairCommand
        {
            public string   command;
            public bool     needsPairing;
            public int      retryCount;
        }
    }
}
