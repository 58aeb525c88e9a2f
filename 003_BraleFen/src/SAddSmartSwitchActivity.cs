/*
 * Runs the screen that finds smart switches through the gateway, adds the chosen ones one by one,
 * and can pull a switch's communication settings. Button clicks send commands through the shared
 * client, and each reply comes back as a BBReply event. ClientOnBbReply hands each reply to a
 * handler on the UI thread by its command name. The handlers then update the views, dialogs and
 * the flags isDetecting, isRetrievingComm and isGatewayInSetupMode. DetectedDeviceData is shared
 * with the list adapter, and Index walks it during the add sequence. Client event handlers are
 * attached in OnStart and detached in OnStop, OnDestroy and before finishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// NoHistory keeps this activity out of the back stack once the user leaves it, so each visit
	/// starts from OnCreate with empty state.
	/// </summary>
	[Activity(Label = "Add Smart Switch", Icon = "@drawable/icon", NoHistory = true, Theme = "@style/Theme.Senzostyle",  ScreenOrientation = ScreenOrientation.Portrait)]
	public class SAddSmartSwitchActivity : SActivity, INetworkEvents, IWidgetEvents
	{
		/// <summary>
		/// The view properties call FindViewById on every access instead of caching. They only
		/// return views after SetContentView in OnCreate.
		/// </summary>
		public Button StartDetectButton
		{
			get{ return FindViewById<Button> (Resource.Id.StartDetectButton); }
		}

		public Button ClearListButton
		{
			get{ return FindViewById<Button>(Resource.Id.ClearListButton); }
		}

		public Button RetrieveCommunicationSettingsButton
		{
			get{ return this.FindViewById<Button> (Resource.Id.RetrieveCommunicationSettingsButton); }
		}

		public Switch DetectNewDeviceSwitch
		{
			get{ return this.FindViewById<Switch> (Resource.Id.DetectNewDeviceSwitch); }
		}

		public LinearLayout DetectedLayout
		{
			get{ return FindViewById<LinearLayout> (Resource.Id.DetectedLinearLayout); }
		}

		public ListView DeviceDetectList
		{
			get { return FindViewById<ListView>(Resource.Id.DeviceDetectedListView); }
		}

		public Button AddDeviceButton
		{
			get{ return FindViewById<Button>(Resource.Id.AddDeviceButton); }
		}

		public RelativeLayout ProgressLayout
		{
			get{ return FindViewById<RelativeLayout>(Resource.Id.ProgressLayout); }
		}

		public ProgressBar DetectProgressBar
		{
			get{ return FindViewById<ProgressBar> (Resource.Id.DetectProgressBar); }
		}

		/// <summary>
		/// Holds the retrieve-communication instructions dialog opened by
		/// OpenRetrieveCommunicationDialog. CloseRetrieveCommunicationDialog and the
		/// device-detected handler dismiss it.
		/// </summary>
		public AlertDialog AlertDialog { get; private set; }

		/// <summary>
		/// The non-cancelable detection steps dialog. ClientOnDeviceDetected writes its count and
		/// latest serial fields, and a successful stop-detect reply dismisses it.
		/// </summary>
		protected AlertDialog AddStepDialog { get; set; }

		/// <summary>
		/// Reused across retrievals. ShowRetrievedCommunicationDevice updates it in place or
		/// rebuilds it if the update throws. While it is visible, device-detected and
		/// enter-setup-mode events are ignored.
		/// </summary>
		public SCommSettingDialog CommSettingDialog { get; private set; }

		/// <summary>
		/// Backing list for the detected-device ListView adapter. It is cleared and refilled on
		/// each detection event and read by index during the add sequence.
		/// </summary>
		public List<IAdvancedListComponent> DetectedDeviceData { get; private set; }

		/// <summary>
		/// Collects one line per device whose AddDevice reply failed or never arrived. The list is
		/// shown together once the last device has been processed.
		/// </summary>
		private List<string> ErrorList { get; set; }

		private IMenu MainMenu { get; set; }

		/// <summary>
		/// Position of the next device to send in the add sequence. After each AddDevice send it is
		/// incremented, so Index - 1 is the device whose reply is pending.
		/// </summary>
		private int Index { get; set; }

		/// <summary>
		/// Set only by start and stop detect replies. It decides whether the start button sends a
		/// start or a stop command, and whether detection events fill the list.
		/// </summary>
		private bool isDetecting;

		/// <summary>
		/// True between the retrieve-settings click and either the Close button or the first
		/// matching device event. Retry buttons read it at click time to pick start or stop.
		/// </summary>
		private bool isRetrievingComm { get; set; }

		/// <summary>
		/// Set once the first AddDevice has been sent after setup mode was entered. It stops
		/// EIDevDetected from starting a second add sequence.
		/// </summary>
		private bool isGatewayInSetupMode;

		private NetworkStateReceiver networkStateReceiver;

		/// <summary>
		/// Dialog for the enter-setup-mode flow, either an error or the "press the button on the
		/// gateway" prompt. A newer one replaces it.
		/// </summary>
		private AlertDialog CurrentDialog { get; set; }

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			try{
				ActionBar.SetDisplayHomeAsUpEnabled (true);
				ActionBar.SetDisplayShowHomeEnabled (true);

				// The layout must be set before any of the view properties above are read.
				SetContentView(Resource.Layout.DetectSmartSwitchActivity);

				DetectedDeviceData = new List<IAdvancedListComponent>();

				ErrorList = new List<string>();

				// Tints the indeterminate spinner by multiplying its drawable with a light blue
				// colour.
				DetectProgressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);

				// Clear and Add stay disabled until a detection event fills the list.
				ClearListButton.Enabled = false;
				AddDeviceButton.Enabled = false;

				isDetecting = false;
				isRetrievingComm = false;
				isGatewayInSetupMode = false;

				// The receiver is created here and registered in OnStart through
				// ReRegisterReceiver.
				if( networkStateReceiver == null )
				{
					networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
				}else
				{
					NetworkStateReceiver.Initialize(this);
				}
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			try{
				// Both re-registration calls remove before adding, so repeated starts do not leave
				// duplicate receivers or event handlers.
				ReRegisterReceiver ();
				ReRegisterEvents ();

				DeviceDetectList.ChoiceMode = ChoiceMode.Multiple;
				DeviceDetectList.Selected = true;

				// The adapter is created once and keeps a reference to DetectedDeviceData. Later
				// updates go through UpdateData and the notify calls.
				if (DeviceDetectList.Adapter == null)
				{
					DeviceDetectList.Adapter = new SDetectedDeviceListAdapter (this, DetectedDeviceData);
				}
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		protected override void OnStop ()
		{
			base.OnStop ();

			try{
				RemoveWidgetEvents ();
				RemoveNetworkEvents ();
				// UnregisterReceiver throws if the receiver is not registered. The empty catch
				// makes the stop path work whether or not it was.
				try{
					this.UnregisterReceiver (networkStateReceiver);
					System.Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}catch{}
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		/// <summary>
		/// Detaches events, then dismisses and disposes every dialog and the receiver, nulling each
		/// one. base.OnDestroy sits outside the try, so it runs even if cleanup throws.
		/// </summary>
		protected override void OnDestroy ()
		{
			try{
				RemoveWidgetEvents ();
				RemoveNetworkEvents ();
				try{
					this.UnregisterReceiver (networkStateReceiver);
					System.Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}catch{}

				if( MainMenu != null )
				{
					MainMenu.Dispose ();
					MainMenu = null;
				}

				if (AlertDialog != null)
				{
					if( AlertDialog.IsShowing )
					{
						AlertDialog.Dismiss ();
					}

					AlertDialog.Dispose ();
					AlertDialog = null;
				}

				if (AddStepDialog != null)
				{
					if( AddStepDialog.IsShowing )
					{
						AddStepDialog.Dismiss ();
					}

					AddStepDialog.Dispose ();
					AddStepDialog = null;
				}

				if (CommSettingDialog != null)
				{
					// The settings dialog is a fragment dialog, so it checks both the fragment
					// flag and the underlying Dialog before dismissing.
					if( CommSettingDialog.ShowsDialog || (CommSettingDialog.Dialog != null && CommSettingDialog.Dialog.IsShowing) )
					{
						CommSettingDialog.Dismiss ();
					}

					CommSettingDialog.Dispose ();
					CommSettingDialog = null;
				}

				if( CurrentDialog != null )
				{
					if (CurrentDialog.IsShowing)
					{
						CurrentDialog.Dismiss ();
					}

					CurrentDialog.Dispose ();
					CurrentDialog = null;
				}

				if( networkStateReceiver != null )
				{
					networkStateReceiver.Dispose ();
					networkStateReceiver = null;
				}
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}

			base.OnDestroy ();
		}

		protected override void OnApplicationBackgrounded (bool wasInBackground)
		{
			base.OnApplicationBackgrounded (wasInBackground);

			// On return from background, network handlers are reattached by removing then adding,
			// and the connectivity receiver is registered again.
			if (wasInBackground)
			{
				RemoveNetworkEvents ();
				AddNetworkEvents ();
				ReRegisterReceiver ();
			}
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			try{
				// Home with undetected-but-unadded devices asks for confirmation and returns
				// false. Finishing then happens only in the YES handler, after the list is cleared
				// and network events are detached.
				if (item.ItemId == Android.Resource.Id.Home)
				{
					if (DetectedDeviceData.Count > 0)
					{
						var deleteAlertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
						var builder = new AlertDialog.Builder (deleteAlertDialog);
						builder.SetTitle ("Confirmation");
						builder.SetMessage ("The currently unadded devices will be removed. Are you sure you want to go back?");
						builder.SetPositiveButton ("YES", (o, eventArgs) => {
							DetectedDeviceData.Clear ();

							RemoveNetworkEvents ();
							Finish ();
						});
						builder.SetNegativeButton ("NO", (EventHandler<DialogClickEventArgs>)null);
						builder.SetCancelable (false);
						builder.Show ();
						return false;
					}
					// With an empty list the activity detaches network events and finishes at
					// once.
					RemoveNetworkEvents ();
					Finish ();
					return base.OnOptionsItemSelected (item);
				}
				return base.OnOptionsItemSelected (item);
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
				return false;
			}
		}

		public override void OnBackPressed ()
		{
			try{
				// Mirrors the Home button: a non-empty list needs confirmation, and only an empty
				// list reaches the default back handling.
				if (DetectedDeviceData.Count > 0)
				{
					var deleteAlertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
					var builder = new AlertDialog.Builder (deleteAlertDialog);
					builder.SetTitle ("Confirmation");
					builder.SetMessage ("The currently unadded devices will be removed. Are you sure you want to go back?");
					builder.SetPositiveButton ("YES", (o, eventArgs) => {
						DetectedDeviceData.Clear ();

						RemoveNetworkEvents ();
						Finish ();
					});
					builder.SetNegativeButton ("NO", (EventHandler<DialogClickEventArgs>)null);
					builder.SetCancelable (false);
					builder.Show ();
					return;
				}
				base.OnBackPressed ();
			}catch( Exception e )
			{
				FailSafeHandler.OpenFailSafeDialog (this, e);
			}
		}

		private void ShowAddStepDialog ()
		{
			// Prevents a second steps dialog while one is already showing, for example after a
			// repeated start-detect reply.
			if (AddStepDialog != null && AddStepDialog.IsShowing) return;

			var detectAlertDialog = new Android.Views.ContextThemeWrapper (this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (detectAlertDialog);

			// The using blocks dispose only the managed view wrappers at block end, after the
			// values are set and the view is given to the builder. The dialog keeps the inflated
			// view.
			using (var noteLayoutView = LayoutInflater.Inflate (Resource.Layout.DetectSmartSwitchNoteLayout, null))
			{
				using (var titleTextView = noteLayoutView.FindViewById<TextView> (Resource.Id.TitleTextView))
				{
					using (var noteTextView = noteLayoutView.FindViewById<TextView> (Resource.Id.NoteTextView))
					{
						using (var okButton = noteLayoutView.FindViewById<Button> (Resource.Id.OkButton))
						{
							using (var deviceDetectedTextView = noteLayoutView.FindViewById<TextView> (Resource.Id.DeviceDetectedTextView))
							{
								using (var latestSerialNumberTextView = noteLayoutView.FindViewById<TextView> (Resource.Id.LatestSerialNumberTextView))
								{
									titleTextView.Text = "Steps to detect Smart Switch";
									noteTextView.Text =
										"1) All detectable Smart Switch will now beep and blink for 1 minute.\n" +
										"2) Press any On/Off button on the Smart Switch to detect it.\n" +
										"3) Detected Smart Switch will stop beeping and blinking.\n" +
										"4) The detected Smart Switch's serial number will be shown below. To proceed, simply tap the 'OK' button tap the 'Add device' button.";
									// The detected count starts at 0 and the latest serial empty.
									// ClientOnDeviceDetected finds these same ids in the shown
									// dialog and overwrites them.
									deviceDetectedTextView.Text = 0.ToString ();
									latestSerialNumberTextView.Text = string.Empty;
									okButton.Text = "OK";
									// OK only sends the stop-detect command. The dialog is
									// non-cancelable and closes when the successful stop reply
									// reaches ClientOnStopDetectingSmartSwitch.
									okButton.Click += (sender, args) => {
										CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand (false), true, 15000, 0);
									};

									builder.SetView (noteLayoutView);
								}
							}
						}
					}
				}
			}

			builder.SetCancelable (false);
			AddStepDialog = builder.Create ();
			AddStepDialog.Show ();
		}

		private void CloseRetrieveCommunicationDialog ()
		{
			// Clears the shared device info list on every close, even when no instructions dialog
			// is showing.
			CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear ();

			if (AlertDialog == null || !AlertDialog.IsShowing) return;
			AlertDialog.Dismiss ();
		}

		private void OpenRetrieveCommunicationDialog ()
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);

			// A custom title row puts the title text, weighted to fill the width, beside an
			// indeterminate spinner. This shows the dialog is waiting for the switch.
			var layout = new LinearLayout (this) { Orientation = Android.Widget.Orientation.Horizontal };
			layout.SetGravity (GravityFlags.CenterVertical);
			layout.SetPadding (10, 0, 10, 0);

			var titleTv = new TextView (this) { Text = "Retrieve Communication Settings", Gravity = GravityFlags.CenterVertical, TextSize = 20f};
			titleTv.SetTextColor (Color.Rgb (64, 191, 255));

			var progressBar = new ProgressBar (this) { Indeterminate = true };

			layout.AddView (titleTv, new LinearLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1.0f));
			layout.AddView (progressBar);


			builder.SetCustomTitle (layout);
			builder.SetTitle ("Retrieve Communication Settings");

			string msg = string.Format("{0}\n\n{1}\n\n{2}",
				"Please perform one of the following.\n",
				"1.Power off the smart switch\n" + 
				"2.Power on the smart switch\n" + 
				"3a. (For Smart Switch) Wait for the pilot light to become blue\n" + 
				"3b. (For Calvonex Touch) Wait until the device beeps 4 times.\n" + 
				"4.within 1 minute, press and hold one of the switch for 5 seconds until you hear a series of beeps\n",
				"If you perform the above correctly, the communication settings will be shown below.\nNOTE: When the current page is being shown, the switch and sensor status may not be updated.");
				
			builder.SetMessage (msg);
			// The flag is cleared first, so the ternary always sends the stop command. The stop
			// reply then goes through ClientOnRetrieveCommunication to
			// CloseRetrieveCommunicationDialog.
			builder.SetNegativeButton ("Close",  (sender, args) => {
				isRetrievingComm = false;
				CalvonexGlobalComponents.Client.SendCommand (isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand () : CalvonexCommands.StopRetrieveCommCommand (), false, 15000, 0);
			});
			builder.SetCancelable (false);

			AlertDialog = builder.Create ();
			AlertDialog.Show ();
		}

		private void ShowRetrievedCommunicationDevice (CalvonexDeviceInfo retrievedDevice)
		{
			// Called from the device-detected handler after isRetrievingComm has been set to
			// false, so a new dialog is always built with false.
			if( CommSettingDialog == null )
			{
				CommSettingDialog = new SCommSettingDialog (retrievedDevice, isRetrievingComm);
			}else
			{
				try{
					CommSettingDialog.UpdateDeviceInfo (retrievedDevice);
				}catch
				{
					if( CommSettingDialog != null && CommSettingDialog.Dialog != null )
					{
						if( CommSettingDialog.Dialog.IsShowing )
						{
							CommSettingDialog.Dismiss ();
						}

						CommSettingDialog.Dialog.Dispose ();
						CommSettingDialog.Dispose ();
						CommSettingDialog = null;
					}

					CommSettingDialog = new SCommSettingDialog (retrievedDevice, isRetrievingComm);
				}
			}
			// Showing on each call presents the dialog again with the latest device info.
			CommSettingDialog.Show (FragmentManager,"");
		}

		public void ReRegisterReceiver ()
		{
			try{
				// The unregister is wrapped so that a not-yet-registered receiver does not stop
				// registration. The finally block registers for connectivity changes either way.
				try{
					this.UnregisterReceiver (networkStateReceiver);
					System.Console.WriteLine ("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}catch{}
			}finally
			{
				System.Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
				this.RegisterReceiver (networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
			}
		}

		public void ReRegisterEvents ()
		{
			// In C#, removing an unsubscribed handler does nothing, while adding twice makes it
			// fire twice. Removing first keeps exactly one subscription each.
			RemoveNetworkEvents ();
			RemoveWidgetEvents ();

			AddWidgetEvents ();
			AddNetworkEvents ();
		}

		public void RemoveWidgetEvents ()
		{
			StartDetectButton.Click -= StartDetectButtonOnClick;
			ClearListButton.Click -= ClearListButtonOnClick;
			AddDeviceButton.Click -= AddDeviceButtonOnClick;
			RetrieveCommunicationSettingsButton.Click -= RetrieveCommunicationSettingsButtonOnClick;
		}

		public void AddWidgetEvents ()
		{
			StartDetectButton.Click += StartDetectButtonOnClick;
			ClearListButton.Click += ClearListButtonOnClick;
			AddDeviceButton.Click += AddDeviceButtonOnClick;
			RetrieveCommunicationSettingsButton.Click += RetrieveCommunicationSettingsButtonOnClick;
		}

		public void RemoveNetworkEvents ()
		{
			// The removals cover all sixteen handlers that AddNetworkEvents attaches, so the two
			// lists must be kept in step when handlers change.
			CalvonexGlobalComponents.Client.EventManager.DeviceDetected -= ClientOnDeviceDetected;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
			CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected -= ClientOnEIDevDetected;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
			CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
		}

		public void AddNetworkEvents ()
		{
			CalvonexGlobalComponents.Client.EventManager.DeviceDetected += ClientOnDeviceDetected;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
			CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected += ClientOnEIDevDetected;

			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
			CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
		}

		private void RetrieveCommunicationSettingsButtonOnClick (object sender, EventArgs e)
		{
			var button = sender as Button;
			// HasMultiClick filters repeated taps so one tap sends one start command.
			if (button == null || button.HasMultiClick ())
				return;

			// Setting the flag before sending makes the ternary pick the start command. Later
			// replies and device events read the flag to tell retrieval from detection.
			isRetrievingComm = true;
			CalvonexGlobalComponents.Client.SendCommand (isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand () : CalvonexCommands.StopRetrieveCommCommand (), false, 15000, 0);
		}

		/// <summary>
		/// Starts the add sequence: detection is stopped, Index is reset to 0, and the gateway is
		/// asked to enter setup mode. Adds happen when the EnterSetupMode reply or an EIDevDetected
		/// event arrives.
		/// </summary>
		private void AddDeviceButtonOnClick (object sender, EventArgs eventArgs)
		{
			if (sender.HasMultiClick()) return;

			CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand (false), false, 15000, 0);

			// With nothing detected, only the stop command is sent and no setup mode is requested.
			if( DetectedDeviceData == null || DetectedDeviceData.Count <= 0 ) return;
			Index = 0;

			CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand(false), false, 15000, 0);
			CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.EnterSetupModeCommand(false), false, 15000, 0);
		}

		private void ClearListButtonOnClick (object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || button.HasMultiClick()) return;

			var deleteAlertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder builder = new AlertDialog.Builder (deleteAlertDialog);
			builder.SetTitle ("Confirmation");
			builder.SetMessage ("Are you sure you want to clear the list?");
			// Inside this lambda, sender is the outer click's sender, the Clear button, so the
			// button that started the clear is the one disabled. Both the local list and the
			// shared device info list are emptied.
			builder.SetPositiveButton ("YES", (o, args) => {
				DetectedDeviceData.Clear ();
				CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear ();
				if( DeviceDetectList.Adapter == null ) return;

				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData (DetectedDeviceData);
				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated();
				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged();

				((Button)sender).Enabled = false;
				// Rebuilds the options menu so it matches the now-empty list.
				InvalidateOptionsMenu ();
				DetectedLayout.Visibility = ViewStates.Gone;
			});
			builder.SetNegativeButton ("NO", (EventHandler<DialogClickEventArgs>)null);
			builder.SetCancelable (false);
			builder.Show ();
		}

		private void StartDetectButtonOnClick (object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || sender.HasMultiClick()) return;

			// When connected, the button toggles detection by isDetecting. When not connected, it
			// falls through to start a connection instead.
			if( CalvonexGlobalComponents.Client.IsConnected() )
			{
				if( !isDetecting )
				{
					RunOnUiThread(() => {
						// DetectNewDeviceSwitch.Checked is read when the command is built and goes
						// into the start command.
						CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectSmartSwitchCommand(DetectNewDeviceSwitch.Checked), true, 10000, 0);
					});
				}else
				{
					RunOnUiThread(() => {
						CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand (false), true, 10000, 0);
					});
				}
				return;
			}

			if( CalvonexGlobalComponents.Client.IsConnected() )
			{
				CalvonexGlobalComponents.Client.StopConnect ();
				CalvonexGlobalComponents.Client.IsReconnecting = true;
			}
			CalvonexGlobalComponents.Client.StartConnect ();
		}
			
		/// <summary>
		/// Client events may come from a non-UI thread, so dispatch runs inside RunOnUiThread. The
		/// handlers called here build dialogs and touch views without marshalling again.
		/// </summary>
		private void ClientOnBbReply (object sender, BBReplyHandlerArgs args)
		{
			RunOnUiThread(() => {
				switch (args.Command)
				{
				// Three retrieve command names share one handler. It tells start from stop by
				// isRetrievingComm, not by the command name.
				case "RetrieveComm":
				case "StartRetrieveComm":
				case "StopRetrieveComm":
					ClientOnRetrieveCommunication (args.Reply, args.Status, args.Message);
					break;
				case "BBUpdateIDev":
					ClientOnBbUpdatingIDev (args.Reply, args.Status, args.Message);
					break;
				case "StartDetectSmartSwitch":
					ClientOnStartDetectingSmartSwitch (args.Reply, args.Status, args.Message);
					break;
				case "StopDetectSmartSwitch":
					ClientOnStopDetectingSmartSwitch (args.Reply, args.Status, args.Message);
					break;
				case "AddDevice":
					ClientOnAddDevice (args.Reply, args.Status, args.Message);
					break;
				case "status":
					ClientOnErrorStatus (args.Reply, args.Status, args.Message);
					break;
				case "EnterSetupMode":
					ClientOnEnterSetupMode (args.Reply, args.Status, args.Message, args.InSetupMode);
					break;
				case "MaxOutQueueReachedException":
					ClientOnMaxOutQueueReached (args.Reply, args.Status, args.Message);
					break;
				}
			});
		}

		private void ClientOnConnectionSuccess (object sender, ConnectionSuccessHandlerArgs args)
		{
			RunOnUiThread(() => {
			});
		}

		/// <summary>
		/// Each connection stage adds a dot to the connect dialog title as progress, e.g.
		/// "Connecting to server ." becomes "Connecting to server ..".
		/// </summary>
		private void ClientOnRetrievedServerInfo (object sender, EventArgs args)
		{
			RunOnUiThread(() => {
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
			});
		}

		private void ClientOnRetrievedGatewayInfo (object sender, EventArgs args)
		{
			RunOnUiThread(() => {
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

				// The login command is built from the gateway seed and the stored profile's user
				// name and password. It is sent only after gateway info has arrived.
				string UserName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
				string Password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.LoginCommand (CalvonexGlobalComponents.GatewayInfo.Seed, UserName, Password), false, 15000, 0);
			});
		}

		private void ClientOnConnectionFailed (object sender, ConnectionFailedHandlerArgs args)
		{
			RunOnUiThread(() => {

				// On failure, the command, connect and loading dialogs are all cancelled so none
				// stays on screen.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}

		private void ClientOnLoginSuccessful (object sender, LoginSuccessfulHandlerArgs args)
		{
			RunOnUiThread(() => {
				SDialogHandler.CancelConnectDialog ();
				try{
					// The toast is skipped when the app has just come from the background. If
					// showing it throws, the same text goes to the log instead.
					if( !((SApplication)Application).WasInBackground ) {
						using (var t = Toast.MakeText (this, string.Format ("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ToastLength.Short))
						{
							t.SetGravity (GravityFlags.Center, 0, 0);
							t.Show ();
						}
					}
				}catch
				{
					CalvonexLog.WriteLog (this, string.Format ("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.Info);
				}

				// After a reconnect, the command cut off by the disconnect is sent again if one
				// was stored, before the device list is requested. Both paths end by requesting
				// devices.
				if( CalvonexGlobalComponents.Client.IsReconnecting )
				{
					CalvonexGlobalComponents.Client.IsReconnecting = false;
					if( !string.IsNullOrEmpty (CalvonexGlobalComponents.Client.LastDisconnectedCommand) )
					{
						CalvonexGlobalComponents.Client.SendCommand (CalvonexGlobalComponents.Client.LastDisconnectedCommand, false, 15000, 0);
					}
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.GetDevicesCommand (), false, 15000, 0);
					return;
				}

				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.GetDevicesCommand (), false, 15000, 0);
			});
		}

		private void ClientOnLoginFailed (object sender, LoginFailedHandlerArgs args)
		{
			RunOnUiThread(() => {
				SDialogHandler.CancelConnectDialog();

				var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
				var builder = new AlertDialog.Builder (alertDialog);
				builder.SetTitle ("ERROR");
				builder.SetMessage ( args.Message );
				// Dismissing the login error disconnects, clears the whole task with
				// FinishAffinity and starts the start activity anew.
				builder.SetPositiveButton ("OK", (o, eventArgs) => {
					if ( CalvonexGlobalComponents.Client.IsConnected () ) CalvonexGlobalComponents.Client.StopConnect ();

					FinishAffinity ();
					StartActivity (new Intent (this, typeof(SStartActivity)));
				});
				builder.SetCancelable (false);
				builder.Show ();
			});
		}

		private void ClientOnNetworkAvailable (object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() => {
				// A change to wifi while using a local connection, or to mobile data while using
				// the cloud, forces a full reconnect. Other cases go on to the connected-state
				// checks.
				if( ( CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wifi &&
					CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Local) ||
					( CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Data &&
						CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Cloud) )
				{
					CalvonexGlobalComponents.Client.StopConnect ();
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect ();
					return;
				}

				// If already connected and logged in, nothing happens. If connected but not logged
				// in, the client reconnects. If disconnected, it connects when any network is
				// active.
				if( CalvonexGlobalComponents.Client.IsConnected() )
				{
					if( CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LoggedIn ) return;

					CalvonexGlobalComponents.Client.StopConnect ();
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect ();
					return;
				}

				if( CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None )
				{
					CalvonexGlobalComponents.Client.StartConnect ();
				}
			});
		}

		private void ClientOnNetworkUnavailable (object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() => {
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();

				// Losing the network cancels all progress dialogs and drops the connection.
				// Reconnecting waits for the next network-available event.
				CalvonexGlobalComponents.Client.StopConnect ();
			});
		}

		private void ClientOnConnectDialog (object sender, ConnectDialogHandlerArgs args)
		{
			RunOnUiThread(() => {
				// A host containing the fixed cloud host fragment is shown as the generic word
				// "server". Any other host is shown as given.
				if( args.HostNameOrAddress.Contains("cloud-gateway.example") )
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}else
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}
			});
		}

		/// <summary>
		/// Starts the add sequence when the gateway reports its device event before setup mode was
		/// confirmed. It is skipped if setup mode already started the sequence, if the list is
		/// empty, or while retrieving settings.
		/// </summary>
		private void ClientOnEIDevDetected (object sender, EIDevDetectedHandlerArgs args)
		{
			RunOnUiThread(() => {
				if (isGatewayInSetupMode) return;
				if( DetectedDeviceData == null || DetectedDeviceData.Count <= 0 ) return;

				if( !(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem) ) return;
				if( ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null ) return;

				if( isRetrievingComm )
				{
					return;
				}
				
				var deviceInfo = (SDetectSmartSwitchDataItem)DetectedDeviceData[Index];
				SDialogHandler.ShowLoadingCommandProgressDialog(this);
				// Sends the device at Index and then moves Index past it. ClientOnAddDevice reads
				// the reply against Index - 1.
				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.AddDeviceCommand (deviceInfo.DeviceInfo.SerialNo, DetectNewDeviceSwitch.Checked), false, 15000, 0);

				Index++;
				isGatewayInSetupMode = true;
			});
		}

		private void ClientOnEnterSetupMode (bool reply, bool? status, string message, bool inSetupMode)
		{
			// While the communication settings dialog is on screen, setup-mode replies are
			// ignored, so no second dialog covers it.
			if( CommSettingDialog != null )
			{
				if (CommSettingDialog.IsVisible || (CommSettingDialog.Dialog != null && CommSettingDialog.Dialog.IsShowing ))
				{
					return;
				}
			}
			
			if( CurrentDialog != null && CurrentDialog.IsShowing )
			{
				CurrentDialog.Dismiss ();
				CurrentDialog.Dispose ();
				CurrentDialog = null;
			}

			var alertDialog = new Android.Views.ContextThemeWrapper (this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);	
			// No reply, or a reply with status false, shows an error dialog and stops. A reply
			// with status true or null goes on to check inSetupMode.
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
						CurrentDialog = builder.Create ();
						CurrentDialog.Show ();
						return;
					}
				}
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway");

				builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
				builder.SetCancelable (false);
				CurrentDialog = builder.Create ();
				CurrentDialog.Show ();
				return;
			}

			// When the gateway is already in setup mode, the first add is sent at once, e.g. Index
			// 0 is sent and Index becomes 1. The flag stops EIDevDetected from sending it again.
			if (inSetupMode)
			{
				isGatewayInSetupMode = true;

				if( !(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem) ) return;
				if( ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null ) return;

				var deviceInfo = (SDetectSmartSwitchDataItem)DetectedDeviceData[Index];

				SDialogHandler.ShowLoadingCommandProgressDialog(this);
				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.AddDeviceCommand(deviceInfo.DeviceInfo.SerialNo, DetectNewDeviceSwitch.Checked), false, 15000, 0);

				Index++;
				return;
			}

			// Not yet in setup mode: the user is asked to press the gateway button. Cancel sends
			// an exit-setup-mode command.
			builder.SetTitle ("INFORMATION");
			builder.SetMessage ("Please press the button on the gateway");
			builder.SetNegativeButton ("Cancel",  (sender, args) => {
				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.ExitSetupModeCommand (false), true, 15000, 0);
			});
			builder.SetCancelable (false);
			CurrentDialog = builder.Create ();
			CurrentDialog.Show ();
		}

		private void ClientOnErrorStatus (bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);	
			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						builder.SetTitle ("ERROR FROM GATEWAY");
						builder.SetMessage (message);
					}
				}
			}else
			{
				builder.SetTitle ("ERROR FROM GATEWAY");
				builder.SetMessage ("Could not getting a reply from Gateway.");
			}

			builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
			builder.SetCancelable (false);
			builder.Show ();
		}

		private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);	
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
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway.");
			}

			builder.SetPositiveButton ("OK", (EventHandler<DialogClickEventArgs>)null);
			builder.SetCancelable (false);
			builder.Show ();
		}

		/// <summary>
		/// Handles start and stop replies alike. A failure or no reply offers Retry, which resends
		/// by the current isRetrievingComm. Success opens the instructions while retrieving and
		/// closes them otherwise.
		/// </summary>
		private void ClientOnRetrieveCommunication (bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);
			if (reply)
			{
				if( status.HasValue )
				{
					if (!status.Value)
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (string.Format ("{0}. Would you like to retry?", message));
						builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
							CalvonexGlobalComponents.Client.SendCommand (isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand () : CalvonexCommands.StopRetrieveCommCommand (), false, 15000, 0);
						}));
						builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
						builder.SetCancelable (false);
						builder.Show ();
						return;
					}
					if (isRetrievingComm)
					{
						OpenRetrieveCommunicationDialog ();
					}else
					{
						CloseRetrieveCommunicationDialog ();
					}
				}else
				{
					if (isRetrievingComm)
					{
						OpenRetrieveCommunicationDialog ();
					}else
					{
						CloseRetrieveCommunicationDialog ();
					}
				}
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway. Would you like to retry?");
				builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
					CalvonexGlobalComponents.Client.SendCommand (isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand () : CalvonexCommands.StopRetrieveCommCommand (), false, 15000, 0);
				}));
				builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)null);
				builder.SetCancelable (false);
				builder.Show ();
			}
		}

		private void ClientOnStartCommandProgressDialog (object sender, StartCommandProgressDialogHandlerArgs args)
		{
			RunOnUiThread(() => {
				SDialogHandler.ShowLoadingCommandProgressDialog(this);
			});
		}

		private void ClientOnStopCommandProgressDialog (object sender, StopCommandProgressDialogHandlerArgs args)
		{
			// Passes the static cancel method as the UI-thread action directly.
			RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
		}

		private void ClientOnDeviceTimedOut (object sender, DeviceTimedOutHandlerArgs args)
		{
			RunOnUiThread(() => {
				Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
			});
		}

		/// <summary>
		/// Called once per AddDevice reply. It records a failure for the device at Index - 1, sends
		/// the next device if any remain, and shows a summary after the last reply.
		/// </summary>
		private void ClientOnAddDevice (bool reply, bool? status, string message)
		{
			// An empty list, for example after the user cleared it, ends the sequence with no
			// summary.
			if( DetectedDeviceData == null || DetectedDeviceData.Count <= 0 ) return;

			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						ErrorList.Add (string.Format ("{0} ({1}): {2}", ((SDetectSmartSwitchDataItem)DetectedDeviceData [Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData [Index - 1]).DeviceInfo.UserSerialNo, message));
					}
				}
			}else
			{
				ErrorList.Add (string.Format ("{0} ({1}): Unable to get a reply.", ((SDetectSmartSwitchDataItem)DetectedDeviceData [Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData [Index - 1]).DeviceInfo.UserSerialNo));
			}

			// Example with 3 devices: the replies come at Index 1, 2 and 3. Count - Index is 2,
			// then 1, so two more sends happen, and at 0 the summary is shown.
			if( DetectedDeviceData.Count - Index > 0 )
			{
				// A next entry without DeviceInfo ends the sequence with no further send and no
				// summary.
				if( ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null ) return;

				var deviceInfo = (SDetectSmartSwitchDataItem)DetectedDeviceData[Index];
				CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.AddDeviceCommand(deviceInfo.DeviceInfo.SerialNo, DetectNewDeviceSwitch.Checked), false, 15000, 0);

				Index++;
				return;
			}
			SDialogHandler.CancelLoadingCommandProgressDialog();

			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);

			// The summary lists every failed device as "model (serial): message", one per line. OK
			// then returns to the home activity.
			if (ErrorList.Count > 0)
			{
				builder.SetTitle ("ERROR");
				string msg = "The following device could not be added.\n";
				for (int i = 0; i < ErrorList.Count; i++)
				{
					msg += ErrorList [i] + "\n";
				}
				builder.SetMessage (msg);
				builder.SetPositiveButton ("OK", (o, eventArgs) => {
					Finish ();

					var intent = new Intent (this, typeof(SHomeActivity));
					intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity (intent);
				});
			}else
			{
				builder.SetTitle ("SUCCESS");
				builder.SetMessage ("Device Successfully Added");
				// On full success, OK asks the gateway to update its device data.
				// ClientOnBbUpdatingIDev shows the result and returns home.
				builder.SetPositiveButton ("OK", (o, eventArgs) => {
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.BBUpdateIDevCommand(), true, -1, 0);
					Toast.MakeText(this, "Updating Gateway, this may take a while", ToastLength.Long).Show();
				});
			}
			builder.SetCancelable (false);
			builder.Show ();
		}

		private void ClientOnStopDetectingSmartSwitch (bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);
			// Success or a missing status both reset the screen to idle. Detection is marked
			// stopped, the steps dialog closes, and the detected list is shown only if it has
			// entries. Retrieval and the new-device switch are enabled again.
			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						// Failure or no reply offers Retry or Cancel. Cancel leaves this screen
						// for the home activity, cleared to the top.
						builder.SetTitle ("ERROR");
						builder.SetMessage (string.Format ("{0}. Would you like to retry?", message));
						builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
							CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand (DetectNewDeviceSwitch.Checked), true, 15000, 0);
						}));
						builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
							Finish ();

							var intent = new Intent (this, typeof(SHomeActivity));
							intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							StartActivity (intent);
						}));
						builder.SetCancelable (false);
						builder.Show ();
					}else
					{
						isDetecting = false;
						StartDetectButton.Text = isDetecting ? "STOP" : "START";
						if( AddStepDialog != null && AddStepDialog.IsShowing ) AddStepDialog.Dismiss ();

						ProgressLayout.Visibility = ViewStates.Gone;
						if( DetectedDeviceData != null && DetectedDeviceData.Count > 0 )
						{
							DetectedLayout.Visibility = ViewStates.Visible;
						}else
						{
							DetectedLayout.Visibility = ViewStates.Gone;
						}

						RetrieveCommunicationSettingsButton.Enabled = true;
						DetectNewDeviceSwitch.Enabled = true;
					}
				}else
				{
					isDetecting = false;
					StartDetectButton.Text = isDetecting ? "STOP" : "START";
					if( AddStepDialog != null && AddStepDialog.IsShowing ) AddStepDialog.Dismiss ();

					ProgressLayout.Visibility = ViewStates.Gone;
					if( DetectedDeviceData != null && DetectedDeviceData.Count > 0 )
					{
						DetectedLayout.Visibility = ViewStates.Visible;
					}else
					{
						DetectedLayout.Visibility = ViewStates.Gone;
					}

					RetrieveCommunicationSettingsButton.Enabled = true;
					DetectNewDeviceSwitch.Enabled = true;
				}
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway. Would you like to retry?");
				builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopDetectSmartSwitchCommand(false), true, 15000, 0);
				}));
				builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
					Finish ();

					var intent = new Intent (this, typeof(SHomeActivity));
					intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity (intent);
				}));
				builder.SetCancelable (false);
				builder.Show ();
			}
		}

		/// <summary>
		/// Success or a missing status marks detection as running and shows the spinner or the
		/// existing list. Retrieval and the new-device switch are disabled until detection stops,
		/// and the steps dialog opens.
		/// </summary>
		private void ClientOnStartDetectingSmartSwitch (bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);
			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (string.Format ("{0}. Would you like to retry?", message));
						builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
							CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StartDetectSmartSwitchCommand (DetectNewDeviceSwitch.Checked), true, 15000, 0);
						}));
						builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
							Finish ();

							var intent = new Intent (this, typeof(SHomeActivity));
							intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							StartActivity (intent);
						}));
						builder.SetCancelable (false);
						builder.Show ();
					}else
					{
						isDetecting = true;
						StartDetectButton.Text = isDetecting ? "STOP" : "START";

						// A list that already has entries stays visible with Add enabled.
						// Otherwise the spinner shows until the first detection event.
						if( DetectedDeviceData != null && DetectedDeviceData.Count > 0 )
						{
							ProgressLayout.Visibility = ViewStates.Gone;
							DetectedLayout.Visibility = ViewStates.Visible;
							AddDeviceButton.Enabled = true;
						}else
						{
							ProgressLayout.Visibility = ViewStates.Visible;
							DetectedLayout.Visibility = ViewStates.Gone;
							AddDeviceButton.Enabled = false;
						}

						RetrieveCommunicationSettingsButton.Enabled = false;
						DetectNewDeviceSwitch.Enabled = false;

						ShowAddStepDialog ();
					}
				}else
				{
					isDetecting = true;
					StartDetectButton.Text = isDetecting ? "STOP" : "START";

					if( DetectedDeviceData != null && DetectedDeviceData.Count > 0 )
					{
						ProgressLayout.Visibility = ViewStates.Gone;
						DetectedLayout.Visibility = ViewStates.Visible;
						AddDeviceButton.Enabled = true;
					}else
					{
						ProgressLayout.Visibility = ViewStates.Visible;
						DetectedLayout.Visibility = ViewStates.Gone;
						AddDeviceButton.Enabled = false;
					}

					RetrieveCommunicationSettingsButton.Enabled = false;
					DetectNewDeviceSwitch.Enabled = false;

					ShowAddStepDialog ();
				}
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway. Would you like to retry?");
				builder.SetPositiveButton ("Retry", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StartDetectSmartSwitchCommand(DetectNewDeviceSwitch.Checked), true, 15000, 0);
				}));
				builder.SetNegativeButton ("Cancel", (EventHandler<DialogClickEventArgs>)((object sender, DialogClickEventArgs args) => {
					Finish ();

					var intent = new Intent (this, typeof(SHomeActivity));
					intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity (intent);
				}));
				builder.SetCancelable (false);
				builder.Show ();
			}
		}

		/// <summary>
		/// Shows the result of the gateway update. A missing status counts as success. Every
		/// outcome, error included, ends by returning to the home activity.
		/// </summary>
		private void ClientOnBbUpdatingIDev (bool reply, bool? status, string message)
		{
			var alertDialog = new Android.Views.ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			var builder = new AlertDialog.Builder (alertDialog);
			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						builder.SetTitle ("ERROR");
						builder.SetMessage (message);
					}else
					{
						builder.SetTitle ("SUCCESS");
						builder.SetMessage (message);
					}
				}else
				{
					builder.SetTitle ("SUCCESS");
					builder.SetMessage ("Update Success!");
				}
			}else
			{
				builder.SetTitle ("ERROR");
				builder.SetMessage ("Could not getting a reply from Gateway");
			}

			builder.SetPositiveButton ("OK", (o, eventArgs) => {
				Finish ();

				var intent = new Intent (this, typeof(SHomeActivity));
				intent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
				StartActivity (intent);
			});
			builder.SetCancelable (false);
			builder.Show ();
		}

		private void ClientOnLogToast (object sender, LogToastHandlerArgs args)
		{
			RunOnUiThread(() => {
				Toast.MakeText (this, args.Message, ToastLength.Short).Show ();
			});
		}

		private void ClientOnDeviceDetected (object sender, DeviceDetectedHandlerArgs args)
		{
			RunOnUiThread(() => {
				// Detection events are dropped while the communication settings dialog is visible,
				// so it is not replaced under the user.
				if( CommSettingDialog != null )
				{
					if (CommSettingDialog.IsVisible || (CommSettingDialog.Dialog != null && CommSettingDialog.Dialog.IsShowing ))
					{
						return;
					}
				}
			
				if (DeviceDetectList == null) return;
				if (DeviceDetectList.Adapter == null) return;
				if (DetectedDeviceData == null) return;
				// An empty device list in the event changes nothing.
				if (args.DeviceInfo.Count <= 0) return;

				// The whole event is ignored if any entry has a model number outside the listed
				// set. For example, entries with model numbers 1 and 5 are both dropped, because 5
				// is not listed.
				if( args.DeviceInfo.Exists((info) => {
					return !(info.ModelNo == 1 
					|| info.ModelNo == 4 
					|| info.ModelNo == 7
					|| info.ModelNo == 16
					|| info.ModelNo == 22 
					|| info.ModelNo == 31 
					|| info.ModelNo == 37
					|| info.ModelNo == 38
					|| info.ModelNo == 39);
				})) return;
			
				// In retrieval mode the first valid event ends retrieval. The instructions close,
				// a stop command is sent, the flag is cleared, and the last entry of the event is
				// shown in the settings dialog.
				if (isRetrievingComm)
				{
					if (AlertDialog != null && AlertDialog.IsShowing) AlertDialog.Dismiss ();

					CalvonexGlobalComponents.Client.SendCommand (CalvonexCommands.StopRetrieveCommCommand(), true, 15000, 0);
					isRetrievingComm = false;

					ShowRetrievedCommunicationDevice (args.DeviceInfo [args.DeviceInfo.Count - 1]);
				}else if (isDetecting)
				{
					// Each event carries the full detected set, so the list is replaced rather
					// than appended. For example, an event with 3 entries leaves exactly 3 rows
					// and shows "3" in the steps dialog.
					DetectedDeviceData.Clear();

					foreach( var info in args.DeviceInfo )
					{
						var t = SDetectSmartSwitchDataItem.Create(info);
						DetectedDeviceData.Add(t);
					}

					if( AddStepDialog != null && AddStepDialog.IsShowing )
					{
						// The ids match those set up in ShowAddStepDialog, so the dialog's own
						// views are updated in place.
						using( var dDText = AddStepDialog.FindViewById<TextView> (Resource.Id.DeviceDetectedTextView) )
						{
							using( var lSnText = AddStepDialog.FindViewById<TextView> (Resource.Id.LatestSerialNumberTextView) )
							{
								dDText.Text = DetectedDeviceData.Count.ToString ();
								// The latest serial field shows the last entry's model name and
								// user serial number.
								lSnText.Text = string.Format ("{0} ({1})", ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.UserSerialNo);
							}
						}
					}

					// The list replaces the spinner. After updating the adapter, Clear and Add are
					// enabled and the options menu is rebuilt for the non-empty list.
					ProgressLayout.Visibility = ViewStates.Gone;
					DetectedLayout.Visibility = ViewStates.Visible;
					((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData (DetectedDeviceData);
					((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated ();
					((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged ();

					ClearListButton.Enabled = true;
					AddDeviceButton.Enabled = true;

					InvalidateOptionsMenu ();
				}
			});
		}
	}
}
