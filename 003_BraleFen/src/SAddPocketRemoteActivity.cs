/*
 * Runs a screen that detects pocket remotes through the shared gateway client, lists what it
 * finds, and adds the chosen devices to the gateway one at a time. Button clicks send commands
 * through CalvonexGlobalComponents.Client. The replies come back as EventManager events, mostly
 * BBReply, which is dispatched by command name and handled on the UI thread; the handlers update
 * isDetecting, DetectedDeviceData and which layouts are visible. Adding is a chain of steps: Add
 * Device sends stop-detect and enter-setup-mode, then the setup-mode reply or EIDevDetected sends
 * AddDevice for the first item. Each AddDevice reply then sends the next item, tracked by Index,
 * and failures collect in ErrorList until a summary dialog appears. Handlers are subscribed in
 * OnStart and removed in OnStop and OnDestroy, because the client and its EventManager are global
 * and would otherwise keep calling into an activity that is no longer shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Console = System.Console;

namespace BraleFen
{
    /// <summary>
    /// NoHistory = true keeps the activity out of the back stack once the user leaves it, and the
    /// screen is locked to portrait.
    /// </summary>
    [Activity(Label = "Add Pocket Remote", Icon = "@drawable/icon", Theme = "@style/Theme.Senzostyle", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, NoHistory = true)]
    public class SAddPocketRemoteActivity : SActivity, INetworkEvents, IWidgetEvents, IEvents
    {
        /// <summary>
        /// Set to true when a StartDetectPocketRemote reply succeeds or has no status, and set to
        /// false when a StopDetectPocketRemote reply succeeds or has no status. It decides whether
        /// the start button sends a start or a stop command and whether its label reads START or
        /// STOP; clicking the button does not change it.
        /// </summary>
        private bool isDetecting;
        /// <summary>
        /// Set to true once the add sequence has begun, either by an EnterSetupMode reply reporting
        /// setup mode or by ClientOnEIDevDetected. While it is true, EIDevDetected events are
        /// ignored, so the first AddDevice is not sent twice. Only OnCreate sets it back to false.
        /// </summary>
        private bool isGatewayInSetupMode;
        /// <summary>
        /// Created in OnCreate with the application context. ReRegisterReceiver registers it for
        /// connectivity-change broadcasts, OnStop and OnDestroy unregister it, and OnDestroy
        /// disposes it and sets it to null.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        /// <summary>
        /// These view accessors call FindViewById on every access and cache nothing, so each use
        /// walks the view hierarchy again. The result is null if the id is not in the current
        /// layout.
        /// </summary>
        public Button StartDetectButton
        {
            get { return FindViewById<Button>(Resource.Id.AddPRemote_StartDetectButton); }
        }

        public Button ClearListButton
        { 
            get { return FindViewById<Button>(Resource.Id.AddPRemote_ClearListButton); }
        }

        public LinearLayout DetectedLayout
        {
            get { return FindViewById<LinearLayout>(Resource.Id.AddPRemote_DetectedLayout); }
        }

        public ListView DeviceDetectList
        {
            get { return FindViewById<ListView>(Resource.Id.AddPRemote_DeviceDetectListView); }
        }

        public Button AddDeviceButton
        {
            get { return FindViewById<Button>(Resource.Id.AddPRemote_AddDeviceButton); }
        }

        public RelativeLayout ProgressLayout
        {
            get { return FindViewById<RelativeLayout>(Resource.Id.AddPRemote_ProgressLayout); }
        }

        public ProgressBar DetectProgressBar
        {
            get { return FindViewById<ProgressBar>(Resource.Id.AddPRemote_DetectProgressBar);  }
        }

        /// <summary>
        /// The same list instance is handed to the adapter in OnStart. ClientOnDeviceDetected
        /// replaces its contents, Index points into it during the add sequence, and a non-empty
        /// list makes the back actions ask for confirmation.
        /// </summary>
        public List<IAdvancedListComponent> DetectedDeviceData { get; private set; }

        /// <summary>
        /// Created empty in OnCreate. Each failed or unanswered AddDevice appends a line of the
        /// form "Model (UserSerialNo): message", and whether the list has entries picks the ERROR
        /// or the SUCCESS summary.
        /// </summary>
        private List<string> ErrorList { get; set; }

        private IMenu MainMenu { get; set; }

        /// <summary>
        /// Position of the next device to add. After AddDevice is sent for item k, Index becomes
        /// k+1, so the reply handler reads item Index-1 as the device the reply is about.
        /// </summary>
        private int Index { get; set; }

        /// <summary>
        /// Holds the latest setup-mode dialog built in ClientOnEnterSetupMode, so it can be
        /// dismissed when the next reply arrives or when the activity is destroyed.
        /// </summary>
        private AlertDialog CurrentDialog { get; set; }

        /// <summary>
        /// The instructions dialog opened after detection starts. ClientOnDeviceDetected writes its
        /// counter and device-ID text views, and a successful stop-detect reply dismisses it.
        /// </summary>
        protected AlertDialog AddStepDialog { get; set; }

        /// <summary>
        /// Sets up the layout, empty lists, initial button states and the connectivity receiver.
        /// Events and the receiver registration are left to OnStart, so they match the visible
        /// lifetime of the screen.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);
                SetContentView(Resource.Layout.AddPocketRemote_Layout);

                DetectedDeviceData = new List<IAdvancedListComponent>();
                ErrorList = new List<string>();

                // Tints the progress spinner by multiplying its drawable with opaque ARGB(255, 64,
                // 191, 255). In Multiply mode each channel is scaled by value/255, so a white
                // pixel becomes exactly that colour and a black pixel stays black.
                DetectProgressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);
                
                // Both buttons stay disabled until ClientOnDeviceDetected fills the list and
                // enables them. A successful start reply can also enable Add Device if items are
                // already present.
                ClearListButton.Enabled = false;
                AddDeviceButton.Enabled = false;

                isDetecting = false;
                isGatewayInSetupMode = false;

                // On a new activity instance the field is still null, so a fresh receiver bound to
                // the application context is created. Otherwise the static Initialize is given
                // this activity.
                if (networkStateReceiver == null)
                {
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                }
                else
                {
                    NetworkStateReceiver.Initialize(this);
                }
            }
            catch (Exception exception)
            {
                // Any exception during setup goes to the fail-safe dialog instead of ending the
                // activity.
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// The receiver and events are registered here and torn down in OnStop, so the shared
        /// client only calls these handlers while the screen is visible. ReRegisterEvents removes
        /// before adding, so a repeated OnStart does not subscribe a handler twice.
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

                // The adapter is created once per instance and wraps DetectedDeviceData. Later
                // updates pass the same list back through UpdateData.
                if (DeviceDetectList.Adapter == null)
                {                     
                    DeviceDetectList.Adapter = new SDetectedDeviceListAdapter(this, DetectedDeviceData);
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// Detaches the click and client handlers and the connectivity receiver when the screen
        /// stops being visible. UnregisterReceiver throws if the receiver is not currently
        /// registered, and the inner catch absorbs that, so the cleanup still completes.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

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

            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// Repeats the OnStop detachment and then releases dialogs, the menu and the receiver.
        /// base.OnDestroy is in the finally block, so it runs even when a cleanup step throws and
        /// the fail-safe dialog is opened.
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
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                    // ignored
                }

                // CLEAR MEMORIES
                if (MainMenu != null)
                {
                    MainMenu.Dispose();
                    MainMenu = null;
                }

                // Each dialog is dismissed before it is disposed, so no dialog window stays
                // showing after its activity has been destroyed.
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

                // The receiver is disposed only after the unregister attempt above, then set to
                // null so nothing uses the released object.
                if (networkStateReceiver != null)
                {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
            finally
            {
                base.OnDestroy();
            }
        }

        /// <summary>
        /// When the app returns from the background, the client handlers are removed and added
        /// again so each is subscribed once, and the connectivity receiver is registered again.
        /// Click handlers are left as they are.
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
        /// Handles the action-bar item. For the one fixed id checked below, unadded devices trigger
        /// a confirmation before the screen closes; every other item goes to the base
        /// implementation.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int itemId = item.ItemId;

            // With devices listed, the method returns false at once and the screen stays open.
            // Finishing happens only in the YES callback, which first clears the list and drops
            // the client handlers.
            if (itemId == 16908332)
            {
                if (DetectedDeviceData.Count > 0)
                {
                    ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var alert = new AlertDialog.Builder(themedContext);
                    alert.SetTitle("Confirmation");
                    alert.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");
                    alert.SetPositiveButton("YES", (sender, args) =>
                    {
                        DetectedDeviceData.Clear();
                        RemoveNetworkEvents();

                        Finish();
                    });
                    // A null NO handler just closes the dialog and keeps the detected list
                    // untouched. SetCancelable(false) means the dialog cannot be dismissed any
                    // other way.
                    alert.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>) null);
                    alert.SetCancelable(false);
                    alert.Show();
                    return false;
                }
                else
                {
                    // With nothing listed, the client handlers are detached and the activity
                    // finishes without asking.
                    RemoveNetworkEvents();
                    Finish();
                    return base.OnOptionsItemSelected(item);
                }
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Same confirmation rule as the action-bar item: with at least one detected device, the
        /// back press is replaced by a YES/NO dialog, and base.OnBackPressed runs only when the
        /// list is empty. This dialog uses the activity itself as context rather than the themed
        /// wrapper.
        /// </summary>
        public override void OnBackPressed()
        {
            if (DetectedDeviceData.Count > 0)
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle("Confirmation");
                alert.SetMessage("The currently unadded devices will be removed. Are you sure you want to go back?");
                alert.SetPositiveButton("YES", (sender, args) =>
                {
                    DetectedDeviceData.Clear();
                    RemoveNetworkEvents();

                    Finish();
                });
                alert.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>) null);
                alert.SetCancelable(false);
                alert.Show();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Builds and shows the non-cancelable instructions dialog. It returns early when one is
        /// already showing, so a second start reply does not stack another dialog on top.
        /// </summary>
        private void ShowAddStepDialog()
        {
            if (AddStepDialog != null && AddStepDialog.IsShowing)
            {
                return;
            }

            var themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder builder = new AlertDialog.Builder(themedContext);
            // The using blocks dispose only the managed wrappers of the inflated views. The
            // inflated view itself is passed to SetView and stays in the dialog, which is why
            // ClientOnDeviceDetected can look these views up again by id.
            using (View dialog = LayoutInflater.Inflate(Resource.Layout.AddSteps_Layout, null))
            {
                using (TextView addStepTitle = dialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_AddStepTitle))
                {
                    using (TextView addStepMessage = dialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_AddStepMessage))
                    {
                        using (Button button = dialog.FindViewById<Button>(Resource.Id.AddPRemote_Dialog_AddStepActionButton))
                        {
                            using (TextView counter = dialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_DetectCounter))
                            {
                                using (TextView deviceID = dialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_DetectedDeviceID))
                                {
                                    addStepTitle.Text = "Steps to detect Pocket Remote";
                                    addStepMessage.Text = "1) Press the program button on the Pocket Remote until it beeps.\n" +
                                      "2) The detected Pocket Remote's serial number will be shown below. To proceed, simply tap the 'OK' button tap the 'Add device' button.\n" +
                                      "3) If you do not tap the Add Device button within 30 seconds, the Pocket Remote will be removed from here.";
                                    // The counter starts at "0" and the device-ID line starts
                                    // empty. ClientOnDeviceDetected later writes the detected
                                    // count and the model and serial of the last detected device.
                                    counter.Text = 0.ToString();
                                    deviceID.Text = string.Empty;
                                    button.Text = "OK";
                                    // The OK button belongs to the inflated layout, not to the
                                    // dialog's own button bar, so tapping it does not close the
                                    // dialog. It only sends the stop-detect command, and the
                                    // dialog closes when a successful StopDetectPocketRemote reply
                                    // reaches ClientOnStopDetectingPocketRemote.
                                    button.Click += (sender, args) =>
                                    {
                                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectPocketRemoteCommand(false), true, 15000);
                                    };

                                    builder.SetView(dialog);
                                }
                            }
                        }
                    }
                }
            }

            // Non-cancelable, so back or an outside tap cannot close it. The stop reply handler
            // and OnDestroy are the places that dismiss it.
            builder.SetCancelable(false);
            AddStepDialog = builder.Create();
            AddStepDialog.Show();
        }

        /// <summary>
        /// Unregisters first, ignoring failure, and then registers in the finally block, so the
        /// receiver ends up registered once for connectivity-change broadcasts whether or not it
        /// was registered before.
        /// </summary>
        public void ReRegisterReceiver()
        {
            try
            {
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
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
            }
        }

        /// <summary>
        /// Remove-then-add keeps each handler subscribed once, however many times this is called.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddNetworkEvents();
            AddWidgetEvents();
        }

        /// <summary>
        /// The button handlers removed here must match those added in AddWidgetEvents.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            StartDetectButton.Click -= StartDetectButtonOnClick;
            ClearListButton.Click -= ClearListButtonOnClick;
            AddDeviceButton.Click -= AddDeviceButtonOnClick;
        }

        /// <summary>
        /// Every EventManager handler added in AddNetworkEvents has its removal here. A handler
        /// added there without a matching line here would stay attached to the global client after
        /// the activity stops.
        /// </summary>
        public void RemoveNetworkEvents()
        {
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

        /// <summary>
        /// Subscribes this activity to the global client's events. The handlers do their UI work on
        /// the UI thread themselves, because the events may be raised from another thread.
        /// </summary>
        public void AddNetworkEvents()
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

        public void AddWidgetEvents()
        {
            StartDetectButton.Click += StartDetectButtonOnClick;
            ClearListButton.Click += ClearListButtonOnClick;
            AddDeviceButton.Click += AddDeviceButtonOnClick;
        }

        /// <summary>
        /// HasMultiClick drops quick repeated taps. The click only sends stop-detect and
        /// enter-setup-mode; the actual adding starts when the EnterSetupMode reply or an
        /// EIDevDetected event arrives.
        /// </summary>
        private void AddDeviceButtonOnClick(object sender, EventArgs eventArgs)
        {
            Button addDeviceButton = sender as Button;
            if (addDeviceButton == null || addDeviceButton.HasMultiClick())
            {
                return;
            }

            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectPocketRemoteCommand(true), false);
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), false);
        }

        /// <summary>
        /// After a YES, both the local list and the global SmartDataHandler.DeviceInfoList are
        /// emptied. If there is no adapter, the lambda returns after clearing the data and skips
        /// the list refresh, the button disabling and the layout change.
        /// </summary>
        private void ClearListButtonOnClick(object sender, EventArgs eventArgs)
        {
            Button clearListButton = sender as Button;
            if (clearListButton == null || clearListButton.HasMultiClick())
            {
                return;
            }

            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);
            alert.SetTitle("Confirmation");
            alert.SetMessage("Are you sure you want to clear the list?");
            alert.SetPositiveButton("YES", (o, args) =>
            {
                DetectedDeviceData.Clear();
                CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();

                if (DeviceDetectList.Adapter == null)
                {
                    return;
                }

                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).UpdateData(DetectedDeviceData);
                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).NotifyDataSetInvalidated();
                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).NotifyDataSetChanged();

                (sender as Button).Enabled = false;
                // Rebuilds the options menu so it reflects the now-empty list, and the
                // detected-devices panel is hidden.
                InvalidateOptionsMenu();
                DetectedLayout.Visibility = ViewStates.Gone;
            });
            alert.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>) null);
            alert.SetCancelable(false);
            alert.Show();
        }

        /// <summary>
        /// Connected: sends start or stop detection depending on isDetecting, and the flag and
        /// label change only when the reply arrives. Not connected: starts a connection, and the
        /// connect and login handlers below carry on from there.
        /// </summary>
        private void StartDetectButtonOnClick(object sender, EventArgs eventArgs)
        {
            Button startDetectButton = sender as Button;
            if (startDetectButton == null || startDetectButton.HasMultiClick())
            {
                return;
            }

            if (CalvonexGlobalComponents.Client.IsConnected())
            {
                if (!isDetecting)
                {
                    this.RunOnUiThread(() =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectPocketRemoteCommand(true), true, 10000);
                    });
                }
                else
                {
                    this.RunOnUiThread(() =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectPocketRemoteCommand(false), true, 10000);
                    });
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
        /// Command replies arrive here, possibly off the UI thread, and are dispatched on the UI
        /// thread by command name. A name not listed below is ignored, so a new reply type needs
        /// its own case.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "BBUpdateIDev":
                        ClientOnBbUpdatingIDev(args.Reply, args.Status, args.Message);
                        break;
                    case "StartDetectPocketRemote":
                        ClientOnStartDetectingPocketRemote(args.Reply, args.Status, args.Message);
                        break;
                    case "StopDetectPocketRemote":
                        ClientOnStopDetectingPocketRemote(args.Reply, args.Status, args.Message);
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
                    default:
                        break;
                }
            });
        }
        
        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
            });
        }

        /// <summary>
        /// Each server or gateway info step appends one dot to the connect dialog title. For
        /// example, "Connecting to server ." becomes "Connecting to server ..", then "Connecting to
        /// server ..." once gateway info also arrives.
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            this.RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }


        /// <summary>
        /// Once gateway info is in, the handler logs in using the gateway's Seed and the current
        /// profile's user name and password. A successful login continues in
        /// ClientOnLoginSuccessful and a failed one in ClientOnLoginFailed.
        /// </summary>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            this.RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                string userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, userName, password), false, 15000);             
            });
        }


        /// <summary>
        /// A failed connection closes the command-progress, connect and loading dialogs, so none of
        /// them stays on screen.
        /// </summary>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }


        /// <summary>
        /// Closes the connect dialog, then shows a centred toast naming the server or the profile's
        /// IP address, unless the app was just in the background. If the toast throws, the same
        /// text goes to the log instead.
        /// </summary>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                try
                {
                    if (!((SApplication) Application).WasInBackground)
                    {
                        using (
                            Toast toast = Toast.MakeText(this,
                                string.Format("Connected to {0}",
                                    CalvonexGlobalComponents.Client.IsUsingCloudServer
                                        ? "Calvonex Server"
                                        : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress),
                                ToastLength.Short))
                        {
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this,
                        string.Format("Connected to {0}",
                            CalvonexGlobalComponents.Client.IsUsingCloudServer
                                ? "Calvonex Server"
                                : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.TOAST);
                }

                // After a reconnect, the last command interrupted by the disconnect is sent again,
                // if there is one, and the device list is requested. A first connection only
                // requests the device list.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                    {
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexGlobalComponents.Client.LastDisconnectedCommand, false);
                    }

                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false);
                }
                else
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false);
                }

            });            
        }


        /// <summary>
        /// Shows the server's failure message in a non-cancelable dialog. OK drops any live
        /// connection, closes this screen and opens SStartActivity.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);
                alert.SetTitle("ERROR");
                alert.SetMessage(args.Message);
                alert.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }

                    Finish();

                    StartActivity(new Intent(this, typeof (SStartActivity)));
                });

                alert.SetCancelable(false);
                alert.Show();
            });
        }


        /// <summary>
        /// Worked cases: WIFI with a WIRELESS gateway, or MOBILE with a CELLULAR gateway, always
        /// restarts the connection in reconnect mode. On any other pairing, a connected and
        /// logged-in client is left alone, a connected client that is not logged in is restarted,
        /// and a disconnected client connects if any network is active.
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WIFI &&
                     CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.WIRELESS) ||
                    (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.MOBILE &&
                     CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.CELLULAR))
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LOGGEDIN)
                        {
                            return;
                        }

                        CalvonexGlobalComponents.Client.StopConnect();
                        CalvonexGlobalComponents.Client.IsReconnecting = true;
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                    else
                    {
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.NONE)
                        {
                            CalvonexGlobalComponents.Client.StartConnect();
                        }
                    }
                }
            });            
        }


        /// <summary>
        /// Losing the network closes all three progress and connect dialogs and stops the client.
        /// ClientOnNetworkAvailable starts it again later.
        /// </summary>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();

                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        
        /// <summary>
        /// If the host contains "gateway-cloud.example", the dialog reads "Connecting to server .";
        /// otherwise the raw host name or address is shown. The trailing dot is what the info
        /// handlers add to.
        /// </summary>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                if (args.HostNameOrAddress.Contains("gateway-cloud.example"))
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

        /// <summary>
        /// Starts the add sequence with item 0 if setup mode has not already started it and the
        /// first list item holds device info. It sends AddDevice, sets Index to 1 so the reply
        /// handler reads item 0, and sets the flag, so later EIDevDetected events do nothing.
        /// </summary>
        private void ClientOnEIDevDetected(object sender, EIDevDetectedHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                if (isGatewayInSetupMode)
                {
                    return;
                }

                if (DetectedDeviceData.Count <= 0)
                {
                    return;
                }

                Index = 0;

                if (! (DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
                {
                    return;
                }
                
                if ((DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo == null)
                {
                    return;
                }

                CalvonexDeviceInfo deviceInfo = (DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo;
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, true), false);

                ++Index;
                isGatewayInSetupMode = true;
            });            
        }

        /// <summary>
        /// Runs on the UI thread through ClientOnBbReply. A previous setup dialog is replaced only
        /// if it is still showing. The outcomes are: no reply or status false shows an error; a
        /// reply with inSetupMode starts adding item 0 and shows no dialog; any other reply asks
        /// the user to press the gateway button, and Cancel there exits setup mode.
        /// </summary>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message, bool inSetupMode)
        {
            if (CurrentDialog != null)
            {
                if (CurrentDialog.IsShowing)
                {
                    CurrentDialog.Dismiss();
                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }
            }

            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);

            if (!reply)
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway");
                alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
            }
            else
            {
                if (status != null && !((bool) status))
                {
                    alert.SetTitle("ERROR");
                    alert.SetMessage(message);
                    alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }
                else
                {
                    if (inSetupMode)
                    {
                        isGatewayInSetupMode = true;

                        // Each early return in this branch leaves isGatewayInSetupMode true
                        // without sending anything, so a later EIDevDetected event will not start
                        // the sequence either.
                        if (DetectedDeviceData.Count <= 0)
                        {
                            return;
                        }

                        Index = 0;

                        if (!(DetectedDeviceData[Index] is SDetectSmartSwitchDataItem))
                        {
                            return;
                        }

                        if ((DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo == null)
                        {
                            return;
                        }

                        CalvonexDeviceInfo deviceInfo =
                            (DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo;
                        SDialogHandler.ShowLoadingCommandProgressDialog(this);
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, true), false);

                        // Index becomes 1, so ClientOnAddDevice matches the reply to item 0. The
                        // return skips the dialog at the end of the method.
                        ++Index;
                        return;
                    }
                    else
                    {
                        alert.SetTitle("INFORMATION");
                        alert.SetMessage("Please press the button on the gateway");
                        alert.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(false), true, 15000);
                        });
                    }
                }
            }

            alert.SetCancelable(false);
            CurrentDialog = alert.Create();
            CurrentDialog.Show();
        }

        /// <summary>
        /// The title is always set. The message is set only when there was no reply or when the
        /// status is false, so a reply whose status is true or null shows a dialog with the title
        /// alone.
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);

            alert.SetTitle("ERROR FROM SERVER");
            
            if (reply)
            {
                if (status != null && !((bool)status))
                {
                    alert.SetMessage(message);
                }
            }
            else
            {
                alert.SetMessage("Could not getting a reply from Gateway");
            }

            alert.SetCancelable(false);
            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            alert.Show();
        }

        /// <summary>
        /// Same message rule as ClientOnErrorStatus: a reply with a true or null status leaves the
        /// dialog without a message.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);

            alert.SetTitle("ERROR");

            if (reply)
            {
                if (status != null && !((bool)status))
                {
                    alert.SetMessage(message);
                }
            }
            else
            {
                alert.SetMessage("Could not getting a reply from Gateway");
            }

            alert.SetCancelable(false);
            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            alert.Show();
        }

        /// <summary>
        /// Reports the result of the gateway update that starts from the add-success dialog. A null
        /// status is shown as "Update Success!". Every outcome's OK returns home, where ClearTop
        /// with SingleTop reuses an existing SHomeActivity and removes the activities above it.
        /// </summary>
        private void ClientOnBbUpdatingIDev(bool reply, bool? status, string message)
        {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);

            if (reply)
            {
                if (status != null)
                {
                    if (!((bool) status))
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(message);
                    }
                    else
                    {
                        alert.SetTitle("SUCCESS");
                        alert.SetMessage(message);
                    }
                }
                else
                {
                    alert.SetTitle("SUCCESS");
                    alert.SetMessage("Update Success!");
                }
            }
            else
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway");
            }

            alert.SetPositiveButton("OK", (o, eventArgs) =>
            {
                Finish();

                Intent intent = new Intent(this, typeof (SHomeActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);
            });
            alert.SetCancelable(false);
            alert.Show();
        }

        /// <summary>
        /// Reads item Index-1 as the device this reply belongs to. With three devices: item 0 is
        /// sent and Index is 1; its reply sends item 1 and Index becomes 2; that reply sends item 2
        /// and Index becomes 3; then 3 - 3 = 0 ends the loop with the summary dialog.
        /// </summary>
        private void ClientOnAddDevice(bool reply, bool? status, string message)
        {
            if (DetectedDeviceData.Count <= 0)
            {
                return;
            }

            if (reply)
            {
                if (status != null && !((bool)status))
                {
                    ErrorList.Add(string.Format("{0} ({1}): {2}", (DetectedDeviceData[Index - 1] as SDetectSmartSwitchDataItem).DeviceInfo.ModelName, (DetectedDeviceData[Index - 1] as SDetectSmartSwitchDataItem).DeviceInfo.UserSerialNo, message));
                }
            }
            else //cannot get a reply
            {
                ErrorList.Add(string.Format("{0} ({1}): Unable to get a reply.", (DetectedDeviceData[Index - 1] as SDetectSmartSwitchDataItem).DeviceInfo.ModelName, (DetectedDeviceData[Index - 1] as SDetectSmartSwitchDataItem).DeviceInfo.UserSerialNo));
            }
            
            // If the next item has no device info, the method returns without sending anything,
            // advancing Index or showing a summary, and the progress dialog stays open.
            if (DetectedDeviceData.Count - Index > 0)
            {
                if ((DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo != null)
                {
                    CalvonexDeviceInfo deviceInfo = (DetectedDeviceData[Index] as SDetectSmartSwitchDataItem).DeviceInfo;
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.AddDeviceCommand(deviceInfo.SerialNo, true), false);
                }
                else
                {
                    return;
                }

                ++Index;
            }
            else
            {
                // End of the sequence: the progress dialog that the first AddDevice opened is
                // closed, and a summary is chosen depending on whether ErrorList has entries.
                SDialogHandler.CancelLoadingCommandProgressDialog();
                
                ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);


                if (ErrorList.Count > 0)
                {
                    alert.SetTitle("ERROR");

                    // One line per failure is added under a fixed header. For example, two
                    // failures give the header followed by two "Model (UserSerialNo): message"
                    // lines.
                    string errorListMessage = "The following device could not be added.\n";
                    for (int i = 0; i < ErrorList.Count; i++)
                    {
                        errorListMessage += ErrorList[i] + "\n";
                    }

                    alert.SetMessage(errorListMessage);

                    alert.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        Finish();

                        Intent intent = new Intent(this, typeof (SHomeActivity));
                        intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        StartActivity(intent);
                    });
                }
                else
                {
                    alert.SetTitle("SUCCESS");
                    alert.SetMessage("Device Successfully Added");
                    alert.SetPositiveButton("OK", (sender, eventArgs) =>
                    {
                        // On success, OK starts the gateway update. Its BBUpdateIDev reply reaches
                        // ClientOnBbUpdatingIDev, which shows the result and returns to the home
                        // screen.
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.BBUpdateIDevCommand(), true, -1);

                        Toast.MakeText(this, "Updating Gateway, this may take a while", ToastLength.Long).Show();
                    });
                }

                alert.SetCancelable(false);
                alert.Show();
            }
        }

        /// <summary>
        /// A false status or no reply offers Retry, which sends stop-detect again, or Cancel, which
        /// leaves for home. A true or null status ends detection in the UI: the label goes back to
        /// START, the steps dialog closes, and the detected panel is shown only when devices are
        /// listed.
        /// </summary>
        private void ClientOnStopDetectingPocketRemote(bool reply, bool? status, string message)
        {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);
            
            if (reply)
            {
                if (status != null)
                {
                    if (!((bool)status))
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(string.Format("{0}. Would you like to retry?", message));
                        alert.SetPositiveButton("Retry",
                            (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectPocketRemoteCommand(false), true, 15000);
                            });
                        alert.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            Finish();
                            
                            Intent intent = new Intent(this, typeof(SHomeActivity));
                            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        });
                        alert.SetCancelable(false);
                        alert.Show();
                    }
                    else
                    {
                        isDetecting = false;

                        // isDetecting was just set to false, so the label evaluates to "START".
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
                }
            }
            else
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
                alert.SetPositiveButton("Retry",
                    (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StopDetectPocketRemoteCommand(false), true, 15000);
                    });
                alert.SetNegativeButton("Cancel", (sender, args) =>
                {
                    Finish();

                    Intent intent = new Intent(this, typeof(SHomeActivity));
                    intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(intent);
                });
                alert.SetCancelable(false);
                alert.Show();
            }
        }

        /// <summary>
        /// Mirrors the stop handler. Failure or no reply offers Retry, which sends start-detect
        /// again, or Cancel. On a true or null status the label becomes STOP, the spinner is shown
        /// only while nothing is listed, and the steps dialog opens.
        /// </summary>
        private void ClientOnStartDetectingPocketRemote(bool reply, bool? status, string message)
        {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder alert = new AlertDialog.Builder(themedContext);
            
            if (reply)
            {
                if (status != null)
                {
                    if (!((bool)status))
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(string.Format("{0}. Would you like to retry?", message));
                        alert.SetPositiveButton("Retry",
                            (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectPocketRemoteCommand(true), true, 15000);
                            });
                        alert.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            Finish();

                            Intent intent = new Intent(this, typeof(SHomeActivity));
                            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        });
                        alert.SetCancelable(false);
                        alert.Show();
                    }
                    else
                    {
                        isDetecting = true;

                        StartDetectButton.Text = isDetecting ? "STOP" : "START";
                        
                        // If earlier detections are still in the list, they stay visible and Add
                        // Device stays usable. Otherwise the spinner is shown until
                        // ClientOnDeviceDetected fills the list.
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

                        ShowAddStepDialog();
                    }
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

                    ShowAddStepDialog();
                }
            }
            else
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway. Would you like to retry?");
                alert.SetPositiveButton("Retry",
                    (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.StartDetectPocketRemoteCommand(true), true, 15000);
                    });
                alert.SetNegativeButton("Cancel", (sender, args) =>
                {
                    Finish();

                    Intent intent = new Intent(this, typeof(SHomeActivity));
                    intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(intent);
                });
                alert.SetCancelable(false);
                alert.Show();
            }
        }

        /// <summary>
        /// Each event replaces the whole list with the devices it carries, so the list holds the
        /// latest set rather than a running total. An event with no devices is ignored and the
        /// current list stays. The handler also returns early if the list view, its adapter or the
        /// data list is missing.
        /// </summary>
        private void ClientOnDeviceDetected(object sender, DeviceDetectedHandlerArgs args)
        {
            this.RunOnUiThread(() =>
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

                DetectedDeviceData.Clear();

                foreach (CalvonexDeviceInfo deviceInfo in args.DeviceInfo)
                {
                    // Each device info is wrapped in a list item. The add sequence later reads it
                    // back through DeviceInfo.
                    SDetectSmartSwitchDataItem item = SDetectSmartSwitchDataItem.Create(deviceInfo);
                    DetectedDeviceData.Add(item);
                }

                // The steps dialog shows how many devices were detected and the model and user
                // serial of the last one. For example, after two devices the counter reads "2".
                if (AddStepDialog != null && AddStepDialog.IsShowing)
                {
                    using (TextView counter = AddStepDialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_DetectCounter))
                    {
                        using (TextView deviceID = AddStepDialog.FindViewById<TextView>(Resource.Id.AddPRemote_Dialog_DetectedDeviceID))
                        {
                            counter.Text = DetectedDeviceData.Count.ToString();
                            deviceID.Text = string.Format("{0} ({1})", (DetectedDeviceData.Last() as SDetectSmartSwitchDataItem).DeviceInfo.ModelName, (DetectedDeviceData.Last() as SDetectSmartSwitchDataItem).DeviceInfo.UserSerialNo);
                        }
                    }
                }

                // Once anything is detected, the spinner is replaced by the list, the adapter is
                // refreshed, and the clear and add buttons are enabled.
                ProgressLayout.Visibility = ViewStates.Gone;
                DetectedLayout.Visibility = ViewStates.Visible;
                
                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).UpdateData(DetectedDeviceData);
                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).NotifyDataSetInvalidated();
                (DeviceDetectList.Adapter as SDetectedDeviceListAdapter).NotifyDataSetChanged();

                ClearListButton.Enabled = true;
                AddDeviceButton.Enabled = true;

                InvalidateOptionsMenu();
            });            
        }

        /// <summary>
        /// Shows the shared command-progress dialog on the UI thread whenever the client asks for
        /// it.
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
            });
        }


        /// <summary>
        /// Passes the static cancel method directly to RunOnUiThread, so the dialog is closed on
        /// the UI thread.
        /// </summary>
        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            this.RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        /// <summary>
        /// A device timeout only shows a short toast, and no state on this screen changes.
        /// </summary>
        private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
            });
        }

        /// <summary>
        /// Shows messages the client sends for display as short toasts, on the UI thread.
        /// </summary>
        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            this.RunOnUiThread(() =>
            {
                Toast.MakeText(this, args.Message, ToastLength.Short).Show();
            });
        }
    }
}
