using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using Android.App;
using Android.Content;
using Android.Net;
using Android.Views;
using Android.Widget;
using Android.OS;

using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

using Common = FenbeTra.CalvonexGlobalComponents;

namespace BraleFen
{
	/// <summary>
	/// NoHistory keeps this screen off the back stack once the user leaves it, and the orientation
	/// is fixed to portrait, so rotating the device does not rebuild it mid-detection.
	/// </summary>
	[Activity(Label = "Add Wireless Sensor", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/Theme.Senzostyle", NoHistory = true)]
	public class SAddWirelessSensorActivity : SActivity, INetworkEvents, IWidgetEvents, IEvents
	{
		/// <summary>
		/// Each view property calls FindViewById on every access instead of caching, so all of them
		/// depend on SetContentView having run in OnCreate; the event wiring in OnStart relies on
		/// that order.
		/// </summary>
		public Button StartDetectButton
		{
			get { return FindViewById<Button>(Resource.Id.StartDetectButton); }
		}

		public Button ClearListButton
		{
			get { return FindViewById<Button>(Resource.Id.ClearListButton); }
		}

		public Button ResetCommunicationSettingsButton
		{
			get { return FindViewById<Button>(Resource.Id.ResetCommunicationSettingsButton); }
		}

		public Switch DetectNewDeviceSwitch
		{
			get { return FindViewById<Switch>(Resource.Id.DetectNewDeviceSwitch); }
		}
		
		public LinearLayout DetectedLayout
		{
			get { return FindViewById<LinearLayout>(Resource.Id.DetectedLayout); }
		}
		
		public ListView DeviceDetectList
		{
			get { return FindViewById<ListView>(Resource.Id.DeviceDetectList); }
		}
		
		public Button AddDeviceButton
		{
			get { return FindViewById<Button>(Resource.Id.AddDeviceButton); }
		}
		
		public RelativeLayout ProgressLayout
		{
			get { return FindViewById<RelativeLayout>(Resource.Id.ProgressLayout); }
		}

		public ProgressBar DetectProgressBar
		{
			get { return FindViewById<ProgressBar>(Resource.Id.DetectProgressBar); }
		}
		
		/// <summary>
		/// Set once the gateway reports setup mode, either from the EnterSetupMode reply or an
		/// EIDevDetected event; while true, later EIDevDetected events do not restart the add
		/// sequence. Only OnCreate sets it back to false.
		/// </summary>
		public bool isGatewayInSetupMode = false;

		/// <summary>
		/// Tracks whether the gateway confirmed detection; StartDetectButtonOnClick uses it to
		/// choose between the start and stop commands, and only the reply handlers change it and
		/// relabel the button.
		/// </summary>
		bool isDetecting = false;
		/// <summary>
		/// Connectivity broadcast receiver, registered through ReRegisterReceiver in OnStart and
		/// unregistered in OnStop and OnDestroy; it is disposed only in OnDestroy.
		/// </summary>
		NetworkStateReceiver networkStateReceiver;
		/// <summary>
		/// Holds the setup-mode dialogs built in ClientOnEnterSetupMode so a later reply or an
		/// EIDevDetected event can dismiss the previous one before anything else is shown.
		/// </summary>
		private AlertDialog CurrentDialog { get; set; }
		/// <summary>
		/// Detection instructions dialog; ShowAddStepDialog will not open a second one while it
		/// shows, and ClientOnDeviceDetected writes the found count into it.
		/// </summary>
		protected AlertDialog AddStepDialog { get; set; }
		/// <summary>
		/// Current detected devices, replaced as a whole by each DeviceDetected event and handed to
		/// the list adapter; items are cast to SDetectSmartSwitchDataItem wherever device details
		/// are read.
		/// </summary>
		public List<IAdvancedListComponent> DetectedDeviceData { get; private set; }
		/// <summary>
		/// Position of the next device to send in the add sequence. It is incremented after each
		/// AddDevice command, so when a reply arrives Index - 1 names the device it belongs to.
		/// With three devices: send 0 (Index 1), reply for 0 then send 1 (Index 2), reply for 1
		/// then send 2 (Index 3), reply for 2 and 3 - 3 = 0 ends the sequence.
		/// </summary>
		private int Index { get; set; }
		/// <summary>
		/// Failure lines gathered across an add sequence, each formatted as model name, user serial
		/// and reason, and listed together in the final summary dialog.
		/// </summary>
		private List<string> ErrorList { get; set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Any failure while building the screen goes to the fail-safe dialog instead of
			// escaping the activity.
			try
			{
				ActionBar.SetDisplayHomeAsUpEnabled(true);
				ActionBar.SetDisplayShowHomeEnabled(true);
				// Must run before any view property is read, since every one of them looks up a
				// view in this layout.
				SetContentView(Resource.Layout.SAddWirelessSensorView);

				DetectedDeviceData = new List<IAdvancedListComponent>();
				ErrorList = new List<string>();
				// Tints the indeterminate spinner light blue with Multiply, which scales the
				// drawable's own colours rather than replacing them.
				DetectProgressBar.IndeterminateDrawable.SetColorFilter(Android.Graphics.Color.Argb(255, 64, 191, 255), Android.Graphics.PorterDuff.Mode.Multiply);
				// Both buttons stay disabled until a DeviceDetected event fills the list.
				ClearListButton.Enabled = false;
				AddDeviceButton.Enabled = false;

				isDetecting = false;
				isGatewayInSetupMode = false;

				// The receiver is created once per activity instance against the application
				// context; if one already exists, the static Initialize is called with this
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
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
			}
		}

		protected override void OnStart()
		{
			try
			{
				// base.OnStart runs inside the try here, so a failure in it also reaches the
				// fail-safe dialog.
				base.OnStart();
				// Receiver and events are rebound on every start because OnStop detached them;
				// ReRegisterEvents removes before adding so a handler is never attached twice.
				ReRegisterReceiver();
				ReRegisterEvents();

				// Multiple choice mode lets several rows of the detected list be checked at once.
				DeviceDetectList.ChoiceMode = Android.Widget.ChoiceMode.Multiple;
				DeviceDetectList.Selected = true;

				// The adapter is created only on the first start and keeps working on the same
				// DetectedDeviceData list; later changes reach it through UpdateData.
				if (DeviceDetectList.Adapter == null)
				{
					DeviceDetectList.Adapter = new SDetectedDeviceListAdapter(this, DetectedDeviceData);
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
			}
		}

		protected override void OnStop()
		{
            // base.OnStop runs before the handlers are detached.
            base.OnStop();

            try
            {
                // Detaching both sets of handlers keeps the shared client's events from reaching a
                // stopped activity; OnStart attaches them again.
                RemoveWidgetEvents();
                RemoveNetworkEvents();

                try
                {
                    // Android throws when unregistering a receiver that is not registered, for
                    // example in OnDestroy after OnStop already unregistered it, so that failure
                    // is swallowed.
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                    // ignored
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
		}

		protected override void OnDestroy()
		{
			try
			{
				RemoveWidgetEvents();
				RemoveNetworkEvents();

				try
				{
					UnregisterReceiver(networkStateReceiver);
					Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}
				catch
				{
					// ignored
				}

				// Dialogs are dismissed before disposal so their windows are not left attached to
				// a destroyed activity, and the properties are nulled so later checks see no
				// dialog.
				if (AddStepDialog != null)
				{
					if (AddStepDialog.IsShowing)
					{
						AddStepDialog.Dismiss();
					}
					AddStepDialog.Dispose();
					AddStepDialog = null;
				}

				if (CurrentDialog != null)
				{
					if (CurrentDialog.IsShowing)
					{
						CurrentDialog.Dismiss();
					}
					CurrentDialog.Dispose();
					CurrentDialog = null;
				}

				// The receiver is disposed only after the unregister attempt above.
				if (networkStateReceiver != null)
				{
					networkStateReceiver.Dispose();
					networkStateReceiver = null;
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
			}
			finally
			{
				// base.OnDestroy sits in finally so it runs even when the cleanup above throws.
				base.OnDestroy();
			}
		}

		protected override void OnApplicationBackgrounded(bool wasInBackground)
		{
			base.OnApplicationBackgrounded (wasInBackground);

			// Only when coming back from the background are the client handlers and the receiver
			// rebound; removing before adding avoids a double subscription. Widget handlers are
			// left as they are.
			if (wasInBackground) {
				RemoveNetworkEvents ();
				AddNetworkEvents ();
				ReRegisterReceiver ();
			}
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			try
			{
				// Up navigation: with unadded devices in the list a confirmation is shown and
				// false is returned, so the activity stays until YES clears the list, detaches the
				// client events and finishes.
				if (item.ItemId == Android.Resource.Id.Home)
				{
					if (DetectedDeviceData.Count > 0)
					{
						ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
						AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(ctw)
							.SetTitle("Confirmation")
							.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?")
							.SetPositiveButton("YES",
							                   (sender, args) =>
							                   {
							                       // Clearing the list and detaching client events
							                       // first means no detection or reply handler acts on
							                       // this screen while it finishes.
							                       DetectedDeviceData.Clear();
							                       RemoveNetworkEvents();
                                                   Finish();
							                   })
							.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null)
							.SetCancelable(false);
						confirmationDialog.Show();
						return false;
					}
					else
					{
						// With an empty list the activity finishes straight away without asking.
						RemoveNetworkEvents();
						Finish();
						return base.OnOptionsItemSelected(item);
					}
				}

				return base.OnOptionsItemSelected(item);
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
				return false;
			}
		}

		public override void OnBackPressed()
		{
			try
			{
				// Same confirmation as Up navigation; without detected devices the default back
				// behaviour runs.
				if (DetectedDeviceData.Count > 0)
				{
					ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
					AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(ctw)
						.SetTitle("Confirmation")
						.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?")
						.SetPositiveButton("YES",
						                   (sender, args) =>
						                   {
						                       DetectedDeviceData.Clear();
						                       RemoveNetworkEvents();
						                       Finish();
						                   })
						.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null)
						.SetCancelable(false);
					confirmationDialog.Show();
				}
				else
				{
					base.OnBackPressed();
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
			}
		}

		private void ShowAddStepDialog()
		{
            // Returns early so a repeated start reply never stacks a second instructions dialog.
            if (AddStepDialog != null && AddStepDialog.IsShowing) { return; }
            
			ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder builder = new AlertDialog.Builder(ctw);
            // The inflated views stay part of the dialog after these using blocks end;
            // ClientOnDeviceDetected later finds the two counter views again by id on the dialog.
            using (View view = LayoutInflater.Inflate(Resource.Layout.SAddWirelessSensorAddDeviceView, null))
            {
                using (TextView stepsTitleTextView = view.FindViewById<TextView>(Resource.Id.HintTitleTextView))
                {
                    using (TextView hintTextView = view.FindViewById<TextView>(Resource.Id.HintTextView))
                    {
                        using (Button okButton = view.FindViewById<Button>(Resource.Id.OKButton))
                        {
                            using (var deviceFoundLabelTextView = view.FindViewById<TextView>(Resource.Id.DeviceNoUserTextView1))
                            {
                                using (var deviceFoundTextView = view.FindViewById<TextView>(Resource.Id.DeviceNoUserTextView2))
                                {
                                    stepsTitleTextView.Text = "Steps to detect Wireless Sensor";
                                    hintTextView.Text = "1) Open the cover of the Wireless Sensor.\n" +
                                                        "2) Press the tamper switch 4 times within 2 seconds. You will hear beeps and the red LED will be permanently on.\n" +
                                                        "3) Press the tamper switch 1 time.\n" +
                                                        "4) The detected Wireless Sensor's serial number will be shown below. To proceed, simply tap the 'OK' button tap the 'Add device' button.\n";
                                    // The counter starts at 0 and the found-device line empty
                                    // until a DeviceDetected event fills them.
                                    deviceFoundLabelTextView.Text = 0.ToString();
                                    deviceFoundTextView.Text = string.Empty;

                                    okButton.Text = "OK";
                                    // This OK button sits in the custom view, so tapping it does
                                    // not close the dialog; it asks the gateway to stop detecting,
                                    // and the successful StopDetectSensor reply dismisses the
                                    // dialog.
                                    okButton.Click += (sender, args) => Common.Client.SendCommand(CalvonexCommands.StopDetectSensorCommand(false), true);
                                    builder.SetView(view);
                                }
                            }
                        }
                    }
                }
            }
            
			// Not cancelable, so the dialog closes only through the stop reply or OnDestroy.
			builder.SetCancelable(false);

			AddStepDialog = builder.Create();
			AddStepDialog.Show();
		}

		public void ReRegisterReceiver()
		{
			try
			{
				// Unregistering before registering keeps a single registration; the failure when
				// none exists is ignored, and the registration in finally runs either way.
				try
				{
					UnregisterReceiver(networkStateReceiver);
					Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}
				catch
				{
					// ignored
				}
			}
			finally
			{
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
                // The filter admits only connectivity change broadcasts.
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
			}
		}

		/// <summary>
		/// Client handlers are removed before the widget handlers are rebuilt and are added back
		/// last.
		/// </summary>
		public void ReRegisterEvents()
		{
			RemoveNetworkEvents();

			RemoveWidgetEvents();
			AddWidgetEvents();

			AddNetworkEvents();
		}

		public void RemoveWidgetEvents()
		{
			// Removing a handler that is not attached has no effect in C#, so this method can run
			// any number of times.
			StartDetectButton.Click -= StartDetectButtonOnClick;
			ClearListButton.Click -= ClearListButtonOnClick;
			AddDeviceButton.Click -= AddDeviceButtonOnClick;
			ResetCommunicationSettingsButton.Click -= ResetCommunicationSettingsButtonOnClick;
		}

		public void AddWidgetEvents()
		{
			StartDetectButton.Click += StartDetectButtonOnClick;
			ClearListButton.Click += ClearListButtonOnClick;
			AddDeviceButton.Click += AddDeviceButtonOnClick;
			ResetCommunicationSettingsButton.Click += ResetCommunicationSettingsButtonOnClick;
		}

		public void RemoveNetworkEvents()
		{
			// The event manager is reached through the static Common.Client rather than through
			// this activity, so each handler added in AddNetworkEvents needs its matching removal
			// here.
			Common.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
			Common.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
			Common.Client.EventManager.DeviceDetected -= ClientOnDeviceDetected;
			Common.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
			Common.Client.EventManager.LogToast -= ClientOnLogToast;
			Common.Client.EventManager.EIDevDetected -= ClientOnEIDevDetected;
			Common.Client.EventManager.BBReply -= ClientOnBbReply;
			Common.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
			Common.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
			Common.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
			Common.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
			Common.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
			Common.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
			Common.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
			Common.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
			Common.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
		}


		public void AddNetworkEvents()
		{
			// Pairs one to one with RemoveNetworkEvents; callers remove first so no handler is
			// attached twice.
			Common.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
			Common.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
			Common.Client.EventManager.DeviceDetected += ClientOnDeviceDetected;
			Common.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
			Common.Client.EventManager.LogToast += ClientOnLogToast;
			Common.Client.EventManager.EIDevDetected += ClientOnEIDevDetected;
			Common.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
			Common.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
			Common.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
			Common.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
			Common.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
			Common.Client.EventManager.LoginFailed += ClientOnLoginFailed;
			Common.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
			Common.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
			Common.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
			Common.Client.EventManager.BBReply += ClientOnBbReply;
		}

		private void ClientOnDeviceDetected(object sender, DeviceDetectedHandlerArgs args)
		{
			// All view work is posted with RunOnUiThread, so this handler can be raised from any
			// thread.
			RunOnUiThread(() =>
			{
				// These guards cover a screen whose list view, adapter or data list is not set up.
				if (DeviceDetectList == null) { return; }
                if (DeviceDetectList.Adapter == null) { return; }
                if (DetectedDeviceData == null) { return; }
				// Devices with ModelNo 130 are removed from the event's own list first; a report
				// that holds only those, or nothing, returns here and leaves the current list as
				// it was.
				if(args.DeviceInfo.Exists(device => device.ModelNo == 130)) {args.DeviceInfo.RemoveAll (device => device.ModelNo == 130); };
                if (args.DeviceInfo.Count <= 0) { return; }

				// The list is replaced with this event's devices, not appended to.
				DetectedDeviceData.Clear();

				foreach (CalvonexDeviceInfo info in args.DeviceInfo)
				{
					SDetectSmartSwitchDataItem item = SDetectSmartSwitchDataItem.Create(info);
					DetectedDeviceData.Add(item);
				}

                // While the instructions dialog is open, its counter shows the device count and
                // its second line the model name and user serial of the last device; three devices
                // give 3 and the third device's details.
                if(AddStepDialog != null && AddStepDialog.IsShowing)
                {
                    using(TextView deviceFoundLabelTextView = AddStepDialog.FindViewById<TextView>(Resource.Id.DeviceNoUserTextView1))
                    {
                        using (TextView deviceFoundTextView = AddStepDialog.FindViewById<TextView>(Resource.Id.DeviceNoUserTextView2))
                        {
                            deviceFoundLabelTextView.Text = DetectedDeviceData.Count.ToString();
                            deviceFoundTextView.Text = string.Format ("{0} ({1})", ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.UserSerialNo);                        }
                    }
                }

                // Once any device is listed, the spinner gives way to the list.
                if ((DetectedDeviceData != null) && (DetectedDeviceData.Count > 0))
				{
					ProgressLayout.Visibility = ViewStates.Gone;
					DetectedLayout.Visibility = ViewStates.Visible;
				}

				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData(DetectedDeviceData);
				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated();
				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged();

				// Clearing and adding become available now that there is something to act on, and
				// the options menu is rebuilt.
				ClearListButton.Enabled = true;
				AddDeviceButton.Enabled = true;
				InvalidateOptionsMenu();
			});
		}

		private void ClientOnAddDevice(bool reply, bool? status, string message)
		{
            // Returns when the list was cleared in the meantime, so Index - 1 is never read from
            // an empty list.
            if(DetectedDeviceData.Count <= 0) { return; }

            // A reply with status false records the gateway's message, a missing reply records a
            // fixed text, and status true or null records nothing.
            if (reply)
			{
				if ((status.HasValue) && (!status.Value))
				{
                    ErrorList.Add(string.Format("{0} ({1}): {2}", ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo, message));
				}
			}
			else
			{
                ErrorList.Add(string.Format("{0} ({1}): Unable to get a reply.", ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo));
			}
			
			// Add Other deviceInfo
			if (DetectedDeviceData.Count - Index > 0)
			{
				// While devices remain past Index, the next one is sent with the current switch
				// state and Index advances; an item without DeviceInfo ends the sequence here
				// without sending.
				if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null) { return; }

				var serial = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
				Common.Client.SendCommand(CalvonexCommands.AddDeviceCommand(serial.SerialNo,DetectNewDeviceSwitch.Checked));

				Index++;	
			}
			else
			{
				// Every device has answered: the loading dialog opened when the sequence began is
				// closed and a summary is shown.
				SDialogHandler.CancelLoadingCommandProgressDialog();

                ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

                // Any recorded failure turns the summary into an error list; OK then returns to
                // SHomeActivity with ClearTop and SingleTop, so an existing home screen is reused
                // and the screens above it are cleared.
                if (ErrorList.Count > 0)
				{
					dialog.SetTitle("ERROR");
                    string text = "The following device could not be added.\n";
                    for(int i = 0; i < ErrorList.Count; i++)
                    {
                        text += ErrorList[i] + "\n";
                    }
                    dialog.SetMessage(text);
					dialog.SetPositiveButton("OK",
					                         (o, eventArgs) =>
					                         {
						                         Finish();

						                         Intent intent = new Intent(this, typeof(SHomeActivity));
						                         intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
						                         StartActivity(intent);
					                         });
				}
				else
				{
					dialog.SetTitle("SUCCESS");
					dialog.SetMessage("Device Successfully Added");
					// On full success, OK asks the gateway to update with BBUpdateIDev;
					// ClientOnBbUpdatingIDev handles the reply and then returns home.
					dialog.SetPositiveButton("OK", (o, eventArgs) =>
					{
						Common.Client.SendCommand(CalvonexCommands.BBUpdateIDevCommand(), true, -1);
						Toast.MakeText(this, "Updating Gateway, this may take a while", ToastLength.Long).Show();
					});
				}

				dialog.SetCancelable(false);
				dialog.Show();
			}
		}

		private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				Toast.MakeText(this, args.Message, ToastLength.Short).Show();
			});
		}

		/// <summary>
		/// A timed-out request only shows a toast; detection state and dialogs are left as they
		/// are.
		/// </summary>
		private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
			});
		}

		/// <summary>
		/// Handles the BBUpdateIDev reply. Status false shows the gateway's message as an error,
		/// true shows it as success, null shows a fixed success text and no reply shows an error;
		/// in every case OK finishes and returns to SHomeActivity.
		/// </summary>
		private void ClientOnBbUpdatingIDev(bool reply, bool? status, string message)
		{
            ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

            if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						dialog.SetTitle("ERROR");
						dialog.SetMessage(message);
					}
					else
					{
						dialog.SetTitle("SUCCESS");
						dialog.SetMessage(message);
					}
				}
				else
				{
					dialog.SetTitle("SUCCESS");
					dialog.SetMessage("Update Success!");
				}
			}
			else
			{

				dialog.SetTitle("ERROR");
				dialog.SetMessage("Could not getting a reply from Gateway");
			}

			dialog.SetPositiveButton("OK", (o, eventArgs) =>
			{
				Finish();
	
				Intent intent = new Intent(this, typeof(SHomeActivity));
				intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
				StartActivity(intent);
			});
			dialog.SetCancelable(false);
			dialog.Show();
		}

		/// <summary>
		/// The loading dialog follows the client's start and stop events and is always shown or
		/// hidden on the UI thread.
		/// </summary>
		private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
		{
			RunOnUiThread(() => { SDialogHandler.ShowLoadingCommandProgressDialog(this); });
		}

		private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
		{
			RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
		}

		/// <summary>
		/// Handles the StopDetectSensor reply. Status false or a missing reply offers Retry, which
		/// resends the stop command, or Cancel, which leaves for SHomeActivity. Status true or null
		/// returns the screen to idle.
		/// </summary>
		private void ClientOnStopDetectingSensor(bool reply, bool? status, string message)
		{
            ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

            if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						dialog.SetTitle("ERROR");
						dialog.SetMessage(string.Format("{0}. Would you like to retry?", message));
						dialog.SetPositiveButton("Retry", (sender, args) => Common.Client.SendCommand(CalvonexCommands.StopDetectSensorCommand(false), true));
						dialog.SetNegativeButton("Cancel", (sender, args) =>
						{
							Finish();

							Intent intent = new Intent(this, typeof(SHomeActivity));
							intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							StartActivity(intent);
						});
						dialog.SetCancelable(false);
						dialog.Show();
					}
					else
					{
						isDetecting = false;

						// The label is derived from isDetecting, so clearing the flag first gives
						// START.
						StartDetectButton.Text = isDetecting ? "STOP" : "START";

						// Closes the instructions dialog whose OK button sent this stop request.
						if (AddStepDialog != null && AddStepDialog.IsShowing) { AddStepDialog.Dismiss(); }

						ProgressLayout.Visibility = ViewStates.Gone;
						// The list stays visible only when devices were found.
						if((DetectedDeviceData != null) && (DetectedDeviceData.Count > 0))
						{
							DetectedLayout.Visibility = ViewStates.Visible;
						}
						else
						{
							DetectedLayout.Visibility = ViewStates.Gone;
						}
						// The new-device switch is locked during detection and unlocked here, so
						// its value cannot change while the gateway is detecting.
						DetectNewDeviceSwitch.Enabled = true;
					}
				}
				else
				{
					// A null status takes the same path as success.
					isDetecting = false;
					StartDetectButton.Text = isDetecting ? "STOP" : "START";
					if (AddStepDialog != null && AddStepDialog.IsShowing) { AddStepDialog.Dismiss(); }

					ProgressLayout.Visibility = ViewStates.Gone;
					if((DetectedDeviceData != null) && (DetectedDeviceData.Count > 0))
					{
						DetectedLayout.Visibility = ViewStates.Visible;
					}
					else
					{
						DetectedLayout.Visibility = ViewStates.Gone;
					}
					DetectNewDeviceSwitch.Enabled = true;
				}
				
			}
			else
			{
				dialog.SetTitle("ERROR");
                dialog.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				dialog.SetPositiveButton("Retry", (sender, args) => Common.Client.SendCommand(CalvonexCommands.StopDetectSensorCommand(false), true));
				dialog.SetNegativeButton("Cancel", (sender, args) =>
				{
					Finish();
	
					Intent intent = new Intent(this, typeof(SHomeActivity));
					intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity(intent);
				});
				dialog.SetCancelable(false);
				dialog.Show();
			}
		}

		/// <summary>
		/// Handles the StartDetectSensor reply. Failures offer Retry, which resends with the
		/// switch's current value, or Cancel, which goes home; success or a null status enters the
		/// detecting state.
		/// </summary>
		private void ClientOnStartDetectingSensor(bool reply, bool? status, string message)
		{
            ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);
            
            if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						dialog.SetTitle("ERROR");
						dialog.SetMessage(string.Format("{0}. Would you like to retry?", message));
						dialog.SetPositiveButton("Retry", (sender, args) => Common.Client.SendCommand(CalvonexCommands.StartDetectSensorCommand(DetectNewDeviceSwitch.Checked), true));
						dialog.SetNegativeButton("Cancel", (sender, args) =>
						{
							Finish();

							Intent intent = new Intent(this, typeof(SHomeActivity));
							intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							StartActivity(intent);
						});
						dialog.SetCancelable(false);
						dialog.Show();	
					}
					else
					{
						isDetecting = true;
						// The label becomes STOP so the next tap sends the stop command.
						StartDetectButton.Text = isDetecting ? "STOP" : "START";

						// Devices left from an earlier run keep the list on screen with adding
						// enabled; an empty list shows the spinner and disables adding.
						if ((DetectedDeviceData != null) && (DetectedDeviceData.Count > 0))
						{
							ProgressLayout.Visibility = ViewStates.Gone;
							DetectedLayout.Visibility = ViewStates.Visible;
							AddDeviceButton.Enabled = true;
						}
						else
						{
							ProgressLayout.Visibility = ViewStates.Visible;
							DetectedLayout.Visibility = ViewStates.Gone;
							AddDeviceButton.Enabled = false;
						}
						
						// The switch stays locked until a stop reply arrives.
						DetectNewDeviceSwitch.Enabled = false;
						ShowAddStepDialog();
					}
				}
				else
				{
					// A null status takes the same path as success.
					isDetecting = true;
					StartDetectButton.Text = isDetecting ? "STOP" : "START";

					if ((DetectedDeviceData != null) && (DetectedDeviceData.Count > 0))
					{
						ProgressLayout.Visibility = ViewStates.Gone;
						DetectedLayout.Visibility = ViewStates.Visible;
						AddDeviceButton.Enabled = true;
					}
					else
					{
						ProgressLayout.Visibility = ViewStates.Visible;
						DetectedLayout.Visibility = ViewStates.Gone;
						AddDeviceButton.Enabled = false;
					}

					DetectNewDeviceSwitch.Enabled = false;
					ShowAddStepDialog();
				}
				

			}
			else
			{
				dialog.SetTitle("ERROR");
                dialog.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				dialog.SetPositiveButton("Retry", (sender, args) => Common.Client.SendCommand(CalvonexCommands.StartDetectSensorCommand(DetectNewDeviceSwitch.Checked), true));
				dialog.SetNegativeButton("Cancel", (sender, args) =>
				{
					Finish();
	
					Intent intent = new Intent(this, typeof(SHomeActivity));
					intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity(intent);
				});
				dialog.SetCancelable(false);
				dialog.Show();
			}
		}

		private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Replies are routed by command name, and names not listed are ignored. The switch
				// runs on the UI thread, so the handlers it calls can build dialogs directly.
				switch (args.Command)
				{
						case "BBUpdateIDev":

							ClientOnBbUpdatingIDev(args.Reply, args.Status, args.Message);

							break;

						case "StartDetectSensor":
							ClientOnStartDetectingSensor(args.Reply, args.Status, args.Message);

							break;
						case "StopDetectSensor":
							ClientOnStopDetectingSensor(args.Reply, args.Status, args.Message);

							break;
						
						case "AddDevice":
							ClientOnAddDevice(args.Reply, args.Status, args.Message);

							break;

						// The lowercase status command goes to the generic gateway error handler.
						case "status":
							ClientOnErrorStatus(args.Reply, args.Status, args.Message);

							break;
				
					case "EnterSetupMode":
							ClientOnEnterSetupMode(args.Reply, args.Status, args.Message, args.InSetupMode);

								break;

						case "MaxOutQueueReachedException":
								
								ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
								break;
				}
			});
		}

		private void ClientOnEIDevDetected(object sender, EIDevDetectedHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Starts the add sequence when the gateway raises this event, unless setup mode
				// already started it; any setup-mode dialog is dismissed first.
				if (isGatewayInSetupMode) { return; }

				if ((CurrentDialog != null) && (CurrentDialog.IsShowing))
				{
					CurrentDialog.Dismiss();
					CurrentDialog.Dispose();
					CurrentDialog = null;
				}

                // Nothing to add with an empty list, and only a first item of the detected type
                // that carries device info can start the sequence.
                if (DetectedDeviceData.Count <= 0) { return; }

                Index = 0;
                if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem)) { return; }
                if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null) { return; }

                var serial = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
                // The loading dialog stays up for the whole sequence and is closed in
                // ClientOnAddDevice after the last reply.
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
                Common.Client.SendCommand(CalvonexCommands.AddDeviceCommand(serial.SerialNo, DetectNewDeviceSwitch.Checked));
                // Index is 1 after the first send, so the first AddDevice reply reads item 0.
                Index++;
				// Marks setup mode so a repeated event does not restart the sequence.
				isGatewayInSetupMode = true;
			});
		}

		private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
			});
		}

		private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
		{
			RunOnUiThread(() =>
			{
				// Each connection milestone adds a dot to the shared connect dialog title, so
				// "Connecting to server ." becomes "Connecting to server ..".
				Common.Client.ConnectDialogText += ".";

				SDialogHandler.ChangeConnectDialogTitle(Common.Client.ConnectDialogText);
			});
		}

		private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
		{
			RunOnUiThread(() =>
			{
				Common.Client.ConnectDialogText += ".";

				SDialogHandler.ChangeConnectDialogTitle(Common.Client.ConnectDialogText);
				// Once gateway info arrives, the client logs in with the gateway's seed and the
				// current profile's stored user name and password.
				string userName = Common.UserDataHandler.CurrentProfile.UserName;
				string password = Common.UserDataHandler.CurrentProfile.Password;

				Common.Client.SendCommand(CalvonexCommands.LoginCommand(Common.GatewayInfo.Seed, userName, password));
			});
		}

		private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// A failed connection closes the loading, connect and generic loading dialogs so
				// none is left spinning.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}

		private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// The connect dialog closes first; the toast naming the server or the profile's IP
				// address appears only when the app was not just in the background, and if it
				// cannot be shown the same text goes to the log.
				SDialogHandler.CancelConnectDialog();
                try
                {
                    if (!((SApplication)Application).WasInBackground)
                    {
                        using (var toast = Toast.MakeText(this, string.Format ("Connected to {0}", Common.Client.IsUsingCloudServer ? "Calvonex Server" : Common.UserDataHandler.CurrentProfile.IPAddress), ToastLength.Short))
                        {
                        	toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this, string.Format ("Connected to {0}", Common.Client.IsUsingCloudServer ? "Calvonex Server" : Common.UserDataHandler.CurrentProfile.IPAddress), ELogType.Info);
                }

                // After a reconnect, the command interrupted by the disconnect is resent first, if
                // there is one, and the flag is cleared; both paths then request the device list.
                if (Common.Client.IsReconnecting)
                {
                    Common.Client.IsReconnecting = false;

                    if (!string.IsNullOrEmpty(Common.Client.LastDisconnectedCommand))
                    {
                        Common.Client.SendCommand(Common.Client.LastDisconnectedCommand);
                    }

                    Common.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
                }
                else
                {
                    Common.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
                }
			});
		}

		private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Login failure ends this screen: OK stops the connection if it is open,
				// FinishAffinity closes this task's activities and SStartActivity starts.
				SDialogHandler.CancelConnectDialog();

                ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);
                dialog.SetTitle("ERROR");
				dialog.SetMessage(args.Message);
				dialog.SetPositiveButton("OK", (o, eventArgs) =>
				{
					if (Common.Client.IsConnected())
					{
						Common.Client.StopConnect();
					}

					FinishAffinity();

					this.StartActivity(new Intent(this, typeof(SStartActivity)));
				});
				dialog.SetCancelable(false);
				dialog.Show();
			});
		}

		private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// A mismatch between active network and connection type, either WiFi with a remote
				// connection or mobile data with a local one, forces a reconnect. Otherwise an
				// open connection is restarted unless a relogin is in progress, and a closed one
				// is started whenever any network is active.
				if ((Common.Client.ActiveNetwork == ENetworkType.WiFi && Common.Client.ConnectionType == EGatewayConnectionType.Remote) ||
						(Common.Client.ActiveNetwork == ENetworkType.MobileData && Common.Client.ConnectionType == EGatewayConnectionType.Local))
				{
					Common.Client.StopConnect();
					// IsReconnecting tells ClientOnLoginSuccessful to resend the last interrupted
					// command.
					Common.Client.IsReconnecting = true;
					Common.Client.StartConnect();
				}
				else if (Common.Client.IsConnected())
				{
					if (Common.Client.LoginStatus != ELoginState.Relogin)
					{
						Common.Client.StopConnect();
						Common.Client.IsReconnecting = true;
						Common.Client.StartConnect();
					}
				}
				else if (Common.Client.ActiveNetwork != ENetworkType.None)
				{
					Common.Client.StartConnect();
				}
			});
		}

		private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// Losing the network closes the loading and connect dialogs and stops the client;
				// ClientOnNetworkAvailable starts it again.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
				Common.Client.StopConnect();
			});
		}

		private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
		{
			RunOnUiThread(() =>
			{
				// The cloud host is shown as "server" and any other host by its name or address;
				// the text is stored on the client so later milestones can append dots to it.
				if (args.HostNameOrAddress.Contains("cloud-gateway.example"))
				{
					Common.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
					SDialogHandler.ShowConnectDialog(this, Common.Client.ConnectDialogText, true);
				}
				else
				{
					Common.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
					SDialogHandler.ShowConnectDialog(this, Common.Client.ConnectDialogText, true);
				}
			});
		}

		private void ClientOnEnterSetupMode(bool reply, bool? status, string message, bool inSetupMode)
		{
			// Handles the EnterSetupMode reply requested by AddDeviceButtonOnClick. Any previous
			// setup dialog is closed first. A failed status or a missing reply shows an error and
			// stops; otherwise inSetupMode decides between starting the add sequence and asking
			// the user to press the gateway button.
			if ((CurrentDialog != null) && (CurrentDialog.IsShowing))
			{
				CurrentDialog.Dismiss();
				CurrentDialog.Dispose();
				CurrentDialog = null;
			}

			ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

            if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						dialog.SetTitle("ERROR");
						dialog.SetMessage(message);
						dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
						dialog.SetCancelable(false);
						CurrentDialog = dialog.Create();
						CurrentDialog.Show();
						return;
					}

				}
			}
			else
			{
				dialog.SetTitle("ERROR");
				dialog.SetMessage("Could not getting a reply from Gateway");
				dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
				CurrentDialog = dialog.Create();
				CurrentDialog.Show();
				return;
			}

			if (inSetupMode)
			{
				// Same start as ClientOnEIDevDetected: the first device is sent, Index becomes 1
				// and the loading dialog stays up until the last reply.
				isGatewayInSetupMode = true;

                if (DetectedDeviceData.Count <= 0) { return; }

                Index = 0;
                if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem)) { return; }
                if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null) { return; }

                var serial = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
                Common.Client.SendCommand(CalvonexCommands.AddDeviceCommand(serial.SerialNo, DetectNewDeviceSwitch.Checked));
                Index++;
			}
			else
			{
				// The gateway is not in setup mode yet. This dialog stays open until Cancel, which
				// asks the gateway to leave setup mode, or until a later setup reply or
				// EIDevDetected event dismisses it.
				dialog.SetTitle("INFORMATION");
				dialog.SetMessage("Please press the button on the gateway");
				dialog.SetNegativeButton("Cancel", (sender, args) => Common.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(false), true));
				dialog.SetCancelable(false);
				CurrentDialog = dialog.Create();
				CurrentDialog.Show();
			}
		}

		private void ClientOnErrorStatus(bool reply, bool? status, string message)
		{
			// Shows an error dialog for the status command. Title and message are filled only for
			// status false or a missing reply, while the dialog with its single OK button is shown
			// in every case.
			ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
						dialog.SetTitle("ERROR FROM GATEWAY");
						dialog.SetMessage(message);
                    }
                }
            }
            else
            {
				dialog.SetTitle("ERROR FROM GATEWAY");
				dialog.SetMessage("Could not getting a reply from Gateway.");
            }

            dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
			dialog.SetCancelable(false);
			dialog.Show();
		}

		private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
		{
			// Follows the same pattern as ClientOnErrorStatus, for the queue-limit reply.
			ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);

			if (reply)
			{
				if (status.HasValue)
				{
					if (!status.Value)
					{
						dialog.SetTitle("ERROR");
						dialog.SetMessage(message);
					}

				}
			}
			else
			{
				dialog.SetTitle("ERROR");
				dialog.SetMessage("Could not getting a reply from Gateway.");
			}

			dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
			dialog.SetCancelable(false);
			dialog.Show();
		}

		private void ResetCommunicationSettingsButtonOnClick(object sender, EventArgs eventArgs)
		{
			// Shows only the sensor reset instructions; no command is sent.
			var button = sender as Button;
			// Senders that are not buttons, and clicks that AndroidModalHandler.HasMultiClick
			// flags, are ignored.
			if (button == null || AndroidModalHandler.HasMultiClick(button)) { return; }

            ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);
			dialog.SetTitle("Information");
			dialog.SetMessage(string.Format("Follow the following steps to reset the communication settings of a wireless sensors (WS01, WS03, WS04, WS05)\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}",
			                             "1. Open the cover.",
			                             "2. Remove one of the battery.",
			                             "3. Press and hold the tamper switch.",
			                             "4. Insert back the battery",
			                             "5. After you hear 2 beeps, quickly press the tamper switch 8 times. You must do this within 3 seconds.",
			                             "6. You will hear 5 beeps if the sensor is reset successfully."
			                            ));

			dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
			dialog.SetCancelable(false);
			dialog.Show();
		}

		private void AddDeviceButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || AndroidModalHandler.HasMultiClick(sender)) { return; }

			// Adding starts by stopping detection and then asking for setup mode; the replies
			// arrive in ClientOnStopDetectingSensor and ClientOnEnterSetupMode, and the latter
			// starts sending devices.
			Common.Client.SendCommand(CalvonexCommands.StopDetectSensorCommand(false));
            Common.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false));
		}

		private void ClearListButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || AndroidModalHandler.HasMultiClick(button)) { return; }

            ContextThemeWrapper ctw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
			AlertDialog.Builder dialog = new AlertDialog.Builder(ctw);
			dialog.SetTitle("Confirmation");
			dialog.SetMessage("Are you sure you want to clear the list?");
			dialog.SetPositiveButton("YES",
			                         (sender1, args) =>
			                         {
				                         // YES empties this screen's list and
				                         // Common.SmartDataHandler.DeviceInfoList, pushes the
				                         // empty list to the adapter, disables the captured outer
				                         // sender (the Clear button) and hides the list; the Add
				                         // button is left as it is.
				                         DetectedDeviceData.Clear();
				                         Common.SmartDataHandler.DeviceInfoList.Clear();
				                         if (DeviceDetectList.Adapter == null) { return; }

				                         ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData(DetectedDeviceData);
				                         ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated();
				                         ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged();
				                         
				                         ((Button)sender).Enabled = false;
				                         InvalidateOptionsMenu();
				                         DetectedLayout.Visibility = ViewStates.Gone;
			                         });
			dialog.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null);
			dialog.SetCancelable(false);
			dialog.Show();
		}

		private void StartDetectButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || AndroidModalHandler.HasMultiClick(button)) { return; }

			// While connected, a tap toggles detection, choosing start or stop from isDetecting;
			// only the gateway's reply changes that state. When not connected, a connection is
			// started and no detect command is sent.
			if (Common.Client.IsConnected())
			{
				if (!isDetecting)
				{
					// The start command carries the new-device switch value at the moment of the
					// tap.
					RunOnUiThread(() => Common.Client.SendCommand(CalvonexCommands.StartDetectSensorCommand(DetectNewDeviceSwitch.Checked), true, 10000));
					return;
				}
				
				RunOnUiThread(() => Common.Client.SendCommand(CalvonexCommands.StopDetectSensorCommand(false), true, 10000));
				return;
			}
			else
			{
				if (Common.Client.IsConnected())
				{
					Common.Client.StopConnect();
					Common.Client.IsReconnecting = true;
				}

				Common.Client.StartConnect();
			}
		}
	}
}
