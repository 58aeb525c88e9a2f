/*
 * Runs the client side of a gateway link. It discovers gateways by UDP broadcast, connects over
 * TCP (adding TLS when the host name points at the cloud server), exchanges text commands and
 * raises events for each decoded reply. Five background threads are started in the constructor,
 * and each blocks on its own AutoResetEvent until StartBroadcasting, StartConnect or StartThread
 * releases it. Outgoing commands go from SendCommand through SendQueueCommand to the send thread.
 * Incoming bytes go from the receive thread through ReceiveQueueCommand to the execute thread and
 * DecodeData, which hands JSON to CalvonexCommands.Parse; the public methods in the decode region
 * turn parsed data into events. StopConnect sets IsSocketShutDown, wakes the blocked loops so they
 * fall back to their outer waits, and replaces the TcpClient and buffers so a new connection
 * starts from empty state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using FenbeTra.Utilities;

namespace FenbeTra
{
	#region Delegates and Event Args
	/// <summary>
	/// Each delegate follows the (sender, args) shape of the event of the same name below; the args
	/// type carries that notification's payload.
	/// </summary>
	public delegate void DisconnectedHandler(object sender, DisconnectedHandlerArgs args);
	public delegate void LoginSuccessfulHandler(object sender, LoginSuccessfulHandlerArgs args);
	public delegate void LoginFailedHandler(object sender, LoginFailedHandlerArgs args);
	public delegate void DisplayDataHandler(object sender, DisplayDataHandlerArgs args);
	public delegate void UpdateDataHandler(object sender, UpdateDataHandlerArgs args);
	public delegate void UpdateStatusHandler(object sender, UpdateStatusHandlerArgs args);
	public delegate void ConnectionFailedHandler(object sender, ConnectionFailedHandlerArgs args);
	public delegate void ConnectionSuccessHandler(object sender, ConnectionSuccessHandlerArgs args);
	public delegate void InvalidVersionProtocolHandler(object sender, InvalidVersionProtocolHandlerArgs args);
	public delegate void UpdateTickHandler(object sender, UpdateTickHandlerArgs args);
	public delegate void AntennaAttachedHandler(object sender, AntennaAttachedHandlerArgs args);
	public delegate void UpdateWirelessAlarmHandler(object sender, UpdateWirelessAlarmHandlerArgs args);
	public delegate void InvalidPortHandler(object sender, InvalidPortHandlerArgs args);
	public delegate void DebugCommandHandler(object sender, DebugCommandHandlerArgs args);
	public delegate void LogExceptionHandler(object sender, LogExceptionHandlerArgs args);
	public delegate void ReceiveProgressHandler(object sender, ReceiveProgressHandlerArgs args);
	public delegate void SendingProgressHandler(object sender, SendProgressHandlerArgs args);
	public delegate void DeviceDetectedHandler(object sender, DeviceDetectedHandlerArgs args);
    public delegate void EIDevDetectedHandler(object sender, EIDevDetectedHandlerArgs args);
    public delegate void LogServerExceptionHandler(object sender, LogServerExceptionHandlerArgs args);
	public delegate void UpdateLoadingDialogMessageHandler(object sender, UpdateLoadingDialogMessageHandlerArgs args);
	public delegate void StartCommandProgressDialogHandler(object sender, StartCommandProgressDialogHandlerArgs args);
	public delegate void StopCommandProgressDialogHandler(object sender, StopCommandProgressDialogHandlerArgs args);
	public delegate void LogCommandTimeHandler (object sender, LogCommandTimeHandlerArgs args);
	public delegate void LogToastHandler(object sender, LogToastHandlerArgs args);
	public delegate void DeviceTimedOutHandler(object sender, DeviceTimedOutHandlerArgs args);
	public delegate void BBReplyHandler (object sender, BBReplyHandlerArgs args);
	public delegate void BBReplyHandler_PR(object sender, BBReplyHandlerArgs_PR args);
	public delegate void ScheduleDeviceRTCSyncHandler (object sender, ScheduleDeviceRTCSyncArgs args);
	public delegate void ReadSensorLogHandler(object sender, ReadSensorLogHandlerArgs args);
	public delegate void UpdateSystemInfoHandler(object sender, UpdateSystemInfoHandlerArgs args);
    public delegate void BroadcastReceivedReplyHandler(object sender, BroadcastReceivedReplyHandlerArgs args);
	public delegate void AddUsernameHandler(object sender, AddUsernameHandlerArgs args);
	public delegate void GatewayEnterSetupModeHandler(object sender, GatewayEnterSetupModeHandlerArgs args);
	/// <summary>
	/// These handlers take plain EventArgs; their raisers in this class pass EventArgs.Empty, so
	/// subscribers get no payload and must read shared state such as CalvonexGlobalComponents
	/// instead.
	/// </summary>
	public delegate void RetrievedServerInfoHandler(object sender, EventArgs args);
	public delegate void IdentifyServerHandler(object sender, EventArgs args);    
	public delegate void RetrievedGatewayInfoHandler(object sender, EventArgs args);
	public delegate void CommandModeReceivedHandler(object sender, CommandModeReceivedHandlerArgs args);
	public delegate void ReceivedRFCommHandler(object sender, ReceivedRFCommHandlerArgs args);
	public delegate void ReceivedRIDHandler(object sender, ReceivedRIDHandlerArgs args);
	public delegate void GatewayRestartHandler(object sender, EventArgs args);
	public delegate void ReceivedCalvonexSystemSettingsHandler(object sender, ReceivedCalvonexSystemSettingsHandlerArgs args);
	public delegate void NetworkStatusHandler(object sender, NetworkStatusHandlerArgs args);
	public delegate void ConnectDialogHandler(object sender, ConnectDialogHandlerArgs args);
	public delegate void ChangeConnectDialogMessageHandler(object sender, ChangeConnectDialogMessageHandlerArgs args);
	public delegate void FirmwareStatusHandler(object sender, FirmwareStatusHandlerArgs args);
	public delegate void ServerIdentifiedHandler(object sender, EventArgs args);
	#endregion

	[Obsolete("Deprecated class. Please use newer network class")]
	public class CalvonexNetworkHandler
	{
		#region Construct Fields
		public const string MaxOutQueueReached = "MaxOutQueueReachedException";
        /// <summary>
        /// Incoming messages are split on this three-character sequence in Receive, while outgoing
        /// commands are ended with "\r\n" in Send, so the two directions use different terminators.
        /// </summary>
        const string CommandTerminator = "\n\r\n";
        /// <summary>
        /// UDP destination port for the discovery query sent by SendBroadcastSignalAndReceiveReply
        /// and by the obsolete single-interface sender.
        /// </summary>
        const int GatewayPort = 7999;

        public float AppProtocolVersion { get { return 0.2f; }}
        public EGatewayConnectionType ConnectionType { get; set; }
        /// <summary>
        /// Reads through the current mClient, and StopConnect swaps mClient for a new instance, so
        /// a Socket fetched earlier refers to the closed client afterwards.
        /// </summary>
        public Socket AppSocket { get { return mClient.Client; } }
		/// <summary>
		/// Loop condition of the send, receive and execute threads; StopConnect sets it to true to
		/// stop them and StartThread clears it before releasing them again.
		/// </summary>
		public bool IsSocketShutDown { get; private set; }
		public bool IsAntennaAttached { get; private set; }
		/// <summary>
		/// Milliseconds used both as the UDP receive timeout and as the overall listening window
		/// after a discovery query is sent.
		/// </summary>
		int AutoDiscoveryTimeout { get { return 10000; } }
        /// <summary>
        /// TLS stream over mClient's network stream; it is set only after a cloud connection, and
        /// Send and Receive use it instead of the raw socket while isUsingCloudServer is true.
        /// </summary>
        private SslStream mStream;
        /// <summary>
        /// Selects TLS stream versus raw socket for I/O, makes SendCommand insert the target
        /// gateway parameter, and makes the ping timer and execute thread handle
        /// ServerPing/ServerPong traffic.
        /// </summary>
        private bool isUsingCloudServer;
        /// <summary>
        /// A new client is created for each local address during discovery; StopBroadcasting closes
        /// whichever instance the field holds at the end of a round.
        /// </summary>
        private UdpClient udpClient;
        /// <summary>
        /// Listening loop flag for discovery; StopBroadcasting clears it, which ends the receive
        /// loop of SendBroadcastSignalAndReceiveReply on its next check.
        /// </summary>
        private bool isRunning;
		private Socket clientReceiveSocket;
		/// <summary>
		/// The 5000 ms send timeout is set again on the replacement client that StopConnect
		/// creates, so each connection keeps the same limit.
		/// </summary>
		TcpClient mClient = new TcpClient (AddressFamily.InterNetwork) {SendTimeout = 5000};
		/// <summary>
		/// Written into cloud-routed commands by SendCommand and into the identity command by
		/// SendIdentityToServer as the target gateway serial.
		/// </summary>
		public string serverTargetSerialNo = "E53A6001";
		public IOnSubnetMask platformSubnetMask;
		/// <summary>
		/// Holds the result of IDeviceInfo.IsRunningOnDevice; when true, discovery broadcasts from
		/// the interface address, connecting uses BeginConnect, and "localhost" is mapped to a
		/// fixed host address. It is static, so it is shared by every instance.
		/// </summary>
		private static bool IsEmulator { get; set; }
		private string EncryptionKey { get; set; }
		private string ErrorMessage { get; set; }
        /// <summary>
        /// Starts at 4096 bytes and is replaced by a 1024-byte array on each StopConnect, so reads
        /// after a reconnect come in smaller chunks.
        /// </summary>
        private byte[] ReceiveBuffer { get; set; }
        /// <summary>
        /// Decoded text collected across reads; Receive cuts complete messages off its front and
        /// keeps the unterminated tail for the next read.
        /// </summary>
        private string RawData { get; set; }
        // Keeps the bytes of a character split between two reads until the rest arrives.
        private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Byte count of the most recent read; zero or a socket error on a read makes Receive treat
        /// the connection as lost.
        /// </summary>
        private int ReceiveByteCount { get; set; }
        private string ReceivedData { get; set; }
        private List<byte> SendBuffer { get; set; }
        private string SendData { get; set; }
        private string ExecuteData { get; set; }
        /// <summary>
        /// Started when a command is sent with showProgress; the send thread and HandleTimeout use
        /// it to keep the progress dialog open for at least 250 ms.
        /// </summary>
        private Stopwatch progressStopwatch;
        /// <summary>
        /// Used only when timeoutThreshold is -1, i.e. when the send thread waits without limit for
        /// a paired reply.
        /// </summary>
        private Stopwatch timeoutStopwatch;		
		/// <summary>
		/// Ping timer created by StartThread and disposed by StopConnect.
		/// </summary>
		private System.Threading.Timer Timer { get; set; }
		/// <summary>
		/// Holds the command that SendCommand dropped because the client was not connected when it
		/// triggered a reconnect.
		/// </summary>
		public string LastDisconnectedCommand { get; private set; }
		/// <summary>
		/// Set to true by SendCommand and RestartService when they start a reconnect, and cleared
		/// by StopConnect.
		/// </summary>
		public bool IsReconnecting { get; set; }
		#endregion

		#region Threads and Queues
			#region [Broadcast Thread] Variable 
			/// <summary>
			/// Runs Broadcast; each Set on the controller runs one discovery round.
			/// </summary>
			readonly Thread broadcastThread;
			readonly AutoResetEvent broadcastThreadController;
			#endregion
			#region [Connect Thread] Variable 
			/// <summary>
			/// Runs Connect; each Set on the controller makes one connection attempt with the
			/// current user's addresses.
			/// </summary>
			readonly Thread connectThread;
			readonly AutoResetEvent connectThreadController;
			#endregion
			#region [Receive Thread] Variable 
			/// <summary>
			/// Runs Receive, released by StartThread.
			/// </summary>
			readonly Thread receiveThread;
			private AutoResetEvent receiveThreadController;
			#endregion
			#region [Execute Thread] Variable 
			/// <summary>
			/// Runs Execute, released by StartThread.
			/// </summary>
			readonly Thread executeThread;
			private AutoResetEvent executeThreadController;
			#endregion
			#region [Send Thread] Variable 
			/// <summary>
			/// Runs Send, released by StartThread.
			/// </summary>
			readonly Thread sendThread;
			private AutoResetEvent sendThreadController;
			#endregion
			#region [Timeout Thread] Variable
			/// <summary>
			/// The send thread waits on this after sending a command that needs pairing; DecodeData
			/// sets it when the reply pairs, and StopConnect sets it to release a waiting send
			/// thread during shutdown.
			/// </summary>
			private AutoResetEvent timeoutThreadController;
			/// <summary>
			/// One shared value overwritten by every SendCommand call, so the wait in Send uses the
			/// threshold of the most recently enqueued command; -1 makes the wait unlimited.
			/// </summary>
			private int timeoutThreshold;
			#endregion
			#region [Queue] (for Send Thread and Execute Thread)
			/// <summary>
			/// Guarded by sendQueueLock for enqueue and dequeue.
			/// </summary>
			private Queue<sendPairCommand> SendQueueCommand { get; set; }
			/// <summary>
			/// Locked on the queue object itself by Receive when enqueuing and by Execute when
			/// dequeuing.
			/// </summary>
			private Queue<string> ReceiveQueueCommand { get; set; }
			/// <summary>
			/// Wakes the send thread after it found the queue empty; SendCommand and StopConnect
			/// set it.
			/// </summary>
			private readonly AutoResetEvent sendCommandQueueController;
			/// <summary>
			/// Wakes the execute thread after it found the receive queue empty; Receive and
			/// StopConnect set it.
			/// </summary>
			private readonly AutoResetEvent receiveCommandQueueController;
			/// <summary>
			/// Scratch value filled inside the lock in SendCommand; as a struct it is copied into
			/// the queue on Enqueue, so reusing it for the next command leaves queued entries
			/// unchanged.
			/// </summary>
			private sendPairCommand sendPair;
			private readonly object sendQueueLock = new object();
        #endregion
        #endregion

        #region Events
        public event DisconnectedHandler Disconnected;
        public event EIDevDetectedHandler EIDevDetected;
        /// <summary>
        /// Raised by DeviceDetectResults for detected devices whose ModelNo is 229; those devices
        /// are not added to SmartData.DeviceInfoList.
        /// </summary>
        protected virtual void OnEIDevDetected(EIDevDetectedHandlerArgs args)
        {
            // Copying the delegate to a local before the null check keeps a subscriber removed on
            // another thread between the check and the call from causing a null invocation; every
            // raiser below uses the same pattern.
            var handler = EIDevDetected; if (handler != null) handler(this, args);
        }
		protected virtual void OnDisconnected (DisconnectedHandlerArgs args) 
		{
			// Logs the event name to the console before invoking subscribers, unlike the other
			// raisers.
			CalvonexLog.DebugToConsole (this.GetType ().Name.ToUpper() + " Event Fired: [Disconnected]"); 
			var handler = Disconnected; if (handler != null) handler (this, args); 
		}
		public event LoginSuccessfulHandler LoginSuccessful;
		protected virtual void OnLoginSuccessful (LoginSuccessfulHandlerArgs args) 
		{ 
			var handler = LoginSuccessful; if (handler != null) handler (this, args); 
		}
		public event GatewayEnterSetupModeHandler GatewayEnterSetupMode;
		protected virtual void OnGatewayEnterSetupMode (GatewayEnterSetupModeHandlerArgs args)
		{
			var handler = GatewayEnterSetupMode; if (handler != null) handler (this, args);
		}
		public event LoginFailedHandler LoginFailed;
		protected virtual void OnLoginFailed (LoginFailedHandlerArgs args) 
		{ 
			var handler = LoginFailed; if (handler != null) handler (this, args); 
		}
		public event DisplayDataHandler DisplayData;
		protected virtual void OnDisplayData (DisplayDataHandlerArgs args) 
		{ 
			var handler = DisplayData; if (handler != null) handler (this, args); 
		}
		public event UpdateSystemInfoHandler UpdateSystemInfo;
		protected virtual void OnUpdateSystemInfo (UpdateSystemInfoHandlerArgs args) { 
			var handler = UpdateSystemInfo; if (handler != null) handler (this, args); }
		public event UpdateDataHandler UpdateData;
		protected virtual void OnUpdateData (UpdateDataHandlerArgs args) { 
			var handler = UpdateData; if (handler != null) handler (this, args); }
		public event UpdateStatusHandler UpdateStatus;
		protected virtual void OnUpdateStatus (UpdateStatusHandlerArgs args) 
		{ 
			var handler = UpdateStatus; if (handler != null) handler (this, args); 
		}
		public event ConnectionFailedHandler ConnectionFailed;
		protected virtual void OnConnectionFailed (ConnectionFailedHandlerArgs args) 
		{ 
			var handler = ConnectionFailed; if (handler != null) handler (this, args); 
		}
		public event ConnectionSuccessHandler ConnectionSuccess;
		protected virtual void OnConnectionSuccess (ConnectionSuccessHandlerArgs args) 
		{ 
			var handler = ConnectionSuccess; if (handler != null) handler (this, args);
		}
		public event InvalidVersionProtocolHandler InvalidVersionProtocol;
		protected virtual void OnInvalidVersionProtocol (InvalidVersionProtocolHandlerArgs args) 
		{ 
			var handler = InvalidVersionProtocol; if (handler != null) handler (this, args); 
		}
		public event UpdateTickHandler UpdateTick;
		protected virtual void OnUpdateTick (UpdateTickHandlerArgs args)
		{
			var handler = UpdateTick; if (handler != null) handler (this, args);
		}
		public event AntennaAttachedHandler AntennaAttached;
		protected virtual void OnAntennaStatusChanged(AntennaAttachedHandlerArgs args)
		{
			var handler = AntennaAttached; if (handler != null) handler (this, args);
		}
		public event UpdateWirelessAlarmHandler UpdateWirelessAlarm;
		protected virtual void OnUpdateWirelessAlarm(UpdateWirelessAlarmHandlerArgs args)
		{
			var handler = UpdateWirelessAlarm; if (handler != null) handler (this, args);
		}
		public event InvalidPortHandler InvalidPort;
		/// <summary>
		/// Raised by DecodeData when text that fails to parse contains "HTTP/1.1".
		/// </summary>
		public virtual void OnInvalidPort(InvalidPortHandlerArgs args)
		{
			var handler = InvalidPort; if (handler != null) handler (this, args);
		}
		public event DebugCommandHandler DebugCommand;
		public virtual void OnDebugCommand(DebugCommandHandlerArgs args)
		{
			var handler = DebugCommand; if (handler != null) handler (this, args);
		}
		public event LogExceptionHandler LogException;
		public virtual void OnLogException(LogExceptionHandlerArgs args)
		{
			var handler = LogException; if (handler != null) handler (this, args);
		}
		public event ReceiveProgressHandler ReceivingProgress;
		/// <summary>
		/// Reports bytes in completed messages against all bytes read since the receive thread
		/// started, both counted in Receive.
		/// </summary>
		public virtual void OnReceivingProgress(ReceiveProgressHandlerArgs args)
		{
			var handler = ReceivingProgress; if (handler != null) handler (this, args);
		}
		public event SendingProgressHandler SendingProgress;
		public virtual void OnSendingProgress(SendProgressHandlerArgs args)
		{
			var handler = SendingProgress; if (handler != null) handler (this, args);
		}
		public event DeviceDetectedHandler DeviceDetected;
		public virtual void OnDeviceDetected(DeviceDetectedHandlerArgs args)
		{
            var handler = DeviceDetected; if (handler != null) handler(this, args);
		}
	    public event LogServerExceptionHandler LogServerException; 
        public void OnLogServerException(LogServerExceptionHandlerArgs args)
        {
            var handler = LogServerException; if (handler != null) handler(this, args);
        }
		public event UpdateLoadingDialogMessageHandler UpdateLoadingDialogMessage;
		protected virtual void OnUpdateLoadingDialogMessage(UpdateLoadingDialogMessageHandlerArgs args)
		{
			var handler = UpdateLoadingDialogMessage; 
			if (handler != null) handler (this, args);
		}
		public event StartCommandProgressDialogHandler StartCommandProgressDialog;
		protected virtual void OnStartCommandProgressDialog(StartCommandProgressDialogHandlerArgs args)
		{
			var handler = StartCommandProgressDialog;
			if (handler != null) handler (this, args);
		}	
		public event StopCommandProgressDialogHandler StopCommandProgressDialog;
		/// <summary>
		/// Builds a fresh args object itself, so callers pass nothing.
		/// </summary>
		protected virtual void OnStopCommandProgressDialog()
		{
			var handler = StopCommandProgressDialog;
			if (handler != null)
				handler (this,new StopCommandProgressDialogHandlerArgs());
		}	
		public event LogCommandTimeHandler LogCommandTime;
		protected virtual void OnLogCommandTime (LogCommandTimeHandlerArgs args)
		{
			var handler = LogCommandTime;
			if (handler != null)
				handler (this, args);
		}
		public event LogToastHandler LogToast;
		protected virtual void OnLogToast(LogToastHandlerArgs args)
		{
			var handler = LogToast;
			if (handler != null)
				handler (this, args);
		}
		public event DeviceTimedOutHandler DeviceTimedOut;
		protected virtual void OnDeviceTimedOut (DeviceTimedOutHandlerArgs args)
		{
			var handler = DeviceTimedOut;
			if (handler != null)
				handler (this, args);
		}
		public event BBReplyHandler BBReply;
		protected virtual void OnBBReply (BBReplyHandlerArgs args)
		{
			var handler = BBReply;
			if (handler != null)
				handler (this, args);
		}
		public event BBReplyHandler_PR PocketRemoteRHCReply;
		protected virtual void OnPocketRemoteRHCReply (BBReplyHandlerArgs_PR args)
		{
			var handler = PocketRemoteRHCReply;
			if (handler != null)
				handler (this, args);
		}
		public event ScheduleDeviceRTCSyncHandler ScheduleDeviceRTCSync;
		protected virtual void OnScheduleDeviceRtcSync (ScheduleDeviceRTCSyncArgs args)
		{
		    var handler = ScheduleDeviceRTCSync;
		    if (handler != null) handler(this, args);
		}
        public event AddUsernameHandler AddUsername;
        protected virtual void OnAddUsername (AddUsernameHandlerArgs args)
        {
		    var handler = AddUsername;
            if (handler != null) handler(this, args);
        }
		public event ReadSensorLogHandler ReadSensorLog;
		protected virtual void OnReadSensorLog (ReadSensorLogHandlerArgs args)
		{
			var handler = ReadSensorLog;
			if (handler != null)
				handler (this, args);
		}
		/// <summary>
		/// Backed by the global CalvonexGlobalComponents.SmartDataHandler, so assigning it here
		/// replaces the data other components see.
		/// </summary>
		public CalvonexSmartDataHandler SmartData {
			get { return CalvonexGlobalComponents.SmartDataHandler; }
		    private set { CalvonexGlobalComponents.SmartDataHandler = value; }
		}
		/// <summary>
		/// Read from the global user handler on each access; Connect reads the local and external
		/// addresses and ports from it on each attempt.
		/// </summary>
		public CalvonexUserDataHandler.UserInfo CurrentUser {
			get {return CalvonexGlobalComponents.UserDataHandler.user; }
		}
		/// <summary>
		/// Raised from StopBroadcasting's finally block, so it fires at the end of each discovery
		/// round even if closing the UDP client throws.
		/// </summary>
		protected virtual void OnFinish()
		{
			if (FinishBroadcasting != null)
				FinishBroadcasting(this, EventArgs.Empty);
		}
		public event EventHandler FinishBroadcasting;
		public event BroadcastReceivedReplyHandler BroadcastReceivedReply;
		protected virtual void OnBroadcastReceivedReply(BroadcastReceivedReplyHandlerArgs args)
		{
		    var handler = BroadcastReceivedReply;
            if (handler != null) handler(this, args);
		}
		protected virtual void OnRetrievedServerInfo()
		{
			var handler = RetrievedServerInfo;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
		public event RetrievedServerInfoHandler RetrievedServerInfo;
		public event IdentifyServerHandler IdentifyServer;
		protected virtual void OnIdentifyServer()
		{
			var handler = IdentifyServer;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
		protected virtual void OnRetrievedGatewayInfo()
		{
			var handler = RetrievedGatewayInfo;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
		public event RetrievedGatewayInfoHandler RetrievedGatewayInfo;
		protected virtual void OnCommandModeReceived(CommandModeReceivedHandlerArgs args)
		{
			var handler = CommandModeReceived;
			if (handler != null)
				handler(this, args);
		}
		public event CommandModeReceivedHandler CommandModeReceived;
		protected virtual void OnReceivedRFComm(ReceivedRFCommHandlerArgs args)
		{
			var handler = ReceivedRFComm;
			if (handler != null)
				handler(this, args);
		}
		public event ReceivedRFCommHandler ReceivedRFComm;
		protected virtual void OnReceivedRID(ReceivedRIDHandlerArgs args)
		{
			var handler = ReceivedRID;
			if (handler != null)
				handler(this, args);
		}
		public event ReceivedRIDHandler ReceivedRID;
	    protected virtual void OnGatewayRestart(EventArgs args)
		{
			var handler = GatewayRestart;
			if (handler != null)
				handler(this, args);
		}
		public event GatewayRestartHandler GatewayRestart;
		protected virtual void OnSystemSettingsReceived(ReceivedCalvonexSystemSettingsHandlerArgs args)
		{
			var handler = SystemSettingsReceived;
			if (handler != null)
				handler(this, args);
        }
        public event ReceivedCalvonexSystemSettingsHandler SystemSettingsReceived;
		#endregion

		#region Methods
		
		/// <summary>
		/// All events start unsignaled, so each of the five threads blocks right after starting
		/// until its controller is set. The threads are background threads and do not keep the
		/// process alive on exit.
		/// </summary>
		public CalvonexNetworkHandler()
		{
			IsSocketShutDown = false; 
			IsReconnecting = false;
			LastDisconnectedCommand = string.Empty;
			ReceiveBuffer = new byte [4096];
			SendQueueCommand = new Queue<sendPairCommand> (); 
			ReceiveQueueCommand = new Queue<string> ();
			sendCommandQueueController = new AutoResetEvent(false);
			sendThreadController = new AutoResetEvent(false);
			receiveCommandQueueController = new AutoResetEvent(false);
			timeoutThreadController = new AutoResetEvent(false);
			timeoutThreshold = 5000;
			receiveThreadController = new AutoResetEvent(false);
			executeThreadController = new AutoResetEvent(false);
			connectThreadController = new AutoResetEvent(false);
			broadcastThreadController = new AutoResetEvent (false);
            isUsingCloudServer = false;
            ConnectionType = EGatewayConnectionType.NotConnected;

            broadcastThread = new Thread (Broadcast) {Name = "[broadCastThread]: ", IsBackground = true };
            connectThread = new Thread(Connect) { Name = "[ConnectTHREAD]: ", IsBackground = true };
			receiveThread = new Thread (Receive) {Name = "[ReceiveTHREAD]: ", IsBackground = true };
			executeThread = new Thread (Execute) {Name = "[ExecuteTHREAD]: ", IsBackground = true };
			sendThread = new Thread (Send) {Name = "[SendTHREAD]: ", IsBackground = true };

            broadcastThread.Start();
            connectThread.Start();
            receiveThread.Start(); 
			executeThread.Start ();
			sendThread.Start();
		}
		#region Use by Another classes except CalvonexNetworkHandler

        /// <summary>
        /// Writes the static IsEmulator field, so the setting applies to every instance of this
        /// class.
        /// </summary>
        public void SetEmulatorInfo(IDeviceInfo deviceInfo)
        {
            IsEmulator = deviceInfo.IsRunningOnDevice();
        }
		public void SetPlatformSubnetMask(IOnSubnetMask subnetMask)
		{
			platformSubnetMask = subnetMask;
		}
		/// <summary>
		/// Creates the ping timer with a first tick after 60 s, clears IsSocketShutDown before
		/// releasing the three loops so their inner loops run, then releases receive, send and
		/// execute in that order.
		/// </summary>
		public void StartThread()
		{
			Timer = new System.Threading.Timer(StartTick, null, 60000, 60000); // Ping GW every 1 min
			IsSocketShutDown = false;
			receiveThreadController.Set ();
			sendThreadController.Set ();
			executeThreadController.Set ();
		}
		/// <summary>
		/// Runs on a timer thread; in cloud mode it sends a ServerPing ahead of the gateway ping,
		/// then reports the timer and current SmartData to subscribers.
		/// </summary>
		private void StartTick(object state)
		{
            if (isUsingCloudServer) SendCommand("ServerPing", false, 5000);
            SendCommand(CalvonexCommands.PingCommand(), false, 5000);
			OnUpdateTick(new UpdateTickHandlerArgs(Timer,SmartData));
		}
		public void StartConnect()
		{
			connectThreadController.Set ();
		}
		public void StartBroadCasting()
		{
            broadcastThreadController.Set();
		}
		/// <summary>
		/// Sets IsSocketShutDown first so that the waits set next release threads into a loop check
		/// that now fails, sending each back to its outer wait. The client is closed and a new one
		/// created because a closed TcpClient cannot be connected again. The decoder reset drops
		/// partial character bytes of the old connection so they are not joined to the next one.
		/// </summary>
		public void StopConnect()
		{
			IsSocketShutDown = true;
			IsReconnecting = false;
			sendCommandQueueController.Set ();
			receiveCommandQueueController.Set ();
			timeoutThreadController.Set ();
			ReceiveQueueCommand.Clear ();
			SendQueueCommand.Clear ();
			// Either connected flag triggers an orderly shutdown; if Shutdown or Disconnect
			// throws, the client is closed instead.
			if (mClient.Connected || mClient.Client.Connected) {                
				try {
					mClient.Client.Shutdown (SocketShutdown.Both);
					mClient.Client.Disconnect (true);
				} catch (Exception) {
					mClient.Close ();
				}
            }
			if (Timer != null)
			{
				Timer.Dispose();
				Timer = null;
			}
			if (mClient != null) {
				mClient.Close ();
				mClient = null;
				mClient = new TcpClient (AddressFamily.InterNetwork);
				mClient.SendTimeout = 5000;
			}

            if (mStream != null)
            {
                mStream.Close();
                mStream.Dispose();
                mStream = null;
            }
            isUsingCloudServer = false;

			if (progressStopwatch != null) {
				progressStopwatch.Stop ();
				progressStopwatch.Reset ();
				progressStopwatch = null;
			}

			if (timeoutStopwatch != null) {
				timeoutStopwatch.Stop ();
				timeoutStopwatch.Reset ();
				timeoutStopwatch = null;
			}

			// Clears every buffer and text field so leftovers from the lost connection are not
			// parsed as part of the next one.
			ReceiveByteCount = 0;
			ReceivedData = string.Empty;
			RawData = string.Empty;
			utf8Decoder.Reset();
			SendData = string.Empty;
			ExecuteData = string.Empty;
			if (SendBuffer != null) {
				SendBuffer.Clear ();

			}
			if (ReceiveBuffer != null) {
				ReceiveBuffer = null;
				ReceiveBuffer = new byte [1024];
			}
			EncryptionKey = string.Empty;

		}
		#endregion

		#region UDP Broadcast thread
		/// <summary>
		/// Each StartBroadcasting call runs one round: isRunning is set, every local address is
		/// queried, and StopBroadcasting ends the round and raises FinishBroadcasting.
		/// </summary>
		public void Broadcast()
		{
            while (true)
            {
                broadcastThreadController.WaitOne();
                isRunning = true;
                SendBroadcastSignals();
                StopBroadcasting();
            }
		}

        /// <summary>
        /// Clearing isRunning stops any listening loop still running; the finally block keeps
        /// FinishBroadcasting firing even if the toast handler or Close throws.
        /// </summary>
        public void StopBroadcasting()
        {
            try
            {
                isRunning = false;
                OnLogToast(new LogToastHandlerArgs("Search Completed"));
                if (udpClient != null)
                    udpClient.Close();
            }
            finally
            {
                OnFinish();
            }
        }
        
		#region Iteration 2 Method:
        /// <summary>
        /// Send broadcast signals to request input from FenbeTra Gateways.
        /// This function sends to the correct local subnet the broadcast signals
        /// for any network interface that has a connection, so that it can act as
        /// a gateway for sending the broadcast signals.
        ///  
        /// It could also receive multiple replies.
        /// 
        /// This is only valid for IPv4, for now.
        /// </summary>
        private void SendBroadcastSignals()
        {
            // Queries the addresses one after another; each call listens for up to
            // AutoDiscoveryTimeout, so the round lasts about 10 s per address when replies are
            // sparse.
            List<IPAddress> localIpAddressList = IPAddressHelper.LocalIPList();
            foreach (IPAddress ipAddress in localIpAddressList)
            {
                SendBroadcastSignalAndReceiveReply(ipAddress);
            }
        } 

        private void SendBroadcastSignalAndReceiveReply(IPAddress ipAddress)
        {
            // When IsEmulator is false, the base address comes from the FENBETRA_BROADCAST_BASE
            // environment variable or a fixed default instead of the interface address passed in.
            IPAddress startIPAllocation = IsEmulator ? ipAddress : IPAddress.Parse(Environment.GetEnvironmentVariable("FENBETRA_BROADCAST_BASE") ?? "192.168.0.17");
            udpClient = new UdpClient();
            udpClient.EnableBroadcast = true;
            // Each Receive call below blocks for at most this many milliseconds before throwing a
            // SocketException.
            udpClient.Client.ReceiveTimeout = AutoDiscoveryTimeout;
            
            IPAddress subnetMask;

            // A null mask is turned into an exception so it takes the same fallback path as a
            // failed lookup: the platform provider when IsEmulator is true, otherwise the
            // string-based helper. If the fallback also fails, the first exception's message is
            // toasted and this address is skipped.
            try
            {
                subnetMask = IPAddressHelper.GetSubnetMask2(startIPAllocation);
                if (subnetMask == null)
                {
                    throw new NullReferenceException();
                }
            }
            catch (Exception e)
            {
                try
                {
                    subnetMask = IsEmulator ? platformSubnetMask.GetSubnetMask(startIPAllocation) : IPAddress.Parse(IPAddressHelper.GetSubnetMask1(startIPAllocation.ToString()));
                }
                catch (Exception)
                {
                    subnetMask = null;
                }
                if (subnetMask == null)
                {
                    OnLogToast(new LogToastHandlerArgs("Exception: " + e.Message));
                    udpClient.Close();
                    return;
                }
            }
            catch
            {
                subnetMask = IPAddress.Parse(IPAddressHelper.GetSubnetMask1(startIPAllocation.ToString()));
            }

            // The helper combines the address with its mask to get the subnet broadcast address
            // the query is sent to.
            var broadcastAddress = IPAddressHelper.GetBroadcastAddress(startIPAllocation, subnetMask);
            var ep = new IPEndPoint(broadcastAddress, GatewayPort); //GatewayPort is 7999
            
            byte[] msg = Encoding.ASCII.GetBytes("CalvonexGateway?");           

            try
            {
                // A failed send ends this address's attempt after a toast; the discovery round
                // goes on with the next address.
                udpClient.Send(msg, msg.Length, ep);
            }
            catch (Exception e)
            {
                OnLogToast(new LogToastHandlerArgs("Exception: " + e.Message));
                return;
            }
            Stopwatch watch = new Stopwatch();
            watch.Start();
            // Receive replaces ep with the sender of each datagram. Timeouts are swallowed, and
            // the loop skips the deadline check while more datagrams are queued. With one reply at
            // 3 s, the next Receive times out near 13 s, which exceeds 10000 ms, so the loop
            // breaks.
            while (isRunning)
            {
                try
                {
                    byte[] receiveData = udpClient.Receive(ref ep);
                    string returnData = Encoding.ASCII.GetString(receiveData, 0, receiveData.Length);
                    ReceivedReplyFromBroadcast(returnData, ep);
                }
                catch (SocketException se)
                {
                }
                catch (Exception e)
                {
                    OnLogToast(new LogToastHandlerArgs("Exception: " + e.Message));
                }
                if (udpClient != null)
                {
                    if (udpClient.Available > 0)
                    {
                        continue;
                    }
                }
                if (watch.Elapsed.TotalMilliseconds > AutoDiscoveryTimeout)
                    break;
            }
            if (udpClient != null)
                udpClient.Close();
        }
		/// <summary>
		/// Treats everything from the first space on as JSON. With no space IndexOf gives -1 and
		/// Substring throws, which the caller's catch toasts. If building the client with
		/// UserSerialNo throws, the overload without it is used. A SerialNo already in the list is
		/// ignored, so subscribers get the whole list only when a new gateway appears.
		/// </summary>
		private void ReceivedReplyFromBroadcast(string returnData, IPEndPoint groupEP)
		{
			string jsonText = returnData.Substring(returnData.IndexOf(' '));
			JObject jsonData = JObject.Parse(jsonText);
			CalvonexBroadcastClient broadcastClient;
			try {
				broadcastClient = CalvonexBroadcastClient.Create(jsonData["Port"].Value<int>(), jsonData["SerialNo"].Value<string>(), jsonData["UserSerialNo"].Value<string>(), jsonData["Name"].Value<string>(), groupEP.Address);
			} catch (Exception) {
				broadcastClient = CalvonexBroadcastClient.Create(jsonData["Port"].Value<int>(), jsonData["SerialNo"].Value<string>(), jsonData["Name"].Value<string>(), groupEP.Address);
			}
			foreach (CalvonexBroadcastClient client in CalvonexGlobalComponents.BroadcastClientHandler) {
				if (client.SerialNo == broadcastClient.SerialNo) return;
			}
			CalvonexGlobalComponents.BroadcastClientHandler.Add(broadcastClient);
			OnBroadcastReceivedReply(new BroadcastReceivedReplyHandlerArgs(CalvonexGlobalComponents.BroadcastClientHandler));
		}
		#endregion
		#region Deprecated! Iteration 1 Methods:
		/// <summary>
		/// Deprecated: was used in <see cref="Broadcast"/> but now the new function <see cref="SendBroadcastSignals"/>
		/// is used instead.
		/// Supports only a single network interface.
		/// </summary>
		/// <param name="ipAddress"></param>
		[Obsolete ("Deprecated")]
		void SendBroadcastSignal_old(IPAddress ipAddress)
		{
			// Sends the DataToSend text to the subnet broadcast address, then binds a new socket
			// to the sender's local endpoint and waits up to 5 s for a reply into ReceiveBuffer.
			Socket broadcastSocket = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			broadcastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
			var subnetMask = IPAddressHelper.GetSubnetMask2 (ipAddress);
			var broadcastAddress = IPAddressHelper.GetBroadcastAddress(ipAddress, subnetMask);
			IPEndPoint sendIPEndPoint = new IPEndPoint (broadcastAddress, GatewayPort);
			IPEndPoint broadIPEndPoint = new IPEndPoint (IPAddress.Parse ("255.255.255.255"), GatewayPort);
			string dataToSend = DataToSend (ipAddress);
			byte[] sendBroadcastNetwork = Encoding.ASCII.GetBytes (dataToSend);
			EndPoint sendEp = (EndPoint)sendIPEndPoint;
            EndPoint localEp = broadcastSocket.LocalEndPoint;
            broadcastSocket.SendTo(sendBroadcastNetwork, sendEp);
			EndPoint receiveIpEndPoint = broadcastSocket.LocalEndPoint;
			broadcastSocket.Close ();
			// Send end.
			clientReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,ProtocolType.Udp);
			clientReceiveSocket.ReceiveTimeout = 5000;
			clientReceiveSocket.Bind( receiveIpEndPoint );
			int receivedByteCount = -1;
			try{
				clientReceiveSocket.Receive (ReceiveBuffer);
			}catch(Exception e){
			}
			if (receivedByteCount <= -1)
				return;
			clientReceiveSocket.Close();
			string replyText = Encoding.UTF8.GetString (ReceiveBuffer);
			// Receive end
		}

		[Obsolete ("Deprecated")]
		string DataToSend(IPAddress ipAddress)
		{
			string hostName = System.Net.Dns.GetHostName();
            // Braces are doubled so string.Format emits them literally, giving a one-line object
            // with the host name and address followed by a newline.
            string dataToSend = string.Format ("{{cmd:\"SearchCalvonexGateway\", hostname:\"{0}\", ip:\"{1}\"}}\n", hostName, ipAddress);
			return dataToSend;
		}
		#endregion
		#endregion

		#region Connect thread
		/// <summary>
		/// Connect function. 
		/// Tries to connect to the stored IP addresses of the Gateways. There are two types of
		/// ip addresses that are stored in the same place.
		/// They are cloud and local IP addresses. 
		/// </summary>
		private void Connect()
		{
			bool serverConnected = false;

			while (true) {
				connectThreadController.WaitOne();
				CalvonexUserDataHandler.UserInfo userInfo = CurrentUser;
				if (!string.IsNullOrEmpty (userInfo.LocalIP)) {
					serverConnected = ConnectSocket (CurrentUser.LocalIP, CurrentUser.LocalPort.HasValue ? CurrentUser.LocalPort.Value : 8000);
				}
				if (!string.IsNullOrEmpty (CurrentUser.ExternalIP) &&
					!serverConnected) {
					serverConnected = ConnectSocket (CurrentUser.ExternalIP, CurrentUser.ExternalPort.HasValue ? CurrentUser.ExternalPort.Value : 8000);
				}
				if (serverConnected) OnConnectionSuccess (new ConnectionSuccessHandlerArgs ("Connected"));
				else OnConnectionFailed (new ConnectionFailedHandlerArgs (ErrorMessage));
				serverConnected = false;
			}
		}
		#region Connecting Methods i.e. ConnectSocket, SendIdentityToServer
		/// <summary>
		/// Returns true when any resolved address is loopback, equals one of this host's addresses,
		/// or is IPv4 text starting with "192" or "10"; any exception during resolution gives
		/// false.
		/// </summary>
		public static bool IsLocalIpAddress(string hostNameOrAddress)
		{
			try
			{
				IPAddress[] hostIPAddressList;
				if (IsEmulator && hostNameOrAddress == "localhost") {
					hostIPAddressList = Dns.GetHostAddresses ("10.0.2.2");
                } else {
					hostIPAddressList = Dns.GetHostAddresses (hostNameOrAddress);
                }

				IPAddress[] localIPAddressList = Dns.GetHostAddresses(Dns.GetHostName());

				foreach (IPAddress hostAddress in hostIPAddressList)
				{
					// is local loop back?
					if (IPAddress.IsLoopback(hostAddress))
						return true;
					// is local address?
					foreach (IPAddress localAddress in localIPAddressList)
					{
						if (hostAddress.Equals(localAddress))
							return true;
					}
					// is local subnet?
					if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
						if (hostAddress.ToString().StartsWith("192") || hostAddress.ToString().StartsWith("10"))
							return true;
				}
			} catch (Exception e) { }
			return false;
		}
		/// <summary>
		/// Connects to an endpoint. 
		/// It first validates the host name or address, 
		/// connects to the remote endpoint and then tries to communicate with the server.
		/// On Emulator, it has <code>localhost</code> mapping, so it connects to the 
		/// local host directly.
		/// </summary>
		/// <returns><c>true</c>, if connected to an endpoint was found, <c>false</c> otherwise.</returns>
		/// <param name="hostNameOrAddress">Host name or address.</param>
		/// <param name="port">Port.</param>
		private bool ConnectSocket(string hostNameOrAddress = "cloudhost.example", int port = 8001)
		{
			if (string.IsNullOrEmpty(hostNameOrAddress)) {
				ErrorMessage = "An address incompatible with the requested protocol was used";
				return false;
			}
			if (mClient == null) {
				ErrorMessage = "Socket is not initialized";
				return false;
			}
			try
			{
				var serverIp = new IPAddress(0);
				try {
					serverIp = Dns.GetHostEntry(hostNameOrAddress).AddressList[0];
				} catch (Exception e) {
					serverIp = IPAddress.Parse (hostNameOrAddress);
				}
				if (IsEmulator && hostNameOrAddress == "localhost") {
					serverIp = IPAddress.Parse ("10.0.2.2");
				}
				var ipEndPoint = new IPEndPoint(serverIp, port);
				CallWithTimeout_TCP ((r, i) => ConnectToHostname_TCP (r, i), 15000, mClient, ipEndPoint);
				if (mClient.Connected)
				{
                    if (hostNameOrAddress.Contains("cloudhost.example"))
                    {
                        try
                        {
                            // A successful handshake switches I/O to mStream and sends a ping
                            // straight away, which also sets the send path to TLS for every later
                            // command.
                            if (ConnectSSL())
                            {
                                isUsingCloudServer = true;
                                this.SendCommand(CalvonexCommands.PingCommand(), false, 5000);
                            }
                            else
                            {
                                this.isUsingCloudServer = false;
                                mStream.Close();
                                mStream.Dispose();
                                mStream = null;
                            }
                        }
                        catch (SocketException e)
                        {
                        }
                    }
						return true;
				} else
				{
					mClient.Client.Disconnect(true);
					return false;
				}
			}
			catch (Exception ex)
			{
				OnLogException(new LogExceptionHandlerArgs(ex, typeof (CalvonexNetworkHandler).FullName));
				ErrorMessage = ex.Message;
				return false;
			}
		}
		/// <summary>
		/// Sent with showProgress, so the send thread waits up to 15 s for a reply that pairs with
		/// this command before reporting a timeout.
		/// </summary>
		private void SendIdentityToServer()
		{
			SendCommand(CalvonexCommands.ServerIdentityCommand(2, CurrentUser.Username, CurrentUser.Password, serverTargetSerialNo), true, 15000);
		}
		/// <summary>
		/// On the non-emulator path the action runs through delegate BeginInvoke; if it does not
		/// finish within the limit the method returns without error and the action keeps running.
		/// On the emulator path BeginConnect is used and a timeout throws. Any exception is logged
		/// and rethrown to the caller.
		/// </summary>
		private void CallWithTimeout(Action<Socket, IPEndPoint> action, int timeoutMiliseconds, Socket socket, IPEndPoint ipEndPoint)
		{
			try {
                if (!IsEmulator)
                {
                    Action wrappedAction = () => { action(socket, ipEndPoint); };
                    IAsyncResult result = wrappedAction.BeginInvoke(null, null);
                    if (result.AsyncWaitHandle.WaitOne(timeoutMiliseconds))
                    {
                        wrappedAction.EndInvoke(result);
                    }
                }
                else
                {
                    IAsyncResult result = socket.BeginConnect(ipEndPoint.Address, ipEndPoint.Port, null, socket);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMiliseconds, false);
                    if (!success)
                    {
                        throw new Exception("Connection Timed Out");
                    }
                }
                } catch (Exception ex)
                {
                OnLogException(new LogExceptionHandlerArgs(ex, typeof(CalvonexNetworkHandler).FullName));
                CalvonexLog.DebugToConsole("Timout message: " + ex.Message);
                throw;
            }
		}
		private void ConnectToHostname(Socket socket, IPEndPoint ipEndPoint)
		{
			try 
			{
				if (socket == null || ipEndPoint == null) return;
				socket.Connect (ipEndPoint);
			} catch (Exception ex)
			{
				OnLogException(new LogExceptionHandlerArgs(ex, typeof (CalvonexNetworkHandler).FullName));
				ErrorMessage = ex.Message; 
			}
		}
		/// <summary>
		/// Same timing rules as CallWithTimeout, applied to a TcpClient; ConnectSocket relies on
		/// checking mClient.Connected afterwards, since a timed-out non-emulator attempt does not
		/// throw.
		/// </summary>
		private void CallWithTimeout_TCP(Action<TcpClient, IPEndPoint> action, int timeoutMiliseconds, TcpClient client, IPEndPoint ipEndPoint)
		{
			try {
                if (!IsEmulator)
                {
                    Action wrappedAction = () => { action(client, ipEndPoint); };
                    IAsyncResult result = wrappedAction.BeginInvoke(null, null);
                    if (result.AsyncWaitHandle.WaitOne(timeoutMiliseconds))
                    {
                        wrappedAction.EndInvoke(result);
                    }
                }
                else
                {
                    IAsyncResult result = client.BeginConnect(ipEndPoint.Address, ipEndPoint.Port, null, client);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMiliseconds, false);
                    if (!success)
                    {
                        throw new Exception("Connection Timed Out");
                    }
                }
                } catch (Exception ex)
                {
                OnLogException(new LogExceptionHandlerArgs(ex, typeof(CalvonexNetworkHandler).FullName));
                CalvonexLog.DebugToConsole("<+><+><+><+><+><+> Timout message: " + ex.Message);
                throw;
            }
		}
		/// <summary>
		/// Connection errors are logged and kept in ErrorMessage instead of thrown, so the caller
		/// learns of failure only through the client's Connected flag.
		/// </summary>
		private void ConnectToHostname_TCP(TcpClient client, IPEndPoint ipEndPoint)
		{
			try 
			{
				if (client == null || ipEndPoint == null) return;
				client.Connect (ipEndPoint);
			} catch (Exception ex)
			{
				OnLogException(new LogExceptionHandlerArgs(ex, typeof (CalvonexNetworkHandler).FullName));
				ErrorMessage = ex.Message; 
			}
		}
        /// <summary>
        /// leaveInnerStreamOpen is false, so closing mStream also closes the client's network
        /// stream. Any handshake failure returns false and leaves mStream assigned for the caller
        /// to close.
        /// </summary>
        private bool ConnectSSL()
        {
            mStream = new SslStream(mClient.GetStream(), false, new RemoteCertificateValidationCallback(UserCertificateValidationCallback));
            try
            {
                this.mStream.AuthenticateAsClient("tls.cloudhost.example");
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Accepts the server certificate only when the platform check reported no policy errors.
        /// </summary>
        private bool UserCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None; // SSL certificate is good - no errors
        }
		#endregion
		#endregion

		#region Send Thread
		/// <summary>
		/// The name check keeps the loop on the dedicated send thread. Sending a command that needs
		/// pairing blocks this thread until the reply pairs or the threshold passes, so only one
		/// such command is in flight and later queued commands wait behind it.
		/// </summary>
		private void Send()
		{
			if (Thread.CurrentThread.Name != sendThread.Name) return;
			while (true)
			{				
				sendThreadController.WaitOne();
				while (!IsSocketShutDown)
				{
					if (SendQueueCommand.Count <= 0)
					{
						SendData = string.Empty;
						sendCommandQueueController.WaitOne();
					}
					else
					{
						sendPairCommand pair;
						lock (sendQueueLock) pair = SendQueueCommand.Dequeue();
						// Publishes the command and its pairing flag so DecodeData can match the
						// next reply against it.
						CalvonexCommands.CurrentSendCommand = pair.command;
						CalvonexCommands.RequiresPairing = pair.needsPairing;
						SendData = pair.command;
						if (SendData != null)
						{
							SendBuffer  = new List<byte>(Encoding.UTF8.GetBytes(SendData + "\r\n"));
                            var start = DateTime.Now;
                            if (isUsingCloudServer)
                            {
                                mStream.Write(SendBuffer.ToArray(), 0, SendBuffer.Count);
                            }
                            else 
                            {
							    SocketError socketError; 
							    mClient.Client.Send(SendBuffer.ToArray(), 0, SendBuffer.Count, SocketFlags.None, out socketError);
                            }
							var stop = DateTime.Now;
							var timeSpan = stop - start;
							// The logged name is the text before the first space, e.g. "GetDevices
							// {..}" logs "GetDevices"; with no space, or a space at index 0, the
							// whole command is used.
							string command = SendData.IndexOf (" ", StringComparison.Ordinal) > 0 ? SendData.Substring (0, SendData.IndexOf (" ", StringComparison.Ordinal)) : SendData;
							OnLogCommandTime (new LogCommandTimeHandlerArgs (command, timeSpan.TotalMilliseconds, false));
							// Clears a stale signal left by an earlier reply or shutdown so the
							// wait below only reacts to a pairing for this command.
							timeoutThreadController.Reset ();
							if (pair.needsPairing) 
							{
								if (timeoutThreshold == -1) 
								{
									if (timeoutStopwatch == null)
										timeoutStopwatch = new Stopwatch ();
									timeoutStopwatch.Start ();
								}
								// True means DecodeData (or StopConnect) set the event within the
								// threshold; false means no paired reply arrived in time.
								var timeoutOccurred = timeoutThreadController.WaitOne (timeoutThreshold, true);
								if (!timeoutOccurred) 
								{
									HandleTimeout();
								} else 
								{
									if (timeoutThreshold == -1) {
										timeoutStopwatch.Stop ();
										timeoutStopwatch.Reset ();
									}
									if (progressStopwatch != null) 
									{
										// Keeps the progress dialog visible for at least 250 ms: a
										// reply after 100 ms sleeps 150 ms more before the dialog
										// is closed.
										if(progressStopwatch.IsRunning && progressStopwatch.ElapsedMilliseconds < 250)
									    {
											Thread.Sleep (250 - (int)progressStopwatch.ElapsedMilliseconds);
										}
										if (progressStopwatch != null) {
											progressStopwatch.Stop ();
											progressStopwatch.Reset ();
										}
										OnStopCommandProgressDialog();
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns without any event when no progress stopwatch exists, so DeviceTimedOut is only
		/// raised for timeouts after a progress dialog was started. Otherwise it pads the dialog to
		/// 250 ms, closes it, toasts and raises DeviceTimedOut.
		/// </summary>
		private void HandleTimeout()
		{
			if (progressStopwatch == null)
				return;
			while (progressStopwatch.IsRunning && progressStopwatch.ElapsedMilliseconds < 250) {
				Thread.Sleep (250 - (int)progressStopwatch.ElapsedMilliseconds);
			}
			progressStopwatch.Stop ();
			progressStopwatch.Reset ();
			OnStopCommandProgressDialog ();
			OnLogToast (new LogToastHandlerArgs ("Connection Timed Out"));
			OnDeviceTimedOut (new DeviceTimedOutHandlerArgs ());
		}
		/// <summary>
		/// In cloud mode every command except identity and ping gets the target gateway inserted.
		/// When the client is not connected the command is stored in LastDisconnectedCommand, a
		/// reconnect is started and the command is not queued. The threshold written here is shared
		/// and applies to whichever paired command the send thread waits on next.
		/// </summary>
		public void SendCommand (string command, bool showProgress = false, int timeoutThreshold = 5000)
		{
            if (isUsingCloudServer && !command.Contains("ServerIdentityCommand") && !command.Contains("ServerPing"))
            {
                command = CalvonexCommands.InsertTargetGatewayParam(command, serverTargetSerialNo);
            }
			if (!mClient.Connected) {
				LastDisconnectedCommand = command;
				StopConnect ();
				IsReconnecting = true;
				StartConnect ();
				return;
			}
			if (IsSocketShutDown)
				return;
			if (showProgress) {
				if (progressStopwatch == null)
					progressStopwatch = new Stopwatch ();
				progressStopwatch.Start ();
				OnStartCommandProgressDialog (new StartCommandProgressDialogHandlerArgs ("Sending Command", "Sending"));
			}
			lock (sendQueueLock)
			{
				sendPair.command = command;
				sendPair.needsPairing = showProgress;
				this.timeoutThreshold = timeoutThreshold;
				SendQueueCommand.Enqueue (sendPair);
			}
			sendCommandQueueController.Set();
		}
		/// <summary>
		/// Replaces the queue with a new empty instance without taking sendQueueLock.
		/// </summary>
		public void ClearQueueCommands(){
			SendQueueCommand.Clear ();
			SendQueueCommand = null;
            SendQueueCommand = new Queue<sendPairCommand>();
		}
		#endregion
       
		
		#region Execute Thread
		/// <summary>
		/// Mirrors the send loop: the outer wait is released by StartThread, the inner loop runs
		/// until IsSocketShutDown and waits on receiveCommandQueueController when the queue is
		/// empty. Exceptions from DecodeData are logged so one bad message does not stop the
		/// thread.
		/// </summary>
		private void Execute()
		{
			if (Thread.CurrentThread.Name != executeThread.Name) return;
			while (true)
			{				
				executeThreadController.WaitOne();
				while (!IsSocketShutDown)
				{
					if (ReceiveQueueCommand.Count <= 0)
					{
						ExecuteData = string.Empty;
						receiveCommandQueueController.WaitOne();
					}
					else
                    {
                        lock (ReceiveQueueCommand) ExecuteData = ReceiveQueueCommand.Dequeue();
						if (!string.IsNullOrEmpty(ExecuteData))
                        {
                            // Cloud traffic may carry text before the JSON; an exact "ServerPong"
                            // is skipped and anything before the first '{' is cut, e.g. "GW1
                            // {\"A\":1}" becomes "{\"A\":1}".
                            if (isUsingCloudServer)
                            {
								if(ExecuteData == "ServerPong"){
									continue;
                                }
                                if (ExecuteData.IndexOf('{') >= 0) ExecuteData = ExecuteData.Substring(ExecuteData.IndexOf('{'));
                            }

							try
							{
								DecodeData(ExecuteData);
							}
							catch (Exception ex)
							{
								OnLogException(new LogExceptionHandlerArgs(ex, typeof (CalvonexNetworkHandler).FullName));
							}
						}
					}
				}
			}			
		}
		/// <summary>
		/// Any text containing "Restart" restarts the connection instead of being parsed. Messages
		/// containing the fixed From object or "ServerPong" are dropped. A parse failure is
		/// rethrown, after raising InvalidPort, only when the text contains "HTTP/1.1"; other
		/// failures return quietly. After a successful parse, a pending command that needs pairing
		/// is checked and the send thread is released when it pairs.
		/// </summary>
		private void DecodeData(string receivedData)
		{
			if (IsSocketShutDown) return;
			try
			{

				if (receivedData.Contains("Restart")) RestartService();
				else 
				{
					if (receivedData.Length >= 100)
					{
						string debugReceivedData = receivedData.Substring(0, 20) + "......" + receivedData.Substring(receivedData.Length - 20);
					}
					if (receivedData.Contains ("{\"From\":\"E53A6001\"}"))
						return;
					// Set before Parse so the pairing check below compares against this message.
					CalvonexCommands.CurrentReceiveCommand = receivedData;
					if (receivedData.Contains ("ServerPong")) {
						return;
					}
                    // Decode
					CalvonexCommands.Parse(this, JObject.Parse (receivedData));
				}
			}
			catch (Exception ex)
			{
				if(!receivedData.Contains("HTTP/1.1")) return;
				OnInvalidPort(new InvalidPortHandlerArgs("Invalid App Port! " + ex));
				throw;
			}
			if (CalvonexCommands.RequiresPairing)
			{
				// Clearing CurrentSendCommand after a match keeps a later reply from pairing with
				// the same command again.
				if (CalvonexCommands.IsCommandsPaired(this))
				{
					CalvonexCommands.CurrentSendCommand = string.Empty;
					timeoutThreadController.Set();
				}
			}
		}
		/// <summary>
		/// Raises GatewayRestart before tearing down, then reconnects. Because StopConnect sets
		/// IsSocketShutDown, the calling execute thread leaves its inner loop and waits for the
		/// next StartThread.
		/// </summary>
		private void RestartService()
		{
			OnGatewayRestart(EventArgs.Empty);
			StopConnect();
			IsReconnecting = true;
			StartConnect();
		}

		#endregion
		
		#region Receive Thread
		/// <summary>
		/// Reads from the TLS stream in cloud mode, where an IOException is mapped to
		/// ConnectionAborted with zero bytes, or from the socket otherwise. A read of zero bytes or
		/// any socket error leads to StopConnect and Disconnected; an orderly close from the peer
		/// reports "Disconnection-type: Success". After that the inner loop exits and the thread
		/// waits for StartThread.
		/// </summary>
		private void Receive()
		{
			int totalReceivedbytes = 0, bytesReceived = 0;
			DateTime start = DateTime.Now;
			bool receivingCommands = false;
			if (Thread.CurrentThread.Name != receiveThread.Name) return;
			ReceivedData = string.Empty;
			ReceiveByteCount = 0;
			while (true)
			{
				receiveThreadController.WaitOne();
					while (!IsSocketShutDown)
					{
					SocketError socketError;
                    if (isUsingCloudServer)
                    {
                        try
                        {
                            ReceiveByteCount = mStream.Read(ReceiveBuffer, 0, ReceiveBuffer.Length);
                            socketError = SocketError.Success;
                        }
                        catch (IOException e)
                        {
                            ReceiveByteCount = 0;
                            socketError = SocketError.ConnectionAborted;
                        }
                    }
                    else 
                    {
					    ReceiveByteCount = mClient.Client.Receive(ReceiveBuffer, 0, ReceiveBuffer.Length, SocketFlags.None, out socketError);
                    }
							if (!receivingCommands) {
								start = DateTime.Now;
								receivingCommands = true;
							}
							totalReceivedbytes += ReceiveByteCount;
							// GetMaxCharCount sizes the array so the decoder output for this read
							// always fits; a zero-byte read decodes to an empty string.
							char[] chars = new char[Encoding.UTF8.GetMaxCharCount(ReceiveByteCount)];
							RawData += new string(chars, 0, utf8Decoder.GetChars(ReceiveBuffer, 0, ReceiveByteCount, chars, 0));
						if (ReceiveByteCount > 0 && socketError == SocketError.Success)
						{
							// Splits every complete message out of RawData: "A\n\r\nB\n\r\nC"
							// enqueues "A" and "B" and leaves "C" for the next read. Empty
							// messages between two terminators are not enqueued, but the execute
							// thread is still signaled.
							while (RawData.Contains(CommandTerminator))
							{
								ReceivedData = RawData.Substring(0, RawData.IndexOf(CommandTerminator,StringComparison.Ordinal));
								DateTime stop = DateTime.Now;
								TimeSpan timeSpan = stop - start;
								receivingCommands = false;
							// Counts bytes of completed messages without terminators; it resets
							// once RawData is empty, while totalReceivedbytes keeps growing until
							// a ConnectionAborted read.
							bytesReceived += Encoding.UTF8.GetBytes (ReceivedData).Length;
							OnReceivingProgress (new ReceiveProgressHandlerArgs (bytesReceived, totalReceivedbytes));
								if (!string.IsNullOrEmpty(ReceivedData)) {
									lock (ReceiveQueueCommand) ReceiveQueueCommand.Enqueue(ReceivedData);
								}
								receiveCommandQueueController.Set();
							if (!string.IsNullOrEmpty(RawData))
							{
								RawData = RawData.Substring(RawData.IndexOf(CommandTerminator, StringComparison.Ordinal) + CommandTerminator.Length);
							}
							if (string.IsNullOrEmpty(RawData))
							{
								bytesReceived = 0;
							}
							}
						}
						else
						{
							// Only an aborted connection clears the partial text and counters
							// here; other errors rely on StopConnect to clear RawData and reset
							// the decoder.
							if (socketError == SocketError.ConnectionAborted)
							{
								RawData = string.Empty;
								utf8Decoder.Reset();
								ReceiveByteCount = 0;
								bytesReceived = 0;
								totalReceivedbytes = 0;
							}
							StopConnect();
							OnDisconnected(new DisconnectedHandlerArgs("Disconnection-type: " + socketError));
						}
					}
				
			}
		}
		#endregion
		#region Decode Received Datas 
		/// <summary>
		/// Ignores gateway info with an empty Seed; otherwise stores it globally and raises
		/// RetrievedGatewayInfo.
		/// </summary>
		public void CheckGatewayProtocolVersion(GatewayInfo gateway)
		{
			if (string.IsNullOrEmpty (gateway.Seed))
				return;
			CalvonexGlobalComponents.GatewayInfo = gateway;
			OnRetrievedGatewayInfo ();
		}
		/// <summary>
		/// Stores the server info globally without any check and raises RetrievedServerInfo.
		/// </summary>
		public void CheckServerProtocolVersion(ServerInfo server)
		{
			CalvonexGlobalComponents.ServerInfo = server;
			OnRetrievedServerInfo ();
		}
		
		/// <summary>
		/// No reply fails with a fixed message, an explicit false Status fails with the server's
		/// message, and a null Status counts as success.
		/// </summary>
		public void AuthenticatingData(CalvonexLoginInfo calvonexLogin)
		{
			if(!calvonexLogin.Reply)
			{
				OnLoginFailed(new LoginFailedHandlerArgs("Unable to get a response from server. Please try again"));
				return;
			}
			if (calvonexLogin.Status != null) 
			{
				if (!calvonexLogin.Status.Value) {
					OnLoginFailed (new LoginFailedHandlerArgs (calvonexLogin.Message));
					return;
				}
			}
			OnLoginSuccessful (new LoginSuccessfulHandlerArgs ());
		}
		/// <summary>
		/// Publishes the gateway info globally before notifying, so subscribers can also read it
		/// from CalvonexGlobalComponents.
		/// </summary>
		public void GetSystemInfo(CalvonexGatewayInfoHandler gatewayInfoHandler)
		{
			CalvonexGlobalComponents.GatewayInfoHandler = gatewayInfoHandler;
			OnUpdateSystemInfo (new UpdateSystemInfoHandlerArgs (gatewayInfoHandler));
		}
		/// <summary>
		/// Replaces the global device data, then points each button back at the switch that
		/// contains it before raising DisplayData.
		/// </summary>
		public void GetDevices(CalvonexSmartDataHandler smartDataHandler)
		{
			SmartData = smartDataHandler;
			foreach (var smartSwitch in SmartData.SmartSwitchList) {
				foreach (var smartButton in smartSwitch.SwitchList) {
					smartButton.SmartSwitch = smartSwitch;
				}
			}
			OnDisplayData (new DisplayDataHandlerArgs (SmartData));
		}
		/// <summary>
		/// With no device data yet, it asks for the device list instead of applying the update.
		/// Otherwise the switch whose SerialNo matches has its SwitchList cleared and repopulated
		/// from the JSON, so the list holds only what this message contains. Populate errors are
		/// logged and rethrown; UpdateData is raised even if no switch matched.
		/// </summary>
		public void GetFireLevel (JObject jsonData)
		{

			if (SmartData == null || SmartData.SmartSwitchList.Count == 0) {
				SendCommand (CalvonexCommands.GetDevicesCommand (), false, 5000);
			} else {
				foreach (var smartSwitch in SmartData.SmartSwitchList) {
					if (smartSwitch.SerialNo == jsonData ["SerialNo"].ToString ()) {
						smartSwitch.SwitchList.Clear ();
						try {
							JsonConvert.PopulateObject (jsonData.ToString (Formatting.None), smartSwitch);
						} catch (Exception ex) {
							ErrorMessage = ex.Message;
							OnLogException (new LogExceptionHandlerArgs (ex, typeof (CalvonexNetworkHandler).FullName));
							throw;
						}
					}
				}
				OnUpdateData (new UpdateDataHandlerArgs (SmartData));
			}
		}
		/// <summary>
		/// Passes the total count and the entries of the loaded sensor log to ReadSensorLog
		/// subscribers.
		/// </summary>
		public void ServerReadSensorLog(CalvonexSensorLog sensorLog) {
			OnReadSensorLog (new ReadSensorLogHandlerArgs (sensorLog.TotalSensorLogLoad, sensorLog.SensorLogList));
		}
		/// <summary>
		/// Updates the sensor whose SerialNo matches the nested Sensor object and raises
		/// UpdateStatus; with no sensors known it requests the device list instead.
		/// </summary>
		public void SensorStatus (JObject jsonData)
		{
			if (SmartData != null && SmartData.SensorList.Count > 0) {
				foreach (var sensor in SmartData.SensorList){
					if (sensor.SerialNo == jsonData["Sensor"]["SerialNo"].ToString())
					{
						try{
							JsonConvert.PopulateObject(jsonData["Sensor"].ToString(Formatting.None),sensor);
						}catch(Exception ex){
							OnLogException (new LogExceptionHandlerArgs (ex, typeof (CalvonexNetworkHandler).FullName));
							ErrorMessage = ex.Message;
							throw;
						}
					}
				}
				OnUpdateStatus(new UpdateStatusHandlerArgs(SmartData));
			} else
				SendCommand (CalvonexCommands.GetDevicesCommand(),false,5000);
		}
		/// <summary>
		/// Any missing or mistyped field sends the whole object to LogUnknownCommand instead of
		/// raising ReceivedRFComm.
		/// </summary>
		public void ServerReceivedRFComm(JObject jsonData)
		{
			try{
				string commandUsed = jsonData ["Command"].ToObject<string> ();
				int rfChannel = jsonData ["RFChannel"].ToObject<int> ();
				string rfID = jsonData ["RFID"].ToObject<string> ();
				OnReceivedRFComm (new ReceivedRFCommHandlerArgs (commandUsed, rfID, rfChannel));
			}catch {
				LogUnknownCommand (jsonData);
			}
		}
		/// <summary>
		/// Has no fallback: a missing or non-integer RID throws to the caller.
		/// </summary>
		public void ServerReceivedRID(JObject jsonData)
		{
			int rid = jsonData ["RID"].ToObject<int> ();
			OnReceivedRID (new ReceivedRIDHandlerArgs (rid));
		}
		/// <summary>
		/// Tries the full reply first; if Status, Success or Message is missing or mistyped, it
		/// raises the event with only Command and Reply. Failure of those two as well throws to the
		/// caller.
		/// </summary>
		public void ServerReply_PR(JObject jsonData)
		{
			try{
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				bool status = jsonData ["Status"].ToObject<bool> ();
				string success = jsonData["Success"].ToObject<string>();
				string message = jsonData ["Message"].ToObject<string> ();
				OnPocketRemoteRHCReply (new BBReplyHandlerArgs_PR (command, reply, status, success, message));
			}catch(Exception e){
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				OnPocketRemoteRHCReply (new BBReplyHandlerArgs_PR (command, reply));
			}
		}
		/// <summary>
		/// Same two-tier parse as ServerReply_PR without the Success field, raising BBReply.
		/// </summary>
		public void ServerReply(JObject jsonData)
		{
			try{
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				bool status = jsonData ["Status"].ToObject<bool> ();
				string message = jsonData ["Message"].ToObject<string> ();
				OnBBReply (new BBReplyHandlerArgs (command, reply, status, message));
			}catch(Exception e){
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				OnBBReply (new BBReplyHandlerArgs (command, reply));
			}
		}
		/// <summary>
		/// InSetupMode is read in both tiers, so a reply lacking it throws to the caller even if
		/// Command and Reply are present.
		/// </summary>
		public void EnterSetupModeReply(JObject jsonData)
		{
			try{
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				bool status = jsonData ["Status"].ToObject<bool> ();
				string message = jsonData ["Message"].ToObject<string> ();
				bool inSetupMode = jsonData ["InSetupMode"].ToObject<bool> ();
				OnBBReply (new BBReplyHandlerArgs (command, reply, status, message, inSetupMode));
			}catch(Exception e){
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				bool inSetupMode = jsonData ["InSetupMode"].ToObject<bool> ();
				OnBBReply (new BBReplyHandlerArgs (command, reply, inSetupMode));
			}
		}
		/// <summary>
		/// If any field fails on the first try, the whole object is read again with Time as a
		/// string, so a non-date Time still reaches subscribers.
		/// </summary>
		public void ServerGetScheduleDeviceRTCSync(JObject jsonData)
		{
			try{
				string command = jsonData ["Command"].ToObject<string> ();
				bool syncAtStartup = jsonData ["SyncAtStartup"].ToObject<bool> ();
				int scheduleType = jsonData ["ScheduleType"].ToObject<int> ();
				DateTime time = jsonData ["Time"].ToObject<DateTime> ();
				OnScheduleDeviceRtcSync (new ScheduleDeviceRTCSyncArgs (command, syncAtStartup, scheduleType, time));
			}catch{
				string command = jsonData ["Command"].ToObject<string> ();
				bool syncAtStartup = jsonData ["SyncAtStartup"].ToObject<bool> ();
				int scheduleType = jsonData ["ScheduleType"].ToObject<int> ();
				string time = jsonData ["Time"].ToObject<string> ();
				OnScheduleDeviceRtcSync (new ScheduleDeviceRTCSyncArgs (command, syncAtStartup, scheduleType, time));
			}
		}
        /// <summary>
        /// Wraps the settings in event args and raises SystemSettingsReceived without storing them.
        /// </summary>
        public void ServerGetSystemSetting(CalvonexSystemSettingsHandler systemSettings)
        {
        	OnSystemSettingsReceived(new ReceivedCalvonexSystemSettingsHandlerArgs(systemSettings));

		}
		/// <summary>
		/// Tries three shapes in turn: full user record, then status and message, then only Command
		/// and Reply; the last tier's failure throws to the caller.
		/// </summary>
		public void ProcessUsername(JObject jsonData)
        {
			try{
				string command = jsonData ["Command"].ToObject<string> ();
				bool reply = jsonData ["Reply"].ToObject<bool> ();
				string userName = jsonData ["UserName"].ToObject<string> ();
				string password = jsonData ["Password"].ToObject<string> ();
				int userId = jsonData ["UserId"].ToObject<int> ();
				OnAddUsername (new AddUsernameHandlerArgs (command, reply, userName, password, userId));
			}catch(Exception e){
				try{
					string command = jsonData ["Command"].ToObject<string> ();
					bool reply = jsonData ["Reply"].ToObject<bool> ();
					bool status = jsonData ["Status"].ToObject<bool> ();
					string message = jsonData ["Message"].ToObject<string> ();
					OnAddUsername (new AddUsernameHandlerArgs (command, reply, status, message));
				}catch{
					string command = jsonData ["Command"].ToObject<string> ();
					bool reply = jsonData ["Reply"].ToObject<bool> ();
					OnAddUsername (new AddUsernameHandlerArgs (command, reply));
				}
			}
		}

		/// <summary>
		/// Only values starting with "Server side error occurred" are reported; those containing
		/// "MaxOutQueueReached" are reported under that name instead of the failed command. Both
		/// are raised as a reply with Reply true and Status false.
		/// </summary>
		public void ErrorStatus (ErrorStatusHandler status)
		{
			if (status.Value.StartsWith ("Server side error occurred")) {
				if (status.Value.Contains ("MaxOutQueueReached")) {
					OnBBReply (new BBReplyHandlerArgs ("MaxOutQueueReached", true, false, status.Value));
				} else {
					OnBBReply (new BBReplyHandlerArgs (status.Command, true, false, status.Value));
				}
			}
		}

		/// <summary>
		/// Raises the event only when the state changes; since the property starts false, a first
		/// report of false raises nothing.
		/// </summary>
		public void AntennaStatus (bool isAttached)
		{
			if (IsAntennaAttached == isAttached)
				return;
			IsAntennaAttached = isAttached;
			OnAntennaStatusChanged (new AntennaAttachedHandlerArgs (isAttached));
		}

		/// <summary>
		/// Creates the device data holder if missing, then replaces its alarm data with the
		/// received object.
		/// </summary>
		public void WirelessAlarmStatus (CalvonexWirelessAlarm wirelessAlarm)
		{
			if (SmartData == null)
				SmartData = new CalvonexSmartDataHandler ();
			if (SmartData.AlarmData == null)
				SmartData.AlarmData = new CalvonexWirelessAlarm ();
			SmartData.AlarmData = wirelessAlarm;
			OnUpdateWirelessAlarm (new UpdateWirelessAlarmHandlerArgs (SmartData));
		}

        /// <summary>
        /// ModelNo 229 is routed to EIDevDetected. Other devices are stored once per UserSerialNo,
        /// and DeviceDetected receives the full list only when a new device is added.
        /// </summary>
        public void DeviceDetectResults(CalvonexDeviceInfo deviceInfo)
        { 
            if (deviceInfo.ModelNo == 229) 
            {
                OnEIDevDetected(new EIDevDetectedHandlerArgs(deviceInfo));
            }
            else {
				if (SmartData == null) SmartData = new CalvonexSmartDataHandler(); 
				if (SmartData.DeviceInfoList == null) SmartData.DeviceInfoList = new List<CalvonexDeviceInfo>(); 
				foreach (CalvonexDeviceInfo d in SmartData.DeviceInfoList) 
				{ 
					if (d.UserSerialNo == deviceInfo.UserSerialNo) return; 
				} 
				SmartData.DeviceInfoList.Add(deviceInfo); 
				OnDeviceDetected(new DeviceDetectedHandlerArgs(SmartData.DeviceInfoList));
            }
        }
		/// <summary>
		/// Shows the unrecognised JSON in a toast so it is visible to the user.
		/// </summary>
		public void LogUnknownCommand (JObject jObject)
		{
			OnLogToast (new LogToastHandlerArgs ("-UNKNOWN COMMAND-\n" + jObject));
		}
		/// <summary>
		/// Each of the three command-mode methods converts the JSON into its own handler type and
		/// raises the shared CommandModeReceived event.
		/// </summary>
		public void HandleSensorCommandMode (JObject jObject)
		{
			CalvonexProgrammingModeHandler_WS handler = jObject.ToObject<CalvonexProgrammingModeHandler_WS> ();
			OnCommandModeReceived (new CommandModeReceivedHandlerArgs (handler));		
		}
		public void HandlePocketRemoteCommandMode (JObject jObject)
		{
			CalvonexProgrammingModeHandler_PR handler = jObject.ToObject<CalvonexProgrammingModeHandler_PR> ();
			OnCommandModeReceived (new CommandModeReceivedHandlerArgs (handler));
		}
		public void HandleIOInterfaceCommandMode (JObject jObject)
		{
			CalvonexProgrammingModeHandler_WA handler = jObject.ToObject<CalvonexProgrammingModeHandler_WA> ();
			OnCommandModeReceived (new CommandModeReceivedHandlerArgs (handler));
		}
		#endregion
		#endregion

		#region Internal Classes
		/// <summary>
		/// needsPairing takes SendCommand's showProgress flag, so the send thread waits for a
		/// paired reply only for commands sent with a progress dialog.
		/// </summary>
		public struct sendPairCommand
		{
			public string command;
			public bool needsPairing;
		}
		#endregion

	}
}
