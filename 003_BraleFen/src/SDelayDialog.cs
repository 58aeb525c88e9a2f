/*
 * A dialog that shows, sets and cancels a delay timer on one smart button: a pair of ON/OFF, hour
 * and minute pickers choose the action and the delay, and the buttons send set, cancel and refresh
 * commands through CalvonexGlobalComponents.Client. OnCreateDialog builds the view and seeds the
 * pickers from the button's current timer state, and OnStart writes the countdown message and
 * attaches widget and network handlers that OnStop removes. Picker handlers keep HourSelected,
 * MinuteSelected and HasOnSelected in step with the pickers, and the Set Timer handler reads them.
 * Network updates swap in the matching button data and rewrite the message on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// The button passed to the constructor is the source of every serial and switch number sent,
    /// and of the timer state shown.
    /// </summary>
    public class SDelayDialog : DialogFragment, IWidgetEvents, INetworkEvents
    {
        /// <summary>
        /// Order matters: index 0 must be "ON" and index 1 "OFF", because other code maps picker
        /// indexes and TimerDelayAction onto this list.
        /// </summary>
        public static readonly List<string> ActionList = new List<string> { "ON", "OFF" };

        public NumberPicker ActionPicker { get; private set; }
        public NumberPicker HourPicker { get; private set; }
        public NumberPicker MinutePicker { get; private set; }
        public Button PositiveButton { get; private set; }
        public Button NegativeButton { get; private set; }
        public Button NeutralButton1 { get; private set; }
        public Button NeutralButton2 { get; private set; }

        /// <summary>
        /// These mirror the pickers: seeded in OnCreateDialog, then updated only by the
        /// ValueChanged handlers, and read when Set Timer is clicked.
        /// </summary>
        public int HourSelected { get; private set; }
        public int MinuteSelected { get; private set; }
        public bool HasOnSelected { get; private set; }

        /// <summary>
        /// Replaced by ClientOnUpdateData when an update holds a button with the same Name and
        /// SerialNo, so later commands and messages use the fresh data.
        /// </summary>
        public CalvonexSmartButton SmartButton { get; private set; }

        public SDelayDialog(CalvonexSmartButton smartButton)
        {
            SmartButton = smartButton;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var alertBuilder = new AlertDialog.Builder(contextThemeWrapper))
            using (var view = Activity.LayoutInflater.Inflate(Resource.Layout.delay_page, null))
            {

                alertBuilder.SetTitle("Set Delay Dialog");
                // A message is set at build time so the dialog has message text; OnStart replaces
                // it through SetDelayMessage before the user sees it.
                alertBuilder.SetMessage("test message lorem ipsum endavor espicae teslo");

                // set up the layout access to all the widgets to be used
                ActionPicker = view.FindViewById<NumberPicker>(Resource.Id.action_numberpicker);
                // Blocking descendant focus keeps the picker's inner text field from taking focus,
                // so values are chosen by scrolling rather than typed.
                ActionPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;

                HourPicker = view.FindViewById<NumberPicker>(Resource.Id.hour_numberpicker);
                HourPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;

                MinutePicker = view.FindViewById<NumberPicker>(Resource.Id.minute_numberpicker);
                MinutePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;

                PositiveButton = view.FindViewById<Button>(Resource.Id.positiveButton);
                PositiveButton.Text = "Set Timer";

                NegativeButton = view.FindViewById<Button>(Resource.Id.negativeButton);
                NegativeButton.Text = "Close";

                NeutralButton1 = view.FindViewById<Button>(Resource.Id.delayButton1);
                NeutralButton1.Text = "Disable Timer";

                NeutralButton2 = view.FindViewById<Button>(Resource.Id.delayButton2);
                NeutralButton2.Text = "Refresh";

                //setup values
                SetupActionPickerValue(ActionPicker, ActionList);
                // DateTime.MinValue and MaxValue give hours 0 to 23 and minutes 0 to 59, so the
                // longest delay the pickers allow is 23 h 59 m, and HourPickerOnValueChanged caps
                // it further at 23 h 0 m.
                HourPicker.MinValue = DateTime.MinValue.Hour;
                HourPicker.MaxValue = DateTime.MaxValue.Hour;
                MinutePicker.MinValue = DateTime.MinValue.Minute;
                MinutePicker.MaxValue = DateTime.MaxValue.Minute;


                // Pickers must have their ranges set first, because their values are assigned
                // inside InitPickerValue.
                InitPickerValue(ActionPicker, HourPicker, MinutePicker);
                HasOnSelected = ActionPicker.Value == 0; //0 index of ["ON", "OFF"]
                HourSelected = HourPicker.Value;
                MinuteSelected = MinutePicker.Value;

                alertBuilder.SetView(view);
                // With cancelling off, back presses and outside taps don't dismiss the dialog; it
                // closes through the Close button or a zero-length Set Timer.
                alertBuilder.SetCancelable(false);

                return alertBuilder.Create();
            }
        }


        /// <summary>
        /// OnStop runs before OnDestroy in the fragment lifecycle, so handlers are already detached
        /// when these views are disposed and nulled.
        /// </summary>
        public override void OnDestroy()
        {
            ActionPicker.Dispose();
            ActionPicker = null;
            HourPicker.Dispose();
            HourPicker = null;
            MinutePicker.Dispose();
            MinutePicker = null;
            PositiveButton.Dispose();
            PositiveButton = null;
            NegativeButton.Dispose();
            NegativeButton = null;
            NeutralButton1.Dispose();
            NeutralButton1 = null;
            NeutralButton2.Dispose();
            NeutralButton2 = null;
            base.OnDestroy();
        }

        public override void OnStart()
        {
            base.OnStart();
            var alertDialog = Dialog as AlertDialog;
            if (alertDialog != null)
            {
                // The message is written here, not in OnCreateDialog, so each time the dialog
                // starts it shows the time left as of that moment.
                SetDelayMessage(alertDialog);
            }
            // Handlers are attached on every start and detached in OnStop, so they are active only
            // while the dialog is visible.
            ReRegisterEvents();
        }

        public override void OnStop()
        {
            base.OnStop();
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        #region Event Mgmt
        /// <summary>
        /// Removing before adding means repeated calls leave each handler attached once rather than
        /// stacking duplicates.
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
            ActionPicker.ValueChanged -= ActionPickerOnValueChanged;
            HourPicker.ValueChanged -= HourPickerOnValueChanged;
            MinutePicker.ValueChanged -= MinutePickerOnValueChanged;

            NegativeButton.Click -= CloseButtonOnClick;
            PositiveButton.Click -= SetTimerButtonOnClick;

            NeutralButton1.Click -= DisableTimerButtonOnClick;
            NeutralButton2.Click -= RefreshButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            ActionPicker.ValueChanged += ActionPickerOnValueChanged;
            HourPicker.ValueChanged += HourPickerOnValueChanged;
            MinutePicker.ValueChanged += MinutePickerOnValueChanged;

            NegativeButton.Click += CloseButtonOnClick;
            PositiveButton.Click += SetTimerButtonOnClick;

            NeutralButton1.Click += DisableTimerButtonOnClick;
            NeutralButton2.Click += RefreshButtonOnClick;
        }

        private void RefreshButtonOnClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(sender)) return;

            // Asks for the button's fire level; the response is expected through UpdateData, which
            // refreshes SmartButton and the message.
            CalvonexGlobalComponents.Client.SendCommand(
              CalvonexCommands.GetFireLevelCommand(SmartButton.SerialNo), true, 15000, 0);
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData -= ClientOnUpdateData;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData += ClientOnUpdateData;
        }

        #endregion Event Mgmt

        /// <summary>
        /// Seeds the pickers from SmartButton: with an active timer they show its action and
        /// remaining time, and otherwise they suggest a 15-minute delay that toggles the current
        /// state.
        /// </summary>
        private void InitPickerValue(NumberPicker actionPicker, NumberPicker hourPicker, NumberPicker minutePicker)
        {
            DateTime actionTime;
            try
            {
                // The stored time is read as a UTC+8 wall-clock value and converted to device
                // local time; a missing value becomes default(DateTime).
                actionTime = SmartButton.TimerDelayActionTime.HasValue ? new DateTimeOffset(SmartButton.TimerDelayActionTime.Value, new System.TimeSpan(8, 0, 0)).LocalDateTime : default(DateTime);
            }
            catch
            {
                // If the DateTimeOffset constructor throws, for example when the value's Kind
                // conflicts with the +8 h offset, the time falls back to default and the action is
                // forced to On.
                actionTime = default(DateTime);
                SmartButton.TimerDelayAction = (int)ETimerDelayAction.On; //"ON" by default
            }
            var dateTimeNow = DateTime.Now;

            // Hours and Minutes below are components of this span, so whole days are dropped: 1 h
            // 30 m left gives hour 1 and minute 30.
            var delayTimeLeft = actionTime - dateTimeNow;

            // TimerDelayAction On (1) selects index 0 ("ON"), Off (0) index 1. With no active timer, the
            // picker suggests the opposite of the current state: a switch that is on (FireLevel >
            // 0) gets "OFF".
            actionPicker.Value = SmartButton.TimerDelay_Enabled
                ? (SmartButton.TimerDelayAction == (int)ETimerDelayAction.On ? 0 : 1)
                : SmartButton.FireLevel > 0 ? 1 : 0;
            hourPicker.Value = SmartButton.TimerDelay_Enabled ? delayTimeLeft.Hours : 0;
            // With no active timer the hour starts at 0 and the minute at 15, so Set Timer works
            // without touching the pickers.
            minutePicker.Value = SmartButton.TimerDelay_Enabled ? delayTimeLeft.Minutes : 15;
        }

        /// <summary>
        /// Rewrites the dialog message from SmartButton; it is called on start and after each
        /// network update.
        /// </summary>
        private void SetDelayMessage(AlertDialog alertDialog)
        {
            if (!SmartButton.TimerDelay_Enabled)
            {
                alertDialog.SetMessage("Timer is not active");
                return;
            }

            DateTime actionTime;
            try
            {
                // Same UTC+8 conversion and fallback as in InitPickerValue, so the message and the
                // pickers agree on the time left.
                actionTime = SmartButton.TimerDelayActionTime.HasValue ? new DateTimeOffset(SmartButton.TimerDelayActionTime.Value, new TimeSpan(8, 0, 0)).LocalDateTime : default(DateTime);
            }
            catch
            {
                actionTime = default(DateTime);
                SmartButton.TimerDelayAction = (int)ETimerDelayAction.On;
            }
            var dateTimeNow = DateTime.Now;

            var delayTimeLeft = actionTime - dateTimeNow;
            // Chooses "ON" or "OFF" from ActionList with the same index rule the action picker
            // uses.
            var actionText =
                ActionList[SmartButton.TimerDelay_Enabled
                ? (SmartButton.TimerDelayAction == (int)ETimerDelayAction.On ? 0 : 1)
                : SmartButton.FireLevel > 0 ? 1 : 0];

            // Example: action Off with 2 h 5 m left gives "Switch will turn OFF in about 2 hours
            // and 5 minutes."; with under a minute left it reads "in about few more seconds."
            alertDialog.SetMessage(
                string.Format("Switch will turn {0} in about {1}{2}{3}.",
                actionText,
                GetHourText(delayTimeLeft.Hours),
                delayTimeLeft.Hours > 0 && delayTimeLeft.Minutes > 0 ? " and " : "", //for correct grammar
                GetMinuteText(delayTimeLeft.Minutes)));
        }

        /// <summary>
        /// Zero or negative counts become "few more seconds", 1 is singular, and anything else is
        /// plural.
        /// </summary>
        private string GetMinuteText(int minuteCount)
        {
            if (minuteCount <= 0)
            {
                return "few more seconds";
            }
            if (minuteCount == 1)
            {
                return minuteCount + " minute";
            }
            return minuteCount + " minutes";
        }

        /// <summary>
        /// Zero or negative hours give an empty string, so the message shows only the minute part.
        /// </summary>
        private string GetHourText(int hourCount)
        {
            if (hourCount <= 0)
            {
                return string.Empty;
            }
            if (hourCount == 1)
            {
                return hourCount + " hour";
            }
            return hourCount + " hours";
        }

        #region Events Handler
        private void DisableTimerButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(sender)) return;

            var command = CalvonexCommands.CancelDelayTimerCommand(SmartButton.SerialNo, SmartButton.SwitchNo);
            CalvonexGlobalComponents.Client.SendCommand(command, true, 15000, 0);
        }

        private void SetTimerButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(sender)) return;

            // The delay is sent in minutes: hour 1 and minute 30 give 90.
            var minuteSet = HourSelected * 60 + MinuteSelected;
            var action = HasOnSelected ? ETimerDelayAction.On : ETimerDelayAction.Off;

            // A zero delay shows an error and closes this dialog instead of sending a command.
            if (minuteSet == 0)
            {
                SDialogHandler.ShowAlertDialog(Activity, "Error", "Please select the hours or minutes");
                Dismiss();
                return;
            }
            // The timer action is sent as the ETimerDelayAction integer together with the button's
            // serial and switch numbers.
            var command = CalvonexCommands.SetDelayTimerCommand(SmartButton.SerialNo, SmartButton.SwitchNo,
            (int)action, minuteSet);
            if (minuteSet <= 0)
            {
                SDialogHandler.ShowAlertDialog(Activity, "Error", "Please Select the Hours or Minutes");
                return;
            }
            // Sent with the same arguments as the cancel and refresh commands; the dialog stays
            // open afterwards.
            CalvonexGlobalComponents.Client.SendCommand(command, true, 15000, 0);
        }

        private void CloseButtonOnClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button == null || AndroidModalHandler.HasMultiClick(button)) return;
            Dismiss();
        }

        private void MinutePickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            MinuteSelected = valueChangeEventArgs.NewVal;
        }

        /// <summary>
        /// The minute picker is re-enabled first, so moving off hour 23 unlocks it again.
        /// </summary>
        private void HourPickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            MinutePicker.Enabled = true;
            // At hour 23 the minutes are forced to 0 and locked, capping the delay at 23 h (1380
            // minutes).
            if (valueChangeEventArgs.NewVal == DateTime.MaxValue.Hour)
            {
                MinutePicker.Value = 0;
                MinuteSelected = 0;
                MinutePicker.Enabled = false;
            }
            HourSelected = valueChangeEventArgs.NewVal;
        }

        private void ActionPickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            // The index is mapped back through ActionList, so HasOnSelected is true only for index
            // 0 ("ON").
            HasOnSelected = ActionList[valueChangeEventArgs.NewVal].Equals("ON");
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Turns the picker into a list selector: range 0 to Count-1 (0 to 1 for ActionList), each
        /// index shown as its string.
        /// </summary>
        private void SetupActionPickerValue(NumberPicker numberPicker, List<string> dataList)
        {
            if (numberPicker == null) return;
            numberPicker.MinValue = 0;
            numberPicker.MaxValue = dataList.Count - 1;
            numberPicker.SetDisplayedValues(dataList.ToArray());
        }
        #endregion

        /// <summary>
        /// Handles data pushed by the client while the dialog is visible; it updates only the
        /// button reference and the message, not the picker values.
        /// </summary>
        private void ClientOnUpdateData(object sender, UpdateDataHandlerArgs args)
        {
            // UpdateData may be raised off the UI thread, and dialog views must be changed on the
            // UI thread.
            Activity.RunOnUiThread(() =>
            {
                foreach (var ssSwitch in args.SmartData.SmartSwitchList)
                {
                    foreach (var calvonexSmartButton in ssSwitch.SwitchList)
                    {
                        // A button matches only when both Name and SerialNo are equal; if several
                        // match, the last one in the list is kept.
                        if (calvonexSmartButton.Name == SmartButton.Name && calvonexSmartButton.SerialNo == SmartButton.SerialNo)
                        {
                            SmartButton = calvonexSmartButton;
                        }
                    }
                }

                // If no AlertDialog is present the new data is kept but no message is written.
                var alertDialog = Dialog as AlertDialog;
                if (alertDialog == null) return;
                SetDelayMessage(alertDialog);
            });

        }

    }
}
