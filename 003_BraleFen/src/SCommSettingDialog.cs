/*
 * Runs a non-cancelable Android dialog that shows one device's model, serial, firmware version,
 * RFID and RF channel. From it the user can reset the device, make it follow the gateway or the
 * device, or check for new firmware. Button clicks send commands through
 * CalvonexGlobalComponents.Client, and the gateway's answers come back as Client.EventManager
 * events that ClientOnBbReply routes by command name to one handler per step. Follow-device
 * (FollowCommAction 2) starts a chain that reprograms, in order and only where present, the
 * wireless alarm interface, smart switches, sensors and pocket remotes, and each reply dialog's
 * Continue sends the next step. retryCommand and retryMinuteCount hold the last step sent so Retry
 * can resend it, and events are attached in OnStart and detached in OnStop.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Interop;
using Newtonsoft.Json.Linq;
using FenbeTra;
using String = System.String;

namespace BraleFen
{
    /// <summary>
    /// Implements the widget, network and event registration interfaces so the fragment can attach
    /// and detach its button handlers and gateway handlers as matching sets; the host passes the
    /// device record and a flag through the constructor before showing it.
    /// </summary>
    public class SCommSettingDialog : DialogFragment, IWidgetEvents, INetworkEvents, IEvents
    {
        /// <summary>
        /// Command text of the most recent chain step sent; every Retry button not tied to
        /// SetDeviceCommSetting resends exactly this string, so each step assigns it right after
        /// sending. It is null until the first chain step runs.
        /// </summary>
        private string retryCommand;
        /// <summary>
        /// Multiplier for the retry timeout: Retry sends with 60000 times this value. A step over 3
        /// smart switches stores 3 and retries with 180000, while single-target steps store 1 and
        /// retry with 60000. It is 0 until a step sets it.
        /// </summary>
        private int retryMinuteCount;

        /// <summary>
        /// View references captured in OnCreateDialog and disposed and nulled in OnDestroy;
        /// DisplayDeviceInfo and the widget event methods assume they are set.
        /// </summary>
        public TextView ModelNameTextView { get; private set; }
        public TextView SerialNoTextView { get; private set; }
        public TextView FirmwareVersionTextView { get; private set; }
        public TextView RFIDTextView { get; private set; }
        public TextView RFChannelTextView { get; private set; }

        /// <summary>
        /// Action buttons whose Click handlers are attached by AddWidgetEvents; three of them set
        /// FollowCommAction and send SetDeviceCommSetting, the fourth starts the firmware check.
        /// </summary>
        public Button FollowGatewayButton { get; private set; }
        public Button FollowDeviceButton { get; private set; }
        public Button ResetCommButton { get; private set; }
        public Button UpdateFirmwareButton { get; private set; }

        /// <summary>
        /// Device being shown and configured; its SerialNo goes into the SetDeviceCommSetting and
        /// firmware commands, and its RFIDHex and RFChannel go into every chain step.
        /// </summary>
        public CalvonexDeviceInfo DeviceInfo { get; private set; }
        private bool IsRetrievingComm { get; set; }
        /// <summary>
        /// Last action chosen by a button: 0 from Reset, 1 from Follow Gateway, 2 from Follow
        /// Device. Retry buttons reuse it to resend the same SetDeviceCommSetting, and only the
        /// value 2 makes ClientOnSetDeviceCommSetting start the peripheral chain instead of
        /// finishing.
        /// </summary>
        private int FollowCommAction { get; set; }

        /// <summary>
        /// True only when the shared smart switch list exists and holds at least one entry; an
        /// empty list counts the same as a null one, so the chain skips the switch step.
        /// </summary>
        private bool HasSmartSwitch
        {
            get
            {
                return (CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList != null &&
                        CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count > 0);
            }
        }

        /// <summary>
        /// Same null-or-empty rule applied to sensors; decides whether the sensor setup prompt
        /// appears in the chain.
        /// </summary>
        private bool HasWirelessSensor
        {
            get
            {
                return (CalvonexGlobalComponents.SmartDataHandler.SensorList != null &&
                        CalvonexGlobalComponents.SmartDataHandler.SensorList.Count > 0);
            }
        }

        /// <summary>
        /// Same rule for pocket remotes; when false, the chain ends with SetRFComm or
        /// EnterSetupMode instead of the pocket remote step.
        /// </summary>
        private bool HasPocketRemote
        {
            get
            {
                return (CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList != null &&
                        CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count > 0);
            }
        }

        /// <summary>
        /// Unlike the list checks, this only tests that AlarmData is non-null, so any alarm record
        /// at all makes the chain start with SetIOInterfaceRHC.
        /// </summary>
        private bool HasWirelessAlarm
        {
            get { return (CalvonexGlobalComponents.SmartDataHandler.AlarmData != null); }
        }

        /// <summary>
        /// The single step or result dialog on screen; each handler closes the previous one before
        /// assigning a new one, so step dialogs replace each other rather than stack.
        /// </summary>
        private AlertDialog CurrentActiveDialog { get; set; }
        /// <summary>
        /// Kept apart from CurrentActiveDialog so per-remote results from
        /// ClientOnPocketRemoteRhcReply can appear while the press-the-program-button prompt stays
        /// open underneath.
        /// </summary>
        private AlertDialog PocketRemoteDialog { get; set; }
        /// <summary>
        /// Running summary of updated pocket remotes. ShowPocketRemoteRHCDialog resets it, each
        /// PocketRemoteRHCReply appends one line, and the final success message of
        /// ClientOnCompleteSetAllPocketRemoteRHC shows it.
        /// </summary>
        private string PocketRemoteRHCMessage { get; set; }

        /// <summary>
        /// Only stores the arguments; the views do not exist yet, so nothing is displayed until
        /// OnCreateDialog runs.
        /// </summary>
        public SCommSettingDialog(CalvonexDeviceInfo deviceInfo, bool isRetrievingComm)
        {
            DeviceInfo = deviceInfo;
            IsRetrievingComm = isRetrievingComm;
        }

        /// <summary>
        /// Inflates dialog_commsetting, captures every view into the properties before
        /// DisplayDeviceInfo reads them, and returns a non-cancelable AlertDialog. Click handlers
        /// are not attached here but in OnStart through ReRegisterEvents, which runs after the
        /// dialog is created.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The same Holo light dialog theme wrapper pattern is used by every dialog in this
            // class, so all step dialogs share one look.
            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (View view = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_commsetting, null))
            {
                builder.SetTitle("Communication Setting Found");
                builder.SetMessage("Information Retrieved");

                ModelNameTextView = view.FindViewById<TextView>(Resource.Id.modelNameTextView);
                SerialNoTextView = view.FindViewById<TextView>(Resource.Id.serialNoTextView);
                FirmwareVersionTextView = view.FindViewById<TextView>(Resource.Id.firmwareVersionTextView);
                RFIDTextView = view.FindViewById<TextView>(Resource.Id.rfidTextView);
                RFChannelTextView = view.FindViewById<TextView>(Resource.Id.rfChannelTextView);

                FollowGatewayButton = view.FindViewById<Button>(Resource.Id.followGatewayButton);
                FollowDeviceButton = view.FindViewById<Button>(Resource.Id.followDeviceButton);
                ResetCommButton = view.FindViewById<Button>(Resource.Id.resetCommButton);
                UpdateFirmwareButton = view.FindViewById<Button>(Resource.Id.updateFirmwareButton);

                // Must come after the FindViewById calls above, since it writes into those views.
                DisplayDeviceInfo();

                // Back presses and outside touches do not close it, so the only exits are Cancel,
                // the success OK buttons, or the Cancel on the gateway setup prompt.
                builder.SetCancelable(false);
                // Cancelling empties the shared DeviceInfoList, the same cleanup the success paths
                // perform before dismissing.
                builder.SetNegativeButton("Cancel", (o, args) => { CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear(); });

                builder.SetView(view);
                return builder.Create();
            }
        }

        /// <summary>
        /// Copies the current DeviceInfo into the text views, converting the numeric Version and
        /// RFChannel with ToString; used at creation and again by UpdateDeviceInfo.
        /// </summary>
        private void DisplayDeviceInfo()
        {
            ModelNameTextView.Text = DeviceInfo.ModelName;
            SerialNoTextView.Text = DeviceInfo.UserSerialNo;
            FirmwareVersionTextView.Text = DeviceInfo.Version.ToString();
            RFIDTextView.Text = DeviceInfo.RFID;
            RFChannelTextView.Text = DeviceInfo.RFChannel.ToString();
        }

        /// <summary>
        /// Releases each view wrapper and nulls its property, then closes and disposes both owned
        /// dialogs if present, calling the base last. After this the view properties are null;
        /// OnStop, which Android runs before OnDestroy, has already detached the button handlers
        /// that use them.
        /// </summary>
        public override void OnDestroy()
        {
            ModelNameTextView.Dispose();
            ModelNameTextView = null;

            SerialNoTextView.Dispose();
            SerialNoTextView = null;

            FirmwareVersionTextView.Dispose();
            FirmwareVersionTextView = null;

            RFIDTextView.Dispose();
            RFIDTextView = null;

            RFChannelTextView.Dispose();
            RFChannelTextView = null;

            FollowGatewayButton.Dispose();
            FollowGatewayButton = null;

            FollowDeviceButton.Dispose();
            FollowDeviceButton = null;

            ResetCommButton.Dispose();
            ResetCommButton = null;

            UpdateFirmwareButton.Dispose();
            UpdateFirmwareButton = null;

            // A step dialog may still be visible, so it is dismissed first and then disposed.
            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                }
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            // The pocket remote result dialog is tracked separately and gets the same cleanup.
            if (PocketRemoteDialog != null)
            {
                if (PocketRemoteDialog.IsShowing)
                {
                    PocketRemoteDialog.Dismiss();
                }
                PocketRemoteDialog.Dispose();
                PocketRemoteDialog = null;
            }
            
            base.OnDestroy();
        }

        /// <summary>
        /// Each time the fragment becomes visible the handlers are rebuilt, pairing with OnStop,
        /// which removes them.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            // Running after base.OnStart means the dialog and its views already exist when the
            // button handlers are attached.
            ReRegisterEvents();
        }

        /// <summary>
        /// Attaches the four button handlers; it runs through ReRegisterEvents right after a
        /// removal, so each handler ends up attached once.
        /// </summary>
        public void AddWidgetEvents()
        {
            FollowGatewayButton.Click += FollowGatewayButtonOnClick;
            FollowDeviceButton.Click += FollowDeviceButtonOnClick;
            ResetCommButton.Click += ResetCommButtonOnClick;
            UpdateFirmwareButton.Click += UpdateFirmwareButtonOnClick;
        }

        /// <summary>
        /// Removing a handler that is not attached leaves a C# event unchanged, so this is harmless
        /// when it runs before AddWidgetEvents.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            FollowGatewayButton.Click -= FollowGatewayButtonOnClick;
            FollowDeviceButton.Click -= FollowDeviceButtonOnClick;
            ResetCommButton.Click -= ResetCommButtonOnClick;
            UpdateFirmwareButton.Click -= UpdateFirmwareButtonOnClick;
        }

        /// <summary>
        /// Subscribes to the shared client's event manager. Because that manager is global, these
        /// handlers are removed in OnStop so a stopped fragment no longer reacts to gateway
        /// replies.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.PocketRemoteRHCReply += ClientOnPocketRemoteRhcReply;
            CalvonexGlobalComponents.Client.EventManager.FirmwareStatus += ClientOnFirmwareStatus;
        }

        /// <summary>
        /// Mirror of AddNetworkEvents; every subscription there has a matching removal here.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.PocketRemoteRHCReply -= ClientOnPocketRemoteRhcReply;
            CalvonexGlobalComponents.Client.EventManager.FirmwareStatus -= ClientOnFirmwareStatus;
        }

        /// <summary>
        /// Reacts to firmware status reports by replacing CurrentActiveDialog. Error statuses show
        /// an ERROR dialog, boot mode detection only closes the prompt, and the ready state asks
        /// the user to press the device's button. The work runs on the UI thread because it builds
        /// and shows dialogs.
        /// </summary>
        private void ClientOnFirmwareStatus(object sender, FirmwareStatusHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                switch (args.Status.Status)
                {
                    // Entering bootloader mode failed: any open dialog is replaced by an error,
                    // with fixed text used when the status carries no message.
                    case FirmwareStatus.EnterBootConfigStatusError:
                        if (CurrentActiveDialog != null)
                        {
                            if (CurrentActiveDialog.IsShowing)
                            {
                                CurrentActiveDialog.Dismiss();
                            }
                            CurrentActiveDialog.Dispose();
                            CurrentActiveDialog = null;
                        }

                        var contextThemeWrapper =
                            new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);

                        var builder = new AlertDialog.Builder(contextThemeWrapper);
                        builder.SetTitle("ERROR");

                        if (String.IsNullOrEmpty(args.Status.Message))
                        {
                            builder.SetMessage("Gateway Failed to enter bootloader mode");
                        }
                        else
                        {
                            builder.SetMessage(args.Status.Message);
                        }

                        // A null click handler gives an OK button that only closes this error
                        // dialog.
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        builder.SetCancelable(false);

                        CurrentActiveDialog = builder.Create();
                        CurrentActiveDialog.Show();

                        break;

                    // Boot mode was reached, so the press-the-button prompt from
                    // ReadyToEnterBootConfigMode is closed and nothing new is shown.
                    case FirmwareStatus.GatewayBootModeDetected:
                        if (CurrentActiveDialog != null)
                        {
                            if (CurrentActiveDialog.IsShowing)
                            {
                                CurrentActiveDialog.Dismiss();
                            }
                            CurrentActiveDialog.Dispose();
                            CurrentActiveDialog = null;
                        }
                        break;

                    // The gateway is reported in normal mode, which this branch presents as a
                    // failure to exit bootloader mode; the status message takes precedence over
                    // the fixed text.
                    case FirmwareStatus.GatewayNormalModeDetected:
                        if (CurrentActiveDialog != null)
                        {
                            if (CurrentActiveDialog.IsShowing)
                            {
                                CurrentActiveDialog.Dismiss();
                            }
                            CurrentActiveDialog.Dispose();
                            CurrentActiveDialog = null;
                        }
                        // The variables declared in the first case are reused here, since all
                        // cases of a C# switch share one scope.
                        contextThemeWrapper =
                            new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);

                        builder = new AlertDialog.Builder(contextThemeWrapper);
                        builder.SetTitle("ERROR");

                        if (String.IsNullOrEmpty(args.Status.Message))
                        {
                            builder.SetMessage("Gateway Failed to exit bootloader mode");
                        }
                        else
                        {
                            builder.SetMessage(args.Status.Message);
                        }

                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        builder.SetCancelable(false);

                        CurrentActiveDialog = builder.Create();
                        CurrentActiveDialog.Show();
                        break;


                    // The prompt has no buttons and cannot be cancelled, so it stays until a later
                    // status, such as GatewayBootModeDetected, or another handler replaces
                    // CurrentActiveDialog.
                    case FirmwareStatus.ReadyToEnterBootConfigMode:
                        contextThemeWrapper =
                            new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);

                        builder = new AlertDialog.Builder(contextThemeWrapper);
                        builder.SetTitle("INFORMATION");
                        builder.SetMessage(String.Format("Please press button on {0}.", DeviceInfo.ModelName));
                        builder.SetCancelable(false);

                        CurrentActiveDialog = builder.Create();
                        CurrentActiveDialog.Show();

                        break;

                    // Packet-level progress statuses need no dialog change here and are ignored.
                    case FirmwareStatus.None:
                    case FirmwareStatus.ReceivingBootProcessFailed:
                    case FirmwareStatus.ReceivingPacketProcessFailed:
                    case FirmwareStatus.ReceivingPacketProcessComplete:
                    case FirmwareStatus.ReceivingPacketCRCOkay:
                    case FirmwareStatus.ReceivingPacketCRCError:
                    case FirmwareStatus.ReceivingPacketBadCheckSum:
                    case FirmwareStatus.ReceivingPacketCodeBeingWritten:
                    case FirmwareStatus.ReceivingPacketTimeout:
                    case FirmwareStatus.ReceivingPacketCompleted:
                        break;
                    // Any status value not listed above throws inside the UI-thread callback, so a
                    // new FirmwareStatus member needs a case of its own or a place in the ignored
                    // list.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        /// <summary>
        /// Handles one pocket remote result during the pocket remote step. Each reply replaces the
        /// previous per-remote dialog, records the remote in PocketRemoteRHCMessage, and shows
        /// SUCCESS or ERROR in PocketRemoteDialog without touching CurrentActiveDialog, so the
        /// waiting prompt stays open.
        /// </summary>
        private void ClientOnPocketRemoteRhcReply(object sender, BBReplyHandlerArgs_PR args)
        {
            Activity.RunOnUiThread(() =>
            {
                if (PocketRemoteDialog != null && PocketRemoteDialog.IsShowing)
                {
                    PocketRemoteDialog.Dismiss();
                    PocketRemoteDialog.Dispose();
                    PocketRemoteDialog = null;
                }

                using (Context contextThemeWrapper = new ContextThemeWrapper(Activity,
                    Android.Resource.Style.ThemeHoloLightDialog))
                using (var builder = new AlertDialog.Builder(contextThemeWrapper))
                {
                    // args.Success supplies the remote's serial text, and a line is appended for
                    // every reply, whatever its outcome. Example: after the reset in
                    // ShowPocketRemoteRHCDialog, replies carrying A1 then B2 leave the header
                    // followed by the lines "- Pocket Remote S:N A1" and "- Pocket Remote S:N B2".
                    PocketRemoteRHCMessage += String.Format("- Pocket Remote S:N {0}\n", args.Success);

                    // Same three-way rule as the other reply handlers: no reply is an error, an
                    // explicit false status shows the gateway's message, and a true or missing
                    // status counts as success.
                    if (args.Reply)
                    {
                        if (args.Status != null)
                        {
                            if (!args.Status.Value)
                            {
                                builder.SetTitle("ERROR");
                                builder.SetMessage(args.Message);
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            }
                            else
                            {
                                builder.SetTitle("SUCCESS");
                                builder.SetMessage(String.Format("Pocket Remote ({0}) RFID and RFChannel has been updated",
                                    args.Success));
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            }
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage(String.Format("Pocket Remote ({0}) RFID and RFChannel has been updated",
                                args.Success));
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        }
                    }
                    else
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage("Could not getting a reply from Gateway");
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    }

                    builder.SetCancelable(false);
                    PocketRemoteDialog = builder.Create();
                    PocketRemoteDialog.Show();
                }
            });
        }

        /// <summary>
        /// Routes each gateway reply by its command name to the matching step handler on the UI
        /// thread; unknown names fall into default and are ignored.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    default:
                        break;

                    case "SetDeviceCommSetting":
                        ClientOnSetDeviceCommSetting(args.Reply, args.Status, args.Message);
                        break;

                    case "EnterSetupMode":
                        ClientOnEnterSetupMode(args.Reply, args.Status, args.Message);
                        break;

                    case "SetIOInterfaceRHC":
                        ClientOnSetIOInterfaceRHC(args.Reply, args.Status, args.Message);
                        break;

                    case "SetAllSmartSwitchRHC":
                        ClientOnSetAllSwitchRHC(args.Reply, args.Status, args.Message);
                        break;

                    case "SetSensorsRHC":
                        ClientOnSetAllSensorRHC(args.Reply, args.Status, args.Message);
                        break;

                    case "SetAllPocketRemoteRHC":
                        ClientOnSetAllPocketRemoteRHC(args.Reply, args.Status, args.Message);
                        break;

                    // Skipping the wait for a button press and finishing normally both end the
                    // pocket remote step, so both are closed with the same summary.
                    case "SkipPRWaitUserPressButton":
                    case "CompleteSetAllPocketRemoteRHC":
                        ClientOnCompleteSetAllPocketRemoteRHC(args.Reply, args.Status, args.Message);
                        break;

                    case "RetrieveComm":
                        ClientOnRetrieveComm(args.Reply, args.Status, args.Message);
                        break;

                    case "SetRFComm":
                        ClientOnSetRFComm(args.Reply, args.Status, args.Message);
                        break;

                    case "UpdateFirmware":
                        ClientOnUpdateFirmware(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// Final result of a firmware update started from CheckFirmwareUpdates. It closes the
        /// "Updating Firmware." connect dialog opened when UPDATE was pressed, then reports the
        /// outcome; a missing status counts as success, as in the other handlers.
        /// </summary>
        private void ClientOnUpdateFirmware(bool reply, bool? status, string message)
        {
            SDialogHandler.CancelConnectDialog();

            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                }
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage(String.Format("{0} has been successfully updated!", DeviceInfo.ModelName));
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage(String.Format("{0} has been successfully updated!", DeviceInfo.ModelName));
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }


        /// <summary>
        /// Handles the EnterSetupMode reply that ends the chain when no pocket remotes are present.
        /// On success it asks the user to press the gateway button, and its Cancel dismisses the
        /// whole fragment. On failure Retry resends retryCommand, which the sender set to
        /// EnterSetupModeCommand(false) with a count of 1.
        /// </summary>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                }
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    // The retry timeout is 60000 times retryMinuteCount, so 60000
                                    // here rather than the 15000 used on the first send.
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage(
                                "Please press the button on the gateway");
                            // Dismiss here closes the SCommSettingDialog fragment itself, not just
                            // this prompt.
                            builder.SetNegativeButton("Cancel", (sender, args) => Dismiss());
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage(
                            "Please press the button on the gateway");
                        builder.SetNegativeButton("Cancel", (sender, args) => Dismiss());
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Reports a RetrieveComm reply. Both error paths offer a Retry that resends
        /// SetDeviceCommSettingCommand with the current FollowCommAction rather than retryCommand.
        /// On success, including a missing status, OK clears DeviceInfoList and dismisses the
        /// fragment.
        /// </summary>
        private void ClientOnRetrieveComm(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo,
                                            FollowCommAction), true, 60000);
                                });
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(
                                CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo, FollowCommAction), true, 60000);
                        });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }

                // Reached only when reply is true and status is null or true; the early returns
                // above cover the error cases.
                builder.SetTitle("SUCCESS");
                builder.SetMessage("Device Communication has been configured!");
                builder.SetPositiveButton("OK", (sender, args) => { CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear(); 
                    Dismiss();
                });
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Entry point of the configuration flow, answering the command sent by the three action
        /// buttons, and errors offer a Retry with the same FollowCommAction. For actions 0 and 1,
        /// success ends the flow. For action 2 it sends the first applicable peripheral step and
        /// records it in retryCommand and retryMinuteCount, showing no dialog until that step
        /// replies.
        /// </summary>
        private void ClientOnSetDeviceCommSetting(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo,
                                            FollowCommAction), true, 60000);
                                });
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(
                                CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo, FollowCommAction), true, 60000);
                        });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }

                // Only Follow Device (2) has the peripherals reprogrammed with the device's RFID
                // and channel; Reset (0) and Follow Gateway (1) are complete once the gateway
                // confirms.
                if (FollowCommAction != 2)
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Device Communication has been configured!");
                    builder.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();
                        Dismiss();
                    });
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                }
                else
                {
                    // The chain order is alarm interface, smart switches, sensors, pocket remotes,
                    // then the final step; this picks the first one present, and each later reply
                    // handler continues from its own position.
                    if (HasWirelessAlarm)
                    {
                        // Each send is followed by storing the same command, so a Retry in the
                        // next reply handler resends this step.
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.SetIOInterfaceRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true, 60000);
                        retryCommand = CalvonexCommands.SetIOInterfaceRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                        retryMinuteCount = 1;
                    }
                    else
                    {
                        if (HasSmartSwitch)
                        {
                            // The timeout scales with the device count at 60000 per smart switch,
                            // so 4 switches give 240000, and retryMinuteCount keeps the same
                            // multiplier for retries.
                            CalvonexGlobalComponents.Client.SendCommand(
                                CalvonexCommands.SetAllSmartSwitchRHCCommand(DeviceInfo.RFIDHex,
                                    DeviceInfo.RFChannel),
                                true, 60000*CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count);
                            retryCommand = CalvonexCommands.SetAllSmartSwitchRHCCommand(DeviceInfo.RFIDHex,
                                DeviceInfo.RFChannel);
                            retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count;
                        }
                        else
                        {
                            if (HasWirelessSensor)
                            {
                                // Sensors must be put into setup mode by the user first, so a
                                // prompt is shown and the command is sent only from its Continue
                                // button.
                                ShowSetupSensorRHCDialog();
                            }
                            else
                            {
                                if (HasPocketRemote)
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex,
                                            DeviceInfo.RFChannel), true,
                                        60000*CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count);
                                    retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex,
                                        DeviceInfo.RFChannel);
                                    retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                                }
                                else
                                {
                                    // With no peripherals at all, the loading indicator is closed
                                    // and SetRFComm is sent at once; its reply is handled by
                                    // ClientOnSetRFComm.
                                    SDialogHandler.CancelLoadingCommandProgressDialog();
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel),
                                        true, 60000);
                                    retryCommand = CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                                    retryMinuteCount = 1;
                                    // On this path the shared device list is cleared as soon as
                                    // the final command is sent.
                                    CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reply to the smart switch step. Whatever the result, Continue moves on to sensors, then
        /// pocket remotes, otherwise EnterSetupMode(false); Retry resends the switch command held
        /// in retryCommand.
        /// </summary>
        private void ClientOnSetAllSwitchRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // Shared by the success dialog and both error dialogs, so the user can move past a
                // failed switch update.
                EventHandler<DialogClickEventArgs> onPositiveButton = (sender, args) =>
                {
                    if (HasWirelessSensor)
                    {
                        ShowSetupSensorRHCDialog();
                    }
                    else
                    {
                        if (HasPocketRemote)
                        {
                            CalvonexGlobalComponents.Client.SendCommand(
                                CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel),
                                true, 60000*CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count);
                            retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex,
                                DeviceInfo.RFChannel);
                            retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                        }
                        else
                        {
                            // With neither sensors nor pocket remotes, the chain ends with
                            // EnterSetupMode(false) and a 15000 timeout; its reply goes to
                            // ClientOnEnterSetupMode.
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true,
                                15000);
                            retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                            retryMinuteCount = 1;
                        }
                    }
                };

                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("Continue", onPositiveButton);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("Continue", onPositiveButton);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }

                // Reached only for a reply whose status is true or missing.
                builder.SetTitle("SUCCESS");
                builder.SetMessage("Smart Switch RFID and RFChannel has been updated!");
                builder.SetPositiveButton("Continue", onPositiveButton);
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Shows the sensor setup prompt with a custom title made of the header text and a spinning
        /// progress bar. Nothing is sent until the user presses Continue, which sends SetSensorsRHC
        /// with 60000 per sensor and records it for Retry; the reply comes to
        /// ClientOnSetAllSensorRHC.
        /// </summary>
        private void ShowSetupSensorRHCDialog()
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var titleLayout = new LinearLayout(Activity))
            using (var header = new TextView(Activity))
            using (var progressBar = new ProgressBar(Activity) {Indeterminate = true})
            using (var param = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent, 1.0f))
            {
                titleLayout.Orientation = Orientation.Horizontal;
                titleLayout.SetGravity(GravityFlags.CenterVertical);
                titleLayout.SetPadding(10, 0, 10, 0);

                header.Text = "INFORMATION";
                header.Gravity = GravityFlags.CenterVertical;
                header.TextSize = 20;
                header.SetTextColor(Color.Rgb(64, 191, 255));

                // The weight of 1.0 in param lets the header take the spare width, so the progress
                // bar sits at the end of the title row.
                titleLayout.AddView(header, param);
                titleLayout.AddView(progressBar);
                builder.SetCustomTitle(titleLayout);

                builder.SetMessage(
                    "To start updating your Wireless Sensor, please ensure the Wireless Sensor is in Setup Mode before continue.");
                builder.SetCancelable(false);
                // Registered in the negative button slot but labelled and acting as Continue; the
                // prompt offers no other way out.
                builder.SetNegativeButton("Continue", (o, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(
                        CalvonexCommands.SetSensorsRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true,
                        60000*CalvonexGlobalComponents.SmartDataHandler.SensorList.Count);
                    retryCommand = CalvonexCommands.SetSensorsRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                    retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SensorList.Count;
                });

                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Reply to the sensor step. Continue moves to pocket remotes when present, otherwise to
        /// EnterSetupMode(false), and Retry resends the stored sensor command.
        /// </summary>
        private void ClientOnSetAllSensorRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                EventHandler<DialogClickEventArgs> onPositiveButton = (sender, args) =>
                {
                    if (HasPocketRemote)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true,
                            60000*CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count);
                        retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                    }
                    else
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    }
                };

                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("Continue", onPositiveButton);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("Continue", onPositiveButton);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }

                builder.SetTitle("SUCCESS");
                builder.SetMessage("Wireless Sensor RFID and RFChannel has been updated!");
                builder.SetPositiveButton("Continue", onPositiveButton);
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Opens the pocket remote waiting prompt after the gateway accepts SetAllPocketRemoteRHC,
        /// and resets PocketRemoteRHCMessage to its header so the summary lists only this run. Skip
        /// Updating sends SkipPRWaitUserPressButton, whose reply is handled like
        /// CompleteSetAllPocketRemoteRHC.
        /// </summary>
        private void ShowPocketRemoteRHCDialog()
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var titleLayout = new LinearLayout(Activity))
            using (var header = new TextView(Activity))
            using (var progressBar = new ProgressBar(Activity) {Indeterminate = true})
            using (var param = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent, 1.0f))
            {
                titleLayout.Orientation = Orientation.Horizontal;
                titleLayout.SetGravity(GravityFlags.CenterVertical);
                titleLayout.SetPadding(10, 0, 10, 0);

                header.Text = "INFORMATION";
                header.Gravity = GravityFlags.CenterVertical;
                header.TextSize = 20;
                header.SetTextColor(Color.Rgb(64, 191, 255));

                titleLayout.AddView(header, param);
                titleLayout.AddView(progressBar);
                builder.SetCustomTitle(titleLayout);

                // Must be reset before any PocketRemoteRHCReply arrives, since that handler
                // appends to this string.
                PocketRemoteRHCMessage = "Completed Updated Pocket Remote:\n";
                builder.SetMessage(
                    "To start updating your Pocket Remote, please press the program button until it beeps to update");
                builder.SetPositiveButton("Skip Updating", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SkipPRWaitUserPressButtonCommand(), true, 10000);
                });
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Reply to the request that starts the pocket remote step. Success, or a missing status,
        /// goes straight to the waiting prompt; on error the user can Retry the stored pocket
        /// remote command or Continue to the prompt anyway.
        /// </summary>
        private void ClientOnSetAllPocketRemoteRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("Continue", (sender, args) => { ShowPocketRemoteRHCDialog(); });
                        }
                        else
                        {
                            // Returns early, so the builder prepared above is discarded and only
                            // the waiting prompt is shown.
                            ShowPocketRemoteRHCDialog();
                            return;
                        }
                    }
                    else
                    {
                        ShowPocketRemoteRHCDialog();
                        return;
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("Continue", (sender, args) => { ShowPocketRemoteRHCDialog(); });
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Ends the pocket remote step, both on normal completion and after a skip. It closes the
        /// waiting prompt and any per-remote result, then shows the summary or an error. Every
        /// Continue sends SetRFComm and stores it for Retry, so the flow ends in ClientOnSetRFComm.
        /// </summary>
        private void ClientOnCompleteSetAllPocketRemoteRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            if (PocketRemoteDialog != null && PocketRemoteDialog.IsShowing)
            {
                PocketRemoteDialog.Dismiss();
                PocketRemoteDialog.Dispose();
                PocketRemoteDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("Continue", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(
                                    CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true, 60000);
                                retryCommand = CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                                retryMinuteCount = 1;
                            });
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            // The summary lists every remote recorded in PocketRemoteRHCMessage
                            // since the waiting prompt opened.
                            builder.SetMessage(
                                "Pocket Remote RFID and RFChannel has been updated! \n " + PocketRemoteRHCMessage);
                            builder.SetPositiveButton("Continue", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(
                                    CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true, 60000);
                                retryCommand = CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                                retryMinuteCount = 1;
                            });
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Pocket Remote RFID and RFChannel has been updated! \n " + PocketRemoteRHCMessage);
                        builder.SetPositiveButton("Continue", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(
                                CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true, 60000);
                            retryCommand = CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                            retryMinuteCount = 1;
                        });
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("Continue", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true, 60000);
                        retryCommand = CalvonexCommands.SetRFCommCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                        retryMinuteCount = 1;
                    });
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Reply to the wireless alarm interface step, the first in the chain. Continue moves to
        /// smart switches, sensors or pocket remotes, whichever comes first, else to
        /// EnterSetupMode(false); Retry resends SetIOInterfaceRHC with a count of 1.
        /// </summary>
        private void ClientOnSetIOInterfaceRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // Same ordering as in ClientOnSetDeviceCommSetting minus the alarm step, so moving
                // past a failed alarm update still reaches every later device.
                EventHandler<DialogClickEventArgs> onPositiveButton = (sender, args) =>
                {
                    if (HasSmartSwitch)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.SetAllSmartSwitchRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel), true,
                            60000*CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count);
                        retryCommand = CalvonexCommands.SetAllSmartSwitchRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count;
                    }
                    else
                    {
                        if (HasWirelessSensor)
                        {
                            ShowSetupSensorRHCDialog();
                        }
                        else
                        {
                            if (HasPocketRemote)
                            {
                                CalvonexGlobalComponents.Client.SendCommand(
                                    CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex, DeviceInfo.RFChannel),
                                    true, 60000*CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count);
                                retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(DeviceInfo.RFIDHex,
                                    DeviceInfo.RFChannel);
                                retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                            }
                            else
                            {
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true,
                                    15000);
                                retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                                retryMinuteCount = 1;
                            }
                        }
                    }
                };

                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("Continue", onPositiveButton);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage("Wireless Alarm Interface RFID and RFChannel has been updated!");
                            builder.SetPositiveButton("Continue", onPositiveButton);
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless Alarm Interface RFID and RFChannel has been updated!");
                        builder.SetPositiveButton("Continue", onPositiveButton);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("Continue", onPositiveButton);
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Last step of the chain. Success, or a missing status, clears DeviceInfoList and closes
        /// the fragment when OK is pressed; errors leave the fragment open with a Retry of
        /// SetRFComm.
        /// </summary>
        private void ClientOnSetRFComm(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry",
                                (sender, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount);
                                });
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage("Device Communication has been configured!");
                            builder.SetPositiveButton("OK", (o, eventArgs) =>
                            {
                                CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();
                                Dismiss();
                            });
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Device Communication has been configured!");
                        builder.SetPositiveButton("OK", (o, eventArgs) =>
                        {
                            CalvonexGlobalComponents.SmartDataHandler.DeviceInfoList.Clear();
                            Dismiss();
                        });
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry",
                        (sender, args) => { CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000*retryMinuteCount); });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Lets the host swap in a refreshed device record. It needs the views from OnCreateDialog,
        /// and later chain steps use the new RFID and channel.
        /// </summary>
        public void UpdateDeviceInfo(CalvonexDeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            DisplayDeviceInfo();
        }

        /// <summary>
        /// RunOnUiThread lets this handler close the loading indicator whatever thread raises the
        /// event.
        /// </summary>
        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            Activity.RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        /// <summary>
        /// Opens the shared loading indicator for a command in flight, on the UI thread.
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            Activity.RunOnUiThread(() => SDialogHandler.ShowLoadingCommandProgressDialog(Activity));
        }

        /// <summary>
        /// Shows the client's log text as a short toast, again on the UI thread.
        /// </summary>
        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            Activity.RunOnUiThread(
                () => { Toast.MakeText(Activity, args.Message, ToastLength.Short).Show(); });
        }

        /// <summary>
        /// Ignores rapid repeat taps through AndroidModalHandler.HasMultiClick, then starts the
        /// asynchronous firmware check.
        /// </summary>
        private void UpdateFirmwareButtonOnClick(object sender, EventArgs eventArgs)
        {
            var btn = sender as Button;

            // Checking if null Button or Double Click.
            if ((btn == null) || AndroidModalHandler.HasMultiClick(btn))
                return;

            CheckFirmwareUpdates();
        }

        /// <summary>
        /// Closes any step dialog, picks a version file from the device's model code, downloads it
        /// while connected, and compares the device's Version with the file's version to offer
        /// UPDATE or UPDATE ANYWAY. Because this is async void, exceptions cannot reach the caller,
        /// so the catches below turn failures into an error dialog.
        /// </summary>
        private async void CheckFirmwareUpdates()
        {
            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                }
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            // Assigned by the model check below; an unrecognised model returns before any dialog
            // is built.
            string url;
            // The setting BRALEFEN_FIRMWARE_SITE points the firmware site elsewhere (the stand-in on loopback).
            var site = System.Environment.GetEnvironmentVariable("BRALEFEN_FIRMWARE_SITE") ?? "http://firmware.example";
            // The model code taken from SerialNo selects one of three version files; any other
            // code shows a toast and stops.
            if (CalvonexDevice.GetModelFromSerialNo(DeviceInfo.SerialNo) == 39)
            {
                url = site + "/downloads/latest-st3nf-firmware.txt";
            }
            else if (CalvonexDevice.GetModelFromSerialNo(DeviceInfo.SerialNo) == 38)
            {
                url = site + "/downloads/latest-st2nf-firmware.txt";
            }
            else if (CalvonexDevice.GetModelFromSerialNo(DeviceInfo.SerialNo) == 37)
            {
                url = site + "/downloads/latest-st1nf-firmware.txt";
            }
            else
            {
                Toast.MakeText(Activity, "Coming Soon in the upcoming version", ToastLength.Short).Show();
                return;
            }

            Context contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            // The web request is only tried while the gateway client reports a connection;
            // otherwise an error asks the user to reconnect.
            if (CalvonexGlobalComponents.Client.IsConnected())
            {
                try
                {
                    var webClient = new System.Net.WebClient();
                    string result = await webClient.DownloadStringTaskAsync(url);

                    // An empty download sets nothing on the builder, so the dialog shown at the
                    // end then has no title, message or buttons.
                    if (!String.IsNullOrEmpty(result))
                    {
                        // The text is parsed as a JSON object and mapped onto
                        // CalvonexUpdateVersionInfo, whose version, note and url drive the dialog
                        // below; text that does not parse lands in the generic catch.
                        var versionInfo = JObject.Parse(result).ToObject<CalvonexUpdateVersionInfo>();

                        // A lifted comparison through decimal?: when either side is null it yields
                        // false and UP TO DATE is shown. Example: device 1.2 against file 1.3
                        // offers UPDATE, while an equal or higher device version shows UP TO DATE.
                        if (((decimal?) DeviceInfo.Version) < versionInfo.version)
                        {
                            builder.SetTitle("NEW UPDATE AVAILABLE");
                            builder.SetMessage(versionInfo.note);
                            builder.SetPositiveButton("UPDATE",
                                (o, args) =>
                                {
                                    // The url from the version file is sent to the device inside
                                    // the command, and the connect dialog stays open until
                                    // ClientOnUpdateFirmware cancels it.
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateFirmwareCommand(DeviceInfo.SerialNo,
                                            versionInfo.url), false);
                                    SDialogHandler.ShowConnectDialog(Activity, "Updating Firmware.", true);
                                });
                            builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>) null);
                        }
                        else
                        {
                            builder.SetTitle("UP TO DATE");
                            builder.SetMessage(String.Format("Device firmware is up to date!"));
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            builder.SetNeutralButton("UPDATE ANYWAY",
                                (o, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateFirmwareCommand(
                                            DeviceInfo.SerialNo, versionInfo.url), false);
                                    SDialogHandler.ShowConnectDialog(Activity, "Updating Firmware.", true);
                                });
                        }
                    }
                }
                catch (System.Net.WebException exception)
                {
                    // Network failures show the exception's own message; any other failure, such
                    // as a parse error, gets the generic text below.
                    builder.SetTitle("ERROR");
                    builder.SetMessage(exception.Message);
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }
                catch (Exception)
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("An Error occured while connecting to the server.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("No connection detected. please reconnect.");
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
            }

            // The download is awaited, so the dialog may have been closed meanwhile.
            if (Activity == null)
                return;

            // Every branch above ends here, so the connection error, exceptions and version
            // results all share this display.
            builder.SetCancelable(false);
            CurrentActiveDialog = builder.Create();
            CurrentActiveDialog.Show();
        }

        /// <summary>
        /// Sends SetDeviceCommSetting with action 0; ClientOnSetDeviceCommSetting then finishes
        /// without the peripheral chain.
        /// </summary>
        private void ResetCommButtonOnClick(object sender, EventArgs eventArgs)
        {
            var btn = sender as Button;

            // Checking if null Button or Double Click.
            if ((btn == null) || AndroidModalHandler.HasMultiClick(btn))
                return;

            // Stored before sending, so the reply handler and any Retry see the same action.
            FollowCommAction = 0;
            CalvonexGlobalComponents.Client.SendCommand(
                CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo, FollowCommAction), true, 60000);
        }

        /// <summary>
        /// Action 2 is the only one that starts the alarm, switch, sensor and pocket remote chain
        /// once the gateway confirms.
        /// </summary>
        private void FollowDeviceButtonOnClick(object sender, EventArgs eventArgs)
        {
            var btn = sender as Button;

            // Checking if null Button or Double Click.
            if ((btn == null) || AndroidModalHandler.HasMultiClick(btn))
                return;

            FollowCommAction = 2;
            CalvonexGlobalComponents.Client.SendCommand(
                CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo, FollowCommAction), true, 60000);
        }

        /// <summary>
        /// Action 1; like Reset, it ends at the SUCCESS dialog once the gateway confirms.
        /// </summary>
        private void FollowGatewayButtonOnClick(object sender, EventArgs eventArgs)
        {
            var btn = sender as Button;

            // Checking if null Button or Double Click.
            if ((btn == null) || AndroidModalHandler.HasMultiClick(btn))
                return;

            FollowCommAction = 1;
            CalvonexGlobalComponents.Client.SendCommand(
                CalvonexCommands.SetDeviceCommSettingCommand(DeviceInfo.SerialNo, FollowCommAction), true, 60000);
        }

        /// <summary>
        /// Detaches the network handlers and then the button handlers, so no gateway event reaches
        /// a stopped fragment and no click runs while OnDestroy releases the views.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler, even if OnStart runs
        /// again without an OnStop in between.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }
    }
}
