/*
 * Drives an Android screen that detects wireless siren sensors through a gateway client and then
 * adds the detected ones. Button clicks send commands through the shared client, and replies come
 * back on the client's EventManager events; each handler moves its work to the UI thread, and
 * BBReply is routed by its Command string to one handler per command. A typical path starts with
 * the start button sending start-detect, after which DeviceDetected events fill DetectedDeviceData
 * and the list adapter. The add button then sends stop-detect and enter-setup-mode, and once the
 * gateway is in setup mode one AddDevice command goes out per detected item, each reply triggering
 * the next until a summary dialog appears. State shared across handlers is DetectedDeviceData,
 * Index, ErrorList, isDetecting, isGatewayInSetupMode and the two dialog fields, and subscriptions
 * are added in OnStart and removed in OnStop and OnDestroy, with each re-registration path
 * removing before it adds.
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
using Newict.Xamarin.Android.v17.Adapter;
using Newict.Xamarin.Android.v17.Controller;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Activity = Android.App.Activity;

namespace BraleFen
{
    /// <summary>
    /// Screen for detecting and adding wireless siren sensors. NoHistory = true keeps the activity
    /// out of the back stack once the user leaves it, so the result dialogs bring SHomeActivity
    /// forward instead of returning here.
    /// </summary>
    [Activity(Label = @"Add Wireless Siren Sensor",
        Icon = "@drawable/icon",
        NoHistory = true,
        Theme = "@style/Theme.Senzostyle",
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class SAddWirelessSirenSensorActivity : SActivity, INetworkEvents, IWidgetEvents, IEvents
    {
        #region Properties
        /// <summary>
        /// Each view property calls FindViewById on every access, so these are only usable after
        /// SetContentView has run in OnCreate.
        /// </summary>
        public Button StartDetectButton => FindViewById<Button>(Resource.Id.StartDetectButton);
        public Button ClearListButton => FindViewById<Button>(Resource.Id.ClearListButton);
        public Button ResetCommunicationSettingsButton => FindViewById<Button>(Resource.Id.ResetCommunicationSettingsButton);
        public Switch DetectNewDeviceSwitch => FindViewById<Switch>(Resource.Id.DetectNewDeviceSwitch);
        public ListView DeviceDetectList => FindViewById<ListView>(Resource.Id.DeviceDetectList);
        public Button AddDeviceButton => FindViewById<Button>(Resource.Id.AddDeviceButton);
        public RelativeLayout ProgressLayout => FindViewById<RelativeLayout>(Resource.Id.ProgressLayout);
        public ProgressBar DetectProgressBar => FindViewById<ProgressBar>(Resource.Id.DetectProgressBar);
        public LinearLayout DetectedLayout => FindViewById<LinearLayout>(Resource.Id.DetectedLayout);

        /// <summary>
        /// Detected items, shared by reference with SDetectedDeviceListAdapter.
        /// ClientOnDeviceDetected replaces its contents, the add chain reads it by Index, and the
        /// clear button and the back or home confirmations empty it.
        /// </summary>
        public List<IAdvancedListComponent> DetectedDeviceData { get; private set; }
        /// <summary>
        /// Position in DetectedDeviceData of the next item to add. After the AddDevice command for
        /// item k is sent it holds k + 1, which is why ClientOnAddDevice reads Index - 1 for the
        /// reply it is handling.
        /// </summary>
        int Index { get; set; }
        /// <summary>
        /// Per-device failure lines collected while the AddDevice chain runs; when the chain ends,
        /// a non-empty list turns the summary into an error dialog listing each line.
        /// </summary>
        List<string> ErrorList { get; set; }
        /// <summary>
        /// Holds the current setup-mode dialog, either an error or the prompt to press the gateway
        /// button. It is dismissed and disposed before a new one is stored, when EIDevDetected
        /// arrives, and in OnDestroy.
        /// </summary>
        AlertDialog CurrentDialog { get; set; }

        /// <summary>
        /// Instruction dialog shown while detection runs. ClientOnDeviceDetected writes the device
        /// count and the latest device into it, and a successful stop-detect reply dismisses it.
        /// </summary>
        protected AlertDialog AddStepDialog { get; set; }
        /// <summary>
        /// True between a successful start-detect reply and a successful stop-detect reply. The
        /// start button reads it to choose which command to send, so a click alone never flips it.
        /// </summary>
        bool isDetecting;
        /// <summary>
        /// Set once the add chain has started or the gateway reports it is in setup mode; while
        /// true, EIDevDetected events are ignored so the chain is not started a second time.
        /// </summary>
        public bool isGatewayInSetupMode;

        /// <summary>
        /// Connectivity broadcast receiver, registered by ReRegisterReceiver and unregistered on
        /// stop and destroy.
        /// </summary>
        NetworkStateReceiver networkStateReceiver;
        #endregion

        #region Activity Events
        /// <summary>
        /// Builds the layout and creates the shared lists before OnStart hands DetectedDeviceData
        /// to the adapter. Clear and add stay disabled until a DeviceDetected event enables them,
        /// and any exception is passed to FailSafeHandler rather than propagating.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);

                SetContentView(Resource.Layout.AddWirelessSirenSensorActivityLayout);

                DetectedDeviceData = new List<IAdvancedListComponent>();
                ErrorList = new List<string>();

                // Tints the indeterminate spinner with an opaque light blue (ARGB 255, 64, 191,
                // 255) using Multiply blending.
                DetectProgressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);

                ClearListButton.Enabled = false;
                AddDeviceButton.Enabled = false;

                // Both flags start false, so the first start click sends start-detect and the
                // first EIDevDetected event may start the add chain.
                isDetecting = false;
                isGatewayInSetupMode = false;

                // On a freshly created instance the field is null here, so a receiver bound to the
                // application context is created; the else branch instead calls the static
                // Initialize with this activity.
                if (networkStateReceiver == null)
                {
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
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

        /// <summary>
        /// Re-registers the connectivity receiver and all event handlers each time the activity
        /// becomes visible, pairing with the removals in OnStop.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            try
            {
                ReRegisterReceiver();
                ReRegisterEvents();

                // Multiple choice mode lets several rows of the detected list be checked at once.
                DeviceDetectList.ChoiceMode = ChoiceMode.Multiple;
                DeviceDetectList.Selected = true;

                // The adapter is created only once and wraps the same DetectedDeviceData list
                // instance, so later changes need only UpdateData and the notify calls.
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

        /// <summary>
        /// Detaches the button handlers, client handlers and receiver while the activity is not
        /// visible, so client events stop reaching this screen's views.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

            try
            {
                RemoveWidgetEvents();
                RemoveNetworkEvents();
                // UnregisterReceiver throws when the receiver is not currently registered. The
                // empty catch makes the call harmless when the receiver was already removed, for
                // example when OnDestroy follows OnStop.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Repeats the OnStop removals, since both callbacks may run and each removal tolerates
        /// being done twice. It then dismisses and disposes both dialogs and the receiver and nulls
        /// their fields.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                RemoveWidgetEvents();
                RemoveNetworkEvents();
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                }
                // A dialog still showing when its activity is destroyed leaks its window, so each
                // dialog is dismissed before it is disposed.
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
                // base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
                // fails.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// When the app returns from background, the network handlers are removed and re-added so
        /// each is attached once, and the receiver is registered again; the widget handlers are
        /// left unchanged.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);

            if (wasInBackground)
            {
                RemoveNetworkEvents();
                AddNetworkEvents();
                ReRegisterReceiver();
            }
        }

        /// <summary>
        /// Home (up) button: with no detected items the screen closes at once; otherwise a
        /// non-cancelable confirmation asks before discarding them. After showing the dialog it
        /// returns false, and the screen closes only from YES.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                var id = item.ItemId;

                if (id == Android.Resource.Id.Home)
                {
                    if (DetectedDeviceData.Count <= 0)
                    {
                        RemoveNetworkEvents();
                        RemoveWidgetEvents();
                        Finish();

                        return base.OnOptionsItemSelected(item);
                    }

                    var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var dialog = new AlertDialog.Builder(contextThemeWrapper);

                    dialog.SetTitle("Confirmation");
                    dialog.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");

                    // YES empties the list and removes the client handlers before Finish, so no
                    // reply reaches this activity while it closes. NO has a null handler and only
                    // dismisses the dialog.
                    dialog.SetPositiveButton("YES", (sender, args) =>
                    {
                        DetectedDeviceData.Clear();

                        RemoveNetworkEvents();
                        Finish();
                    });

                    dialog.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null);

                    dialog.SetCancelable(false);
                    dialog.Show();

                    return false;
                }

                return base.OnOptionsItemSelected(item);
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Back follows the same rule as Home. With items present it shows the confirmation and
        /// returns without calling base, which would otherwise close the activity at once; with no
        /// items base.OnBackPressed closes it.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                if (DetectedDeviceData.Count > 0)
                {
                    var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var dialog = new AlertDialog.Builder(contextThemeWrapper);

                    dialog.SetTitle("Confirmation");
                    dialog.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");

                    dialog.SetPositiveButton("YES", (sender, args) =>
                    {
                        DetectedDeviceData.Clear();

                        RemoveNetworkEvents();
                        Finish();
                    });

                    dialog.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null);

                    dialog.SetCancelable(false);
                    dialog.Show();

                    return;
                }

                base.OnBackPressed();
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }
        #endregion

        #region Dialog
        /// <summary>
        /// Shows the non-cancelable instruction dialog for detection. The early return keeps a
        /// repeated start-detect reply from stacking another copy over one that is still showing.
        /// </summary>
        void ShowAddStepDialog()
        {
            if (AddStepDialog != null && AddStepDialog.IsShowing)
            {
                return;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            // The using blocks dispose only the managed wrappers once setup is done. SetView has
            // already passed the inflated view to the builder, and ClientOnDeviceDetected later
            // looks up the two text views again through the dialog.
            using (var view = LayoutInflater.Inflate(Resource.Layout.AddDeviceStepsDialogLayout, null))
            using (var stepsTitle = view.FindViewById<TextView>(Resource.Id.StepsTitle))
            using (var stepsDescription = view.FindViewById<TextView>(Resource.Id.StepsDescription))
            using (var okButton = view.FindViewById<Button>(Resource.Id.OkButton))
            using (var deviceCountTextView = view.FindViewById<TextView>(Resource.Id.DeviceCountTextView))
            using (var deviceInfoTextView = view.FindViewById<TextView>(Resource.Id.DeviceInfoTextView))
            {
                stepsTitle.Text = "Steps to detect Wireless Siren Sensor";
                stepsDescription.Text = "1) Wireless Siren Sensor will start beeping.\n2) Open the cover of your Wireless Siren Sensor to detect it.\n3) The detected Wireless Siren Sensor's serial number will be shown below. To proceed, simply tap the 'OK' button tap the 'Add device' button.\n";
                // The count starts at 0 and the info line empty; ClientOnDeviceDetected fills both
                // while the dialog is open.
                deviceCountTextView.Text = 0.ToString();
                deviceInfoTextView.Text = String.Empty;
                okButton.Text = "OK";

                // The OK button does not close the dialog itself; it only sends stop-detect.
                // ClientOnStopDetectingSensor dismisses the dialog on a successful reply, and on a
                // failed reply the retry dialog appears while this one stays open.
                okButton.Click += (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectSirenSensorCommand(), true);
                };

                dialog.SetView(view);
            }
            dialog.SetCancelable(false);

            AddStepDialog = dialog.Create();
            AddStepDialog.Show();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Unregisters and then registers the receiver for connectivity broadcasts, so it is not
        /// registered twice. Registration sits in finally, so it runs whatever happens in the
        /// unregister step.
        /// </summary>
        public void ReRegisterReceiver()
        {
            try
            {
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                }
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                RegisterReceiver(networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }

        /// <summary>
        /// Removes before adding, so each handler ends up attached once even when OnStart runs
        /// again without a matching removal.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddNetworkEvents();
            AddWidgetEvents();
        }

        /// <summary>
        /// Detaches every client handler that AddNetworkEvents attaches. The two lists must stay in
        /// step, because a handler left attached would keep calling into a stopped activity.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.DeviceDetected -= ClientOnDeviceDetected;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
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
        }

        /// <summary>
        /// Attaches the client handlers. The client raises these events, and each handler below
        /// moves its work onto the UI thread.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.DeviceDetected += ClientOnDeviceDetected;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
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
        }

        /// <summary>
        /// Removal uses the same method groups as AddWidgetEvents, so each click subscription is
        /// matched.
        /// </summary>
        public void RemoveWidgetEvents()
        {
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
        #endregion

        #region Network Events
        /// <summary>
        /// Shows the client's message as a short toast on the UI thread.
        /// </summary>
        void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                Toast.MakeText(this, args.Message, ToastLength.Short).Show();
            });
        }

        /// <summary>
        /// Dispatches command replies. The switch on the Command string routes each reply to one
        /// handler, and because it runs inside RunOnUiThread those handlers can update views
        /// directly. Commands that are not listed are ignored.
        /// </summary>
        void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "BBUpdateIDev":
                        ClientOnBbUpdatingIDev(args.Reply, args.Status, args.Message);
                        break;
                    case "StartDetectSirenSensor":
                        ClientOnStartDetectingSensor(args.Reply, args.Status, args.Message);
                        break;
                    case "StopDetectSirenSensor":
                        ClientOnStopDetectingSensor(args.Reply, args.Status, args.Message);
                        break;
                    case "AddDevice":
                        ClientOnAddDevice(args.Reply, args.Status, args.Message);
                        break;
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

        /// <summary>
        /// Starts the add chain when the gateway reports an EIDev detection, unless the chain or
        /// setup mode is already active. It closes any setup-mode prompt, shows the loading dialog,
        /// sends AddDevice for item 0 and leaves Index at 1; each AddDevice reply then continues in
        /// ClientOnAddDevice.
        /// </summary>
        void ClientOnEIDevDetected(object sender, EIDevDetectedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (isGatewayInSetupMode)
                {
                    return;
                }

                if (CurrentDialog != null && CurrentDialog.IsShowing)
                {
                    CurrentDialog.Dismiss();
                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }

                if (DetectedDeviceData.Count <= 0)
                {
                    return;
                }

                Index = 0;

                // The chain handles only SDetectSmartSwitchDataItem entries that carry device
                // info; anything else at position 0 stops it before anything is sent.
                if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
                {
                    return;
                }
                if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null)
                {
                    return;
                }

                var deviceInfo = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;

                SDialogHandler.ShowLoadingCommandProgressDialog(this);

                // Every AddDevice command carries the current Checked value of
                // DetectNewDeviceSwitch along with the serial number.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, DetectNewDeviceSwitch.Checked));
                Index += 1;

                // Set after sending, so later EIDevDetected events do not resend item 0.
                isGatewayInSetupMode = true;
            });
        }

        /// <summary>
        /// Handles the enter-setup-mode reply triggered by the add button. A false status or a
        /// missing reply shows an error. A positive reply with inSetupMode starts the add chain
        /// directly; otherwise a prompt asks the user to press the gateway button.
        /// </summary>
        void ClientOnEnterSetupMode(bool reply, bool? status, string message, bool inSetupMode)
        {
            // Any previous setup-mode dialog is closed first, so CurrentDialog never loses track
            // of one that is still showing.
            if (CurrentDialog != null && CurrentDialog.IsShowing)
            {
                CurrentDialog.Dismiss();
                CurrentDialog.Dispose();
                CurrentDialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                // Only an explicit false counts as failure; a null status follows the success
                // path.
                if (status.HasValue && status.Value == false)
                {
                    dialog.SetTitle("ERROR");
                    dialog.SetMessage(message);
                    dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    dialog.SetCancelable(false);
                    CurrentDialog = dialog.Create();
                    CurrentDialog.Show();
                }
                else
                {
                    if (inSetupMode)
                    {
                        // Set before the chain starts, so an EIDevDetected event that arrives
                        // meanwhile is ignored instead of starting a second chain.
                        isGatewayInSetupMode = true;

                        if (DetectedDeviceData.Count <= 0)
                        {
                            return;
                        }

                        Index = 0;

                        if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
                        {
                            return;
                        }
                        if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null)
                        {
                            return;
                        }

                        var deviceInfo = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;

                        SDialogHandler.ShowLoadingCommandProgressDialog(this);

                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, DetectNewDeviceSwitch.Checked));
                        Index += 1;
                    }
                    else
                    {
                        dialog.SetTitle("INFORMATION");
                        dialog.SetMessage("Please press the button on the gateway");
                        // This prompt stays cancelable and has only Cancel, which asks the gateway
                        // to leave setup mode. It is kept in CurrentDialog so that EIDevDetected
                        // can close it.
                        dialog.SetNegativeButton("Cancel", (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(), true); });
                        CurrentDialog = dialog.Create();
                        CurrentDialog.Show();
                    }
                }
            }
            else
            {
                dialog.SetTitle("ERROR");
                dialog.SetMessage("Could not getting a reply from Gateway");
                dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                dialog.SetCancelable(false);
                CurrentDialog = dialog.Create();
                CurrentDialog.Show();
            }
        }

        /// <summary>
        /// Shows a gateway error for a status reply: the gateway's message when status is false, or
        /// fixed no-reply text when no reply came.
        /// </summary>
        void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                if (status.HasValue && status.Value == false)
                {
                    dialog.SetTitle("ERROR FROM GATEWAY");
                    dialog.SetMessage(message);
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

        /// <summary>
        /// Uses the same dialog shape for a MaxOutQueueReachedException reply: the message on a
        /// false status, fixed text when there was no reply.
        /// </summary>
        void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                if (status.HasValue && status.Value == false)
                {
                    dialog.SetTitle("ERROR");
                    dialog.SetMessage(message);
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

        /// <summary>
        /// Reports the result of the gateway update that follows a clean add, treating a null
        /// status as success with fixed text. Whatever the result, OK finishes this screen and
        /// brings SHomeActivity forward; ClearTop with SingleTop reuses an existing home instance
        /// instead of stacking a new one.
        /// </summary>
        void ClientOnBbUpdatingIDev(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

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

                var intent = new Intent(this, typeof(SHomeActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);
            });
            dialog.SetCancelable(false);
            dialog.Show();
        }

        /// <summary>
        /// A successful or null-status reply enters detecting mode: the button becomes STOP, the
        /// spinner shows until devices exist (the list shows if items remain from before), the
        /// switch is locked and the step dialog opens. A false status or no reply offers Retry,
        /// which resends start-detect with the current switch value, or Cancel, which returns home.
        /// </summary>
        void ClientOnStartDetectingSensor(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        dialog.SetTitle("ERROR");
                        dialog.SetMessage(string.Format("{0}. Would you like to retry?", message));
                        dialog.SetPositiveButton("Retry", (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectSirenSensorCommand(DetectNewDeviceSwitch.Checked), true); });
                        dialog.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            Finish();

                            var intent = new Intent(this, typeof(SHomeActivity));
                            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        });
                        dialog.SetCancelable(false);
                        dialog.Show();
                    }
                    else
                    {
                        isDetecting = true;
                        StartDetectButton.Text = isDetecting ? "STOP" : "START";

                        if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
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

                        // The switch stays locked while detecting; a successful stop-detect reply
                        // unlocks it.
                        DetectNewDeviceSwitch.Enabled = false;

                        ShowAddStepDialog();
                    }
                }
                else
                {
                    // A null status takes exactly the same path as a successful one.
                    isDetecting = true;
                    StartDetectButton.Text = isDetecting ? "STOP" : "START";

                    if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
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
                dialog.SetPositiveButton("Retry", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectSirenSensorCommand(DetectNewDeviceSwitch.Checked), true);
                });
                dialog.SetNegativeButton("Cancel", (sender, args) =>
                {
                    Finish();

                    var intent = new Intent(this, typeof(SHomeActivity));
                    intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(intent);
                });
                dialog.SetCancelable(false);
                dialog.Show();
            }
        }

        /// <summary>
        /// A successful or null-status reply leaves detecting mode: STOP becomes START, the step
        /// dialog closes, the spinner hides, the list stays visible only if items exist, and the
        /// switch is unlocked. A false status or no reply offers Retry of stop-detect, or Cancel
        /// back to home.
        /// </summary>
        void ClientOnStopDetectingSensor(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        dialog.SetTitle("ERROR");
                        dialog.SetMessage(string.Format("{0}. Would you like to retry?", message));
                        dialog.SetPositiveButton("Retry", (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectSirenSensorCommand(), true); });
                        dialog.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            Finish();

                            var intent = new Intent(this, typeof(SHomeActivity));
                            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        });
                        dialog.SetCancelable(false);
                        dialog.Show();
                    }
                    else
                    {
                        isDetecting = false;
                        StartDetectButton.Text = isDetecting ? "STOP" : "START";

                        // The dialog is dismissed but kept in the field; ShowAddStepDialog assigns
                        // a new one on the next start, and OnDestroy disposes whichever is stored
                        // last.
                        if (AddStepDialog != null && AddStepDialog.IsShowing)
                        {
                            AddStepDialog.Dismiss();
                        }

                        ProgressLayout.Visibility = ViewStates.Gone;

                        if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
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
                    isDetecting = false;
                    StartDetectButton.Text = isDetecting ? "STOP" : "START";

                    if (AddStepDialog != null && AddStepDialog.IsShowing)
                    {
                        AddStepDialog.Dismiss();
                    }

                    ProgressLayout.Visibility = ViewStates.Gone;

                    if (DetectedDeviceData != null && DetectedDeviceData.Count > 0)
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
                dialog.SetPositiveButton("Retry", (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectSirenSensorCommand(), true); });
                dialog.SetNegativeButton("Cancel", (sender, args) =>
                {
                    Finish();

                    var intent = new Intent(this, typeof(SHomeActivity));
                    intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(intent);
                });
                dialog.SetCancelable(false);
                dialog.Show();
            }
        }

        /// <summary>
        /// Advances the add chain one step per AddDevice reply. A failure for the item just sent
        /// (Index - 1) is logged to ErrorList, then the next item is sent if any remain, otherwise
        /// the loading dialog closes and a summary appears. With three items, the first send leaves
        /// Index at 1, reply one sends item 1 (Index 2), reply two sends item 2 (Index 3), and
        /// reply three finds 3 - 3 = 0 left and shows the summary.
        /// </summary>
        void ClientOnAddDevice(bool reply, bool? status, string message)
        {
            // An empty list leaves no sent item to match this reply to, so the reply is ignored.
            if (DetectedDeviceData.Count <= 0)
            {
                return;
            }

            if (reply)
            {
                if (status.HasValue && status.Value == false)
                {
                    // Error lines read "ModelName (UserSerialNo): message" and use the item whose
                    // command produced this reply.
                    ErrorList.Add(string.Format("{0} ({1}): {2}", ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo, message));
                }
            }
            else
            {
                ErrorList.Add(string.Format("{0} ({1}): Unable to get a reply.", ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index - 1]).DeviceInfo.UserSerialNo));
            }

            // Items left to send is Count - Index. While it is positive, the chain continues under
            // the loading dialog that has been showing since the first send.
            if (DetectedDeviceData.Count - Index > 0)
            {
                if (((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo == null)
                {
                    return;
                }

                var deviceInfo = ((SDetectSmartSwitchDataItem)DetectedDeviceData[Index]).DeviceInfo;
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, DetectNewDeviceSwitch.Checked));
                Index += 1;
            }
            else
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();

                var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var dialog = new AlertDialog.Builder(contextThemeWrapper);

                // Any failure turns the whole summary into an error list whose OK returns home;
                // only a run without failures offers the gateway update.
                if (ErrorList.Count > 0)
                {
                    dialog.SetTitle("ERROR");

                    var errorString = "The following device could not be added.\n";

                    for (var i = 0; i < ErrorList.Count; i++)
                    {
                        errorString = errorString + ErrorList[i] + "\n";
                    }

                    dialog.SetMessage(errorString);
                    dialog.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        Finish();

                        var intent = new Intent(this, typeof(SHomeActivity));
                        intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        StartActivity(intent);
                    });
                }
                else
                {
                    dialog.SetTitle("SUCCESS");
                    dialog.SetMessage("Device Successfully Added");
                    // OK on success sends the update command with true and -1 as extra arguments,
                    // and its reply is handled by ClientOnBbUpdatingIDev.
                    dialog.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.BBUpdateIDevCommand(), true, -1);
                        Toast.MakeText(this, "Updating Gateway, this may take a while", ToastLength.Long).Show();
                    });
                }
                dialog.SetCancelable(false);
                dialog.Show();
            }
        }

        /// <summary>
        /// Shows the client-driven loading dialog on the UI thread.
        /// </summary>
        void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() => { SDialogHandler.ShowLoadingCommandProgressDialog(this); });
        }

        /// <summary>
        /// Closes the client-driven loading dialog on the UI thread.
        /// </summary>
        void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() => { SDialogHandler.CancelLoadingCommandProgressDialog(); });
        }

        /// <summary>
        /// Each event is treated as the full current set of detected devices. An event with an
        /// empty list is ignored and the previous list is kept.
        /// </summary>
        void ClientOnDeviceDetected(object sender, DeviceDetectedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (DeviceDetectList == null)
                {
                    return;
                }
                if (DeviceDetectList.Adapter == null)
                {
                    return;
                }
                if (DetectedDeviceData == null)
                {
                    return;
                }
                if (args.DeviceInfo.Count <= 0)
                {
                    return;
                }

                // Clearing before rebuilding means devices repeated across events are not added
                // twice.
                DetectedDeviceData.Clear();
                foreach (var x in args.DeviceInfo)
                {
                    var data = SDetectSmartSwitchDataItem.Create(x);
                    DetectedDeviceData.Add(data);
                }

                // While the step dialog is open, its counter shows the total and its info line the
                // last device. For example, two devices give "2" and the second device's
                // "ModelName (UserSerialNo)".
                if (AddStepDialog != null && AddStepDialog.IsShowing)
                {
                    using (var deviceCountTextView = AddStepDialog.FindViewById<TextView>(Resource.Id.DeviceCountTextView))
                    using (var deviceInfoTextView = AddStepDialog.FindViewById<TextView>(Resource.Id.DeviceInfoTextView))
                    {
                        deviceCountTextView.Text = DetectedDeviceData.Count.ToString();
                        deviceInfoTextView.Text = string.Format("{0} ({1})", ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.ModelName, ((SDetectSmartSwitchDataItem)DetectedDeviceData.Last()).DeviceInfo.UserSerialNo);
                    }
                }

                // Switches from the spinner to the list and enables clear and add now that there
                // is something to act on.
                ProgressLayout.Visibility = ViewStates.Gone;
                DetectedLayout.Visibility = ViewStates.Visible;

                ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).UpdateData(DetectedDeviceData);
                ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetInvalidated();
                ((SDetectedDeviceListAdapter)DeviceDetectList.Adapter).NotifyDataSetChanged();

                ClearListButton.Enabled = true;
                AddDeviceButton.Enabled = true;

                // Asks for the options menu to be rebuilt after the list changes.
                InvalidateOptionsMenu();
            });
        }

        /// <summary>
        /// Shown when the client reports a command that timed out.
        /// </summary>
        void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
            });
        }

        /// <summary>
        /// Nothing is done here; connection progress is shown by the server-info and gateway-info
        /// handlers.
        /// </summary>
        void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() => { });
        }

        /// <summary>
        /// Adds one dot to the connect dialog title per progress step, so "Connecting to server ."
        /// becomes "Connecting to server ..".
        /// </summary>
        void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        /// <summary>
        /// Once the gateway info arrives, logs in with the current profile's user name and password
        /// together with GatewayInfo.Seed.
        /// </summary>
        void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                var userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, userName, password));
            });
        }

        /// <summary>
        /// Closes every loading and connect dialog, so none is left spinning after a failed
        /// connection.
        /// </summary>
        void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }

        /// <summary>
        /// Closes the connect dialog and shows a centered toast naming the connection target,
        /// unless the app has just come back from background. After a reconnect it resends the
        /// command that was interrupted.
        /// </summary>
        void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                try
                {
                    if (!((SApplication)Application).WasInBackground)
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
                    // If showing the toast throws, the same text is written to the log instead.
                    CalvonexLog.WriteLog(this, string.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.Info);
                }

                // IsReconnecting is cleared before the resend, so the command goes out once per
                // reconnect; an empty LastDisconnectedCommand sends nothing.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand);
                    }
                }
            });
        }

        /// <summary>
        /// A failed login ends the session: OK stops any open connection, finishes every activity
        /// in the task and opens SStartActivity.
        /// </summary>
        void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var dialog = new AlertDialog.Builder(contextThemeWrapper);

                dialog.SetTitle("ERROR");
                dialog.SetMessage(args.Message);
                dialog.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }

                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                dialog.SetCancelable(false);
                dialog.Show();
            });
        }

        /// <summary>
        /// Decides whether to reconnect when a network appears. If the active network matches the
        /// gateway connection type (WiFi with WiFi, or Cellular with the type paired with it in the
        /// condition), the connection restarts with IsReconnecting set, so the last command is
        /// resent after login. Otherwise a logged-in connection is kept, a connected but not
        /// logged-in one restarts, and with no connection a new one starts if any network is
        /// active.
        /// </summary>
        void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.WiFi) ||
                    (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Cellular && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Senet))
                {
                    CalvonexGlobalComponents.Client.StopConnect();

                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Successful)
                        {
                            return;
                        }

                        CalvonexGlobalComponents.Client.StopConnect();

                        CalvonexGlobalComponents.Client.IsReconnecting = true;
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                    else
                    {
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                        {
                            CalvonexGlobalComponents.Client.StartConnect();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Losing the network closes all loading dialogs and stops the connection;
        /// ClientOnNetworkAvailable starts it again.
        /// </summary>
        void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();

                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        /// <summary>
        /// Opens the connect dialog, showing hosts that contain "cloud.example" as "server" instead
        /// of by address. The text ends in " ." so the server-info and gateway-info handlers can
        /// append progress dots.
        /// </summary>
        void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (args.HostNameOrAddress.Contains("cloud.example"))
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
        #endregion

        #region Widget Events
        /// <summary>
        /// Toggles detection on the gateway. When not detecting it sends start-detect with the
        /// switch value, otherwise stop-detect, both passing true and 10 * 1000, and the screen
        /// only changes when the reply arrives. When the client is not connected it starts a
        /// connection and sends nothing, so the click must be repeated after connecting.
        /// </summary>
        private void StartDetectButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }
            // A click that HasMultiClick reports as repeated is dropped, so fast double taps do
            // not send two commands.
            if (button.HasMultiClick())
            {
                return;
            }

            if (CalvonexGlobalComponents.Client.IsConnected())
            {
                if (!isDetecting)
                {
                    RunOnUiThread(() => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectSirenSensorCommand(DetectNewDeviceSwitch.Checked), true, 10 * 1000); });
                }
                else
                {
                    RunOnUiThread(() => { CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectSirenSensorCommand(), true, 10 * 1000); });
                }
            }
            else
            {
                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                }

                CalvonexGlobalComponents.Client.StartConnect();
            }
        }

        /// <summary>
        /// After confirmation, empties both DetectedDeviceData and the client's
        /// SmartDataHandler.DeviceInfoList, refreshes the adapter, disables this clear button (the
        /// outer sender) and hides the list. The add button keeps its enabled state.
        /// </summary>
        private void ClearListButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }
            if (button.HasMultiClick())
            {
                return;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            dialog.SetTitle("Confirmation");
            dialog.SetMessage("Are you sure you want to clear the list?");
            dialog.SetPositiveButton("YES", (o, args) =>
            {
                DetectedDeviceData.Clear();
                CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();

                // With no adapter there is nothing to refresh, so the remaining UI updates are
                // skipped; the data has already been cleared.
                if (DeviceDetectList.Adapter == null)
                {
                    return;
                }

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

        /// <summary>
        /// Sends stop-detect and then enter-setup-mode back to back. Their replies arrive through
        /// BBReply and go to ClientOnStopDetectingSensor and ClientOnEnterSetupMode, and the latter
        /// starts the add chain.
        /// </summary>
        void AddDeviceButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }
            if (button.HasMultiClick())
            {
                return;
            }

            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectSirenSensorCommand());
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand());
        }

        /// <summary>
        /// Shows the manual reset steps for a siren sensor; the dialog only informs, and nothing is
        /// sent to the gateway.
        /// </summary>
        void ResetCommunicationSettingsButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }
            if (button.HasMultiClick())
            {
                return;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var dialog = new AlertDialog.Builder(contextThemeWrapper);

            dialog.SetTitle("Information");
            dialog.SetMessage(string.Format("Follow the following steps to reset the communication settings of a wireless  siren sensors (WS02)\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}",
                "1. Open the cover.",
                "2. Remove the power.",
                "3. Press and hold the tamper switch.",
                "4. Attach back the power",
                "5. After you hear 2 beeps, quickly press the tamper switch 8 times. You must do this within 3 seconds.",
                "6. You will hear 5 beeps if the sensor is reset successfully."));
            dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            dialog.SetCancelable(false);
            dialog.Show();
        }
        #endregion
    }
}
