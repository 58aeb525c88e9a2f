/*
 * Shows a modal dialog where the user views and changes a four-group RF ID and an RF channel, then
 * pushes the new values to every device kind through the gateway client, one step after another.
 * OnStart fetches the OK button, subscribes the widget and network handlers, and requests the
 * current values, which ClientOnReceivedRfComm writes into the fields. Pressing OK parses the
 * fields into HexedRFID and RFChannel and sends the command for the first device kind present, in
 * the order wireless alarm, smart switches, wireless sensors, pocket remotes. Each reply handler
 * shows a result dialog whose Continue button sends the next kind's command, ending with
 * EnterSetupMode and then SetRFComm. retryCommand and retryMinuteCount record the last command
 * sent so that every Retry button can resend it, while CurrentActiveDialog and PocketRemoteDialog
 * hold the status dialogs that each step replaces.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Runs as a DialogFragment whose own AlertDialog only carries the input layout. All of the
    /// update logic runs in button click handlers and in gateway reply events, which the
    /// INetworkEvents and IWidgetEvents members subscribe and unsubscribe.
    /// </summary>
    public class SChangeRFIDDialog : DialogFragment, INetworkEvents, IWidgetEvents
    {
        /// <summary>
        /// Passed to every ContextThemeWrapper in this class, so the main dialog and all status
        /// dialogs are built with the same theme.
        /// </summary>
        private const int DialogThemeResourceId = 16973939;

        private View dialogView;
        /// <summary>
        /// Holds the last command string sent by a step. Every Retry button reads this field when
        /// it is clicked, not when its dialog was built, so a Retry always resends the most recent
        /// command.
        /// </summary>
        private string retryCommand;
        /// <summary>
        /// Multiplier for the third SendCommand argument on Retry, which is 60000 *
        /// retryMinuteCount. For example, with 3 smart switches it is 3, so a Retry passes 180000,
        /// the same figure the first send used. After EnterSetupMode it is 1, so a Retry passes
        /// 60000 although the first send passed 15000.
        /// </summary>
        private int retryMinuteCount;
        /// <summary>
        /// Reset in OnCreateDialog and set by ClientOnEIDevDetected once it has sent SetRFComm.
        /// Later device-detected events therefore only close the current dialog and send nothing.
        /// </summary>
        private bool isGatewayInSetupMode;

        public EditText ChangeRFIDGroup1EditText { get; private set; }
        public EditText ChangeRFIDGroup2EditText { get; private set; }
        public EditText ChangeRFIDGroup3EditText { get; private set; }
        public EditText ChangeRFIDGroup4EditText { get; private set; }
        public Button GenerateRandomRFIDButton { get; private set; }
        public EditText ChangeRFChannelEditText { get; private set; }
        public Button GenerateRandomRFChannelButton { get; private set; }
        /// <summary>
        /// Fetched in OnStart, because the AlertDialog creates its buttons only when the dialog
        /// starts. Its Click handler is attached directly, so the fragment stays open through the
        /// whole sequence until the final success dialog calls Dismiss.
        /// </summary>
        protected Button PositiveButton { get; set; }
        /// <summary>
        /// Holds the single step dialog (prompt, error or success). Each handler dismisses and
        /// disposes the one showing before it builds the next, so the dialogs replace one another
        /// rather than stacking.
        /// </summary>
        private AlertDialog CurrentActiveDialog { get; set; }
        /// <summary>
        /// Kept apart from CurrentActiveDialog, so each per-remote result can appear while the
        /// pocket remote waiting dialog stays open underneath.
        /// </summary>
        private AlertDialog PocketRemoteDialog { get; set; }
        /// <summary>
        /// Summary text for the pocket remote step. ShowPocketRemoteRHCDialog resets it, each
        /// per-remote reply appends a line to it, and the final success dialog shows it.
        /// </summary>
        private string PocketRemoteRHCMessage { get; set; }


        /// <summary>
        /// Eight uppercase hex characters built on each valid OK click. Every later step (the
        /// Continue handlers, device detection and setup mode) reads this field and RFChannel, so
        /// all of them send the values the user confirmed last.
        /// </summary>
        private string HexedRFID { get; set; }
        private int RFChannel { get; set; }

        /// <summary>
        /// These checks read SmartDataHandler live on every call, so the chain of steps follows the
        /// device lists as they stand at each click. A null list and an empty list both count as
        /// absent.
        /// </summary>
        private bool HasSmartSwitch
        {
            get { return CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList != null && CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count > 0; }
        }
        private bool HasWirelessSensor
        {
            get { return CalvonexGlobalComponents.SmartDataHandler.SensorList != null && CalvonexGlobalComponents.SmartDataHandler.SensorList.Count > 0; }
        }
        private bool HasPocketRemote
        {
            get { return CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList != null && CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count > 0; }
        }
        /// <summary>
        /// The alarm counts as present whenever AlarmData is non-null; no count is involved, so its
        /// step always passes a fixed 60000.
        /// </summary>
        private bool HasWirelessAlarm
        {
            get { return CalvonexGlobalComponents.SmartDataHandler.AlarmData != null; }
        }

        /// <summary>
        /// Inflates the layout and caches the input widgets for the click and reply handlers. Both
        /// buttons get null listeners: OK is wired in OnStart through PositiveButton, and Cancel
        /// keeps the AlertDialog default of closing the dialog.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.SChangeRFIDDialog, null))
            {
                // Cleared on every dialog creation, so a fresh dialog can send SetRFComm again on
                // the first device-detected event.
                isGatewayInSetupMode = false;
                ChangeRFIDGroup1EditText = dialogView.FindViewById<EditText>(Resource.Id.ChangeRFIDGroup1EditText);
                ChangeRFIDGroup2EditText = dialogView.FindViewById<EditText>(Resource.Id.ChangeRFIDGroup2EditText);
                ChangeRFIDGroup3EditText = dialogView.FindViewById<EditText>(Resource.Id.ChangeRFIDGroup3EditText);
                ChangeRFIDGroup4EditText = dialogView.FindViewById<EditText>(Resource.Id.ChangeRFIDGroup4EditText);
                GenerateRandomRFIDButton = dialogView.FindViewById<Button>(Resource.Id.GenerateRandomRFIDButton);

                ChangeRFChannelEditText = dialogView.FindViewById<EditText>(Resource.Id.ChangeRFChannelEditText);
                GenerateRandomRFChannelButton = dialogView.FindViewById<Button>(Resource.Id.GenerateRandomRFChannelButton);

                builder.SetView(dialogView);
                // With cancel turned off, the back key and outside touches cannot close the
                // dialog; only its buttons can.
                builder.SetCancelable(false);

                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>) null);

                return builder.Create();
            }
        }

        /// <summary>
        /// Dismisses any visible step dialog before disposing it, so no window stays attached after
        /// the fragment is gone. The widget fields are dereferenced without null checks, so this
        /// method expects OnCreateDialog and OnStart to have filled them.
        /// </summary>
        public override void OnDestroy()
        {
            ChangeRFIDGroup1EditText.Dispose();
            ChangeRFIDGroup1EditText = null;
            ChangeRFIDGroup2EditText.Dispose();
            ChangeRFIDGroup2EditText = null;
            ChangeRFIDGroup3EditText.Dispose();
            ChangeRFIDGroup3EditText = null;
            ChangeRFIDGroup4EditText.Dispose();
            ChangeRFIDGroup4EditText = null;
            GenerateRandomRFIDButton.Dispose();
            GenerateRandomRFIDButton = null;
            ChangeRFChannelEditText.Dispose();
            ChangeRFChannelEditText = null;
            GenerateRandomRFChannelButton.Dispose();
            GenerateRandomRFChannelButton = null;
            PositiveButton.Dispose();
            PositiveButton = null;

            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                    CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            if (PocketRemoteDialog != null)
            {
                if (PocketRemoteDialog.IsShowing)
                    PocketRemoteDialog.Dismiss();
                PocketRemoteDialog.Dispose();
                PocketRemoteDialog = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// The order matters. base.OnStart shows the dialog so GetButton can return the OK button.
        /// The handlers are then subscribed before GetRFComm is sent, so the reply cannot arrive
        /// before ClientOnReceivedRfComm is listening.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            // The as cast yields null for anything that is not an AlertDialog; in that case
            // PositiveButton keeps whatever value it already had.
            var dialog = Dialog as AlertDialog;
            if (dialog != null)
            {
                PositiveButton = dialog.GetButton((int)DialogButtonType.Positive);
            }

            // ReRegisterEvents removes each handler before adding it. Running OnStart again after
            // OnStop, or calling this twice, therefore leaves exactly one subscription per
            // handler.
            ReRegisterEvents();
            // Asks the gateway for its current RF ID and channel. The reply fills the five fields
            // through ClientOnReceivedRfComm and overwrites anything the user has typed.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetRFCommCommand(), true, 15000, 0);

            
        }

        /// <summary>
        /// Starts the update chain. It returns early when AndroidModalHandler.HasMultiClick reports
        /// true for the button, so a rejected tap sends nothing.
        /// </summary>
        private void PositiveButtonDialogOnClick(object sender, EventArgs eventArgs)
        {
            Button button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(button))
                return;

            // Each field must hold decimal digits and each group 0–255. Empty, non-numeric or
            // out-of-range text ends the click before anything is sent.
            int[] ID;
            try
            {
                ID = new int[] 
                {
                    int.Parse(ChangeRFIDGroup1EditText.Text),
                    int.Parse(ChangeRFIDGroup2EditText.Text),
                    int.Parse(ChangeRFIDGroup3EditText.Text),
                    int.Parse(ChangeRFIDGroup4EditText.Text)
                };
                // Only the four groups are range-checked below. The channel is accepted as
                // whatever int int.Parse returns.
                RFChannel = int.Parse(ChangeRFChannelEditText.Text);
            }
            catch (Exception)
            {
                return;
            }
            // On rejection HexedRFID and the retry state keep their previous values, and no
            // command is sent.
            if (Array.Exists(ID, group => group < 0 || group > 255))
                return;

            // X2 gives two uppercase hex digits per group, e.g. 10, 200, 3, 255 becomes
            // "0AC803FF".
            HexedRFID = string.Format("{0}{1}{2}{3}", ID[0].ToString("X2"), ID[1].ToString("X2"), ID[2].ToString("X2"), ID[3].ToString("X2"));

            // Exactly one branch runs, and it picks the first device kind present. The kinds after
            // it are reached only through the Continue button of each reply dialog.
            if (HasWirelessAlarm){
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetIOInterfaceRHCCommand(HexedRFID, RFChannel), true, 60000, 0);
                retryCommand = CalvonexCommands.SetIOInterfaceRHCCommand(HexedRFID, RFChannel);
                retryMinuteCount = 1;
            }
            else if (HasSmartSwitch)
            {
                // The third argument scales with the device count; for example, 4 switches give
                // 240000. retryMinuteCount stores the same count so that Retry passes the same
                // figure.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllSmartSwitchRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count, 0);
                retryCommand = CalvonexCommands.SetAllSmartSwitchRHCCommand(HexedRFID, RFChannel);
                retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count;
            }
            else if ( HasWirelessSensor)
            {
                // Sensors need the user to confirm first, so nothing is sent here. retryCommand
                // keeps its old value until Continue is pressed in that prompt.
                ShowSetupSensorRHCDialog();
                
            }
            else if (HasPocketRemote)
            {
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count, 0);
                retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel);
                retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
            }
            else
            {
                // With no devices at all, the chain goes straight to EnterSetupMode, and its reply
                // is handled by ClientOnEnterSetupMode.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                retryMinuteCount = 1;
            }
            
          
        }

        /// <summary>
        /// Unsubscribes both sets of handlers, so replies that arrive while the dialog is stopped
        /// do not touch its widgets; OnStart subscribes them again.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        /// <summary>
        /// Removing a handler that is not subscribed has no effect on a C# event, so the
        /// remove-then-add order also works on the first call.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            
            AddWidgetEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Each of these four handlers marshals its work onto the UI thread before touching views
        /// or dialogs.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ReceivedRFComm -= ClientOnReceivedRfComm;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.PocketRemoteRHCReply -= ClientOnPocketRemoteRhcReply;
            CalvonexGlobalComponents.Client.EventManager.EIDevDetected -= ClientOnEIDevDetected;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ReceivedRFComm += ClientOnReceivedRfComm;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.PocketRemoteRHCReply += ClientOnPocketRemoteRhcReply;
            CalvonexGlobalComponents.Client.EventManager.EIDevDetected += ClientOnEIDevDetected;
        }

        /// <summary>
        /// A second way into SetRFComm: a device-detected event closes the current step dialog and
        /// sends SetRFComm once. The ClientOnEnterSetupMode path sends SetRFComm without setting
        /// isGatewayInSetupMode.
        /// </summary>
        private void ClientOnEIDevDetected(object sender, EIDevDetectedHandlerArgs args)
        {
            // Gateway events are not assumed to arrive on the UI thread, and Android views and
            // dialogs must be used on that thread, so all of this work is posted to it.
            Activity.RunOnUiThread(() =>
            {
                //close dialogs
                if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                    CurrentActiveDialog.Dispose();
                    CurrentActiveDialog = null;
                }
                if (isGatewayInSetupMode)
                    return;
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetRFCommCommand(HexedRFID, RFChannel), true, 60000, 0);
                retryCommand = CalvonexCommands.SetRFCommCommand(HexedRFID, RFChannel);
                // Set only after the send, so the check above blocks later detections while the
                // dialog lives.
                isGatewayInSetupMode = true;
            });
        }

        /// <summary>
        /// Routes a gateway reply by its command name with an exact, case-sensitive string match.
        /// Names that match no case are ignored without any dialog.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    
                    case "EnterSetupMode":
                        ClientOnEnterSetupMode(args.Reply, args.Status, args.Message , args.InSetupMode);
                        break;
                    case "SetIOInterfaceRHC":
                        ClientOnSetIOInterfaceRHC(args.Reply,args.Status,args.Message);
                        break;
                    case "SetAllSmartSwitchRHC":
                        ClientOnSetAllSwitchRHC(args.Reply, args.Status, args.Message);
                        break;
                    // The gateway name SetSensorsRHC is routed to the sensor handler
                    // ClientOnSetAllSensorRHC.
                    case "SetSensorsRHC":
                        ClientOnSetAllSensorRHC(args.Reply, args.Status, args.Message);
                        break;
                    case "SetAllPocketRemoteRHC":
                        ClientOnSetAllPocketRemoteRHC(args.Reply, args.Status, args.Message);
                        break;
                    case "CompleteSetAllPocketRemoteRHC":
                        ClientOnCompleteSetAllPocketRemoteRHC(args.Reply, args.Status, args.Message);
                        break;
                    case "SetRFComm":
                        ClientOnSetRFComm(args.Reply,args.Status,args.Message);
                        break;
                }
            });

        }

        /// <summary>
        /// Shows the result of the smart switch step. No reply gives ERROR with Retry; a reply with
        /// status false gives ERROR with the gateway's message; status true or null gives SUCCESS.
        /// Every outcome offers Continue, so the chain can move past a failed step.
        /// </summary>
        private void ClientOnSetAllSwitchRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // Built before the outcome branches, so success and both error dialogs lead to the
                // same next step: sensors, then pocket remotes, then setup mode.
                EventHandler<DialogClickEventArgs> positiveButtonClick = (sender, args) =>
                {
                    if (HasWirelessSensor)
                    {
                        ShowSetupSensorRHCDialog();
                    }
                    else if (HasPocketRemote)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count, 0);
                        retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                    }
                    else
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    }

                };

                
                if (reply)
                {

                    // A missing status is treated as success and falls through to the SUCCESS
                    // dialog.
                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                // The lambda reads the field at click time. If another step has
                                // sent a command since this dialog appeared, Retry resends that
                                // newer command instead.
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("Continue", positiveButtonClick);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }

                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Smart Switch RFID and RFChannel has been updated!");
                    builder.SetPositiveButton("Continue", positiveButtonClick);

                }
                else
                {

                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("Continue", positiveButtonClick);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;

                }
                // Reached only on the success path; both error paths have already shown their own
                // dialog and returned.
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Asks the user to put the sensors into setup mode, using a custom title row of text plus
        /// a spinning progress bar. Continue sits in the negative slot, sends SetSensorsRHC for
        /// every sensor and closes the prompt by the AlertDialog default.
        /// </summary>
        private void ShowSetupSensorRHCDialog()
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var alertLayout = new LinearLayout(Activity))
            using (var titleTextView = new TextView(Activity))
            using (var progress = new ProgressBar(Activity))
            using (var layoutParam = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1))
            {
                alertLayout.Orientation = Orientation.Horizontal;
                alertLayout.SetGravity(GravityFlags.CenterVertical);
                alertLayout.SetPadding(10, 0, 10, 0);
                titleTextView.Text = "INFORMATION";
                titleTextView.Gravity = GravityFlags.CenterVertical;
                titleTextView.TextSize = 20f;
                titleTextView.SetTextColor(Color.Rgb(64, 191, 255));

                progress.Indeterminate = true;

                alertLayout.AddView(titleTextView, layoutParam);
                alertLayout.AddView(progress);

                builder.SetCustomTitle(alertLayout);
                builder.SetMessage("To start updating your Wireless Sensor, please ensure the Wireless Sensor is in Setup Mode before continue.");
                builder.SetCancelable(false);
                
                builder.SetNegativeButton("Continue", (sender, args) =>
                {
                    // For example, 2 sensors give 120000. The reply returns through
                    // ClientOnBbReply to ClientOnSetAllSensorRHC.
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorsRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.SensorList.Count, 0);
                    retryCommand = CalvonexCommands.SetSensorsRHCCommand(HexedRFID, RFChannel);
                    retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SensorList.Count;
                });

                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Shows the result of the sensor step, using the same outcome rules as the smart switch
        /// step. Its Continue moves on to pocket remotes if any exist, otherwise to EnterSetupMode.
        /// </summary>
        private void ClientOnSetAllSensorRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {

                EventHandler<DialogClickEventArgs> positiveButtonClick = (sender, args) =>
                {
                    
                    if (HasPocketRemote)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count, 0);
                        retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                    }
                    else
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    }

                };

                if (reply)
                {

                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("Continue", positiveButtonClick);
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }

                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Wireless Sensor RFID and RFChannel has been updated!");
                    builder.SetPositiveButton("Continue", positiveButtonClick);

                }
                else
                {

                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("Continue", positiveButtonClick);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;

                }
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Handles the EnterSetupMode reply. Errors show ERROR with Retry and an OK that ends the
        /// chain. On success the inSetupMode value decides: true sends SetRFComm at once with no
        /// dialog, false asks the user to press the gateway button, and null shows a dialog holding
        /// only Cancel.
        /// </summary>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message , bool? inSetupMode)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // A reply with status true or null falls through to the inSetupMode checks below.
                if (reply)
                {
                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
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
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }

                if (inSetupMode.HasValue)
                {
                    if (inSetupMode.Value)
                    {
                        // Only retryCommand is updated here. retryMinuteCount keeps the 1 set when
                        // EnterSetupMode was sent, so a Retry of SetRFComm passes 60000, as this
                        // send does. The result arrives in ClientOnSetRFComm.
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetRFCommCommand(HexedRFID, RFChannel), true, 60000, 0);
                        retryCommand = CalvonexCommands.SetRFCommCommand(HexedRFID, RFChannel);
                        return;
                    }
                    else
                    {
                        builder.SetTitle("INFORMATION");
                        builder.SetMessage("Please press the button on the gateway");
                        // Cancel sends ExitSetupMode(false) and closes only this prompt; the RFID
                        // dialog stays open, so OK can start again.
                        builder.SetNegativeButton("Cancel", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(false), true, 15000, 0);
                        });
                    }
                }
                else
                {
                    builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
                }

                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Handles the reply that starts the pocket remote step. Status true or null opens the
        /// waiting dialog at once. A gateway error or no reply shows ERROR with Retry, and its
        /// Continue also opens the waiting dialog.
        /// </summary>
        private void ClientOnSetAllPocketRemoteRHC(bool reply, bool? status, string message)
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {

                if (reply)
                {
                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("Continue", (sender, args) =>
                            {
                                ShowPocketRemoteRHCDialog();
                            });
                        }
                        else
                        {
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
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("Continue", (sender, args) =>
                    {
                        ShowPocketRemoteRHCDialog();
                    });


                }
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Shows the waiting dialog that stays in CurrentActiveDialog while remotes are updated one
        /// at a time. Skip sends SkipPRWaitUserPressButton; this dialog stays until
        /// ClientOnCompleteSetAllPocketRemoteRHC closes it or the user presses Skip.
        /// </summary>
        private void ShowPocketRemoteRHCDialog()
        {
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var alertLayout = new LinearLayout(Activity))
            using (var titleTextView = new TextView(Activity))
            using (var progress = new ProgressBar(Activity))
            using (var layoutParam = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1))
            {
                alertLayout.Orientation = Orientation.Horizontal;
                alertLayout.SetGravity(GravityFlags.CenterVertical);
                alertLayout.SetPadding(10, 0, 10, 0);
                titleTextView.Text = "INFORMATION";
                titleTextView.Gravity = GravityFlags.CenterVertical;
                titleTextView.TextSize = 20f;
                titleTextView.SetTextColor(Color.Rgb(64, 191, 255));

                progress.Indeterminate = true;

                alertLayout.AddView(titleTextView, layoutParam);
                alertLayout.AddView(progress);


                // Reset here so the final summary lists only the remotes answered since this
                // waiting dialog was shown.
                PocketRemoteRHCMessage = "Completed Updated Pocket Remote:\n";

                builder.SetCustomTitle(alertLayout);
                builder.SetMessage("To start updating your Pocket Remote, please press the program button until it beeps to update");
                builder.SetPositiveButton("Skip", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SkipPRWaitUserPressButtonCommand(), true, 15000, 0);
                });
                builder.SetCancelable(false);

                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Handles the reply for one pocket remote. It replaces any earlier per-remote dialog and
        /// appends one summary line before checking whether the reply succeeded. For example, after
        /// two replies the summary holds its header plus two "- Pocket Remote S:N" lines.
        /// </summary>
        private void ClientOnPocketRemoteRhcReply(object sender, BBReplyHandlerArgs_PR args)
        {
            Activity.RunOnUiThread(() =>
            {
                if(PocketRemoteDialog != null && PocketRemoteDialog.IsShowing)
                {
                    PocketRemoteDialog.Dismiss();
                    PocketRemoteDialog.Dispose();
                    PocketRemoteDialog = null;
                }

                // args.Success is used as the label for this remote, both in the summary line and
                // in the dialog text below.
                PocketRemoteRHCMessage += string.Format("- Pocket Remote S:N {0}\n" , args.Success);


                using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
                using (var builder = new AlertDialog.Builder(contextThemeWrapper))
                {



                    if (args.Reply)
                    {
                        // As in the other handlers, a missing status counts as success.
                        if (args.Status != null)
                        {
                            if (args.Status.Value)
                            {
                                builder.SetTitle("SUCCESS");
                                builder.SetMessage(string.Format("Pocket Remote ({0}) RFID and RFChannel has been updated", args.Success));
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                            }
                            else
                            {
                                builder.SetTitle("ERROR");
                                builder.SetMessage(args.Message);
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                            }
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage(string.Format("Pocket Remote ({0}) RFID and RFChannel has been updated", args.Success));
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

                    // Stored apart from CurrentActiveDialog, so the waiting dialog underneath is
                    // not dismissed.
                    PocketRemoteDialog = builder.Create();
                    PocketRemoteDialog.Show();

                    

                    
    
                }
            });
        }

        /// <summary>
        /// Ends the pocket remote step by closing both the waiting dialog and any per-remote
        /// dialog. The SUCCESS dialog shows the gathered summary. Every Continue here sends
        /// EnterSetupMode(false) and resets the retry state, so the next reply goes to
        /// ClientOnEnterSetupMode.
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

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {

                if (reply)
                {

                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("Continue", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                                retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                                retryMinuteCount = 1;
                            });
                            builder.SetCancelable(false);
                            CurrentActiveDialog = builder.Create();
                            CurrentActiveDialog.Show();
                            return;
                        }
                    }



                    builder.SetTitle("SUCCESS");
                    // The summary follows a newline, for example the success line, then "Completed
                    // Updated Pocket Remote:", then one line per remote.
                    builder.SetMessage("Pocket Remote RFID and RFChannel has been updated! \n " + PocketRemoteRHCMessage);
                    builder.SetPositiveButton("Continue", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    });

                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("Continue", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    });
                    builder.SetCancelable(false);
                    CurrentActiveDialog = builder.Create();
                    CurrentActiveDialog.Show();
                    return;
                }
                builder.SetCancelable(false);
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
            
            
        }

        /// <summary>
        /// Shows the result of the wireless alarm step. Unlike the other handlers, it sets up every
        /// outcome first and creates and shows the dialog once at the end. Its Continue runs the
        /// same device chain as the OK click, without the alarm.
        /// </summary>
        private void ClientOnSetIOInterfaceRHC(bool reply, bool? status, string message)
        {
           
            if (CurrentActiveDialog != null && CurrentActiveDialog.IsShowing)
            {
                CurrentActiveDialog.Dismiss();
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                
                EventHandler<DialogClickEventArgs> positiveButtonClick = (sender, args) =>
                {
                    if (HasSmartSwitch)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllSmartSwitchRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count, 0);
                        retryCommand = CalvonexCommands.SetAllSmartSwitchRHCCommand(HexedRFID, RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count;
                    }
                    else if (HasWirelessSensor)
                    {
                        ShowSetupSensorRHCDialog();
                    }
                    else if (HasPocketRemote)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel), true, 60000 * CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count, 0);
                        retryCommand = CalvonexCommands.SetAllPocketRemoteRHCCommand(HexedRFID, RFChannel);
                        retryMinuteCount = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count;
                    }
                    else
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000, 0);
                        retryCommand = CalvonexCommands.EnterSetupModeCommand(false);
                        retryMinuteCount = 1;
                    }
                };


                // No reply, or status false, gives ERROR with Retry; status true or null gives
                // SUCCESS. Both offer the same Continue.
                if (reply)
                {

                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) =>
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("Continue", positiveButtonClick);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage("Wireless Alarm Interface RFID and RFChannel has been updated!");
                            builder.SetPositiveButton("Continue", positiveButtonClick);
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless Alarm Interface RFID and RFChannel has been updated!");
                        builder.SetPositiveButton("Continue", positiveButtonClick);
                    }


                   

                }
                else
                {

                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("Continue", positiveButtonClick);

                }
                builder.SetCancelable(false);

                
                CurrentActiveDialog = builder.Create();
                CurrentActiveDialog.Show();
            }
        }

        /// <summary>
        /// Shows the result of the final SetRFComm step. It leaves CurrentActiveDialog alone and
        /// lets builder.Show create and show the dialog in one call. On error, Retry resends
        /// retryCommand, and OK leaves the RFID dialog open so the user can try again.
        /// </summary>
        private void ClientOnSetRFComm(bool reply, bool? status, string message)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, DialogThemeResourceId))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                if (reply)
                {
                    if (status.HasValue)
                    {
                        if (!status.Value)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                            builder.SetNeutralButton("Retry", (sender, args) => 
                            {
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                            });
                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                            builder.SetCancelable(false);
                            builder.Show();

                            return;
                        }
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetNeutralButton("Retry", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, 60000 * retryMinuteCount, 0);
                    });
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    builder.Show();

                    return;
                }
                
                builder.SetTitle("SUCCESS");
                builder.SetMessage("RFID and RF Channel has been configured successfully!");
                // Dismiss here is the fragment's own DialogFragment.Dismiss, so closing this
                // success dialog also closes the RFID dialog and leads into OnDestroy.
                builder.SetPositiveButton("OK", (o, eventArgs) => Dismiss());
                builder.SetCancelable(false);
                builder.Show();
            }
        }

        /// <summary>
        /// Needs PositiveButton, which OnStart sets before calling ReRegisterEvents, so these
        /// widget methods must not run before OnStart.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            GenerateRandomRFIDButton.Click -= GenerateRandomRfidButtonOnClick;
            GenerateRandomRFChannelButton.Click -= GenerateRandomRfChannelButtonOnClick;
            PositiveButton.Click -= PositiveButtonDialogOnClick;
        }

        public void AddWidgetEvents()
        {
            GenerateRandomRFIDButton.Click += GenerateRandomRfidButtonOnClick;
            GenerateRandomRFChannelButton.Click += GenerateRandomRfChannelButtonOnClick;
            PositiveButton.Click += PositiveButtonDialogOnClick;
        }

        /// <summary>
        /// Fills the four groups with random values. Random.Next excludes its upper bound, so each
        /// group falls in 0 to 254, which passes the 0–255 check in the OK handler.
        /// </summary>
        private void GenerateRandomRfidButtonOnClick(object sender, EventArgs eventArgs)
        {
            var randomizer = new Random();
            var generatedNum = new int[4];
            for (var i = 0; i < generatedNum.Length; i++)
            {
                generatedNum[i] = randomizer.Next(0, 255);
            }
            //take into account when the generated rfid is 0000 , in hex
            if (generatedNum[0] == 0 && generatedNum[1] == 0 && generatedNum[2] == 0 && generatedNum[3] == 0)
            {
                //recall itself to generate another set
                GenerateRandomRfidButtonOnClick(sender, eventArgs);
                return;
            }
            // The values are written as decimal text, the same form that the OK handler parses
            // with int.Parse.
            ChangeRFIDGroup1EditText.Text = generatedNum[0].ToString();
            ChangeRFIDGroup2EditText.Text = generatedNum[1].ToString();
            ChangeRFIDGroup3EditText.Text = generatedNum[2].ToString();
            ChangeRFIDGroup4EditText.Text = generatedNum[3].ToString();
        }

        /// <summary>
        /// Picks a random channel different from the one shown. Next(2, 16) yields 2 to 15, and a
        /// draw of 4 or 5 becomes 6. The possible results are therefore 2, 3 and 6 to 15, with 6
        /// twice as likely as any other value.
        /// </summary>
        private void GenerateRandomRfChannelButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(button))
                return;

            var randomizer = new Random();
            int num;
            int currentChannel;
            do
            {
                num = randomizer.Next(2, 16);

                //these channel numbers are banned
                if (num == 4 || num == 5)
                    num = 6;

                // Redrawing until the value differs from the current one guarantees the channel
                // visibly changes; text that is not a number is simply replaced.
            } while (int.TryParse(ChangeRFChannelEditText.Text, out currentChannel) && currentChannel == num);

            ChangeRFChannelEditText.Text = num.ToString();
        }

        /// <summary>
        /// Writes the gateway's current values into the fields, overwriting anything typed. It
        /// indexes RFID from 0 to 3, so the reply must carry at least four groups.
        /// </summary>
        private void ClientOnReceivedRfComm(object sender, ReceivedRFCommHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                ChangeRFIDGroup1EditText.Text = args.RFID[0].ToString();
                ChangeRFIDGroup2EditText.Text = args.RFID[1].ToString();
                ChangeRFIDGroup3EditText.Text = args.RFID[2].ToString();
                ChangeRFIDGroup4EditText.Text = args.RFID[3].ToString();
                ChangeRFChannelEditText.Text = args.RFChannel.ToString();
            });
        }
    }
}
