/*
 * Shows a modal dialog for reading and changing an RID value on the gateway, using the shared
 * client in CalvonexGlobalComponents. OnCreateDialog inflates the layout and builds the alert.
 * OnStart fetches the shown OK button, wires the widget and network handlers and asks the gateway
 * for the current RID; OnStop unhooks those handlers again. The ReceivedRID event fills the text
 * box, the two helper buttons write 0 or a random value into it, and OK parses the box and sends a
 * SetRID command. The gateway's reply to SetRID comes through BBReply and is reported in a
 * separate alert.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// The INetworkEvents and IWidgetEvents members are the Add/Remove pairs below, which OnStart
    /// and OnStop call.
    /// </summary>
    public class SChangeRIDDialog : DialogFragment, 
        INetworkEvents, IWidgetEvents
    {
        /// <summary>
        /// These widget references are set in OnCreateDialog and released in OnDestroy.
        /// AddWidgetEvents hooks them, so they must exist before OnStart runs.
        /// </summary>
        public EditText ChangeRIDEditText { get; private set; }
        public Button GenerateRandomRIDButton { get; private set; }
        public Button UseDefaultRIDButton { get; private set; }
        // Positive
        private Button DialogPositiveButton { get; set; }
        // DialogActive
        private AlertDialog CurrentActiveDialog { get; set; }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The theme wrapper gives the dialog the Holo light dialog look. The using blocks
            // release the managed wrappers of the context, the builder and the inflated view once
            // Create has returned.
            using (var ctw = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(ctw))
            using (var view = Activity.LayoutInflater.Inflate(
                Resource.Layout.Fragment_ChangeRID, null))
            {

                // Init EditText
                ChangeRIDEditText =
                    view.FindViewById<EditText>(Resource.Id.et_dialog_rid_value);

                // Init Widget
                GenerateRandomRIDButton =
                    view.FindViewById<Button>(Resource.Id.b_generate_rid);
                UseDefaultRIDButton =
                    view.FindViewById<Button>(Resource.Id.b_use_default_rid);

                builder.SetView(view);
                builder.SetCancelable(false);

                // The builder needs a positive button here so that the alert creates one. Its real
                // click logic is attached in OnStart, and that handler takes the place of this
                // empty listener.
                builder.SetPositiveButton("OK", (o, eventArgs) => { });
                // Cancel keeps the alert's own handling, so it closes the dialog after this empty
                // handler runs.
                builder.SetNegativeButton(
                    "Cancel", (o, eventArgs) => { });

                return builder.Create();
            }
        }
        public override void OnDestroy()
        {
            ChangeRIDEditText.Dispose();
            ChangeRIDEditText = null;

            GenerateRandomRIDButton.Dispose();
            GenerateRandomRIDButton = null;

            UseDefaultRIDButton.Dispose();
            UseDefaultRIDButton = null;

            DialogPositiveButton.Dispose();
            DialogPositiveButton = null;

            if (CurrentActiveDialog != null)
            {
                if (CurrentActiveDialog.IsShowing)
                {
                    CurrentActiveDialog.Dismiss();
                }
                CurrentActiveDialog.Dispose();
                CurrentActiveDialog = null;
            }

            base.OnDestroy();
        }
        public override void OnStart()
        {
            base.OnStart();

            var dialog = Dialog as AlertDialog;
            if (dialog != null)
            {
                // GetButton only returns a button once the dialog is shown, which base.OnStart has
                // done for a DialogFragment. AddWidgetEvents hooks this reference.
                DialogPositiveButton = dialog.GetButton((int) DialogButtonType.Positive);
            }

            // This must come after the button is fetched, because AddWidgetEvents dereferences
            // DialogPositiveButton.
            ReRegisterEvents();

            // Once the dialog is shown, get RID from gateway
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetRIDCommand(), true, 15000, 0);
        }
        
        /// <summary>
        /// Sends SetRID only when the box parses as an int. For example, "512" sends 512, while ""
        /// or "12a" returns without sending anything. The outcome arrives later through
        /// ClientOnBbReply.
        /// </summary>
        private void PositiveButtonDialogOnClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button == null || button.HasMultiClick()) return;

            int rid;
            if (!int.TryParse(ChangeRIDEditText.Text, out rid)) return;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetRIDCommand(rid), true, -1, 0);
           
        }

        // Network Events

        public override void OnStop()
        {
            // The handlers come off on stop so that the shared client's events and the buttons
            // stop calling into a dialog that is not visible. OnStart adds them back.
            base.OnStop();
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }


        public void ReRegisterEvents()
        {
            // Removing before adding means a handler is never attached twice when OnStart runs
            // again. Using -= on a handler that isn't attached has no effect.
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddWidgetEvents();
            AddNetworkEvents();
        }
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ReceivedRID -= ClientOnReceivedRid;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
        }
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ReceivedRID += ClientOnReceivedRid;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
        }
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            // Client events may be raised off the UI thread, so the handling is posted to it. Only
            // the SetRID reply is acted on, and replies to other commands are ignored.
            Activity.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "SetRID":
                        ClientOnSetRID(args.Reply,args.Status,args.Message);
                        break;
                }
            });
        }
        /// <summary>
        /// Maps the reply to an alert. With no reply it shows a fixed gateway error, status false
        /// shows the gateway's message, and status true or null both count as success.
        /// </summary>
        private void ClientOnSetRID(bool reply, bool? status, string message)
        {
            using (var ctw = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var alertDialogBuilder = new AlertDialog.Builder(ctw))
            {
                if (reply)
                {
                    if (status != null)
                    {
                        if (status == false)
                        {
                            alertDialogBuilder.SetTitle("ERROR");
                            alertDialogBuilder.SetMessage(message);
                            alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) => { });
                        }
                        else
                        {
                            alertDialogBuilder.SetTitle("SUCCESS");
                            alertDialogBuilder.SetMessage(
                                "Wireless Alarm Interface RFID and RFChannel has been updated!");
                            alertDialogBuilder.SetPositiveButton("OK",
                                (o, eventArgs) => { });
                        }
                    }
                    else
                    {
                        alertDialogBuilder.SetTitle("SUCCESS");
                        alertDialogBuilder.SetMessage(
                            "Wireless Alarm Interface RFID and RFChannel has been updated!");
                        alertDialogBuilder.SetPositiveButton("OK",
                            (o, eventArgs) => { });
                    }
                }
                else
                {
                    alertDialogBuilder.SetTitle("ERROR");
                    alertDialogBuilder.SetMessage("Could not getting a reply from Gateway");
                    alertDialogBuilder.SetPositiveButton("OK", (sender, args) => { });
                }
                alertDialogBuilder.SetCancelable(false);
                alertDialogBuilder.Show();
            }
        }
        private void ClientOnReceivedRid(object sender, ReceivedRIDHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                // Overwrites whatever was typed with the received RID as decimal text; for
                // example, 37 becomes "37".
                ChangeRIDEditText.Text = string.Format("{0}", args.RID);
            });
        }

        // Widget Events

        public void RemoveWidgetEvents()
        {
            // Dereferences all three buttons, so it is only valid once OnStart has fetched
            // DialogPositiveButton.
            GenerateRandomRIDButton.Click -= GenerateRandomRidButtonOnClick;
            UseDefaultRIDButton.Click -= UseDefaultRidButtonOnClick;
            DialogPositiveButton.Click -= PositiveButtonDialogOnClick;
        }
        public void AddWidgetEvents()
        {
            GenerateRandomRIDButton.Click += GenerateRandomRidButtonOnClick;
            UseDefaultRIDButton.Click += UseDefaultRidButtonOnClick;
            DialogPositiveButton.Click += PositiveButtonDialogOnClick;
        }
        private void UseDefaultRidButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null || button.HasMultiClick()) return;

            ChangeRIDEditText.Text = string.Format("{0}",0);
        }
        private void GenerateRandomRidButtonOnClick(object sender, EventArgs eventArgs)
        {
            // AndroidModalHandler
            var button = sender as Button;
            if (button == null || button.HasMultiClick()) return;

            // Create a random number
            var random = new System.Random();
            // The upper bound of Next is exclusive, so rid falls between 0 and 2047.
            var rid = random.Next(0, 2048);
            
            int currentRid;
            // Redraws while the box already holds the same number, so the user always sees a
            // change. For example, text "100" and a draw of 100 cause another draw. Text that is
            // not a number ends the loop at once.
            while (int.TryParse(ChangeRIDEditText.Text, out currentRid) && currentRid == rid)
                rid = random.Next(0, 2048);
            ChangeRIDEditText.Text = rid.ToString();
        }
    }
}
