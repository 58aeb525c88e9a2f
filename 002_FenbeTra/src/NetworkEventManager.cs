/*
 * Relays notifications about connections, logins, devices, gateways, servers and dialogs from
 * whatever code calls the On methods to any subscribers of the matching public events. Each raiser
 * copies its event delegate into a local, checks it for null and invokes it with this manager as
 * the sender. Handlers run synchronously on the caller's thread, so a slow handler delays the
 * caller. An exception thrown by one handler reaches the caller and stops the handlers after it in
 * the invocation list. Nothing is queued or stored: an event raised before anyone subscribes is
 * lost.
 */
using System;

namespace FenbeTra
{
	/// <summary>
	/// Subscribers attach to the events below, and producers call the matching On method rather
	/// than invoking the event directly. Outside the class an event can only be subscribed to or
	/// unsubscribed from, so the On methods are the only way for other classes to fire it.
	/// </summary>
	public class NetworkEventManager
	{
		/// <summary>
		/// Every event field stays null until its first subscriber attaches, which is why each
		/// raiser checks for null before invoking.
		/// </summary>
		public event DisconnectedHandler Disconnected;

		public event LoginSuccessfulHandler LoginSuccessful;

		public event LoginFailedHandler LoginFailed;

		public event DisplayDataHandler DisplayData;

		public event UpdateDataHandler UpdateData;

		public event UpdateStatusHandler UpdateStatus;

		public event ConnectionFailedHandler ConnectionFailed;

		public event ConnectionSuccessHandler ConnectionSuccess;

		public event InvalidVersionProtocolHandler InvalidVersionProtocol;

		public event UpdateTickHandler UpdateTick;

		public event AntennaAttachedHandler AntennaAttached;

		public event UpdateWirelessAlarmHandler UpdateWirelessAlarm;

		public event InvalidPortHandler InvalidPort;

		public event DebugCommandHandler DebugCommand;

		public event LogExceptionHandler LogException;

		public event ReceiveProgressHandler ReceivingProgress;

		public event SendingProgressHandler SendingProgress;

		public event DeviceDetectedHandler DeviceDetected;

		public event EIDevDetectedHandler EIDevDetected;

		public event NetworkStatusHandler NetworkAvailable;

		public event LogServerExceptionHandler LogServerException;

		public event UpdateLoadingDialogMessageHandler UpdateLoadingDialogMessage;

		public event StartCommandProgressDialogHandler StartCommandProgressDialog;

		public event StopCommandProgressDialogHandler StopCommandProgressDialog;

		public event LogCommandTimeHandler LogCommandTime;

		public event LogToastHandler LogToast;

		public event ConnectDialogHandler ConnectDialog;

		public event ChangeConnectDialogMessageHandler ChangeDialogMessage;

		public event DeviceTimedOutHandler DeviceTimedOut;

		public event BBReplyHandler BBReply;

		/// <summary>
		/// Uses its own delegate and argument types, separate from BBReply, so a BBReply subscriber
		/// is not called for this reply and needs a separate subscription.
		/// </summary>
		public event BBReplyHandler_PR PocketRemoteRHCReply;
        
		public event ScheduleDeviceRTCSyncHandler ScheduleDeviceRTCSync;

		public event ReadSensorLogHandler ReadSensorLog;

		public event UpdateSystemInfoHandler UpdateSystemInfo;

		/// <summary>
		/// Uses the plain EventHandler delegate, so its handlers receive EventArgs with no payload.
		/// </summary>
		public event EventHandler FinishBroadcasting;

		public event BroadcastReceivedReplyHandler BroadcastReceivedReply;

		public event AddUsernameHandler AddUsername;

		public event GatewayEnterSetupModeHandler GatewayEnterSetupMode;

		public event RetrievedServerInfoHandler RetrievedServerInfo;

		public event ServerIdentifiedHandler ServerIdentified;

		public event IdentifyServerHandler IdentifyServer;

		public event FirmwareStatusHandler FirmwareStatus;

		public event RetrievedGatewayInfoHandler RetrievedGatewayInfo;

		public event CommandModeReceivedHandler CommandModeReceived;

		public event ReceivedRFCommHandler ReceivedRFComm;

		public event ReceivedRIDHandler ReceivedRID;

		public event GatewayRestartHandler GatewayRestart;

		/// <summary>
		/// Raised by OnSystemSettingsReceived; the event name and the handler type name differ.
		/// </summary>
		public event ReceivedCalvonexSystemSettingsHandler SystemSettingsReceived;

		/// <summary>
		/// Copying the event into a local first means the null check and the call use the same
		/// delegate. If another thread removes the last handler between them, the local copy still
		/// holds the old list and the call does not hit null. Every raiser below follows this
		/// pattern.
		/// </summary>
		public virtual void OnEIDevDetected(EIDevDetectedHandlerArgs args)
		{
			EIDevDetectedHandler eIDevDetectedEvent = EIDevDetected;
			if (eIDevDetectedEvent != null)
			{
				eIDevDetectedEvent(this, args);
			}
		}

		/// <summary>
		/// Writes a console debug line before checking for subscribers, so the line appears even
		/// when nobody is listening.
		/// </summary>
		public virtual void OnNetworkAvailable(NetworkStatusHandlerArgs args)
		{
			CalvonexLog.DebugToConsole(GetType().Name + " Event Fired: [Network Available]");
			NetworkStatusHandler networkStatusEvent = NetworkAvailable;
			if (networkStatusEvent != null)
			{
				networkStatusEvent(this, args);
			}
		}

		/// <summary>
		/// Shares the NetworkStatusHandler delegate type with NetworkAvailable, so one method can
		/// be subscribed to both and tell them apart only by which subscription fired.
		/// </summary>
		public event NetworkStatusHandler NetworkUnavailable;

		/// <summary>
		/// Mirrors OnNetworkAvailable, including the console line that is written whether or not
		/// any handler is attached.
		/// </summary>
		public virtual void OnNetworkUnavailable(NetworkStatusHandlerArgs args)
		{
			CalvonexLog.DebugToConsole(GetType().Name + " Event Fired: [Network Unavailable]");
			NetworkStatusHandler networkStatusEvent = NetworkUnavailable;
			if (networkStatusEvent != null)
			{
				networkStatusEvent(this, args);
			}
		}

		/// <summary>
		/// Like the other raisers, it is virtual. An override that does not call the base method
		/// stops the Disconnected subscribers from running.
		/// </summary>
		public virtual void OnDisconnected(DisconnectedHandlerArgs args)
		{
			DisconnectedHandler disconnectedEvent = Disconnected;
			if (disconnectedEvent != null)
			{
				disconnectedEvent(this, args);
			}
		}

		public virtual void OnLoginSuccessful(LoginSuccessfulHandlerArgs args)
		{
			LoginSuccessfulHandler loginSuccessfulEvent = LoginSuccessful;
			if (loginSuccessfulEvent != null)
			{
				loginSuccessfulEvent(this, args);
			}
		}

		public virtual void OnGatewayEnterSetupMode(GatewayEnterSetupModeHandlerArgs args)
		{
			GatewayEnterSetupModeHandler gatewayEnterSetupMode = GatewayEnterSetupMode;
			if (gatewayEnterSetupMode != null)
			{
				gatewayEnterSetupMode(this, args);
			}
		}

		public virtual void OnLoginFailed(LoginFailedHandlerArgs args)
		{
			LoginFailedHandler loginFailedEvent = LoginFailed;
			if (loginFailedEvent != null)
			{
				loginFailedEvent(this, args);
			}
		}

		public virtual void OnDisplayData(DisplayDataHandlerArgs args)
		{
			DisplayDataHandler displayDataEvent = DisplayData;
			if (displayDataEvent != null)
			{
				displayDataEvent(this, args);
			}
		}

		public virtual void OnUpdateSystemInfo(UpdateSystemInfoHandlerArgs args)
		{
			UpdateSystemInfoHandler updateSystemInfoEvent = UpdateSystemInfo;
			if (updateSystemInfoEvent != null)
			{
				updateSystemInfoEvent(this, args);
			}
		}

		public virtual void OnUpdateData(UpdateDataHandlerArgs args)
		{
			UpdateDataHandler updateDataEvent = UpdateData;
			if (updateDataEvent != null)
			{
				updateDataEvent(this, args);
			}
		}

		public virtual void OnUpdateStatus(UpdateStatusHandlerArgs args)
		{
			UpdateStatusHandler updateStatusEvent = UpdateStatus;
			if (updateStatusEvent != null)
			{
				updateStatusEvent(this, args);
			}
		}

		public virtual void OnConnectionFailed(ConnectionFailedHandlerArgs args)
		{
			ConnectionFailedHandler connectionFailedEvent = ConnectionFailed;
			if (connectionFailedEvent != null)
			{
				connectionFailedEvent(this, args);
			}
		}

		public virtual void OnConnectionSuccess(ConnectionSuccessHandlerArgs args)
		{
			ConnectionSuccessHandler connectionSuccessEvent = ConnectionSuccess;
			if (connectionSuccessEvent != null)
			{
				connectionSuccessEvent(this, args);
			}
		}

		public virtual void OnInvalidVersionProtocol(InvalidVersionProtocolHandlerArgs args)
		{
			InvalidVersionProtocolHandler invalidVersionProtocolEvent = InvalidVersionProtocol;
			if (invalidVersionProtocolEvent != null)
			{
				invalidVersionProtocolEvent(this, args);
			}
		}

		public virtual void OnUpdateTick(UpdateTickHandlerArgs args)
		{
			UpdateTickHandler updateTickEvent = UpdateTick;
			if (updateTickEvent != null)
			{
				updateTickEvent(this, args);
			}
		}

		/// <summary>
		/// Raises the AntennaAttached event even though the method is named for a status change.
		/// Tracing who fires AntennaAttached therefore means searching for OnAntennaStatusChanged.
		/// </summary>
		public virtual void OnAntennaStatusChanged(AntennaAttachedHandlerArgs args)
		{
			AntennaAttachedHandler antennaAttachedEvent = AntennaAttached;
			if (antennaAttachedEvent != null)
			{
				antennaAttachedEvent(this, args);
			}
		}

		public virtual void OnUpdateWirelessAlarm(UpdateWirelessAlarmHandlerArgs args)
		{
			UpdateWirelessAlarmHandler updateWirelessAlarmEvent = UpdateWirelessAlarm;
			if (updateWirelessAlarmEvent != null)
			{
				updateWirelessAlarmEvent(this, args);
			}
		}

		public virtual void OnInvalidPort(InvalidPortHandlerArgs args)
		{
			InvalidPortHandler invalidPortEvent = InvalidPort;
			if (invalidPortEvent != null)
			{
				invalidPortEvent(this, args);
			}
		}

		public virtual void OnDebugCommand(DebugCommandHandlerArgs args)
		{
			DebugCommandHandler debugCommandEvent = DebugCommand;
			if (debugCommandEvent != null)
			{
				debugCommandEvent(this, args);
			}
		}

		public virtual void OnLogException(LogExceptionHandlerArgs args)
		{
			LogExceptionHandler logExceptionEvent = LogException;
			if (logExceptionEvent != null)
			{
				logExceptionEvent(this, args);
			}
		}

		public virtual void OnReceivingProgress(ReceiveProgressHandlerArgs args)
		{
			ReceiveProgressHandler receivingProgressEvent = ReceivingProgress;
			if (receivingProgressEvent != null)
			{
				receivingProgressEvent(this, args);
			}
		}

		/// <summary>
		/// Takes SendProgressHandlerArgs, while the event's delegate is SendingProgressHandler; the
		/// argument type name does not follow the delegate name here.
		/// </summary>
		public virtual void OnSendingProgress(SendProgressHandlerArgs args)
		{
			SendingProgressHandler sendingProgressEvent = SendingProgress;
			if (sendingProgressEvent != null)
			{
				sendingProgressEvent(this, args);
			}
		}

		public virtual void OnDeviceDetected(DeviceDetectedHandlerArgs args)
		{
			DeviceDetectedHandler deviceDetectedEvent = DeviceDetected;
			if (deviceDetectedEvent != null)
			{
				deviceDetectedEvent(this, args);
			}
		}

		/// <summary>
		/// The only raiser here that is not virtual, so a subclass cannot change how
		/// LogServerException is fired.
		/// </summary>
		public void OnLogServerException(LogServerExceptionHandlerArgs args)
		{
			LogServerExceptionHandler logServerExceptionEvent = LogServerException;
			if (logServerExceptionEvent != null)
			{
				logServerExceptionEvent(this, args);
			}
		}

		public virtual void OnUpdateLoadingDialogMessage(UpdateLoadingDialogMessageHandlerArgs args)
		{
			UpdateLoadingDialogMessageHandler updateLoadingDialogMessage = UpdateLoadingDialogMessage;
			if (updateLoadingDialogMessage != null)
			{
				updateLoadingDialogMessage(this, args);
			}
		}

		public virtual void OnStartCommandProgressDialog(StartCommandProgressDialogHandlerArgs args)
		{
			StartCommandProgressDialogHandler startCommandProgress = StartCommandProgressDialog;
			if (startCommandProgress != null)
			{
				startCommandProgress(this, args);
			}
		}

		/// <summary>
		/// Takes no parameters and builds a fresh StopCommandProgressDialogHandlerArgs on each
		/// call. The instance is created only when a handler is attached.
		/// </summary>
		public virtual void OnStopCommandProgressDialog()
		{
			StopCommandProgressDialogHandler stopCommandProgress = StopCommandProgressDialog;
			if (stopCommandProgress != null)
			{
				stopCommandProgress(this, new StopCommandProgressDialogHandlerArgs());
			}
		}

		public virtual void OnLogCommandTime(LogCommandTimeHandlerArgs args)
		{
			LogCommandTimeHandler logCommandTimeEvent = LogCommandTime;
			if (logCommandTimeEvent != null)
			{
				logCommandTimeEvent(this, args);
			}
		}

		public virtual void OnLogToast(LogToastHandlerArgs args)
		{
			LogToastHandler logToastEvent = LogToast;
			if (logToastEvent != null)
			{
				logToastEvent(this, args);
			}
		}

		public virtual void OnConnectDialog(ConnectDialogHandlerArgs args)
		{
			ConnectDialogHandler connectDialogEvent = ConnectDialog;
			if (connectDialogEvent != null)
			{
				connectDialogEvent(this, args);
			}
		}

		/// <summary>
		/// Raises ChangeDialogMessage, whose delegate type is ChangeConnectDialogMessageHandler;
		/// both names are needed when tracing it.
		/// </summary>
		public virtual void OnChangeDialogMessage(ChangeConnectDialogMessageHandlerArgs args)
		{
			ChangeConnectDialogMessageHandler changeDialogMessage = ChangeDialogMessage;
			if (changeDialogMessage != null)
			{
				changeDialogMessage(this, args);
			}
		}

		public virtual void OnDeviceTimedOut(DeviceTimedOutHandlerArgs args)
		{
			DeviceTimedOutHandler deviceTimedOutEvent = DeviceTimedOut;
			if (deviceTimedOutEvent != null)
			{
				deviceTimedOutEvent(this, args);
			}
		}

		public virtual void OnBBReply(BBReplyHandlerArgs args)
		{
			BBReplyHandler bbReplyEvent = BBReply;
			if (bbReplyEvent != null)
			{
				bbReplyEvent(this, args);
			}
		}

		/// <summary>
		/// Uses the _PR delegate and argument types and raises PocketRemoteRHCReply, not BBReply.
		/// </summary>
		public virtual void OnPocketRemoteRHCReply(BBReplyHandlerArgs_PR args)
		{
			BBReplyHandler_PR bbReplyEvent_PR = PocketRemoteRHCReply;
			if (bbReplyEvent_PR != null)
			{
				bbReplyEvent_PR(this, args);
			}
		}

		/// <summary>
		/// Raises ScheduleDeviceRTCSync; the method spells Rtc with different capitals, which
		/// matters when searching for callers.
		/// </summary>
		public virtual void OnScheduleDeviceRtcSync(ScheduleDeviceRTCSyncArgs args)
		{
			ScheduleDeviceRTCSyncHandler deviceRTCEvent = ScheduleDeviceRTCSync;
			if (deviceRTCEvent != null)
			{
				deviceRTCEvent(this, args);
			}
		}

		public virtual void OnAddUsername(AddUsernameHandlerArgs args)
		{
			AddUsernameHandler addUsernameEvent = AddUsername;
			if (addUsernameEvent != null)
			{
				addUsernameEvent(this, args);
			}
		}

		public virtual void OnReadSensorLog(ReadSensorLogHandlerArgs args)
		{
			ReadSensorLogHandler readSensorLogEvent = ReadSensorLog;
			if (readSensorLogEvent != null)
			{
				readSensorLogEvent(this, args);
			}
		}

		/// <summary>
		/// Raises FinishBroadcasting with EventArgs.Empty, so handlers get no details and must get
		/// any result from elsewhere, for instance earlier BroadcastReceivedReply events.
		/// </summary>
		public virtual void OnFinish()
		{
			EventHandler finishBroadcastEvent = FinishBroadcasting;
			if (finishBroadcastEvent != null)
			{
				finishBroadcastEvent(this, EventArgs.Empty);
			}
		}

		public virtual void OnBroadcastReceivedReply(BroadcastReceivedReplyHandlerArgs args)
		{
			BroadcastReceivedReplyHandler broadcastReceivedReplyEvent = BroadcastReceivedReply;
			if (broadcastReceivedReplyEvent != null)
			{
				broadcastReceivedReplyEvent(this, args);
			}
		}

		/// <summary>
		/// Passes EventArgs.Empty, so subscribers must read the retrieved server information from
		/// somewhere other than the event arguments.
		/// </summary>
		public virtual void OnRetrievedServerInfo()
		{
			RetrievedServerInfoHandler retrievedServerInfoEvent = RetrievedServerInfo;
			if (retrievedServerInfoEvent != null)
			{
				retrievedServerInfoEvent(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Passes EventArgs.Empty in the same way as OnRetrievedServerInfo; the gateway information
		/// does not travel with the event.
		/// </summary>
		public virtual void OnRetrievedGatewayInfo()
		{
			RetrievedGatewayInfoHandler retrievedGatewayInfoEvent = RetrievedGatewayInfo;
			if (retrievedGatewayInfoEvent != null)
			{
				retrievedGatewayInfoEvent(this, EventArgs.Empty);
			}
		}

		public virtual void OnCommandModeReceived(CommandModeReceivedHandlerArgs args)
		{
			CommandModeReceivedHandler commandModeReceivedEvent = CommandModeReceived;
			if (commandModeReceivedEvent != null)
			{
				commandModeReceivedEvent(this, args);
			}
		}

		public virtual void OnReceivedRFComm(ReceivedRFCommHandlerArgs args)
		{
			ReceivedRFCommHandler receivedRFCommEvent = ReceivedRFComm;
			if (receivedRFCommEvent != null)
			{
				receivedRFCommEvent(this, args);
			}
		}

		public virtual void OnReceivedRID(ReceivedRIDHandlerArgs args)
		{
			ReceivedRIDHandler receivedRIDEvent = ReceivedRID;
			if (receivedRIDEvent != null)
			{
				receivedRIDEvent(this, args);
			}

		}

		/// <summary>
		/// Takes plain EventArgs and passes the caller's instance through unchanged, so callers may
		/// pass EventArgs.Empty or a derived type.
		/// </summary>
		public virtual void OnGatewayRestart(EventArgs args)
		{
			GatewayRestartHandler gatewayRestartEvent = GatewayRestart;
			if (gatewayRestartEvent != null)
			{
				gatewayRestartEvent(this, args);
			}
		}

		public virtual void OnSystemSettingsReceived(ReceivedCalvonexSystemSettingsHandlerArgs args)
		{
			ReceivedCalvonexSystemSettingsHandler systemSettingsReceivedHandler = SystemSettingsReceived;
			if (systemSettingsReceivedHandler != null)
			{
				systemSettingsReceivedHandler(this, args);
			}
		}

		/// <summary>
		/// Passes EventArgs.Empty; compare OnServerIdentified, which forwards whatever arguments
		/// its caller supplies.
		/// </summary>
		public virtual void OnIdentifyServer()
		{
			IdentifyServerHandler identifyServerHandler = IdentifyServer;
			if (identifyServerHandler != null)
			{
				identifyServerHandler(this, EventArgs.Empty);
			}
		}

		public virtual void OnFirmwareStatus(FirmwareStatusHandlerArgs args)
		{
			FirmwareStatusHandler firmwareStatusHandler = FirmwareStatus;
			if (firmwareStatusHandler != null)
			{
				firmwareStatusHandler(this, args);
			}
		}

		/// <summary>
		/// Forwards the caller's EventArgs as they are. A caller passing null makes handlers
		/// receive a null argument, because nothing here replaces it.
		/// </summary>
		public virtual void OnServerIdentified(EventArgs args)
		{
			ServerIdentifiedHandler serverIdentifiedHandler = ServerIdentified;
			if (serverIdentifiedHandler != null)
			{
				serverIdentifiedHandler(this, args);
			}
		}
	}
}
