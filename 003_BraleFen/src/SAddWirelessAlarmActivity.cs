/*
 * Runs the screen that has a gateway detect wireless alarm interfaces, lists them, and adds the
 * chosen ones, with a side path for reading one device's communication settings. Button clicks
 * send commands through the shared global client. Gateway replies arrive as BBReply events, which
 * are routed by command name to handlers that switch the layouts, buttons and dialogs on the UI
 * thread. Detected devices arrive as DeviceDetected batches and build up in DetectedDeviceData,
 * which backs the list adapter. Adding is a chain: once the gateway is in setup mode, one
 * AddDevice command is sent per listed device, each reply triggers the next through Index, and
 * failures collect in ErrorList for a final summary. Client events and the connectivity receiver
 * are attached in OnStart and detached in OnStop and OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Xamarin;
using ProgressBar = Android.Widget.ProgressBar;
using TextView = Android.Widget.TextView;
using Environment = Android.OS.Environment;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Object = Java.Lang.Object;

namespace BraleFen
{
	/// <summary>
	/// NoHistory keeps this activity out of the back stack once the user leaves it, and the screen
	/// is locked to portrait.
	/// </summary>
	[Activity(Label = "Add Wireless Alarm", Icon = "@drawable/icon", Theme = "@style/Theme.Senzostyle", ScreenOrientation = ScreenOrientation.Portrait, NoHistory = true)]
	public class SAddWirelessAlarmActivity : SActivity, INetworkEvents, IWidgetEvents, IEvents
	{
		#region Native Widgets

		/// <summary>
		/// Each widget property calls FindViewById on every read instead of caching the view, so
		/// the properties only work after SetContentView in OnCreate, and each read searches the
		/// view tree again.
		/// </summary>
		public Button StartDetectButton
		{
			get
			{
				return FindViewById<Button>(Resource.Id.DetectSmartSwitchActivity_StartDetectButton);
			}
		}

		public Button ClearListButton
		{
			get
			{
				return FindViewById<Button>(Resource.Id.DetectSmartSwitchActivity_ClearListButton);
			}
		}

		public Button RetrieveCommunicationSettingsButton
		{
			get
			{
				return FindViewById<Button>(Resource.Id.DetectSmartSwitchActivity_RetrieveCommunicationSettingsButton);
			}
		}

		/// <summary>
		/// Its Checked value is sent with every start-detect and add-device command. It is disabled
		/// while detection is running and enabled again when detection stops.
		/// </summary>
		public global::Android.Widget.Switch DetectNewDeviceSwitch
		{
			get
			{
				return FindViewById<global::Android.Widget.Switch>(Resource.Id.DetectSmartSwitchActivity_DetectNewDevicesSwitch);
			}
		}

		/// <summary>
		/// Gets the detected layout, that will be shown, if any device has been detected.
		/// </summary>
		/// <value>The detected layout.</value>
		public LinearLayout DetectedLayout
		{
			get
			{
				return FindViewById<LinearLayout>(Resource.Id.DetectSmartSwitchActivity_DetectedLayout);
			}
		}

		/// <summary>
		/// Its adapter is created once in OnStart over the DetectedDeviceData list, and later
		/// refreshes go through UpdateData on that adapter.
		/// </summary>
		public ListView DeviceDetectList 
		{
			get
			{
				return FindViewById<ListView>(Resource.Id.DetectSmartSwitchActivity_DetectedDeviceList);
			}
		}

		/// <summary>
		/// Disabled in OnCreate. It is enabled only by a detect start or stop reply that finds at
		/// least one listed device.
		/// </summary>
		public Button AddDeviceButton
		{
			get
			{
				return FindViewById<Button>(Resource.Id.DetectSmartSwitchActivity_AddDevicesButton);
			}
		}

		/// <summary>
		/// Gets the progress layout, that will be shown while detecting with no device detected yet.
		/// </summary>
		/// <value>The progress layout.</value>
		public RelativeLayout ProgressLayout
		{
			get
			{
				return FindViewById<RelativeLayout>(Resource.Id.DetectSmartSwitchActivity_ProgressLayout);
			}
		}

		/// <summary>
		/// OnCreate tints this indeterminate spinner by multiplying its drawable with an opaque
		/// light blue.
		/// </summary>
		public ProgressBar DetectProgressBar
		{
			get
			{
				return FindViewById<ProgressBar>(Resource.Id.DetectSmartSwitchActivity_ProgressBar);
			}
		} 

		#endregion

		#region Property Declaration

		/// <summary>
		/// Gets the alert dialog
		/// </summary>
		/// <value>The alert dialog.</value>
		public AlertDialog AlertDialog { get; private set; }

		/// <summary>
		/// Holds the steps dialog shown while detection runs. DeviceDetected writes the running
		/// count and the latest device into its views while it is showing, and a stop-detect reply
		/// dismisses it.
		/// </summary>
		protected AlertDialog AddStepDialog { get; set; }

		/// <summary>
		/// Built lazily to show retrieved settings. While it is visible, both DeviceDetected and
		/// EnterSetupMode replies return without doing anything.
		/// </summary>
		public SCommSettingDialog CommSettingDialog { get; private set; }

		/// <summary>
		/// Gets the device layouts that are detected. This will mapped 
		/// the data to be used in the ListView.
		/// </summary>
		/// <value>The detected device data.</value>
		public List<IAdvancedListComponent> DetectedDeviceData { get; private set; }

		/// <summary>
		/// Set to true only when the gateway confirms that detection started, and set to false when
		/// it confirms a stop. It decides whether DeviceDetected batches are listed and whether the
		/// Start button sends a start or a stop.
		/// </summary>
		private bool isDetecting;
		/// <summary>
		/// Set to true by the Retrieve click and set to false by the Close button or by the first
		/// matching device batch. It picks the start or stop command on retries and decides whether
		/// a good retrieve reply opens or closes the dialog.
		/// </summary>
		private bool isRetrievingComm;
		/// <summary>
		/// Set by EIDevDetected when it starts the add chain, and by an EnterSetupMode reply that
		/// reports setup mode. While it is true, EIDevDetected returns at once.
		/// </summary>
		private bool isGatewayInSetupMode;

		/// <summary>
		/// Gets one "ModelName (UserSerialNo): message" line for each failed or unanswered
		/// AddDevice reply. All lines are printed in the final summary once the chain passes the
		/// last device.
		/// </summary>
		private List<string> ErrorList { get; set; }

		/// <summary>
		/// Tracks the most recent setup-mode or error dialog. Any earlier one that is still showing
		/// is dismissed and disposed first, so only one is tracked at a time.
		/// </summary>
		private AlertDialog CurrentDialog { get; set; }

		private IMenu MainMenu { get; set; }

		/// <summary>
		/// Broadcast receiver for connectivity changes. ReRegisterReceiver registers it, OnStop and
		/// OnDestroy unregister it, and OnDestroy disposes it.
		/// </summary>
		private NetworkStateReceiver networkStateReceiver;

		/// <summary>
		/// Position of the next device to add. After the command for item k is sent it becomes k+1,
		/// so an AddDevice reply names its device with Index - 1. With three devices: item 0 is
		/// sent and Index is 1; reply 0 sends item 1 and Index is 2; reply 1 sends item 2 and Index
		/// is 3; reply 2 finds 3 - 3 = 0 left and shows the summary.
		/// </summary>
		private int Index { get; set; }

		#endregion

		#region Activity Cycle

		protected override void OnCreate(Bundle savedInstanceState)
		{
			// The base call comes first, outside the try. Any failure after it opens the fail-safe
			// dialog instead of crashing the activity.
			base.OnCreate(savedInstanceState);

			try
			{
				ActionBar.SetDisplayHomeAsUpEnabled(true);
				ActionBar.SetDisplayShowHomeEnabled(true);
				// Must come before any widget property is read, because every such property looks
				// up its view in this layout.
				SetContentView(Resource.Layout.DetectSmartSwitchLayout);

				// Both lists are created here and never replaced, and the later handlers assume
				// they are not null. The adapter made in OnStart holds this same
				// DetectedDeviceData instance.
				DetectedDeviceData = new List<IAdvancedListComponent>();
				ErrorList = new List<string>();

				this.DetectProgressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);
				// Clear and Add stay disabled until detection produces devices.
				this.ClearListButton.Enabled = false;
				this.AddDeviceButton.Enabled = false;

				this.isDetecting = false;
				this.isRetrievingComm = false;
				this.isGatewayInSetupMode = false;

				// On a fresh instance the field is null, so a receiver is built with the
				// application context. Otherwise the existing receiver is reinitialised with this
				// activity.
				if(this.networkStateReceiver == null)
				{
					this.networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
				}
				else
				{
					NetworkStateReceiver.Initialize(this);
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}

		protected override void OnStart()
		{
			// Event wiring happens on every start so that it matches the removal done in OnStop.
			base.OnStart();

			try
			{
				// Unregisters first and then registers, so a repeated start never leaves the
				// receiver registered twice.
				this.ReRegisterReceiver();
				this.ReRegisterEvents();

				DeviceDetectList.ChoiceMode = ChoiceMode.Multiple;
				DeviceDetectList.Selected = true;
				// The adapter is only created when none exists. A restart keeps the same adapter
				// and its data.
				if (DeviceDetectList.Adapter == null)
				{
					DeviceDetectList.Adapter = new SDetectedDeviceListAdapter(this, DetectedDeviceData);
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}

		protected override void OnStop()
		{
			// After this point a stopped screen no longer reacts to client events or button
			// clicks, until OnStart attaches them again.
			base.OnStop();

			try
			{
				this.RemoveWidgetEvents();
				this.RemoveNetworkEvents();

				// Android throws when a receiver that is not registered is unregistered. The empty
				// catch swallows that so the outer cleanup and the fail-safe path are not
				// disturbed.
				try
				{
					this.UnregisterReceiver(this.networkStateReceiver);
					Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}
				catch
				{
					;
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}

		protected override void OnDestroy()
		{
			try
			{
				// Repeats the OnStop removal. Removing a handler that is no longer attached has no
				// effect in C#, and a second unregister failure is swallowed.
				this.RemoveWidgetEvents();
				this.RemoveNetworkEvents();

				try
				{
					this.UnregisterReceiver(this.networkStateReceiver);
					Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				}
				catch
				{
					;
				}

				if (this.MainMenu != null)
				{
					this.MainMenu.Dispose();
					this.MainMenu = null;
				}

				// Each held dialog is dismissed only if it is showing, then disposed and set to
				// null, so later code sees a clean null state.
				if (this.AlertDialog != null)
				{
					if (this.AlertDialog.IsShowing)
					{
						this.AlertDialog.Dismiss();
					}

					this.AlertDialog.Dispose();
					this.AlertDialog = null;
				}

				if (this.AddStepDialog != null)
				{
					if (this.AddStepDialog.IsShowing)
					{
						this.AddStepDialog.Dismiss();
					}

					this.AddStepDialog.Dispose();
					this.AddStepDialog = null;
				}

				if (this.CommSettingDialog != null)
				{
					// The settings dialog is a fragment-style dialog, so it checks both
					// ShowsDialog and whether its inner Dialog is showing before calling Dismiss.
					if (this.CommSettingDialog.ShowsDialog || (this.CommSettingDialog.Dialog != null && this.CommSettingDialog.Dialog.IsShowing))
					{
						this.CommSettingDialog.Dismiss();
					}

					this.CommSettingDialog.Dispose();
					this.CommSettingDialog = null;
				}

				if (this.CurrentDialog != null)
				{
					if (this.CurrentDialog.IsShowing)
					{
						this.CurrentDialog.Dismiss();
					}

					this.CurrentDialog.Dispose();
					this.CurrentDialog = null;
				}

				if (this.networkStateReceiver != null)
				{
					this.networkStateReceiver.Dispose();
					this.networkStateReceiver = null;
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
			finally
			{
				// The finally block runs base.OnDestroy even when cleanup throws, which Android
				// requires of every OnDestroy override.
				base.OnDestroy();
			}

		}

		protected override void OnApplicationBackgrounded(bool wasInBackground)
		{
			base.OnApplicationBackgrounded(wasInBackground);

			// Only after a return from the background are the network handlers removed and then
			// added again, so each is attached exactly once, and the receiver is registered again.
			// Widget handlers are left alone.
			if (wasInBackground)
			{
				this.RemoveNetworkEvents();
				this.AddNetworkEvents();
				this.ReRegisterReceiver();
			}
		}

		#endregion

		#region Event Declarations

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			try
			{
				// Handles the action-bar Up button. Other menu items go to the base class.
				if (item.ItemId == global::Android.Resource.Id.Home)
				{
					// With no listed devices there is nothing to lose, so it detaches the network
					// handlers and finishes at once.
					if (this.DetectedDeviceData.Count <= 0)
					{
						this.RemoveNetworkEvents();
						this.Finish();

						return base.OnOptionsItemSelected(item);
					}

					// Otherwise it asks for confirmation first. YES clears the list, detaches the
					// network handlers and finishes, and NO leaves everything as it was.
					var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
					var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
					alertDialogBuilder.SetTitle("Confirmation");
					alertDialogBuilder.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");
					alertDialogBuilder.SetPositiveButton("YES", (sender, args) =>
					{
						this.DetectedDeviceData.Clear();
						this.RemoveNetworkEvents();
						this.Finish();
					});

					alertDialogBuilder.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>) null);
					alertDialogBuilder.SetCancelable(false);
					alertDialogBuilder.Show();

					// Returns false because the Up press has not left the screen yet; leaving is
					// done by the dialog.
					return false;
				}
				return base.OnOptionsItemSelected(item);
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
				return false;
			}
		}

		public override void OnBackPressed()
		{
			try
			{
				// Uses the same confirmation rule as the Up button. An empty list falls through to
				// the default back behaviour.
				if (this.DetectedDeviceData.Count > 0)
				{
					var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
					var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
					alertDialogBuilder.SetTitle("Confirmation");
					alertDialogBuilder.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");
					alertDialogBuilder.SetPositiveButton("YES", (sender, args) =>
					{
						this.DetectedDeviceData.Clear();
						this.RemoveNetworkEvents();
						this.Finish();
					});

					alertDialogBuilder.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>) null);
					alertDialogBuilder.SetCancelable(false);
					alertDialogBuilder.Show();

					return;
				}

				base.OnBackPressed();
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this, ex);
			}
		}

		private void ShowAddStepDialog()
		{
			// Returns early if the steps dialog is already up, so repeated start replies do not
			// stack copies.
			if (AddStepDialog != null && AddStepDialog.IsShowing)
			{
				return;
			}

			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialog = new AlertDialog.Builder(contextThemeWrapper);

			// The using blocks release only the managed wrappers once the text is set. The Java
			// views stay inside the dialog, where DeviceDetected later finds them again by id.
			using (var view = LayoutInflater.Inflate(Resource.Layout.DetectSmartSwitchSteps, null))
			{
				using (var titleTextView = view.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_TitleTextView))
				using (var messageTextView = view.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_MessageTextView))
				using (var detectedButton = view.FindViewById<Button>(Resource.Id.DetectSmartSwitchSteps_DetectedButton))
				using (var countTextView = view.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_DetectedCountTextView))
				using (var detectedTextView = view.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_DetectedTextView))
				{
					titleTextView.Text = "Steps to detect Wireless Alarm Interface";
					messageTextView.Text =
						"1) Wireless Alarm Interface will beep for 1 minute.\n2) Press and hold the Program Button beside Wireless Alarm Interface.\n3) After a beep sound release the button.4) The detected Wireless Alarm Interface's serial number will be shown below. To proceed, simply tap the 'OK' button tap the 'Add device' button.";
					// The count starts at zero and the latest-device line starts empty.
					// DeviceDetected fills both as batches arrive.
					countTextView.Text = 0.ToString();
					detectedTextView.Text = string.Empty;

					detectedButton.Text = "OK";
					// OK only sends the stop-detect command with a 15000 timeout. The dialog is
					// dismissed when the stop reply arrives, not by this click.
					detectedButton.Click += (sender, args) =>
					{
						CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectAlarmInterfaceCommand(), true, 15000);
					};

					alertDialog.SetView(view);
				}
			}

			// Not cancelable, so back and outside taps cannot close it. The way out is the
			// stop-detect reply.
			alertDialog.SetCancelable(false);
			AddStepDialog = alertDialog.Create();
			AddStepDialog.Show();
		}

		private void OpenRetrieveCommunicationDialog()
		{
			// Builds a title row with the title text and a spinner. The title has weight 1, which
			// pushes the spinner to the right edge.
			var alertDialog = new AlertDialog.Builder(this);
			var container = new LinearLayout(this) { Orientation = Orientation.Horizontal };
			container.SetGravity(GravityFlags.CenterVertical);
			container.SetPadding(10, 0, 10, 0);
			var titleTextView = new TextView(this)
			{
				Text = "Retrieve Communication Settings",
				Gravity = GravityFlags.CenterVertical,
				TextSize = 20f
			};

			titleTextView.SetTextColor(Color.Rgb(64, 191, 255));

			var progressBar = new ProgressBar(this)
			{
				Indeterminate = true
			};

			container.AddView(titleTextView, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1f));
			container.AddView(progressBar);

			alertDialog.SetCustomTitle(container);
			// SetCustomTitle above takes precedence over this plain title.
			alertDialog.SetTitle("Retrieve Communication Settings");
			var message = string.Format("{0}\n\n{1}\n\n{2}", "Please perform one of the following.",
				"1.Power off the device. Wait until the lights on the device is off.\n2.Press and hold the button in the device.\n3. Power on the device.\n4. Hold the button until the device beeps 4 times.",
				"If you perform the above correctly, the communication settings will be shown below.\nNOTE: When the current page is being shown, the switch and sensor status may not be updated.");
			alertDialog.SetMessage(message);
			alertDialog.SetNegativeButton("Close", (sender, args) =>
			{
				// The flag is cleared before the conditional, so Close always sends the stop
				// command. Its successful reply goes through ClientOnRetrieveCommunication to
				// CloseRetrieveCommunicationDialog.
				this.isRetrievingComm = false;
				CalvonexGlobalComponents.Client.SendCommand(isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand() : CalvonexCommands.StopRetrieveCommCommand(), false, 15000);

			});
			alertDialog.SetCancelable(false);

			// Kept in the AlertDialog property so that DeviceDetected and
			// CloseRetrieveCommunicationDialog can dismiss it. Each call builds a new dialog and
			// overwrites the reference.
			AlertDialog = alertDialog.Create();
			AlertDialog.Show();
		}

		private void CloseRetrieveCommunicationDialog()
		{
			// The shared device list is cleared even when no dialog is showing, so the next
			// detection batch holds only devices reported after this call.
			CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();

			if (AlertDialog == null || !AlertDialog.IsShowing)
			{
				return;
			}

			AlertDialog.Dismiss();
		}

		/// <summary>
		/// Shows the retrieved settings in an SCommSettingDialog, created the first time and
		/// updated afterwards; a failed update falls back to a new dialog.
		/// </summary>
		private void ShowRetrievedCommunicationDevice(CalvonexDeviceInfo retrievedDevice)
		{
			if (this.CommSettingDialog == null)
			{
				// Takes the current isRetrievingComm value. DeviceDetected sets that flag to false
				// just before calling here.
				this.CommSettingDialog = new SCommSettingDialog(retrievedDevice, this.isRetrievingComm);
			}

			else
			{
				try
				{
					this.CommSettingDialog.UpdateDeviceInfo(retrievedDevice);
				}
				catch
				{
					// If updating the existing dialog throws, its dialog and fragment are
					// dismissed and disposed, and a new one is built from the same device.
					if (CommSettingDialog != null && CommSettingDialog.Dialog != null)
					{
						if (this.CommSettingDialog.Dialog.IsShowing)
						{
							this.CommSettingDialog.Dismiss();
						}

						this.CommSettingDialog.Dialog.Dispose();
						this.CommSettingDialog.Dispose();
						this.CommSettingDialog = null;
					}
					this.CommSettingDialog = new SCommSettingDialog(retrievedDevice, this.isRetrievingComm);
				}
			}

			// Shown on every call, with an empty fragment tag.
			this.CommSettingDialog.Show(this.FragmentManager, "");
		}

		public void ReRegisterReceiver()
		{
			// Unregistering first keeps the receiver from being registered twice. When it was not
			// registered, Android throws and the empty catch ignores it.
			try
			{
				this.UnregisterReceiver(this.networkStateReceiver);
				Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
			}
			catch
			{
				;
			}
			finally
			{
				Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
				this.RegisterReceiver(this.networkStateReceiver, new IntentFilter(global::Android.Net.ConnectivityManager.ConnectivityAction));
			}
		}

		public void ReRegisterEvents()
		{
			// Removes everything before adding, so calling this more than once still leaves
			// exactly one subscription for each handler.
			this.RemoveNetworkEvents();
			this.RemoveWidgetEvents();

			this.AddNetworkEvents();
			this.AddWidgetEvents();
		}

		/// <summary>
		/// Must list the same events as AddNetworkEvents. A handler left attached to the global
		/// client keeps running for this activity after it stops.
		/// </summary>
		public void RemoveNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.DeviceDetected		-= this.ClientOnDeviceDetected;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut		-= this.ClientOnDeviceTimedOut;
			CalvonexGlobalComponents.Client.EventManager.LogToast				-= this.ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= this.ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= this.ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected			-= this.ClientOnEIDevDetected;
			CalvonexGlobalComponents.Client.EventManager.BBReply				-= this.ClientOnBbReply;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess		-= this.ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed		-= this.ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo	-= this.ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo	-= this.ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful		-= this.ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed			-= this.ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable		-= this.ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable	-= this.ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectDialog			-= this.ClientOnConnectDialog;
		}

		/// <summary>
		/// Attaches all 16 client event handlers. Calling this twice without a removal in between
		/// would make each handler run twice, which is why callers remove first.
		/// </summary>
		public void AddNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.DeviceDetected		+= this.ClientOnDeviceDetected;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut		+= this.ClientOnDeviceTimedOut;
			CalvonexGlobalComponents.Client.EventManager.LogToast				+= this.ClientOnLogToast;
			CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += this.ClientOnStartCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += this.ClientOnStopCommandProgressDialog;
			CalvonexGlobalComponents.Client.EventManager.EIDevDetected			+= this.ClientOnEIDevDetected;
			CalvonexGlobalComponents.Client.EventManager.BBReply				+= this.ClientOnBbReply;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess		+= this.ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed		+= this.ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo	+= this.ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo	+= this.ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful		+= this.ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed			+= this.ClientOnLoginFailed;
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable		+= this.ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable	+= this.ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectDialog			+= this.ClientOnConnectDialog;
		}

		public void RemoveWidgetEvents()
		{
			// Each button property looks the view up again, so these calls need the content view
			// to be set.
			this.StartDetectButton.Click							-= this.StartDetectButtonOnClick;
			this.ClearListButton.Click								-= this.ClearListButtonOnClick;
			this.AddDeviceButton.Click								-= this.AddDeviceButtonOnClick;
			this.RetrieveCommunicationSettingsButton.Click			-= this.RetrieveCommunicationSettingsButtonOnClick;
		}
		
		public void AddWidgetEvents()
		{
			this.StartDetectButton.Click							+= this.StartDetectButtonOnClick;
			this.ClearListButton.Click								+= this.ClearListButtonOnClick;
			this.AddDeviceButton.Click								+= this.AddDeviceButtonOnClick;
			this.RetrieveCommunicationSettingsButton.Click			+= this.RetrieveCommunicationSettingsButtonOnClick;
		}

		#endregion

		#region Event Handlers

		#region Click Events

		/// <summary>
		/// The library sends its whole DeviceInfoList, but this screen empties that list after each
		/// event (CloseRetrieveCommunicationDialog), so an event holds only the devices reported
		/// since then. New devices are appended; devices already listed are skipped.
		/// </summary>
		private void ClientOnDeviceDetected(object sender, DeviceDetectedHandlerArgs args)
		{
			// Everything runs on the UI thread, because the handler touches views, dialogs and the
			// list adapter.
			this.RunOnUiThread(() =>
			{
				// While the settings dialog is on screen, new batches are ignored entirely.
				if (this.CommSettingDialog != null)
				{
					if (this.CommSettingDialog.IsVisible ||
					    (this.CommSettingDialog.Dialog != null && this.CommSettingDialog.Dialog.IsShowing))
					{
						return;
					}
				}

				if (this.DeviceDetectList == null)
				{
					return;
				}

				if (this.DeviceDetectList.Adapter == null)
				{
					return;
				}

				if (this.DetectedDeviceData == null)
				{
					return;
				}

				// An empty batch changes nothing.
				if (args.DeviceInfo.Count <= 0)
				{
					return;
				}

				// The whole batch is dropped if any entry matches neither alarm interface model,
				// checking both its ModelNo and the model derived from its serial number. For
				// example, a batch with one alarm interface and one device of another model adds
				// nothing.
				if (
					args.DeviceInfo.Exists(
						info =>
							info.ModelNo != (int) CalvonexDeviceModel.CalvonexAlarmInterface &&
							info.ModelNo != (int) CalvonexDeviceModel.CalvonexWirelessAlarmInterface &&
							CalvonexDevice.GetModelFromSerialNo(info.SerialNo) !=
							(int) CalvonexDeviceModel.CalvonexAlarmInterface &&
							CalvonexDevice.GetModelFromSerialNo(info.SerialNo) !=
							(int) CalvonexDeviceModel.CalvonexWirelessAlarmInterface))
				{
					return;
				}

				// In retrieve mode the batch is not listed. The retrieve dialog closes, a stop is
				// sent, the flag is cleared, and the last entry is shown; with three entries that
				// is index 2.
				if (this.isRetrievingComm)
				{
					if (this.AlertDialog != null && this.AlertDialog.IsShowing)
					{
						this.AlertDialog.Dismiss();
					}
					CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopRetrieveCommCommand(), true, 15000);
					isRetrievingComm = false;
					ShowRetrievedCommunicationDevice(args.DeviceInfo[args.DeviceInfo.Count - 1 ]);
					return;
				}

				// Batches that arrive while neither retrieving nor detecting fall through and are
				// ignored.
				if (this.isDetecting)
				{
					foreach (CalvonexDeviceInfo info in args.DeviceInfo)
					{
						// Skips entries whose serial is already listed. For example, with A and B
						// listed, a batch of A, B and C adds only C.
						if (DetectedDeviceData.Exists(d => IsSameDevice(d, info)))
						{
							continue;
						}
						var item = SDetectSmartSwitchDataItem.Create(info);
						DetectedDeviceData.Add(item);
					}

					// The list cannot be empty here, because each batch entry was either already
					// present or has just been added, so Last() always has an element to label as
					// "ModelName (UserSerialNo)".
					if (this.AddStepDialog != null && this.AddStepDialog.IsShowing)
					{
						using (var countTextView = this.AddStepDialog.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_DetectedCountTextView))
						using (var detectedTextView = this.AddStepDialog.FindViewById<TextView>(Resource.Id.DetectSmartSwitchSteps_DetectedTextView))
						{
							countTextView.Text = DetectedDeviceData.Count.ToString();
							detectedTextView.Text = string.Format("{0} ({1})", ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.UserSerialNo);
						}
					}
					// Clears the shared device list so the next batch holds only newer devices; no
					// retrieve dialog is open during detection.
					CloseRetrieveCommunicationDialog();

					this.ProgressLayout.Visibility = ViewStates.Gone;
					this.DetectedLayout.Visibility = ViewStates.Visible;

					// Gives the same list instance back to the adapter, then invalidates it and
					// notifies it so the ListView redraws.
					var adapter = (SDetectedDeviceListAdapter) this.DeviceDetectList.Adapter;
					adapter.UpdateData(this.DetectedDeviceData);

					((SDetectedDeviceListAdapter) this.DeviceDetectList.Adapter).NotifyDataSetInvalidated();
					((SDetectedDeviceListAdapter) this.DeviceDetectList.Adapter).NotifyDataSetChanged();

					// Clear becomes usable, but Add stays as it was until a start or stop reply
					// enables it.
					this.ClearListButton.Enabled = true;
					this.InvalidateOptionsMenu();
				}
			});
		}

		private static bool IsSameDevice(IAdvancedListComponent component, CalvonexDeviceInfo info)
		{
			var item = component as SDetectSmartSwitchDataItem;
			// Two entries count as the same device only when the list item is a detect data item
			// with device info and its SerialNo equals the new one by object.Equals. Any other
			// list component never matches.
			return item != null && item.DeviceInfo != null && Equals(item.DeviceInfo.SerialNo, info.SerialNo);
		}

		private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
		{
			// Only reports the timeout with a toast. No detection or add state is reset.
			this.RunOnUiThread(() =>
			{
				Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
			});
			
		}

		private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
		{
			this.RunOnUiThread(() => { Toast.MakeText(this, args.Message, ToastLength.Short).Show(); });
		}

		private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				SDialogHandler.ShowLoadingCommandProgressDialog(this);
			});
		}

		private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
		{
			// Passes the cancel method itself to RunOnUiThread.
			this.RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
		}

		private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
		{
			// Routes each gateway reply by its command name on the UI thread. Any command name not
			// listed here is ignored.
			this.RunOnUiThread(() =>
			{
				switch (args.Command)
				{
					// The three retrieve commands share one handler, which uses isRetrievingComm
					// to decide what a reply means.
					case "RetrieveComm":
					case "StartRetrieveComm":
					case "StopRetrieveComm":
						ClientOnRetrieveCommunication(args.Reply, args.Status, args.Message);
						break;
					case "BBUpdateIDev":
						ClientOnBbUpdatingIDev(args.Reply, args.Status, args.Message);
						break;
					case "StartDetectAlarmInterface":
						ClientOnStartDetectAlarmInterface(args.Reply, args.Status, args.Message);
						break;
					case "StopDetectAlarmInterface":
						ClientOnStopDetectAlarmInterface(args.Reply, args.Status, args.Message);
						break;
					case "AddDevice":
						ClientOnAddDevice(args.Reply, args.Status, args.Message);
						break;
					case "status":
						ClientOnErrorStatus(args.Reply, args.Status, args.Message);
						break;
					case "EnterSetupMode":
						ClientOnEnterSetupMode(args.Reply,args.Status,args.Message,args.InSetupMode);
						break;
					case "MaxOutQueueReachedException":
						ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
						break;
				}

			});
		}

		private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
		{
			// A successful connection needs no UI work here; login follows through the server and
			// gateway info events.
			this.RunOnUiThread(() =>
			{
			});
		}

		private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// Adds one dot to the connect dialog title as a progress tick, so "Connecting to
				// server ." becomes "Connecting to server ..".
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
			});
		}

		private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// Gateway info is the last step before login. It adds a progress dot and then logs
				// in with the gateway seed and the current profile's credentials, so the seed must
				// already be in place.
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

				var userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
				var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed,
					userName, password));
			});
		}

		private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// A failed connection closes the progress, connect and loading dialogs.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}

		private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				SDialogHandler.CancelConnectDialog();

				try
				{
					// The "Connected to" toast is shown only when the app is not just back from
					// the background. If building or showing it throws, the same text goes to the
					// log instead.
					if (!((SApplication) this.Application).WasInBackground)
					{
						using (var customToast = Toast.MakeText(this,
							string.Format("Connected to {0}",
								(CalvonexGlobalComponents.Client.IsUsingCloudServer
									? "Calvonex Server"
									: CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)), ToastLength.Short))
						{
							customToast.SetGravity(GravityFlags.Center, 0, 0);
							customToast.Show();
						}
					}
				}
				catch (Exception)
				{
					CalvonexLog.WriteLog(this,
						string.Format("Connected to {0}",
							(CalvonexGlobalComponents.Client.IsUsingCloudServer
								? "Calvonex Server"
								: CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)));
				}

				// On a reconnect, the flag is cleared, any command cut off by the disconnect is
				// sent again, and then devices are requested. A plain connect requests devices
				// only.
				if (CalvonexGlobalComponents.Client.IsReconnecting)
				{
					CalvonexGlobalComponents.Client.IsReconnecting = false;

					if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
					{
						CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand);
					}
					CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
				}
				else
				{
					CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand());
				}
			});
		}

		private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				SDialogHandler.CancelConnectDialog();

				var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
				var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage(args.Message);
				// OK stops the client if it is still connected, finishes this task's stack of
				// activities with FinishAffinity, and opens the start screen.
				alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) =>
				{
					if (CalvonexGlobalComponents.Client.IsConnected())
					{
						CalvonexGlobalComponents.Client.StopConnect();
					}
					this.FinishAffinity();
					this.StartActivity(new Intent(this,typeof(SStartActivity)));
				});
				alertDialogBuilder.SetCancelable(false);
				alertDialogBuilder.Show();
			});
		}

		/// <summary>
		/// Reconnects when the active network no longer matches the connection type, Wi-Fi with
		/// HTTParty or mobile with Calvonex. Otherwise it reconnects only when connected but not
		/// logged in, or connects when a network is available.
		/// </summary>
		private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wifi) &&
				    (CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.HTTParty))
				{
					CalvonexGlobalComponents.Client.StopConnect();
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect();
				}

				else if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Mobile) &&
				         (CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Calvonex))
				{
					CalvonexGlobalComponents.Client.StopConnect();
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect();
				}
				else
				{
					// Connected and logged in means there is nothing to do. Connected without a
					// login is reset with a reconnect.
					if (CalvonexGlobalComponents.Client.IsConnected())
					{
						if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LoggedIn)
						{
							return;
						}

						CalvonexGlobalComponents.Client.StopConnect();
						CalvonexGlobalComponents.Client.IsReconnecting = true;
						CalvonexGlobalComponents.Client.StartConnect();
					}
					else
					{
						// When the client is not connected it only starts a connection, and only
						// if some network is available. IsReconnecting stays false, so a later
						// login sends only the device request.
						if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.NotAvailable)
						{
							CalvonexGlobalComponents.Client.StartConnect();
						}
					}
				}
			});
		}

		private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// Losing the network closes every loading and connect dialog and stops the client.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
				CalvonexGlobalComponents.Client.StopConnect();
			});
		}

		private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// When the host contains the fixed server host name, the dialog says "server"
				// instead of the address. Both texts end in " ." so that the info events can add
				// dots.
				if (args.HostNameOrAddress.Contains("calvonex.example"))
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}
				else
				{
					CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
					SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
				}
			});
		}

		private void ClientOnEIDevDetected(object sender, EIDevDetectedHandlerArgs args)
		{
			this.RunOnUiThread(() =>
			{
				// Once setup mode has been reached, later events of this kind do nothing, so the
				// add chain is not restarted.
				if (isGatewayInSetupMode)
				{
					return;
				}

				// Dismisses the "press the button on the gateway" prompt, or any other tracked
				// dialog, before the chain starts.
				if (this.CurrentDialog != null && this.CurrentDialog.IsShowing)
				{
					this.CurrentDialog.Dismiss();
					this.CurrentDialog.Dispose();
					this.CurrentDialog = null;
				}

				if (DetectedDeviceData.Count <= 0)
				{
					return;
				}

				// The chain always starts from the first listed item.
				Index = 0;

				if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
				{
					return;
				}

				if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null)
				{
					return;
				}

				var device = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
				// The progress dialog shown here stays up until ClientOnAddDevice reaches the end
				// of the list.
				SDialogHandler.ShowLoadingCommandProgressDialog(this);

				// Sends the add command for item 0, moves Index to 1 so the reply can name that
				// item, and marks setup mode.
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(device.SerialNo, this.DetectNewDeviceSwitch.Checked));
				Index++;
				isGatewayInSetupMode = true;
			});
		}

		#endregion

		#region Native Response Events

		private void ClientOnEnterSetupMode(bool reply, bool? status, string message, bool inSetupMode)
		{
			// Replies are ignored while the settings dialog is visible.
			if (this.CommSettingDialog != null)
			{
				if (this.CommSettingDialog.IsVisible ||
				    (this.CommSettingDialog.Dialog != null && this.CommSettingDialog.Dialog.IsShowing))
				{
					return;
				}
			}

			if (this.CurrentDialog != null && this.CurrentDialog.IsShowing)
			{
				this.CurrentDialog.Dismiss();
				this.CurrentDialog.Dispose();
				this.CurrentDialog = null;
			}

			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);

			// A reply with status false, or no reply at all, shows an error and stops. A status of
			// true or null goes on to the setup-mode check.
			if (reply)
			{
				if (status != null && !(bool)status)
				{
					alertDialogBuilder.SetTitle("ERROR");
					alertDialogBuilder.SetMessage(message);
					alertDialogBuilder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
					alertDialogBuilder.SetCancelable(false);
					this.CurrentDialog = alertDialogBuilder.Create();
					this.CurrentDialog.Show();
					return;
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway");
				alertDialogBuilder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
				alertDialogBuilder.SetCancelable(false);
				this.CurrentDialog = alertDialogBuilder.Create();
				this.CurrentDialog.Show();
				return;
			}

			// If the gateway is already in setup mode, the chain starts at once from the current
			// Index. Otherwise the user is asked to press the gateway button, and EIDevDetected,
			// when it arrives, dismisses that prompt and starts the chain.
			if (inSetupMode)
			{
				isGatewayInSetupMode = true;

				// Index is expected to be 0 here from the last sequence start. An empty
				// DetectedDeviceData has nothing to add.
				if (DetectedDeviceData.Count <= 0)
				{
					return;
				}

				// A non-data item or a missing device info at that position stops here without
				// sending anything.
				if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
				{
					return;
				}

				if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null)
				{
					return;
				}

				var device = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
				SDialogHandler.ShowLoadingCommandProgressDialog(this);

				// Sends the add for the item at Index and moves Index forward, so the matching
				// reply reads the item at Index - 1.
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(device.SerialNo, this.DetectNewDeviceSwitch.Checked));
				Index++;
				return;
			}
			else
			{
				alertDialogBuilder.SetTitle("INFORMATION");
				alertDialogBuilder.SetMessage("Please press the button on the gateway");
				// Cancel leaves setup mode with the flag set to false. The prompt itself is not
				// cancelable.
				alertDialogBuilder.SetNegativeButton("Cancel",(sender, args) =>
				{
					CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(false),true);
				});
				alertDialogBuilder.SetCancelable(false);
				this.CurrentDialog = alertDialogBuilder.Create();
				this.CurrentDialog.Show();
			}
		}

		private void ClientOnErrorStatus(bool reply, bool? status, string message)
		{
			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);

			// A reply whose status is false shows the gateway's message. No reply shows a fixed
			// message.
			if (reply)
			{
				if (status != null && !(bool)status)
				{
					alertDialogBuilder.SetTitle("ERROR FROM GATEWAY");
					alertDialogBuilder.SetMessage(message);
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR FROM GATEWAY");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway.");
			}

			alertDialogBuilder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.Show();
		}

		private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
		{
			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);

			// Follows the same reply and status rules as the gateway error status handler, under a
			// plain ERROR title.
			if (reply)
			{
				if (status != null && !(bool)status)
				{
					alertDialogBuilder.SetTitle("ERROR");
					alertDialogBuilder.SetMessage(message);
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway.");
			}

			alertDialogBuilder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.Show();

		}

		private void ClientOnRetrieveCommunication(bool reply, bool? status, string message)
		{
			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
			// A false status offers a retry, which resends start or stop according to
			// isRetrievingComm. A true or null status opens the dialog when retrieving, or closes
			// it otherwise. For example, after Close the flag is false, so a good stop reply
			// closes the dialog and clears the shared list.
			if (reply)
			{
				if (status != null)
				{
					if (!(bool) status)
					{
						alertDialogBuilder.SetTitle("ERROR");
						alertDialogBuilder.SetMessage(string.Format("{0}. Would you like to retry?", message));
						alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
						{
							CalvonexGlobalComponents.Client.SendCommand(isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand() : CalvonexCommands.StopRetrieveCommCommand(), true, 15000);
						});
						alertDialogBuilder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>) null);
						alertDialogBuilder.SetCancelable(false);
						alertDialogBuilder.Show();
					}
					else
					{
						if (isRetrievingComm)
						{
							OpenRetrieveCommunicationDialog();
						}
						else
						{
							CloseRetrieveCommunicationDialog();
						}
					}
				}
				else
				{
					if (isRetrievingComm)
					{
						OpenRetrieveCommunicationDialog();
					}
					else
					{
						CloseRetrieveCommunicationDialog();
					}
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
				{
					// This retry sends the command without the wait flag or timeout that the other
					// retry passes.
					CalvonexGlobalComponents.Client.SendCommand(isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand() : CalvonexCommands.StopRetrieveCommCommand());
				});
				alertDialogBuilder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>) null);
				alertDialogBuilder.SetCancelable(false);
				alertDialogBuilder.Show();
			}
		}

		private void ClientOnBbUpdatingIDev(bool reply, bool? status, string message)
		{
			// Returns if the activity is already finishing, so no dialog is built on a screen that
			// is closing.
			if (this.IsFinishing)
			{
				return;
			}

			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
			// A null status counts as success, with a fixed "Update Success!" text. A true status
			// shows the gateway's message under SUCCESS.
			if (reply)
			{
				if (status != null)
				{
					if (!(bool)status)
					{
						alertDialogBuilder.SetTitle("ERROR");
						alertDialogBuilder.SetMessage(message);
					}
					else
					{
						alertDialogBuilder.SetTitle("SUCCESS");
						alertDialogBuilder.SetMessage(message);
					}
				}
				else
				{
					alertDialogBuilder.SetTitle("SUCCESS");
					alertDialogBuilder.SetMessage("Update Success!");
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway");
			}

			// Every outcome ends the same way: finish and return home. ClearTop with SingleTop
			// brings back an existing home activity and removes the activities above it.
			alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) =>
			{
				Finish();
				var intent = new Intent(this, typeof (SHomeActivity));
				intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
				this.StartActivity(intent);
			});
			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.Show();
		}

		private void ClientOnAddDevice(bool reply, bool? status, string message)
		{
			// Returns when nothing is listed, since the Index - 1 lookups below need an item.
			if (this.DetectedDeviceData.Count <= 0)
			{
				return;
			}

			if (reply)
			{
				// Needs Index of at least 1, which the earlier add command set. Only a false
				// status is recorded as a failure; true and null count as added.
				if (status != null && !(bool)status)
				{
					this.ErrorList.Add(string.Format("{0} ({1}): {2}",
						((SDetectSmartSwitchDataItem) this.DetectedDeviceData[Index - 1]).DeviceInfo.ModelName,
						((SDetectSmartSwitchDataItem) this.DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo, message));
				}
			}
			else
			{
				this.ErrorList.Add(string.Format("{0} ({1}): Unable to get a reply.",
					((SDetectSmartSwitchDataItem) this.DetectedDeviceData[Index - 1]).DeviceInfo.ModelName,
					((SDetectSmartSwitchDataItem) this.DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo));
			}

			// Devices remain while Count - Index is above zero. For example, with Count 3 and
			// Index 2, item 2 is sent and Index becomes 3.
			if ((this.DetectedDeviceData.Count - this.Index) > 0)
			{
				// A missing device info at this position ends the chain here, with no further
				// commands and no summary.
				if (((SDetectSmartSwitchDataItem)this.DetectedDeviceData[this.Index]).DeviceInfo == null)
				{
					return;
				}

				var device = ((SDetectSmartSwitchDataItem)this.DetectedDeviceData[this.Index]).DeviceInfo;
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(device.SerialNo, this.DetectNewDeviceSwitch.Checked));
				this.Index++;
			}
			else
			{
				// Past the last device, the progress dialog closes and one summary dialog is
				// shown.
				SDialogHandler.CancelLoadingCommandProgressDialog();

				var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
				var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
				if (this.ErrorList.Count > 0)
				{
					alertDialogBuilder.SetTitle("ERROR");
					// Lists each recorded failure on its own line under a fixed header. OK then
					// returns home.
					var message2 = "The following device could not be added.\n";
					for (int i = 0; i < this.ErrorList.Count; i++)
					{
						message2 += this.ErrorList[i] + "\n";
					}

					alertDialogBuilder.SetMessage(message2);
					alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) =>
					{
						this.Finish();
						var intent = new Intent(this, typeof(SHomeActivity));
						intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
						this.StartActivity(intent);
					});
				}
				else
				{
					alertDialogBuilder.SetTitle("SUCCESS");
					alertDialogBuilder.SetMessage("Device Successfully Added");
					alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) =>
					{
						// When every device was added, OK sends the update command with a timeout
						// of -1 and shows a toast. Its reply goes to ClientOnBbUpdatingIDev, which
						// navigates home.
						CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.BBUpdateIDevCommand(), true, -1);
						Toast.MakeText(this, "Updating Gateway, this may take a while", ToastLength.Long).Show();
					});
				}
				alertDialogBuilder.SetCancelable(false);
				alertDialogBuilder.Show();
			}

		}

		private void ClientOnStartDetectAlarmInterface(bool reply, bool? status, string message)
		{
			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);


			// A true or null status means detection has started. A false status while the steps
			// dialog is up ends detection. A false status with no steps dialog, or no reply at
			// all, offers Retry or Cancel, and Cancel returns home.
			if (reply)
			{
				if (status != null)
				{
					if (!(bool) status)
					{
						if (this.AddStepDialog != null && this.AddStepDialog.IsShowing)
						{
							// A failure that arrives while the steps dialog is showing is treated
							// as detection ending. The screen is reset the same way a successful
							// stop reply resets it, with no error dialog.
							this.AddStepDialog.Dismiss();
							this.isDetecting = false;
							this.StartDetectButton.Text = this.isDetecting ? "STOP" : "START";

							if (AddStepDialog != null && this.AddStepDialog.IsShowing)
							{
								this.AddStepDialog.Dismiss();
							}

							this.ProgressLayout.Visibility = ViewStates.Gone;
							if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
							{
								this.DetectedLayout.Visibility = ViewStates.Visible;
								this.AddDeviceButton.Enabled = true;
							}
							else
							{
								this.DetectedLayout.Visibility = ViewStates.Gone;
								this.AddDeviceButton.Enabled = false;
							}
							this.RetrieveCommunicationSettingsButton.Enabled = true;
							this.DetectNewDeviceSwitch.Enabled = true;
						}
						else
						{
							alertDialogBuilder.SetTitle("ERROR");
							alertDialogBuilder.SetMessage(string.Format("{0}. Would you like to retry?", message));
							alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
							{
								CalvonexGlobalComponents.Client.SendCommand(
									CalvonexCommands.StartDetectAlarmInterfaceCommand(this.DetectNewDeviceSwitch.Checked),true, 15000);
							});
							alertDialogBuilder.SetNegativeButton("Cancel", (sender, args) =>
							{
								this.Finish();
								var intent = new Intent(this, typeof (SHomeActivity));
								intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
								this.StartActivity(intent);
							});
							alertDialogBuilder.SetCancelable(false);
							alertDialogBuilder.Show();
						}
					}
					else
					{
						// The flag is set before the label, so the button now reads STOP and its
						// next tap sends a stop.
						this.isDetecting = true;
						this.StartDetectButton.Text = this.isDetecting ? "STOP" : "START";
						// The progress layout is shown only while nothing is listed yet. Otherwise
						// the existing list stays visible and Add stays enabled.
						if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
						{
							this.ProgressLayout.Visibility = ViewStates.Gone;
							this.DetectedLayout.Visibility = ViewStates.Visible;
							this.AddDeviceButton.Enabled = true;
						}
						else
						{
							this.ProgressLayout.Visibility = ViewStates.Visible;
							this.DetectedLayout.Visibility = ViewStates.Gone;
							this.AddDeviceButton.Enabled = false;
						}
						// Retrieve and the new-device switch are locked while detection runs, so
						// the switch value cannot change in the middle of a session.
						this.RetrieveCommunicationSettingsButton.Enabled = false;
						this.DetectNewDeviceSwitch.Enabled = false;

						ShowAddStepDialog();
					}
				}
				else
				{
					this.isDetecting = true;
					this.StartDetectButton.Text = this.isDetecting ? "STOP" : "START";
					if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
					{
						this.ProgressLayout.Visibility = ViewStates.Gone;
						this.DetectedLayout.Visibility = ViewStates.Visible;
						this.AddDeviceButton.Enabled = true;
					}
					else
					{
						this.ProgressLayout.Visibility = ViewStates.Visible;
						this.DetectedLayout.Visibility = ViewStates.Gone;
						this.AddDeviceButton.Enabled = false;
					}
					this.RetrieveCommunicationSettingsButton.Enabled = false;
					this.DetectNewDeviceSwitch.Enabled = false;

					ShowAddStepDialog();
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
				{
					CalvonexGlobalComponents.Client.SendCommand(
						CalvonexCommands.StartDetectAlarmInterfaceCommand(this.DetectNewDeviceSwitch.Checked), true, 15000);
				});
				alertDialogBuilder.SetNegativeButton("Cancel", (sender, args) =>
				{
					this.Finish();
					var intent = new Intent(this, typeof (SHomeActivity));
					intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					this.StartActivity(intent);
				});
				alertDialogBuilder.SetCancelable(false);
				alertDialogBuilder.Show();
			}
		}

		private void ClientOnStopDetectAlarmInterface(bool reply, bool? status, string message)
		{
			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);

			// A false status offers Retry, which resends the stop with a 15000 timeout, or Cancel,
			// which returns home. A true or null status resets the screen to the idle state.
			if (reply)
			{
				if (status != null)
				{
					if (!(bool) status)
					{
						alertDialogBuilder.SetTitle("ERROR");
						alertDialogBuilder.SetMessage(string.Format("{0}. Would you like to retry?", message));

						alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
						{
							CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectAlarmInterfaceCommand(), true, 15000);
						});
						alertDialogBuilder.SetNegativeButton("Cancel", (sender, args) =>
						{
							this.Finish();
							var intent = new Intent(this, typeof(SHomeActivity));
							intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							this.StartActivity(intent);
						});
						alertDialogBuilder.SetCancelable(false);
						alertDialogBuilder.Show();
					}
					else
					{
						// Detection is over, so the button reads START, the steps dialog closes,
						// and the list and Add button show only if devices were found.
						this.isDetecting = false;
						this.StartDetectButton.Text = this.isDetecting ? "STOP" : "START";
						if (AddStepDialog != null && this.AddStepDialog.IsShowing)
						{
							this.AddStepDialog.Dismiss();
						}

						this.ProgressLayout.Visibility = ViewStates.Gone;
						if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
						{
							this.DetectedLayout.Visibility = ViewStates.Visible;
							this.AddDeviceButton.Enabled = true;
						}
						else
						{
							this.DetectedLayout.Visibility = ViewStates.Gone;
							this.AddDeviceButton.Enabled = false;
						}
						// Retrieve and the new-device switch become usable again once detection
						// has stopped.
						this.RetrieveCommunicationSettingsButton.Enabled = true;
						this.DetectNewDeviceSwitch.Enabled = true;
					}
				}
				else
				{
					this.isDetecting = false;
					this.StartDetectButton.Text = this.isDetecting ? "STOP" : "START";
					if (this.AddStepDialog != null && this.AddStepDialog.IsShowing)
					{
						this.AddStepDialog.Dismiss();
					}

					this.ProgressLayout.Visibility = ViewStates.Gone;
					if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
					{
						this.DetectedLayout.Visibility = ViewStates.Visible;
						this.AddDeviceButton.Enabled = true;
					}
					else
					{
						this.DetectedLayout.Visibility = ViewStates.Gone;
						this.AddDeviceButton.Enabled = false;
					}
					this.RetrieveCommunicationSettingsButton.Enabled = true;
					this.DetectNewDeviceSwitch.Enabled = true;
				}
			}
			else
			{
				alertDialogBuilder.SetTitle("ERROR");
				alertDialogBuilder.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
				alertDialogBuilder.SetPositiveButton("Retry", (sender, args) =>
				{
					CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectAlarmInterfaceCommand(), true, 15000);
				});
				alertDialogBuilder.SetNegativeButton("Cancel", (sender, args) =>
				{
					this.Finish();
					var intent = new Intent(this, typeof(SHomeActivity));
					intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					this.StartActivity(intent);
				});
				alertDialogBuilder.SetCancelable(false);
				alertDialogBuilder.Show();
			}
		}

		#endregion

		#region Widget Events

		private void RetrieveCommunicationSettingsButtonOnClick(object sender, EventArgs e)
		{
			var button = sender as Button;

			// Ignores the click when the sender is not a button or the modal handler reports a
			// repeated click.
			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			// The flag is set first, so the conditional always sends the start command, without a
			// timeout argument. Its reply opens the retrieve dialog through
			// ClientOnRetrieveCommunication.
			this.isRetrievingComm = true;
			CalvonexGlobalComponents.Client.SendCommand(isRetrievingComm ? CalvonexCommands.StartRetrieveCommCommand() : CalvonexCommands.StopRetrieveCommCommand());
		}

		private void AddDeviceButtonOnClick(object sender, EventArgs eventArgs)
		{
			if (AndroidModalHandler.HasMultiClick(sender))
			{
				return;
			}
			// Detection is stopped before setup mode is requested. The stop reply resets the
			// detect UI, and the EnterSetupMode reply either starts the add chain or prompts for
			// the gateway button.
			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectAlarmInterfaceCommand());
			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand());
		}

		private void ClearListButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			var contextThemeWrapper = new ContextThemeWrapper(this, global::Android.Resource.Style.ThemeHoloLightDialog);
			var alertDialogBuilder = new AlertDialog.Builder(contextThemeWrapper);
			alertDialogBuilder.SetTitle("Confirmation");
			alertDialogBuilder.SetMessage("Are you sure you want to clear the list?");
			alertDialogBuilder.SetPositiveButton("YES", (o, args) =>
			{
				// Both the screen's list and the shared device list are cleared. This stops
				// cleared devices from coming back in the next detection batch.
				DetectedDeviceData.Clear();
				CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();

				// Without an adapter the clear still holds, but the view refresh and button
				// changes are skipped.
				if (DeviceDetectList.Adapter == null)
				{
					return;
				}

				((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData(DetectedDeviceData);
				((BaseAdapter) (SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated();
				((BaseAdapter) (SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged();
				((Button)sender).Enabled = false;
				// Inside this lambda, sender is the outer click's sender, the Clear button,
				// because the lambda names its own parameters o and args. That button is disabled
				// and the detected layout is hidden.
				this.InvalidateOptionsMenu();
				this.DetectedLayout.Visibility = ViewStates.Gone;
			});
			alertDialogBuilder.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null);
			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.Show();
		}

		private void StartDetectButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;

			// Ignores the click when the sender is not a button or the modal handler reports a
			// repeated click.
			if (button == null || AndroidModalHandler.HasMultiClick(sender))
			{
				return;
			}

			// When connected, the tap toggles detection based on isDetecting with a 10000 timeout.
			// The flag and the STOP/START label change only when the gateway reply arrives.
			if (CalvonexGlobalComponents.Client.IsConnected())
			{
				if (!isDetecting)
				{
					this.RunOnUiThread(() =>
					{
						CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectAlarmInterfaceCommand(this.DetectNewDeviceSwitch.Checked), true, 10000);
					});
				}
				else
				{
					this.RunOnUiThread(() =>
					{
						CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectAlarmInterfaceCommand(), true, 10000);
						
					});
				}
				return;
			}

			if (CalvonexGlobalComponents.Client.IsConnected())
			{
				CalvonexGlobalComponents.Client.StopConnect();
				CalvonexGlobalComponents.Client.IsReconnecting = true;
			}

			// Reached only when the client is not connected. It starts a connection, and this tap
			// does not itself start detection.
			CalvonexGlobalComponents.Client.StartConnect();
		}

		#endregion

		#endregion
	}
}
