/*
 * Runs the screen that finds gateways on the current Wi-Fi network, lists them, and walks the user
 * from picking one to registering a username and logging in. Scan and clear buttons empty the
 * shared CalvonexGlobalComponents.BroadcastClientHandler list and drive
 * CalvonexGlobalComponents.Client. Client events (replies, finish, connect, setup-mode replies,
 * username results, login, network changes, timeouts) come back through handlers that switch to
 * the UI thread before touching views. The chain runs from a list click or manual connect, to
 * StartConnect, gateway info, EnterSetupMode, device detection, the username dialog, AddUsers or
 * SetUserProp, Login, and finally SHomeActivity. Handlers and the connectivity receiver are
 * attached in OnStart and detached in OnStop and OnDestroy. The fields carry state between these
 * asynchronous steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Android.Net.Wifi;
using Android.Net;

namespace BraleFen
{
	/// <summary>
	/// Portrait only. Listing Orientation in ConfigurationChanges tells Android to keep this
	/// instance on a rotation instead of recreating it, so fields such as isBroadcasting and
	/// CurrentDialog survive.
	/// </summary>
	[Activity (Label = "SBroadcastActivity", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]			
	public class SBroadcastActivity : SActivity, IWidgetEvents, IDeviceInfo, IOnSubnetMask, INetworkEvents, IEvents
	{
		/// <summary>
		/// Chooses between renaming an existing gateway user (SetUserProp) and adding a new one
		/// (AddUsers) in ShowEnterUsernameDialog, and allows in-place credential updates in
		/// UpdateProfileList. OnCreate sets it to false.
		/// </summary>
		bool isOverride;

		/// <summary>
		/// True from StartSearchGateways until ClientOnFinishBroadcasting shows its summary or a
		/// list item is clicked. OnStart uses it to decide which layouts to show, and
		/// ClientOnFinishBroadcasting shows a summary only while it is true.
		/// </summary>
		bool isBroadcasting;

		/// <summary>
		/// Set when SetUserProp is sent, so that ClientOnReplySetUserProp can log in under the new
		/// name once the gateway accepts it.
		/// </summary>
		string newUsername;

		string newPassword;

		/// <summary>
		/// Command that the RETRY button in the timeout dialog sends again. When it is null or
		/// empty, that button is left out. It is set to EnterSetupMode when gateway info arrives,
		/// cleared when the setup-button prompt appears or ExitSetupMode gets no reply, and set to
		/// ExitSetupMode when the prompt is cancelled.
		/// </summary>
		string retryCommand; 

		/// <summary>
		/// Listens for connectivity-change broadcasts. It is created in OnCreate, registered by
		/// ReRegisterReceiver, unregistered in OnStop and OnDestroy, and disposed and nulled in
		/// OnDestroy.
		/// </summary>
		NetworkStateReceiver networkStateReceiver;

		/// <summary>
		/// Each view property runs a fresh FindViewById on every access, so they return views only
		/// after SetContentView in OnCreate has run.
		/// </summary>
		private Button BroadcastStartButton
		{
			get { return FindViewById<Button> (Resource.Id.BroadcastStartButton); }	

		}

		private Button BroadcastClearButton
		{
			get { return FindViewById<Button> (Resource.Id.BroadcastClearButton); }	

		}

		private LinearLayout BroadcastDetectedLayout
		{
			get { return FindViewById<LinearLayout> (Resource.Id.BroadcastDetectedLayout); }	

		}

		private RelativeLayout BroadcastProgressLayout
		{
			get { return FindViewById<RelativeLayout> (Resource.Id.BroadcastProgressLayout); }	

		}

		private LinearLayout BroadcastDetectedProgressLayout
		{
			get { return FindViewById<LinearLayout> (Resource.Id.BroadcastDetectedProgressLayout); }	

		}

		private Button BroadcastSearchConnectButton
		{
			get { return FindViewById<Button> (Resource.Id.BroadcastSearchConnectButton); }	

		}

		private ListView BroadcastListView
		{
			get { return FindViewById<ListView> (Resource.Id.BroadcastListView); }	

		}
		private ProgressBar BroadcastProgressbar
		{
			get { return FindViewById<ProgressBar> (Resource.Id.BroadcastProgressbar); }	

		}

		private EditText BroadcastLostHostNameEditText
		{
			get { return FindViewById<EditText> (Resource.Id.BroadcastLostHostNameEditText); }	

		}

		private EditText BroadcastPortNumEditText
		{
			get { return FindViewById<EditText> (Resource.Id.BroadcastPortNumEditText); }	

		}

		private Button BroadcastManualConnectButton
		{
			get { return FindViewById<Button> (Resource.Id.BroadcastManualConnectButton); }	

		}

		private ImageButton BroadcastDebugButton
		{
			get { return FindViewById<ImageButton> (Resource.Id.BroadcastDebugButton); }	

		}

		/// <summary>
		/// The one dialog this screen tracks. Handlers dismiss it before assigning a new one, so a
		/// stale notice does not stay stacked underneath. Dialogs shown directly with
		/// builder.Show() are not stored here and stay open on their own.
		/// </summary>
		private AlertDialog CurrentDialog { get; set; }

		/// <summary>
		/// Built from the clicked list entry in BroadcastListViewOnItemClick. Its Password is what
		/// ClientOnReplySetUserProp sends with the renamed user's login.
		/// </summary>
		private CalvonexProfileClient SelectedClient { get; set; }

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			try 
			{
				// Android requires window features to be requested before SetContentView, so this
				// call must stay first.
				RequestWindowFeature (WindowFeatures.NoTitle);
				SetContentView (Resource.Layout.broadcast);

				BroadcastDebugButton.Visibility = ViewStates.Gone;
				isOverride = false;
				isBroadcasting = false;

				// Hands this activity to the shared client. The activity implements the device
				// check (IsRunningOnDevice, IsRunningOnPhone) and GetSubnetMask further down.
				CalvonexGlobalComponents.Client.SetEmulatorInfo (this);
				CalvonexGlobalComponents.Client.SetPlatformSubnetMask (this);

				// Instantiate Network Receiver
				if (networkStateReceiver == null)
				{
					networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
				}
				else
				{
					NetworkStateReceiver.Initialize (this);
				}
			} 
			catch (Exception e) 
			{
				// Any failure during setup opens the fail-safe dialog instead of letting the
				// exception escape the lifecycle call.
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			try 
			{
				// Both registrations are redone on every start because OnStop removes them.
				ReRegisterReceiver();
				ReRegisterEvents ();
				// Single choice makes CheckedItemPosition track the tapped row. UpdateProfileList
				// and the Cancel paths rely on it.
				BroadcastListView.ChoiceMode = ChoiceMode.Single;

				// The adapter is made once and bound to the shared BroadcastClientHandler list.
				// Later refreshes call UpdateList on this same adapter.
				if (BroadcastListView.Adapter == null) 
				{
					BroadcastListView.Adapter = new SBroadcastListAdapter (this, CalvonexGlobalComponents.BroadcastClientHandler);
				}     
				// Check if device have previously record. Load the last record to settings
				BroadcastLostHostNameEditText.Text = CalvonexGlobalComponents.UserDataHandler.user.LocalIP ?? string.Empty;
				BroadcastLostHostNameEditText.ClearFocus ();
				BroadcastPortNumEditText.Text = CalvonexGlobalComponents.UserDataHandler.user.LocalPort.HasValue ? CalvonexGlobalComponents.UserDataHandler.user.LocalPort.Value.ToString () : string.Empty;

				// Layout table. If scanning with results, the list and the detected-progress bar
				// show. If scanning with no results yet, only the progress layout shows. If not
				// scanning, only a non-empty list shows.
				if (isBroadcasting) 
				{
					if (CalvonexGlobalComponents.BroadcastClientHandler != null && CalvonexGlobalComponents.BroadcastClientHandler.Count > 0) 
					{
						BroadcastDetectedProgressLayout.Visibility = ViewStates.Visible;
						BroadcastProgressLayout.Visibility = ViewStates.Gone;
						BroadcastDetectedLayout.Visibility = ViewStates.Visible;
					} 
					else 
					{
						BroadcastDetectedProgressLayout.Visibility = ViewStates.Gone;
						BroadcastDetectedLayout.Visibility = ViewStates.Gone;
						BroadcastProgressLayout.Visibility = ViewStates.Visible;
					}
				} 
				else 
				{
					BroadcastDetectedProgressLayout.Visibility = ViewStates.Gone;
					if (CalvonexGlobalComponents.BroadcastClientHandler != null && CalvonexGlobalComponents.BroadcastClientHandler.Count > 0) 
					{
						BroadcastProgressLayout.Visibility = ViewStates.Gone;
						BroadcastDetectedLayout.Visibility = ViewStates.Visible;
					} 
					else 
					{
						BroadcastDetectedLayout.Visibility = ViewStates.Gone;
						BroadcastProgressLayout.Visibility = ViewStates.Gone;
					}
				}

				// The search-and-connect button is kept hidden and disabled on every start.
				BroadcastSearchConnectButton.Enabled = false;
				BroadcastSearchConnectButton.Visibility = ViewStates.Invisible;
				// Without Wi-Fi a non-cancelable notice with no buttons appears. It stays until a
				// later network event or OnDestroy dismisses CurrentDialog.
				if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.WIFI) 
				{
					if (CurrentDialog != null) 
					{
						if (CurrentDialog.IsShowing) 
						{
							CurrentDialog.Dismiss ();
						}
					}

					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("NOTICE");
					builder.SetMessage ("Please enable Wifi to continue with adding Calvonex Gateway.");
					builder.SetCancelable (false);
					CurrentDialog = builder.Create ();
					CurrentDialog.Show ();
				}
			} 
			catch (Exception e) 
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}


		/// <summary>
		/// Stops any running scan and detaches every handler, so client events do not reach a
		/// stopped activity.
		/// </summary>
		protected override void OnStop ()
		{		
			base.OnStop ();
			try 
			{
				if (CalvonexGlobalComponents.Client.IsBroadcasting ()) 
				{
					CalvonexGlobalComponents.Client.StopBroadcasting ();
				}

				RemoveWidgetEvents ();
				RemoveNetworkEvents ();
				// UnregisterReceiver throws when the receiver is not registered. The empty catch
				// makes this safe to repeat, since OnDestroy and ReRegisterReceiver do the same.
				try 
				{
					UnregisterReceiver(networkStateReceiver);
					System.Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				} 
				catch 
				{
				}
			} 
			catch (Exception e) 
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		/// <summary>
		/// Repeats the detaching done in OnStop, because both are harmless when already done. It
		/// then dismisses and disposes the tracked dialog and the receiver.
		/// </summary>
		protected override void OnDestroy ()
		{		
			try 
			{
				RemoveWidgetEvents ();
				RemoveNetworkEvents ();
				try 
				{
					UnregisterReceiver(networkStateReceiver);
					System.Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				} 
				catch 
				{
				}

				if (CurrentDialog != null)
				{
					if (CurrentDialog.IsShowing)
					{
						CurrentDialog.Dismiss ();
					}
					CurrentDialog.Dispose ();
					CurrentDialog = null;
				}

				if (networkStateReceiver != null)
				{
					networkStateReceiver.Dispose ();
					networkStateReceiver = null;
				}
			} 
			catch (Exception e) 
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
			finally
			{
				// base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
				// fails.
				base.OnDestroy ();
			}
		}

		/// <summary>
		/// After a return from the background, the client handlers and the receiver are
		/// re-attached. Removing first keeps each client handler attached once. Widget handlers are
		/// not touched here.
		/// </summary>
		protected override void OnApplicationBackgrounded (bool wasInBackground)
		{
			base.OnApplicationBackgrounded (wasInBackground);

			if (wasInBackground) 
			{
				RemoveNetworkEvents ();
				AddNetworkEvents ();
				ReRegisterReceiver ();
			} 
		}
		/// <summary>
		/// Saves the gateway login to the stored profile list. In override mode, a stored profile
		/// whose user ID matches userId (and is not 1) is updated in place and the method returns.
		/// On a real device that profile must also have the current Wi-Fi SSID. Otherwise one new
		/// profile is appended without checking for existing entries. The new profile comes from
		/// the checked list row, or from the manual host and port fields when no row is checked.
		/// </summary>
		private void UpdateProfileList(int userId, string username, string password)
		{
			WifiManager wm = (WifiManager)GetSystemService (Context.WifiService);
			AndroidFileWriter.SetFilepath("profileList", "json");
			// A null load result becomes an empty list, so a first save creates the file with one
			// profile.
			var profileClientList = FileWriter.LoadFile<List<CalvonexProfileClient>>() ?? new List<CalvonexProfileClient>();
			if (profileClientList.Count > 0) 
			{
				foreach (var profileClient in profileClientList) 
				{
					// On the emulator (IsRunningOnDevice false) the SSID match is skipped and
					// every stored profile is considered.
					if (profileClient.SSID == wm.ConnectionInfo.SSID || !IsRunningOnDevice ()) 
					{
						if (isOverride && profileClient.UserID != 1 && profileClient.UserID == userId) 
						{
							profileClient.UserName = username;
							profileClient.Password = password;
							FileWriter.SaveFile (profileClientList);
							return;
						}
					}
				}
			}

			var broadcastList = CalvonexGlobalComponents.BroadcastClientHandler;
			// CheckedItemPosition is -1 when no row is checked, which selects the manual-entry
			// branch below.
			int index = BroadcastListView.CheckedItemPosition;
			if (index >= 0) 
			{
				profileClientList.Add (new CalvonexProfileClient 
					{
						IPAddress = broadcastList[index].GatewayAddress.ToString (),
						Name = broadcastList[index].Name,
						Password = password,
						Port = broadcastList[index].Port,
						UserSerialNo = broadcastList[index].UserSerialNo,
						SerialNo = broadcastList[index].SerialNo,
						SSID = wm.ConnectionInfo.SSID,
						UserName = username,
						UserID = userId
					});
			} 
			else 
			{
				// A manual entry is stored under the fixed name "IDev" with empty serial numbers.
				// The port comes from int.Parse on the port field, which throws FormatException
				// for non-numeric text.
				profileClientList.Add (new CalvonexProfileClient 
					{
						IPAddress = BroadcastLostHostNameEditText.Text,
						Name = "IDev",
						Password = password,
						Port = int.Parse (BroadcastPortNumEditText.Text),
						UserSerialNo = "",
						SerialNo = "",
						SSID = wm.ConnectionInfo.SSID,
						UserName = username,
						UserID = userId
					});
			}
			FileWriter.SaveFile (profileClientList);
		}
		/// <summary>
		/// Shows the username prompt with username and password fields. Its text-changed handler
		/// strips spaces and trims the name to 32 characters. A blank username opens an error
		/// dialog whose OK reopens this prompt. Cancel stops the connection and unchecks the list
		/// row. The prompt is shown with dialogAlert.Show(), so it is not stored in CurrentDialog.
		/// </summary>
		private void ShowEnterUsernameDialog()
		{
			if (CurrentDialog != null) 
			{
				if (CurrentDialog.IsShowing) 
				{
					CurrentDialog.Dismiss ();
				}
			}

			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var dialogAlert = new AlertDialog.Builder (themeWrapper);
			dialogAlert.SetTitle ("Enter a new Username to register in the gateway");

			LayoutInflater factory = LayoutInflater;
			View textEntryView = factory.Inflate (Resource.Layout.alertdialog_enter_username, null);

			EditText usernameEditText = textEntryView.FindViewById<EditText> (Resource.Id.AlertEnterUsernameUsernameEditText);
			usernameEditText.TextChanged += UsernameEditTextOnTextChanged;
			EditText passwordEditText = textEntryView.FindViewById<EditText> (Resource.Id.AlertEnterUsernamePasswordEditText);
			dialogAlert.SetView (textEntryView);

			// In override mode, the first stored profile whose UserID is not 1 supplies the ID to
			// rename. If none matches, userID stays 0. The password field is not used on this
			// path.
			if (isOverride) 
			{
				AndroidFileWriter.SetFilepath("profileList", "json");
				var profileClientList = FileWriter.LoadFile<List<CalvonexProfileClient>>();
				int userID = 0;
				foreach (var client in profileClientList) 
				{
					if (client.UserID != 1) 
					{
						userID = client.UserID;
						break;
					}
				}
				dialogAlert.SetPositiveButton ("Submit", (o, eventArgs) => 
					{
						if (string.IsNullOrEmpty (usernameEditText.Text)) 
						{
							var builder = new AlertDialog.Builder(themeWrapper);
							builder.SetTitle("ERROR");
							builder.SetMessage("Username cannot be blank. please retry again");
							builder.SetPositiveButton("OK",delegate(object sender, DialogClickEventArgs args) 
								{
									ShowEnterUsernameDialog();
								});
							builder.SetCancelable(false);
							builder.Show();
							return;
						}
						// Stored before sending, so the SetUserProp reply handler knows which name
						// to log in with.
						newUsername = usernameEditText.Text;
						CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.SetUserPropCommand (userID, usernameEditText.Text), true, 15000);
					});
			} 
			else 
			{
				// Normal path: asks the gateway to add a new user with the typed username and
				// password. ClientOnAddUsername handles the answer.
				dialogAlert.SetPositiveButton ("Submit", (o, eventArgs) => 
					{
						if (string.IsNullOrEmpty (usernameEditText.Text)) 
						{
							var builder = new AlertDialog.Builder(themeWrapper);
							builder.SetTitle("ERROR");
							builder.SetMessage("Username cannot be blank. please retry again");
							builder.SetPositiveButton("OK",delegate(object sender, DialogClickEventArgs args) 
								{
									ShowEnterUsernameDialog();
								});
							builder.SetCancelable(false);
							builder.Show();
							return;
						}
						CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.AddUsersCommand (usernameEditText.Text, passwordEditText.Text), true, 15000);
					});
			}
			dialogAlert.SetNegativeButton ("Cancel", delegate 
				{
					CalvonexGlobalComponents.Client.StopConnect ();
					BroadcastListView.SetItemChecked (BroadcastListView.CheckedItemPosition, false);
				}
			);
			dialogAlert.SetCancelable (false);
			dialogAlert.Show ();
		}
		/// <summary>
		/// The scan and clear buttons stay disabled until ClientOnFinishBroadcasting enables them
		/// again, which keeps a second scan from starting over a running one.
		/// </summary>
		private void StartSearchGateways()
		{
			isBroadcasting = true;
			BroadcastStartButton.Enabled = false;
			BroadcastClearButton.Enabled = false;
			BroadcastProgressLayout.Visibility = ViewStates.Visible;
			CalvonexGlobalComponents.Client.StartBroadCasting ();
		}
		/// <summary>
		/// Wi-Fi counts only if the radio is enabled and the Wi-Fi network info reports connected.
		/// A null network info counts as not connected.
		/// </summary>
		private bool IsNetworkWifi()
		{
			ConnectivityManager cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
			WifiManager wm = (WifiManager)GetSystemService (Context.WifiService);	

			NetworkInfo wifiInfo = cm.GetNetworkInfo(ConnectivityType.Wifi);
			return wm.IsWifiEnabled && (wifiInfo != null && wifiInfo.IsConnected);
		}

	
		/// <summary>
		/// Unregistering first keeps the receiver registered at most once. The finally block then
		/// registers it for ConnectivityManager.ConnectivityAction whether or not the unregister
		/// threw.
		/// </summary>
		public void ReRegisterReceiver()
		{
			try 
			{
				try 
				{
					UnregisterReceiver (networkStateReceiver);
					System.Console.WriteLine("████ {0}:Unregistering Receiver",this.Class.SimpleName);
				} 
				catch 
				{
				}
			} 
			finally 
			{
				System.Console.WriteLine("◘◘◘◘ {0}:Registering Receiver",this.Class.SimpleName);
				RegisterReceiver (networkStateReceiver, new IntentFilter (ConnectivityManager.ConnectivityAction));
			}
		}

		// Interface Impelementations
		public void ReRegisterEvents ()
		{
			// Remove-then-add leaves each handler attached exactly once, however often this runs.
			// In C#, removing a handler that is not attached does nothing.
			RemoveNetworkEvents ();
			RemoveWidgetEvents ();
			AddNetworkEvents ();
			AddWidgetEvents ();
		}
		public void RemoveWidgetEvents()
		{
			// Must mirror AddWidgetEvents one to one, or a handler would stay attached after
			// removal.
			BroadcastStartButton.Click -= BroadcastStartButtonOnClick;
			BroadcastClearButton.Click -= BroadcastClearButtonOnClick;
			BroadcastSearchConnectButton.Click -= BroadcastSearchConnectButtonOnClick;
			BroadcastManualConnectButton.Click -= BroadcastManualConnectButtonOnClick;
			BroadcastListView.ItemClick -= BroadcastListViewOnItemClick;
			BroadcastDebugButton.Click -= BroadcastDebugButtonOnClick;
		}

		public void AddWidgetEvents()
		{
			BroadcastStartButton.Click += BroadcastStartButtonOnClick;
			BroadcastClearButton.Click += BroadcastClearButtonOnClick;
			BroadcastSearchConnectButton.Click += BroadcastSearchConnectButtonOnClick;
			BroadcastManualConnectButton.Click += BroadcastManualConnectButtonOnClick;
			BroadcastListView.ItemClick += BroadcastListViewOnItemClick;
			BroadcastDebugButton.Click += BroadcastDebugButtonOnClick;
		}

		public void RemoveNetworkEvents()
		{
			// Detaches the same 17 client events that AddNetworkEvents attaches. Keep the two
			// lists in step when adding an event.
			CalvonexGlobalComponents.Client.EventManager.BroadcastReceivedReply -= ClientOnBroadcastReceivedReply;
			CalvonexGlobalComponents.Client.EventManager.FinishBroadcasting -= ClientOnFinishBroadcasting;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.InvalidVersionProtocol -= ClientOnInvalidVersionProtocol;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected -= ClientOnEIDevDetected;
			CalvonexGlobalComponents.Client.EventManager.AddUsername -= ClientOnAddUsername;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
		}

		public void AddNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.BroadcastReceivedReply += ClientOnBroadcastReceivedReply;
			CalvonexGlobalComponents.Client.EventManager.FinishBroadcasting += ClientOnFinishBroadcasting;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.InvalidVersionProtocol += ClientOnInvalidVersionProtocol;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected += ClientOnEIDevDetected;
			CalvonexGlobalComponents.Client.EventManager.AddUsername += ClientOnAddUsername;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
		}

		/// <summary>
		/// Client events are handled through RunOnUiThread because the handlers create toasts,
		/// dialogs and view changes.
		/// </summary>
		private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
		{
			RunOnUiThread (() => 
				{
					Toast.MakeText (this, args.Message, ToastLength.Short).Show ();
				});
		}


		public bool IsRunningOnDevice ()
		{
			// Only the "generic_x86" device name counts as not a device. Any other device string,
			// including other emulator images, returns true.
			return Build.Device != "generic_x86";
		}

		public bool IsRunningOnPhone ()
		{
			// Reads the isPhone resource boolean. Its value comes from whichever resource
			// qualifier matches the current screen.
			return Resources.GetBoolean (Resource.Boolean.isPhone);
		}

		public IPAddress GetSubnetMask (IPAddress ipAddress)
		{
			WifiManager wifii = (WifiManager)GetSystemService (WifiService);
			String message = String.Format ("{0}.{1}.{2}.{3}", wifii.DhcpInfo.Netmask & 0xff, (wifii.DhcpInfo.Netmask >> 8) & 0xff, (wifii.DhcpInfo.Netmask >> 16) & 0xff, (wifii.DhcpInfo.Netmask >> 24) & 0xff);
			return IPAddress.Parse (message);
		}

		// Event Handlers

		private void ClientOnNetworkUnavailable (object sender, NetworkStatusHandlerArgs args)
		{
			// Cancels every loading dialog and stops both scanning and connecting before deciding
			// whether to warn. If the args still report connected and the client is on Wi-Fi,
			// nothing more happens. Otherwise the no-Wi-Fi notice replaces CurrentDialog.
			RunOnUiThread (() => 
				{
					SDialogHandler.CancelConnectDialog ();
					SDialogHandler.CancelLoadingDialog ();
					SDialogHandler.CancelLoadingCommandProgressDialog ();

					if (CalvonexGlobalComponents.Client.IsBroadcasting ()) 
					{
						CalvonexGlobalComponents.Client.StopBroadcasting ();
					}

					CalvonexGlobalComponents.Client.StopConnect ();

					if (CurrentDialog != null) 
					{
						if (CurrentDialog.IsShowing) 
						{
							CurrentDialog.Dismiss ();
						}
					}
					if (args.Connected && CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WIFI) 
						return;

					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("NOTICE");
					builder.SetMessage ("Please enable Wifi to continue with adding Calvonex Gateway.");
					builder.SetCancelable (false);
					CurrentDialog = builder.Create ();
					CurrentDialog.Show ();
				});
		}

		private void ClientOnNetworkAvailable (object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread (() =>  
				{
					System.Console.WriteLine ("••••• SBroadcastActivity::ClientOnNetworkAvailable() •••••");

					// Any scan or connection in progress is stopped, because it belonged to the
					// previous network.
					if (CalvonexGlobalComponents.Client.IsBroadcasting ()) 
					{
						CalvonexGlobalComponents.Client.StopBroadcasting ();
					} 

					if (CalvonexGlobalComponents.Client.IsConnected()) 
					{
						CalvonexGlobalComponents.Client.StopConnect ();
					}

					if (CurrentDialog != null) 
					{
						if (CurrentDialog.IsShowing) 
						{
							CurrentDialog.Dismiss ();
						}
					}

					if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.WIFI) 
					{
						var themeWrapper = new ContextThemeWrapper (this, Android.Resource.Style.ThemeHolo);
						var builder = new AlertDialog.Builder (themeWrapper);
						builder.SetTitle ("NOTICE");
						builder.SetMessage ("Please enable Wifi to continue with adding Calvonex Gateway.");
						builder.SetCancelable (false);
						CurrentDialog = builder.Create ();
						CurrentDialog.Show ();

						return;
					}

					// When the Wi-Fi SSID differs from the one the client recorded, the listed
					// gateways belong to another network, so the list is emptied and the adapter
					// refreshed. The using block disposes the WifiInfo wrapper afterwards.
					using (WifiInfo wifiInfo = ((WifiManager)GetSystemService (Context.WifiService)).ConnectionInfo) 
					{
						if (wifiInfo != null && CalvonexGlobalComponents.Client.WifiNetworkSSID != wifiInfo.SSID) 
						{
							CalvonexGlobalComponents.BroadcastClientHandler.Clear ();
							((SBroadcastListAdapter)BroadcastListView.Adapter).UpdateList (CalvonexGlobalComponents.BroadcastClientHandler);
							((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetInvalidated ();
							((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetChanged ();
						}
					}
				});
		}

		private void ClientOnLoginFailed (object sender, LoginFailedHandlerArgs args)
		{
			RunOnUiThread(() => 
				{
					SDialogHandler.CancelConnectDialog();

					// The demo flag is reset so the next attempt is not treated as a demo
					// connection.
					if (CalvonexGlobalComponents.Client.IsConnectingToDemo) 
					{
						CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
					}
					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("ERROR");
					builder.SetMessage (args.Message);
					builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
					builder.SetCancelable (false);
					builder.Show ();
					// StopConnect is called after the error dialog is shown, so a failed login
					// leaves no open connection behind.
					CalvonexGlobalComponents.Client.StopConnect ();
				}
			);
		}



		private void ClientOnStartCommandProgressDialog (object sender, StartCommandProgressDialogHandlerArgs args)
		{
			RunOnUiThread(()=> 
				{
					SDialogHandler.ShowLoadingCommandProgressDialog(this);
				});
		}

		private void ClientOnStopCommandProgressDialog (object sender, StopCommandProgressDialogHandlerArgs args)
		{
			// The cancel method is passed directly as the Action that RunOnUiThread runs.
			RunOnUiThread (SDialogHandler.CancelLoadingCommandProgressDialog);
		} 

		private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
		{
			RunOnUiThread (() => 
				{
					// FinishAffinity closes this activity and those below it that share its
					// affinity, before SHomeActivity starts. Back navigation therefore does not
					// return to this screen.
					var notificationUpdateReceiver = new Intent (this,typeof(SHomeActivity));
					FinishAffinity ();
					StartActivity (notificationUpdateReceiver);
				});
		}

		private void ClientOnBbReply (object sender, BBReplyHandlerArgs args)
		{
			RunOnUiThread (() => 
				{
					// Dispatches gateway replies by command name. Unknown commands are ignored.
					// The reply methods run inside this UI-thread lambda, so they touch views
					// directly.
					switch (args.Command) 
					{
						case "EnterSetupMode":
							ClientOnReplyEnterSetupMode (args.Reply, args.Status, args.Message);
							break;
						case "ExitSetupMode":
							ClientOnReplyExitSetupMode (args.Reply, args.Status, args.Message);
							break;
						case "SetUserProp":
							ClientOnReplySetUserProp (args.Reply, args.Status, args.Message);
							break;
						case "status":
							ClientOnErrorStatus (args.Reply, args.Status, args.Message);
							break;
						case "MaxOutQueueReachedException":
							ClientOnMaxOutQueueReached (args.Reply, args.Status, args.Message);
							break;
						default:
							break;
					}	
				});
		}

		/// <summary>
		/// A missing reply gives a fixed no-reply message. A reply whose status is false shows the
		/// gateway's own message. This dialog, unlike the others, stays cancelable.
		/// </summary>
		private void ClientOnErrorStatus (bool reply, bool? status, string message)
		{
			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var builder = new AlertDialog.Builder (themeWrapper);
			if (reply) 
			{
				if (status.HasValue) 
				{
					if (!status.Value) 
					{
						builder.SetTitle ("ERROR FROM GATEWAY");
						builder.SetMessage(message);
					}
				}
			} 
			else 
			{
				builder.SetTitle ("ERROR FROM GATEWAY");
				builder.SetMessage ("Could not getting a reply from Gateway.");
			}
			builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
			builder.Show (); 
		}

		/// <summary>
		/// Same branches as ClientOnErrorStatus, but the dialog cannot be cancelled by Back or
		/// outside touches.
		/// </summary>
		private void ClientOnMaxOutQueueReached (bool reply, bool? status, string message)
		{
			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var builder = new AlertDialog.Builder (themeWrapper);
			if (reply) 
			{
				if (status.HasValue) 
				{
					if (!status.Value) 
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (message);
					}
				}
			} 
			else 
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway.");
			}
			builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
			builder.SetCancelable (false);
			builder.Show (); 
		}

		/// <summary>
		/// Result of renaming an existing user. If the status is true or missing, it logs in at
		/// once with newUsername and SelectedClient.Password and shows no dialog. If the status is
		/// false or no reply came, a Retry dialog reopens the username prompt.
		/// </summary>
		private void ClientOnReplySetUserProp (bool reply, bool? status, string message)
		{
			if (CurrentDialog != null) 
			{
				if (CurrentDialog.IsShowing) 
				{
					CurrentDialog.Dismiss ();
				}
			}

			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var builder = new AlertDialog.Builder (themeWrapper);
			if (reply) 
			{
				if (status.HasValue) 
				{
					if (!status.Value) 
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (string.Format("{0}. Would you like to retry?", message));
						builder.SetPositiveButton ("Retry", delegate(object sender, DialogClickEventArgs args) 
							{
								ShowEnterUsernameDialog();
							});
						builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
					} 
					else 
					{
						CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.LoginCommand (CalvonexGlobalComponents.GatewayInfo.Seed, newUsername, SelectedClient.Password));
						return;
					}
				} 
				else 
				{
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.LoginCommand (CalvonexGlobalComponents.GatewayInfo.Seed, newUsername, SelectedClient.Password));
					return;
				}
			} 
			else 
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				builder.SetPositiveButton ("Retry", delegate(object sender, DialogClickEventArgs args) 
					{
						ShowEnterUsernameDialog();
					});
				builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
			}

			builder.SetCancelable (false);
			CurrentDialog = builder.Create ();
			CurrentDialog.Show ();
		}

		/// <summary>
		/// Whatever the result, it first closes the tracked dialog, stops the connection and
		/// unchecks the row. It shows a dialog only when the status is false or no reply came. A
		/// successful exit shows nothing.
		/// </summary>
		private void ClientOnReplyExitSetupMode (bool reply, bool? status, string message)
		{
			if (CurrentDialog != null) 
			{
				if (CurrentDialog.IsShowing) 
				{
					CurrentDialog.Dismiss ();
				}
			}

			CalvonexGlobalComponents.Client.StopConnect ();

			BroadcastListView.SetItemChecked (BroadcastListView.CheckedItemPosition, false);
			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var builder = new AlertDialog.Builder (themeWrapper);

			if (reply) 
			{
				if (status.HasValue) 
				{
					if (!status.Value) 
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (message);
						builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
						builder.SetCancelable (false);
						builder.Show ();
						return;
					}
				}
			} 
			else 
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway");
				builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
				// Cleared so a later timeout does not offer to resend ExitSetupMode.
				retryCommand = string.Empty;
				builder.SetCancelable (false);
				builder.Show ();
				return;
			}
		}

		/// <summary>
		/// On failure or no reply, an error dialog appears whose OK unchecks the row. On success,
		/// the setup-button prompt goes into CurrentDialog, so ShowEnterUsernameDialog dismisses it
		/// once the gateway reports the device.
		/// </summary>
		private void ClientOnReplyEnterSetupMode (bool reply, bool? status, string message)
		{
			if (CurrentDialog != null) 
			{
				if (CurrentDialog.IsShowing) 
				{
					CurrentDialog.Dismiss ();
				}
			}

			var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
			var builder = new AlertDialog.Builder (themeWrapper);

			if (reply) 
			{
				if (status.HasValue) 
				{
					if (!status.Value) 
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (message);
						builder.SetPositiveButton ("OK", delegate(object sender, DialogClickEventArgs args) 
							{
								BroadcastListView.SetItemChecked (BroadcastListView.CheckedItemPosition, false);
							});
						builder.SetCancelable (false);
						builder.Show ();
						return;
					}
				}
			} 
			else 
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway");
				builder.SetPositiveButton ("OK", delegate(object sender, DialogClickEventArgs args) 
					{
						BroadcastListView.SetItemChecked (BroadcastListView.CheckedItemPosition, false);
					});
				builder.SetCancelable (false);
				builder.Show ();
				return;
			}

			builder.SetTitle ("INFORMATION");
			builder.SetMessage ("Please press the setup button on the gateway");
			// Cancelling takes the gateway back out of setup mode. The command is stored as
			// retryCommand first, so a timeout can resend it.
			builder.SetNegativeButton ("Cancel", delegate(object sender, DialogClickEventArgs args) 
				{
					BroadcastListView.SetItemChecked (BroadcastListView.CheckedItemPosition, false);
					retryCommand = CalvonexCommands.ExitSetupModeCommand (false);
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.ExitSetupModeCommand (false), true, 15000);
				});
			builder.SetCancelable (false);
			// While the user is asked to press the button, a timeout offers no RETRY.
			retryCommand = string.Empty;
			CurrentDialog = builder.Create ();
			CurrentDialog.Show ();
		}

		private void ClientOnDeviceTimedOut (object sender, DeviceTimedOutHandlerArgs args)
		{
			RunOnUiThread (() => 
				{
					SDialogHandler.CancelLoadingCommandProgressDialog ();

					if (CurrentDialog != null) 
					{
						if (CurrentDialog.IsShowing) 
						{
							CurrentDialog.Dismiss ();
						}
					}

					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("TIMED OUT");
					builder.SetMessage ("Unable to establish communication with gateway.");
					builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
					// RETRY appears only when a retryCommand is pending. It resends that command
					// with the same arguments the original sends used.
					if (!string.IsNullOrEmpty (retryCommand)) 
					{
						builder.SetNeutralButton ("RETRY", delegate(object o, DialogClickEventArgs eventArgs) 
							{
								CalvonexGlobalComponents.Client.SendCommand (retryCommand, true, 15000);
							});
					}
					builder.SetCancelable (false);
					CurrentDialog = builder.Create ();
					CurrentDialog.Show ();
				});
		}

		private void ClientOnInvalidVersionProtocol (object sender, InvalidVersionProtocolHandlerArgs args)
		{
			RunOnUiThread(()=> 
				{
					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("FAILED TO CONNECT");
					builder.SetMessage (args.Message);
					builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
					builder.SetCancelable (false);
					builder.Show ();
				});
		}

		private void ClientOnAddUsername (object sender, AddUsernameHandlerArgs args)
		{
			RunOnUiThread(()=> 
				{
					if (CurrentDialog != null) 
					{
						if (CurrentDialog.IsShowing) 
						{
							CurrentDialog.Dismiss ();
						}
					}

					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder(themeWrapper);
					// A missing status counts as success. Only an explicit false, or no reply at
					// all, offers a retry through the username prompt.
					if (args.Reply) 
					{
						if(args.Status.HasValue)
						{
							if (!args.Status.Value) 
							{
								builder.SetTitle ("ERROR");
								builder.SetMessage (string.Format("{0}. Would you like to retry?", args.Message));
								builder.SetPositiveButton ("Retry", delegate(object o, DialogClickEventArgs eventArgs) 
									{
										ShowEnterUsernameDialog();
									});
								builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
								builder.SetCancelable(false);
								CurrentDialog = builder.Create();
								CurrentDialog.Show();
								return;
							}
						}

						// Success path: stores the credentials in the saved profile list, copies
						// them to the current profile, and logs in. ClientOnLoginSuccessful or
						// ClientOnLoginFailed handles the result.
						UpdateProfileList(args.UserId, args.Username, args.Password);
						// The current profile logs in again after a reconnect, so it takes the credentials too.
						CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName = args.Username;
						CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password = args.Password;
						CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserID = args.UserId;
						// Logs in with the credentials the gateway returned in args, not with what
						// was typed.
						CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.LoginCommand (CalvonexGlobalComponents.GatewayInfo.Seed, args.Username, args.Password));
					} 
					else 
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage ("Could not getting a reply from Gateway. Would you like to retry?");
						builder.SetPositiveButton ("Retry", delegate(object o, DialogClickEventArgs eventArgs) 
							{
								ShowEnterUsernameDialog();
							});
						builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
						builder.SetCancelable (false);
						CurrentDialog = builder.Create ();
						CurrentDialog.Show ();
						return;
					}
				});
		}

		private void ClientOnEIDevDetected (object sender, EIDevDetectedHandlerArgs args)
		{
			RunOnUiThread(()=> 
				{
					ShowEnterUsernameDialog();
				});
		}

		/// <summary>
		/// Keeps the username free of spaces and no longer than 32 characters. For example, typing
		/// "ab c" becomes "abc" with a toast, and a 40-character name is cut to its first 32.
		/// Assigning Text raises TextChanged again, and the handler passes the cleaned text through
		/// the same checks. SetSelection puts the cursor back at the end after each rewrite.
		/// </summary>
		private void UsernameEditTextOnTextChanged (object sender, Android.Text.TextChangedEventArgs textChangedEventArgs)
		{
			var usernameEditText = sender as EditText;
			if(usernameEditText == null)
				return;

			// The event's Text is the field's full current text, and both checks below read this
			// captured value.
			var str = textChangedEventArgs.Text.ToString();
			if (!string.IsNullOrEmpty (str) && str.Contains (" ")) 
			{
				Toast.MakeText (this, "Please remember that no space is allowed in creating a username.", ToastLength.Short).Show ();
				usernameEditText.Text = str.Replace (" ", "");
				usernameEditText.SetSelection (usernameEditText.Text.Length);
			}
			if (str.Length > 32) 
			{
				Toast.MakeText (this, "The username must be less than 32 characters.", ToastLength.Short).Show ();
				usernameEditText.Text = str.Substring (0, 32);
				usernameEditText.SetSelection (usernameEditText.Text.Length);
			}
		}

		private void ClientOnRetrievedGatewayInfo (object sender, EventArgs args)
		{
			RunOnUiThread(() => 
				{
					// Gateway info is the step that starts setup. EnterSetupMode is stored as
					// retryCommand so that a timeout before the reply can resend it.
					SDialogHandler.CancelConnectDialog();
					retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.EnterSetupModeCommand (false), true, 15000);
				});
		}

		private void ClientOnConnectionFailed (object sender, ConnectionFailedHandlerArgs args)
		{
			RunOnUiThread (()=> 
				{
					var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
					var builder = new AlertDialog.Builder (themeWrapper);
					builder.SetTitle ("CONNECTION ERROR");
					builder.SetMessage ("Unable to establish connection to the gateway, Please check if you're connected to the LAN network or if you're WiFi is connected");
					// Both scanning and connecting are stopped only when the user acknowledges the
					// error.
					builder.SetPositiveButton ("OK", (sender1, args1) => 
						{
							CalvonexGlobalComponents.Client.StopBroadcasting();
							CalvonexGlobalComponents.Client.StopConnect ();
						});
					builder.SetCancelable (false);
					builder.Show ();
				});
		}

		private void ClientOnConnectionSuccess (object sender, ConnectionSuccessHandlerArgs args)
		{
			// Nothing happens on connect. Setup continues from ClientOnRetrievedGatewayInfo.
			RunOnUiThread (() => 
				{

				});
		}	

		private void ClientOnFinishBroadcasting (object sender, EventArgs eventArgs)
		{
			RunOnUiThread (() => 
				{							
					// When a scan ends with no results, the empty detected layout replaces the
					// progress layout. A non-empty list is left as it is.
					BroadcastDetectedProgressLayout.Visibility = ViewStates.Gone;
					if (CalvonexGlobalComponents.BroadcastClientHandler == null || CalvonexGlobalComponents.BroadcastClientHandler.Count <= 0) 
					{
						BroadcastProgressLayout.Visibility = ViewStates.Gone;
						BroadcastDetectedLayout.Visibility = ViewStates.Visible;
					}

					// The summary appears only for a scan started here that was not interrupted by
					// a row click, since both of those paths clear isBroadcasting. For example,
					// three replies give "Total Gateway(s) detected: 3".
					if (isBroadcasting) 
					{
						var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
						var builder = new AlertDialog.Builder (themeWrapper);
						builder.SetTitle ("INFORMATION");
						if (CalvonexGlobalComponents.BroadcastClientHandler == null || CalvonexGlobalComponents.BroadcastClientHandler.Count <= 0) 
						{
							builder.SetMessage (string.Format ("Broadcasting completed. \nNo Gateway Detected"));
						} 
						else 
						{
							builder.SetMessage (string.Format ("Broadcasting completed. \nTotal Gateway(s) detected: {0}", CalvonexGlobalComponents.BroadcastClientHandler.Count));
						}
						builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
						builder.SetCancelable (false);
						builder.Show ();
						isBroadcasting = false;
					} 

					// Re-enables the buttons that StartSearchGateways disabled, whether or not a
					// summary was shown.
					BroadcastStartButton.Enabled = true;
					BroadcastClearButton.Enabled = true;
				});
		}

		private void ClientOnBroadcastReceivedReply (object sender, BroadcastReceivedReplyHandlerArgs args)
		{
			RunOnUiThread (() => 
				{
					// The first reply switches from the empty progress view to the list, while the
					// small progress bar keeps running until the scan finishes.
					BroadcastDetectedProgressLayout.Visibility = ViewStates.Visible;
					BroadcastProgressLayout.Visibility = ViewStates.Gone;
					BroadcastDetectedLayout.Visibility = ViewStates.Visible;

					((SBroadcastListAdapter)BroadcastListView.Adapter).UpdateList (args.ClientList);
					((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetInvalidated ();
					((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetChanged ();

				});
		}

		/// <summary>
		/// Menu item IDs 1 and 2, added below, are the values the switch selects on. The button is
		/// hidden in OnCreate.
		/// </summary>
		private void BroadcastDebugButtonOnClick(object sender, EventArgs eventArgs)
		{
			var debugButton = sender as ImageButton;
			if(debugButton == null || debugButton.HasMultiClick())
				return;

			var popup = new PopupMenu (this, debugButton);
			popup.Menu.Add (0, 1, 1, "Instructions");
			popup.Menu.Add (0, 2, 2, "Show Console");
			popup.MenuItemClick += delegate(object o, PopupMenu.MenuItemClickEventArgs args) 
				{
					switch (args.Item.ItemId)
					{
						case 1:

							var messageString = "Please Ensure that you are connected through WiFi before begin.\n"
								+ "1. Press the SCAN GATEWAY button to begin searching for available gateway within network.\nThe App will broadcast to see if any gateway has responded to the signal\n"
								+ "2. Detected broadcast will appear in the detected list. Please select the desired gateway.\n"
								+ "3. The selected Gateway will begin entering it's Setup mode. Please press the setup button at the gateway to proceed.\n"
								+ "4. The App will now prompt user to register a Username. if the user has previously logged in. There will be a confirmation to override the username before proceeding.\n"
								+ "5. A Confirmation dialog will appear once it is setup properly.";

							SDialogHandler.ShowAlertDialog(this, "INFORMATION", messageString);
							break;
						case 2:

							var _sConsoleDialog = new SConsoleDialog();
							_sConsoleDialog.Show (FragmentManager, string.Empty);
							break;
					}
				};
			popup.Show ();

		}

		/// <summary>
		/// Starts connecting to the tapped gateway. On a real device without Wi-Fi it shows a
		/// notice and stops. Otherwise it clears any stored device list and records the gateway as
		/// the current profile and the saved local address. It then clears isBroadcasting, so a
		/// scan still finishing shows no summary. An existing connection is stopped and
		/// IsReconnecting is set before StartConnect.
		/// </summary>
		private void BroadcastListViewOnItemClick (object sender, AdapterView.ItemClickEventArgs itemClickEventArgs)
		{
			var listView = sender as ListView;
			if(listView == null || listView.HasMultiClick())
				return;
		
			if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.WIFI && IsRunningOnDevice()) 
			{
				if (CurrentDialog != null) 
				{
					if (CurrentDialog.IsShowing) 
					{
						CurrentDialog.Dismiss ();
					}
				}

				var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
				var builder = new AlertDialog.Builder (themeWrapper);
				builder.SetTitle ("INFORMATION");
				builder.SetMessage ("It seems that you did not have your WiFi connected to the network. Please ensure your WiFi is connected to your desired network and try again.");
				builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
				builder.SetCancelable (false);
				CurrentDialog = builder.Create();
				CurrentDialog.Show();
				return;
			}
			if (CalvonexGlobalComponents.SmartDataHandler != null && CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList != null) 
			{
				CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear ();
			}

			// Position indexes the shared list directly, because the adapter shows that same list
			// in the same order.
			var item = CalvonexGlobalComponents.BroadcastClientHandler [itemClickEventArgs.Position];
			SelectedClient = new CalvonexProfileClient
			{
				IPAddress = item.GatewayAddress.ToString(),
				Name      = item.Name,
				Port      = item.Port,
				SerialNo  = item.SerialNo,
				UserSerialNo = item.UserSerialNo,
				SSID = ((WifiManager)GetSystemService (Context.WifiService)).ConnectionInfo.SSID
			};
			CalvonexGlobalComponents.UserDataHandler.user.LocalIP = item.GatewayAddress.ToString ();
			CalvonexGlobalComponents.UserDataHandler.user.LocalPort = item.Port;
			CalvonexGlobalComponents.UserDataHandler.CurrentProfile = SelectedClient;
			isBroadcasting = false;
			BroadcastDetectedProgressLayout.Visibility = ViewStates.Gone;

			if (CalvonexGlobalComponents.Client.IsConnected ()) 
			{
				CalvonexGlobalComponents.Client.StopConnect ();
				CalvonexGlobalComponents.Client.IsReconnecting = true;
			}
			CalvonexGlobalComponents.Client.StartConnect ();

			return;
		}

		/// <summary>
		/// Connects to a typed host and port. The step returns silently when either field is empty.
		/// Unlike the list path, it sets ConnectionType to REMOTE and builds a profile without name
		/// or serial numbers. int.Parse throws FormatException for a non-numeric port.
		/// </summary>
		private void BroadcastManualConnectButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if(button == null || button.HasMultiClick())
				return;

			if (string.IsNullOrEmpty (BroadcastLostHostNameEditText.Text) || string.IsNullOrEmpty (BroadcastPortNumEditText.Text)) 
			{
				return;
			}

			if (CalvonexGlobalComponents.SmartDataHandler != null && CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList != null) 
			{
				CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear ();
			}

			CalvonexGlobalComponents.UserDataHandler.user.LocalIP = BroadcastLostHostNameEditText.Text;
			CalvonexGlobalComponents.UserDataHandler.user.LocalPort = int.Parse (BroadcastPortNumEditText.Text);
			// No list item is used here. The library connects to CurrentProfile's address, so the typed one goes there.
			CalvonexGlobalComponents.UserDataHandler.CurrentProfile = new CalvonexProfileClient { IPAddress = BroadcastLostHostNameEditText.Text, Port = int.Parse (BroadcastPortNumEditText.Text), SSID = ((WifiManager)GetSystemService (Context.WifiService)).ConnectionInfo.SSID };
			CalvonexGlobalComponents.Client.ConnectionType = EGatewayConnectionType.REMOTE;

			if (CalvonexGlobalComponents.Client.IsConnected ()) 
			{
				CalvonexGlobalComponents.Client.StopConnect ();
				CalvonexGlobalComponents.Client.IsReconnecting = true;
			}
			CalvonexGlobalComponents.Client.StartConnect ();
		}

		/// <summary>
		/// Same connect sequence as a row click, but indexed by SelectedItemPosition, the focused
		/// row, rather than CheckedItemPosition.
		/// </summary>
		private void BroadcastSearchConnectButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if(button == null || button.HasMultiClick())
				return;

			var _broadcastClient = CalvonexGlobalComponents.BroadcastClientHandler[BroadcastListView.SelectedItemPosition];
			CalvonexGlobalComponents.UserDataHandler.user.LocalIP = _broadcastClient.GatewayAddress.ToString();
			CalvonexGlobalComponents.UserDataHandler.user.LocalPort = _broadcastClient.Port;
			CalvonexGlobalComponents.UserDataHandler.CurrentProfile = new CalvonexProfileClient
			{
				IPAddress = _broadcastClient.GatewayAddress.ToString(),
				Name      = _broadcastClient.Name,
				Port      = _broadcastClient.Port,
				SerialNo  = _broadcastClient.SerialNo,
				UserSerialNo = _broadcastClient.UserSerialNo,
				SSID = ((WifiManager)GetSystemService (Context.WifiService)).ConnectionInfo.SSID
			};

			if (CalvonexGlobalComponents.Client.IsConnected ()) 
			{
				CalvonexGlobalComponents.Client.StopConnect ();
				CalvonexGlobalComponents.Client.IsReconnecting = true;
			}
			CalvonexGlobalComponents.Client.StartConnect ();
		}

		/// <summary>
		/// Empties the shared result list and refreshes the adapter. The saved profile list is not
		/// touched.
		/// </summary>
		private void BroadcastClearButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if(button == null || button.HasMultiClick())
				return;
			CalvonexGlobalComponents.BroadcastClientHandler.Clear ();
			((SBroadcastListAdapter)BroadcastListView.Adapter).UpdateList (CalvonexGlobalComponents.BroadcastClientHandler);
			((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetInvalidated ();
			((SBroadcastListAdapter)BroadcastListView.Adapter).NotifyDataSetChanged ();
		}

		/// <summary>
		/// Checks Wi-Fi with IsNetworkWifi rather than the client's ActiveNetwork, then clears old
		/// results before scanning. On the "generic_x86" emulator the check is skipped. Exceptions
		/// from starting the scan are caught and dropped.
		/// </summary>
		private void BroadcastStartButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if(button == null || button.HasMultiClick())
				return;

			if (!IsNetworkWifi () && IsRunningOnDevice ()) 
			{

				var themeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHolo);
				var builder = new AlertDialog.Builder (themeWrapper);
				builder.SetTitle ("NOTICE");
				builder.SetMessage ("It seems that you did not have your WiFi connected to the network. Please ensure your WiFi is connected to your desired network and try again.");
				builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
				builder.SetCancelable (false);
				builder.Show ();
				return;
			}
			CalvonexGlobalComponents.BroadcastClientHandler.Clear ();
			try 
			{
				StartSearchGateways();
			} 
			catch (Exception) 
			{
				
			}
		}
	}
}
