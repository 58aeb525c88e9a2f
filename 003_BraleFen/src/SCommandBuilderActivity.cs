/*
 * Hosts a device-programming screen: it rebuilds a device object from a JSON extra in the
 * launching intent, picks a programming fragment by the device's Model code, and finishes itself
 * if either step gives nothing. While started, it keeps a connectivity broadcast receiver
 * registered and subscribes its handlers to the shared client's event manager, dropping them again
 * in OnStop and OnDestroy. The handlers marshal onto the UI thread and drive the connect and
 * progress dialogs. They send the login command once gateway info arrives, request the device list
 * after login, and restart the connection when the network changes. Subscriptions are removed
 * before being added, so repeated start or foreground transitions don't stack handlers.
 */
using System;
using Android.Content;
using Android.OS;
using Android.App;
using Android.Content.PM;
using Android.Widget;
using Android.Views;
using Newtonsoft.Json.Linq;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Locked to portrait orientation; the empty Label leaves the action bar title blank.
    /// </summary>
    [Activity(Label = "", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SCommandBuilderActivity : SActivity, INetworkEvents, IEvents
    {
	    private TextView dataCheckText;
		/// <summary>
		/// Listens for connectivity-change broadcasts; created in OnCreate, registered on every
		/// start, unregistered on stop and destroy, and disposed only in OnDestroy.
		/// </summary>
		private NetworkStateReceiver networkStateReceiver;

	    /// <summary>
	    /// Holds the concrete sensor, alarm or pocket remote object built by GetDevices;
	    /// LoadProgrammingModeFragment casts it back to that type.
	    /// </summary>
	    private CalvonexDevice CalvonexDevice { get; set; }

	    /// <summary>
	    /// Fragment placed in the programmingFragment container; Replace is used, so loading again
	    /// leaves a single fragment there.
	    /// </summary>
	    private Fragment CurrentFragment { get; set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
	        try
	        {
				// The theme is set before SetContentView so the inflated layout takes its styles.
				SetTheme(Resource.Style.AballTheme);
				ActionBar.SetDisplayHomeAsUpEnabled(true);
				ActionBar.SetDisplayShowHomeEnabled(true);
				// GetDevices gives null for a missing, malformed or unrecognised extra; finishing
				// here returns before the layout or the receiver is created.
				CalvonexDevice = GetDevices(Intent.GetStringExtra("jsonData"));
		        if (CalvonexDevice == null)
		        {
			        Finish();
			        return;
		        }

				SetContentView(Resource.Layout.Main);
				// Must follow SetContentView, because the fragment goes into a container defined
				// by the Main layout.
				LoadProgrammingModeFragment();

				// On a fresh instance the field is null, so a receiver is built with the
				// application context; otherwise the static Initialize is called with this
				// activity instead.
				if (networkStateReceiver == null)
				{
					networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
				}
				else
				{
					NetworkStateReceiver.Initialize(this);
				}
	        }
	        catch (Exception e)
	        {
				// Any setup failure opens the fail-safe dialog instead of letting the exception
				// escape the lifecycle callback.
				FailSafeHandler.OpenFailSafeDialog(this, e);
	        }
        }

		protected override void OnStart()
		{
			try
			{
				base.OnStart();
				// Registering the receiver and resubscribing on each start pairs with the removals
				// done in OnStop.
				ReRegisterReceiver();
				ReRegisterEvents();
			}
			catch (Exception e)
			{
				FailSafeHandler.OpenFailSafeDialog(this, e);
			}
		}

		protected override void OnStop()
		{
			base.OnStop();
			try
			{
				RemoveNetworkEvents();
				try
				{
					// Android throws when unregistering a receiver that isn't registered; the
					// empty catch swallows that so stopping proceeds. The receiver is kept, not
					// disposed, so the next OnStart can register it again.
					UnregisterReceiver(networkStateReceiver);
					System.Console.WriteLine(@"████ {0}:Unregistering Receiver", Class.SimpleName);
				}
				catch { }
			}
			catch (Exception e)
			{
				FailSafeHandler.OpenFailSafeDialog(this, e);
			}
		}

		protected override void OnDestroy()
		{
			try
			{
				RemoveNetworkEvents();
				try
				{
					UnregisterReceiver(networkStateReceiver);
					System.Console.WriteLine(@"████ {0}:Unregistering Receiver", Class.SimpleName);
				}
				catch { }
				// Only destruction disposes the receiver and clears the field, after its final
				// unregister attempt.
				if (networkStateReceiver != null)
				{
					networkStateReceiver.Dispose();
					networkStateReceiver = null;
				}
			}
			catch (Exception e)
			{
				FailSafeHandler.OpenFailSafeDialog(this, e);
			}
			finally
			{
				// Running base.OnDestroy in finally guarantees it is called even when cleanup
				// throws.
				base.OnDestroy();
			}
		}

		protected override void OnApplicationBackgrounded(bool wasInBackground)
		{
			base.OnApplicationBackgrounded(wasInBackground);
			// On return from the background, events and receiver are rebound; removing first keeps
			// each handler attached once.
			if (wasInBackground)
			{
				RemoveNetworkEvents();
				AddNetworkEvents();
				ReRegisterReceiver();
			}
		}

		/// <summary>
		/// Model codes here must match those GetDevices accepts, since each case casts to the type
		/// GetDevices built: 130 goes to the SWSS fragment, 129 and 131 to 133 to SWS, 136 and 144
		/// to SWA, 208 and 209 to SPR. Any other code finishes the activity without showing a
		/// fragment.
		/// </summary>
		private void LoadProgrammingModeFragment()
		{
			if (CalvonexDevice == null)
			{
				Finish();
				return;
			}
			switch (CalvonexDevice.Model)
			{
				case 130:
					CurrentFragment = SWSSProgrammingFragment.NewInstance((CalvonexWirelessSensor)CalvonexDevice);
					break;
				case 129:
				case 131:
				case 132:
				case 133:
					CurrentFragment = SWSProgrammingFragment.NewInstance((CalvonexWirelessSensor)CalvonexDevice);
					break;
				case 136:
				case 144:
					CurrentFragment = SWAProgrammingFragment.NewInstance((CalvonexWirelessAlarm)CalvonexDevice);
					break;
				case 208:
				case 209:
					CurrentFragment = SPRProgrammingFragment.NewInstance((CalvonexPocketRemote)CalvonexDevice);
					break;
				default:
					Finish();
					return;
			}
			// Commit schedules the transaction; the fragment is attached later on the main thread,
			// not during this call.
			FragmentManager.BeginTransaction().Replace(Resource.Id.programmingFragment,CurrentFragment).Commit();
		}

        /// <summary>
        /// Reads "Model" as an int first to choose the concrete type, then deserializes the whole
        /// object into it; e.g. {"Model":136,...} yields a CalvonexWirelessAlarm. A missing Model
        /// key, a non-numeric value or invalid JSON throws inside the try and comes back as null,
        /// as do unlisted codes.
        /// </summary>
        private CalvonexDevice GetDevices(string rawCommand)
        {

            if (string.IsNullOrEmpty(rawCommand))
            {
                return null;
            }

            try
            {
                var json = JObject.Parse(rawCommand);

                switch (json["Model"].ToObject<int>())
                {
                    case 129:
                    case 130:
                    case 131:
                    case 132:
                    case 133:
                        return json.ToObject<CalvonexWirelessSensor>();
                    case 136:
                    case 144:
                        return json.ToObject<CalvonexWirelessAlarm>();
                    case 208:
                    case 209:
                        return json.ToObject<CalvonexPocketRemote>();
                }
                return null;
            }
            catch
            {
                return null;
            }

        }

		/// <summary>
		/// The unregister attempt fails harmlessly on the first call when nothing is registered
		/// yet; registration sits in finally so it happens whether or not the unregister threw,
		/// leaving one active registration filtered on CONNECTIVITY_CHANGE.
		/// </summary>
		public void ReRegisterReceiver()
		{
			try
			{
				UnregisterReceiver(networkStateReceiver);
				System.Console.WriteLine(@"████ {0}:Unregistering Receiver", Class.SimpleName);
			}
			catch{}
			finally
			{
				IntentFilter filter = new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE");
				System.Console.WriteLine(@"◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
				RegisterReceiver(networkStateReceiver, filter);
			}
		}

	    /// <summary>
	    /// Remove-then-add: with ordinary C# events, removing an unattached handler does nothing,
	    /// so repeated calls leave one subscription per handler.
	    /// </summary>
	    public void ReRegisterEvents()
	    {
			RemoveNetworkEvents();
			AddNetworkEvents();
	    }

	    /// <summary>
	    /// Must list the same twelve handlers as AddNetworkEvents; one left out here would stay
	    /// attached to the global client after the activity stops.
	    /// </summary>
	    public void RemoveNetworkEvents()
	    {
		    CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;

			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;

			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
	    }

	    public void AddNetworkEvents()
	    {
		    CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
		    CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
		    CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;

		    CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
		    CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
		    CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
		    CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
		    CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
		    CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;

		    CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
		    CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
		    CalvonexGlobalComponents.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
	    }
		
		private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
		{
			RunOnUiThread(() => { });
		}

	    private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
	    {
		    RunOnUiThread(() =>
		    {
			    // Each info step appends one dot to the shared connect text and retitles the
			    // dialog, e.g. "Connecting to server ." becomes ".." after server info and "..."
			    // after gateway info.
			    CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + @".";
			    SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
		    });
	    }

		private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
		{
			RunOnUiThread(() =>
			{
				CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + @".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

				var publicAC = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
				var key = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

				// The login command needs the seed from the gateway info, so login is sent only
				// from this handler, combined with the current profile's stored credentials.
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, publicAC, key));
			});
		}

		private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// A failed connection closes all three dialogs so none is left spinning.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}

        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                try
                {
					// The toast appears only when the app did not just come from the background;
					// if showing it throws, the same text is written to the log instead.
					if(!((SApplication)Application).WasInBackground)
					{
						using (var toast = Toast.MakeText(this, string.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ToastLength.Short))
						{
							toast.SetGravity(GravityFlags.Center, 0, 0);
							toast.Show();
						}
					}
                }
                catch
				{
					CalvonexLog.WriteLog(this, String.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.INFO);
                }

                // IsReconnecting is set by the network-available handler; it is cleared here, and
                // any command recorded at disconnect is resent before the device list is requested
                // again.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
					CalvonexGlobalComponents.Client.IsReconnecting = false;
					if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand);
                    }
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
                    return;
                }

                // A normal first login just requests the device list.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
            });
        }

        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                // The dialog cannot be cancelled, so OK is the only exit: it stops the connection
                // if still open, closes every activity in the task with FinishAffinity and starts
                // SStartActivity.
                var ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var alert = new AlertDialog.Builder(ctw);
                alert.SetTitle(@"ERROR");
                alert.SetMessage(args.Message);
                alert.SetPositiveButton("OK", delegate
                {
	                if (CalvonexGlobalComponents.Client.IsConnected())
	                {
						CalvonexGlobalComponents.Client.StopConnect();
	                }
	                FinishAffinity();
					StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                alert.SetCancelable(false);
                alert.Show();
            });
        }

        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // Only the "status" and "MaxOutQueueReachedException" commands are handled here;
                // other replies pass without UI.
                switch (args.Command)
                {
                    case @"status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case @"MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// reply false means the gateway never answered, giving a fixed message; reply true with
        /// status false shows the gateway's message. E.g. reply=true, status=true returns without a
        /// dialog.
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var alert = new AlertDialog.Builder(ctw);

            if (reply )
            {
                // A null status is treated like success, so no dialog is shown for it.
                if (status != null && status == false)
                {
                    alert.SetTitle(@"ERROR FROM GATEWAY");
					alert.SetMessage(message);
                }
                else
                {
                    return;
                }
            }
            else
            {
				alert.SetTitle(@"ERROR FROM GATEWAY");
				alert.SetMessage(@"Could not getting a reply from Gateway.");
            }
            alert.SetPositiveButton("OK", (senderAlert, args) => { });
            alert.SetCancelable(false);
            alert.Show();
        }

        /// <summary>
        /// Same messages as ClientOnErrorStatus, only with a plain "ERROR" title.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            var ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var alert = new AlertDialog.Builder(ctw);

            if (reply)
            {
                if (status != null && status == false)
                {
                    alert.SetTitle(@"ERROR");
                    alert.SetMessage(message);
                }
            }
            else
            {
                alert.SetTitle(@"ERROR");
                alert.SetMessage(@"Could not getting a reply from Gateway.");
            }
            alert.SetPositiveButton("OK", (senderAlert, args) => { });
            alert.SetCancelable(false);
            alert.Show();
        }

		private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// A mobile network with a cloud connection, or Wi-Fi with an IP connection, always
				// forces a full restart, flagged as reconnecting so the login handler resends the
				// lost command.
				if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.MOBILE && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.CLOUD) ||
					(CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WIFI && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.IP))
				{
					CalvonexGlobalComponents.Client.StopConnect();
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect();
				}
				else
				{
					if (CalvonexGlobalComponents.Client.IsConnected())
					{
						// A login already requested means the handshake is in progress, so it is
						// left alone rather than restarted.
						if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.REQUESTED)
							return;

						CalvonexGlobalComponents.Client.StopConnect();
						CalvonexGlobalComponents.Client.IsReconnecting = true;
						CalvonexGlobalComponents.Client.StartConnect();
					}
					else
					{
						// When disconnected, a connect attempt starts only if some network type is
						// active; NONE leaves the client idle.
						if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.NONE)
						{
							CalvonexGlobalComponents.Client.StartConnect();
						}
					}
				}
			});
		}

		private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Losing the network closes all three dialogs before stopping the client, so no
				// dialog waits on a dead connection.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();

				CalvonexGlobalComponents.Client.StopConnect();
			});
		}

		private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Hosts matching the cloud gateway name show the word "server" instead of the
				// address; the text starts with one dot, which the info handlers extend.
				if (args.HostNameOrAddress.Contains("cloudgateway.example"))
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .","server");
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}
				else
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}
			});
		}

		private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// The progress dialog is shown when the client reports a command has started and
				// closed by the matching stop event below.
				SDialogHandler.ShowLoadingCommandProgressDialog(this);
			});
		}

		private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
		{
			// The method group is passed straight to RunOnUiThread, since cancelling needs no
			// arguments.
			RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
		}
    }
}
