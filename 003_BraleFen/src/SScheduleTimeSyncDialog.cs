/*
 * Shows a dialog for reading and editing a gateway's scheduled clock-sync settings: a
 * sync-at-startup flag, plus an optional day and time for repeating syncs. OnCreateDialog inflates
 * the layout and keeps its views. OnStart wires the click and network handlers and sends a get
 * command; its ScheduleDeviceRTCSync reply fills the views and the ScheduleType and ScheduleTime
 * state. The day and time pickers change that same state, and OK sends a set command built from
 * it. The BBReply for that command shows a success or error alert, OnStop unhooks the handlers,
 * and OnDestroy disposes the views.
 */
namespace BraleFen
{
    #region

    using System;

    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Text;
    using Android.Text.Method;
    using Android.Views;
    using Android.Views.Animations;
    using Android.Widget;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using FenbeTra;

    #endregion

    public class SScheduleTimeSyncDialog : DialogFragment, INetworkEvents, IWidgetEvents   
    {
        #region Constants

        /// <summary>
        /// Theme id used for the ContextThemeWrapper of this dialog and of every alert it builds.
        /// </summary>
        private const int DialogThemeResourceId = 16973939;

        #endregion

        #region Public Properties

        public CheckedTextView SyncWhenStartCheckedText { get; private set; }

        public CheckedTextView EnableSyncTimeCheckedText { get; private set; }

        public LinearLayout SyncSelectDayLayout { get; private set; }
        public TextView SyncSelectDayTextView { get; private set; }

        public LinearLayout SyncSelectTimeLayout { get; private set; }
        public TextView SyncSelectTimeTextView { get; private set; }

        private Button DialogPositiveButton { get; set; }

        #endregion

        #region Properties

        private AlertDialog CurrentDialog { get; set; }

        /// <summary>
        /// The numeric values matter because the gateway's integer is cast straight to this enum:
        /// None is 0, Daily is 1 and EverySun is 8. Every value except None maps to
        /// ScheduleDayNames at index value minus one, so EveryWed (4) shows entry 3, "Every
        /// Wednesday".
        /// </summary>
        public enum EScheduleType
        {
            None,
            Daily,
            EveryMon,
            EveryTue,
            EveryWed,
            EveryThu,
            EveryFri,
            EverySat,
            EverySun
        }

        public EScheduleType ScheduleType { get; private set; }
        public DateTime ScheduleTime { get; private set; }

        /// <summary>
        /// A new array is built on each read. Its order must stay in step with the enum minus one,
        /// and it has no entry for None.
        /// </summary>
        private string[] ScheduleDayNames
        {
            get
            {
                return new string[] { "Everyday", "Every Monday", "Every Tuesday", "Every Wednesday", "Every Thursday", "Every Friday", "Every Saturday", "Every Sunday" };
            }
        }

        #endregion

        #region Public Override Methods

        /// <summary>
        /// Both buttons get null handlers here, so they exist but do nothing of their own beyond
        /// closing. OK's real work is attached in OnStart, once the button can be fetched.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            try
            {
                using (ContextThemeWrapper context = new ContextThemeWrapper(Activity, DialogThemeResourceId))
                {
                    using (AlertDialog.Builder builder = new AlertDialog.Builder(context))
                    {
                        using (var dialogHolder = Activity.LayoutInflater.Inflate(Resource.Layout.DialogGatewayScheduleSync, null))
                        {
                            SyncWhenStartCheckedText = dialogHolder.FindViewById<CheckedTextView>(Resource.Id.sync_when_start_checkedText);
                            EnableSyncTimeCheckedText = dialogHolder.FindViewById<CheckedTextView>(Resource.Id.enable_sync_time_checkedText);
                            SyncSelectDayLayout = dialogHolder.FindViewById<LinearLayout>(Resource.Id.sync_select_day_layout);
                            SyncSelectDayTextView = dialogHolder.FindViewById<TextView>(Resource.Id.sync_select_day_textView);
                            SyncSelectTimeLayout = dialogHolder.FindViewById<LinearLayout>(Resource.Id.sync_select_time_layout);
                            SyncSelectTimeTextView = dialogHolder.FindViewById<TextView>(Resource.Id.sync_select_time_textView);

                            // At creation the checkbox holds its layout default, so both rows are
                            // enabled to match. The reply handler and the checkbox click keep them
                            // in step later.
                            SyncSelectDayLayout.Enabled = EnableSyncTimeCheckedText.Checked;
                            SyncSelectTimeLayout.Enabled = EnableSyncTimeCheckedText.Checked;

                            builder.SetView(dialogHolder);
                            // With cancelable off, back and outside touches don't close the
                            // dialog; only the buttons or a later Dismiss do.
                            builder.SetCancelable(false);

                            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                            builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);

                            return builder.Create();
                        }
                    }
                }                
            }                       
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Releases the Java peers of the kept views and nulls them, then dismisses and disposes a
        /// day picker that may still be open. The base call comes last.
        /// </summary>
        public override void OnDestroy()
        {
            try
            {
                SyncWhenStartCheckedText.Dispose();
                SyncWhenStartCheckedText = null;

                EnableSyncTimeCheckedText.Dispose();
                EnableSyncTimeCheckedText = null;

                SyncSelectDayLayout.Dispose();
                SyncSelectDayLayout = null;

                SyncSelectDayTextView.Dispose();
                SyncSelectDayTextView = null;

                SyncSelectTimeLayout.Dispose();
                SyncSelectTimeLayout = null;

                SyncSelectTimeTextView.Dispose();
                SyncSelectTimeTextView = null;

                DialogPositiveButton.Dispose();
                DialogPositiveButton = null;

                if (CurrentDialog != null)
                {
                    if (CurrentDialog.IsShowing)
                        CurrentDialog.Dismiss();

                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }                                         

                base.OnDestroy();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The dialog's buttons can only be fetched after base.OnStart, because DialogFragment
        /// shows its dialog there. ReRegisterEvents then needs DialogPositiveButton to be set.
        /// </summary>
        public override void OnStart()
        {
            try
            {
                base.OnStart();

                AlertDialog dialog = Dialog as AlertDialog;
                if (dialog != null)
                {
                    DialogPositiveButton = dialog.GetButton((int)DialogButtonType.Positive);
                }

                ReRegisterEvents();

                // Hidden, so its state is not shown; the set command sends back the value loaded.
                SyncWhenStartCheckedText.Visibility = ViewStates.Gone;

                // The answer comes back through the ScheduleDeviceRTCSync event hooked just above,
                // which is why the handlers are registered before the send.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetScheduleDeviceRTCSyncCommand(), true, 15000, 0);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Disabling the scheduled sync is sent as ScheduleType None (0). The time goes as 24-hour
        /// "HH:mm", so 2:05 PM becomes "14:05", whatever the culture-formatted text on screen
        /// shows. The dialog stays open; it closes only from the success alert.
        /// </summary>
        private void PositiveButtonDialogOnClick(object sender, EventArgs e)
        {
            if (!EnableSyncTimeCheckedText.Checked)
                ScheduleType = EScheduleType.None;

            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetScheduleDeviceRTCSyncCommand(
                SyncWhenStartCheckedText.Checked,
                (int)ScheduleType,
                ScheduleTime.ToString("HH:mm")), true, -1, 0);
        }

        /// <summary>
        /// Unhooks the handlers so replies that arrive after the fragment stops don't touch its
        /// views. OnStart hooks them again.
        /// </summary>
        public override void OnStop()
        {
            try
            {
                base.OnStop();

                RemoveNetworkEvents();
                RemoveWidgetEvents();
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Removing before adding means repeated OnStart calls never stack duplicate subscriptions.
        /// Removing a handler that was never added has no effect.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddWidgetEvents();
            AddNetworkEvents();
        }

        #endregion

        #region Interface Implementations

        #region Network Interface Implementations

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ScheduleDeviceRTCSync -= ClientOnScheduleDeviceRtcSync;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ScheduleDeviceRTCSync += ClientOnScheduleDeviceRtcSync;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
        }

        /// <summary>
        /// BBReply carries replies for many commands. Only "SetScheduleDeviceRTCSync" is handled
        /// here, and the rest are ignored. The work is moved to the UI thread because it builds and
        /// shows an alert.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            try
            {
                Activity.RunOnUiThread(
                    () =>
                    {
                        switch (args.Command)
                        {
                            case "SetScheduleDeviceRTCSync":
                                ClientOnSetScheduleDeviceRTCSync(args.Reply, args.Status, args.Message);
                                break;
                        }
                    });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// No reply gives a fixed error message. A status of false shows the gateway's own message.
        /// A missing status counts as success, the same as true. Only the success alert's OK
        /// dismisses this dialog; an error alert closes alone, leaving the settings open to retry.
        /// </summary>
        private void ClientOnSetScheduleDeviceRTCSync(bool reply, bool? status, string message)
        {
            try
            {
                using (ContextThemeWrapper context = new ContextThemeWrapper(Activity, DialogThemeResourceId))
                {
                    using (AlertDialog.Builder 
                        alert = new AlertDialog.Builder(context))
                    {
                        if (reply)
                        {
                            if (status != null)
                            {
                                if (!status.Value)
                                {
                                    alert.SetTitle("ERROR");
                                    alert.SetMessage(message);
                                    alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                                }
                                else
                                {
                                    alert.SetTitle("SUCCESS");
                                    alert.SetMessage("Gateway Schedule Time has been configured!");
                                    alert.SetPositiveButton("OK", (sender, args) => Dismiss());
                                }
                            }
                            else
                            {
                                alert.SetTitle("SUCCESS");
                                alert.SetMessage("Gateway Schedule Time has been configured!");
                                alert.SetPositiveButton("OK", (sender, args) => Dismiss());
                            }
                        }
                        else
                        {
                            alert.SetTitle("ERROR");
                            alert.SetMessage("Could not getting a reply from Gateway");
                            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                        }

                        alert.SetCancelable(false);
                        alert.Show();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on the UI thread, since it writes to views. The checkbox and both rows follow
        /// whether the gateway reports any schedule.
        /// </summary>
        private void ClientOnScheduleDeviceRtcSync(object sender, ScheduleDeviceRTCSyncArgs args)
        {
            try
            {
                Activity.RunOnUiThread(() =>
                {
                    SyncWhenStartCheckedText.Checked = args.SyncAtStartup;

                    // A gateway value outside 0 to 8 reaches the default case below and throws
                    // ArgumentOutOfRangeException inside the UI-thread lambda.
                    ScheduleType = (EScheduleType)args.ScheduleType;
                    EnableSyncTimeCheckedText.Checked = ScheduleType != EScheduleType.None;

                    SyncSelectDayLayout.Enabled = EnableSyncTimeCheckedText.Checked;
                    SyncSelectTimeLayout.Enabled = EnableSyncTimeCheckedText.Checked;

                    ScheduleTime = args.Time;
                    // "t" is the current culture's short time pattern, for example "2:05 PM" under
                    // en-US.
                    SyncSelectTimeTextView.Text = args.Time.ToString("t");

                    switch (ScheduleType)
                    {
                        // With no schedule, the day text is filled only when empty, so a later
                        // tick of the enable box shows a day straight away.
                        case EScheduleType.None:
                            if (string.IsNullOrEmpty(SyncSelectDayTextView.Text))
                                SyncSelectDayTextView.Text = ScheduleDayNames[0];
                            if (string.IsNullOrEmpty(SyncSelectTimeTextView.Text))
                                SyncSelectTimeTextView.Text = "12:00 PM";
                            break;
                        case EScheduleType.Daily:
                        case EScheduleType.EveryMon:
                        case EScheduleType.EveryTue:
                        case EScheduleType.EveryWed:
                        case EScheduleType.EveryThu:
                        case EScheduleType.EveryFri:
                        case EScheduleType.EverySat:
                        case EScheduleType.EverySun:
                            // For example, ScheduleType 3 (EveryTue) reads entry 2, "Every
                            // Tuesday".
                            SyncSelectDayTextView.Text = ScheduleDayNames[args.ScheduleType - 1];
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }                   
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Widget Interface Implementations

        public void RemoveWidgetEvents()
        {
            SyncWhenStartCheckedText.Click -= SyncWhenStartCheckedTextOnClick;
            EnableSyncTimeCheckedText.Click -= EnableSyncTimeCheckedTextOnClick;
            SyncSelectDayLayout.Click -= SyncSelectDayLayoutOnClick;
            SyncSelectTimeLayout.Click -= SyncSelectTimeLayoutOnClick;

            DialogPositiveButton.Click -= PositiveButtonDialogOnClick;
        }

        public void AddWidgetEvents()
        {
            SyncWhenStartCheckedText.Click += SyncWhenStartCheckedTextOnClick;
            EnableSyncTimeCheckedText.Click += EnableSyncTimeCheckedTextOnClick;
            SyncSelectDayLayout.Click += SyncSelectDayLayoutOnClick;
            SyncSelectTimeLayout.Click += SyncSelectTimeLayoutOnClick;

            // The handler goes on the button's own Click, not through the builder, so pressing OK
            // doesn't close the dialog by itself.
            DialogPositiveButton.Click += PositiveButtonDialogOnClick;
        }

        /// <summary>
        /// Returns early when the sender is not a LinearLayout or when
        /// AndroidModalHandler.HasMultiClick reports true for it.
        /// </summary>
        private void SyncSelectDayLayoutOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                LinearLayout layout = sender as LinearLayout;
                if (layout == null || AndroidModalHandler.HasMultiClick(layout))
                    return;

                using (ContextThemeWrapper context = new ContextThemeWrapper(Activity, DialogThemeResourceId))
                {
                    using (AlertDialog.Builder
                        alert = new AlertDialog.Builder(context))
                    {
                        NumberPicker dialogPicker = new NumberPicker(Activity);
                        dialogPicker.SetDisplayedValues(ScheduleDayNames);
                        dialogPicker.MaxValue = ScheduleDayNames.Length - 1;
                        dialogPicker.MinValue = 0;
                        // The picker index is ScheduleType minus one, clamped at 0, so None opens
                        // on "Everyday".
                        dialogPicker.Value = (int)ScheduleType - 1 < 0 ? 0 : (int)ScheduleType - 1;

                        alert.SetTitle("Select Days");
                        alert.SetView(dialogPicker);
                        alert.SetPositiveButton("OK", (o, args) =>
                        {
                            // This maps the index back to the enum by adding one; index 6 becomes
                            // 7, EverySat. None can't be picked here.
                            ScheduleType = (EScheduleType)(dialogPicker.Value + 1);
                            SyncSelectDayTextView.Text = ScheduleDayNames[dialogPicker.Value];
                        });
                        alert.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
                        alert.SetCancelable(false);

                        // Kept in CurrentDialog so OnDestroy can dismiss it if it is still
                        // showing. Each open replaces the previous reference.
                        CurrentDialog = alert.Create();
                    }              
                }

                CurrentDialog.Show();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SyncSelectTimeLayoutOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                LinearLayout layout = sender as LinearLayout;
                if (layout == null || AndroidModalHandler.HasMultiClick(layout))
                    return;

                // The date part is today's, but only the hour and minute matter, because the set
                // command sends "HH:mm".
                EventHandler<TimePickerDialog.TimeSetEventArgs> timePicker = (o, args) =>
                {
                    ScheduleTime = new DateTime(
                        DateTime.Now.Year,
                        DateTime.Now.Month,
                        DateTime.Now.Day,
                        args.HourOfDay,
                        args.Minute,
                        0);

                    SyncSelectTimeTextView.Text = ScheduleTime.ToString("t");
                };

                // The final false asks for a 12-hour picker. It opens on ScheduleTime, which is
                // midnight until a reply or an earlier pick sets it.
                using (TimePickerDialog timePickerDialog = new TimePickerDialog(Activity, timePicker, ScheduleTime.Hour, ScheduleTime.Minute, false))
                {
                    timePickerDialog.Show();
                }                
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// CheckedTextView doesn't flip its own state when clicked, so the toggle is done here. The
        /// new value is read only when OK is pressed.
        /// </summary>
        private void SyncWhenStartCheckedTextOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                CheckedTextView checkedText = sender as CheckedTextView;
                if (checkedText == null || AndroidModalHandler.HasMultiClick(checkedText))
                    return;

                checkedText.Checked = !checkedText.Checked;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Turning the sync on with no schedule picks Daily, which keeps the ScheduleType - 1 index
        /// at 0 or above. Turning it off only disables the rows; ScheduleType keeps its value until
        /// OK sends None.
        /// </summary>
        private void EnableSyncTimeCheckedTextOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                CheckedTextView checkedText = sender as CheckedTextView;
                if (checkedText == null || AndroidModalHandler.HasMultiClick(checkedText))
                    return;

                checkedText.Checked = !checkedText.Checked;

                if (checkedText.Checked)
                {
                    if (ScheduleType == EScheduleType.None)
                        ScheduleType = EScheduleType.Daily;

                    SyncSelectDayTextView.Text = ScheduleDayNames[(int)ScheduleType - 1];
                    SyncSelectTimeTextView.Text = ScheduleTime.ToString("t");
                }
                SyncSelectDayLayout.Enabled = checkedText.Checked;
                SyncSelectTimeLayout.Enabled = checkedText.Checked;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #endregion
    }
}
