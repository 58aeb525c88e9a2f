/*
 * Lets the user choose, for one script item, whether its delay timer is left unset, cancelled or
 * set, and for a set timer whether it switches ON or OFF and after how many hours and minutes.
 * OnCreateDialog builds the view and loads the pickers and radio group from menuItem. OnStart then
 * finds the OK button and attaches the handlers, and OnStop detaches them again. The picker
 * handlers keep HasOnSelected, HourSelected and MinuteSelected current. Only the OK handler writes
 * them back into menuItem, refreshes the adapter and closes the dialog.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SScriptDelayDialog : DialogFragment, IWidgetEvents
    {
        /// <summary>
        /// Index 0 is ON and index 1 is OFF, which is why an action picker value of 0 means
        /// HasOnSelected is true, both here and in InitPickerValue.
        /// </summary>
        public static readonly List<string> ActionList = new List<string>
                                                                     {
                                                                         "ON",
                                                                         "OFF"
                                                                     };
        /// <summary>
        /// The item being edited; it is changed only when OK is pressed with valid input, while
        /// Close leaves it as it was.
        /// </summary>
        private readonly SScriptDataItem menuItem;
        /// <summary>
        /// Notified after OK so the list redraws the item with its new delay settings.
        /// </summary>
        private readonly SCommandListAdapter adapter;

        public NumberPicker ActionPicker { get; private set; }
        public NumberPicker HourPicker { get; private set; }
        public NumberPicker MinutePicker { get; private set; }
        /// <summary>
        /// HourSelected and MinuteSelected hold the last picker values, first copied in
        /// OnCreateDialog and then updated by the ValueChanged handlers; the OK handler reads these
        /// rather than the pickers.
        /// </summary>
        public int HourSelected { get; private set; }
        public int MinuteSelected { get; private set; }
        public bool HasOnSelected { get; private set; }

        public RadioGroup RadioDelayGroup { get; private set; }
        public RadioButton RadioNothing { get; private set; }
        public RadioButton RadioCancel { get; private set; }
        public RadioButton RadioSet { get; private set; }

        protected Button PositiveButton { get; set; }

        public SScriptDelayDialog(SScriptDataItem menuItem, SCommandListAdapter adapter)
        {
            this.menuItem = menuItem;
            this.adapter = adapter;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var dialogContext = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(dialogContext))
            using (View dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.DialogScriptDelayTimer, null))
            {
                builder.SetTitle("Delay Timer");
                builder.SetMessage("Select what you want to do with the delay timer of this switch");

                //Action timer
                ActionPicker = dialogView.FindViewById<NumberPicker>(Resource.Id.ScriptDelayInAction);
                ((ViewGroup)ActionPicker).DescendantFocusability = DescendantFocusability.BlockDescendants;

                // Each picker blocks focus to its children, as the action picker does just above,
                // so its inner text field cannot take focus and values change by scrolling rather
                // than typing.
                HourPicker = dialogView.FindViewById<NumberPicker>(Resource.Id.ScriptDelayInHour);
                ((ViewGroup)HourPicker).DescendantFocusability = DescendantFocusability.BlockDescendants;

                MinutePicker = dialogView.FindViewById<NumberPicker>(Resource.Id.ScriptDelayInMinute);
                ((ViewGroup)MinutePicker).DescendantFocusability = DescendantFocusability.BlockDescendants;

                // The hour and minute ranges come from DateTime.MaxValue, giving 0 to 23 hours and
                // 0 to 59 minutes.
                SetupActionPickerValue(ActionPicker, ActionList);
                HourPicker.MinValue = System.DateTime.MinValue.Hour;
                HourPicker.MaxValue = System.DateTime.MaxValue.Hour;
                MinutePicker.MinValue = System.DateTime.MinValue.Minute;
                MinutePicker.MaxValue = System.DateTime.MaxValue.Minute;

                // The pickers are loaded before the selected-value properties are copied from
                // them, so those properties match what the dialog first shows even if the user
                // never touches a picker.
                InitPickerValue(ActionPicker, HourPicker, MinutePicker);
                HasOnSelected = ActionPicker.Value == 0;
                HourSelected = HourPicker.Value;
                MinuteSelected = MinutePicker.Value;

                RadioDelayGroup = dialogView.FindViewById<RadioGroup>(Resource.Id.RadioDelayGroup);

                // The checked radio button and whether the pickers can be used follow the item's
                // stored state; only a set timer leaves them enabled, and any other EBooleanStatus
                // value throws.
                switch (menuItem.IsDelayEnabled)
                {
                    case EBooleanStatus.None:
                        RadioDelayGroup.Check(Resource.Id.RadioDelayNothing);
                        ActionPicker.Enabled = false;
                        HourPicker.Enabled = false;
                        MinutePicker.Enabled = false;
                        break;

                    case EBooleanStatus.No:
                        RadioDelayGroup.Check(Resource.Id.RadioDelayCancel);
                        ActionPicker.Enabled = false;
                        HourPicker.Enabled = false;
                        MinutePicker.Enabled = false;
                        break;

                    case EBooleanStatus.Yes:
                        RadioDelayGroup.Check(Resource.Id.RadioDelaySet);
                        ActionPicker.Enabled = true;
                        HourPicker.Enabled = true;
                        MinutePicker.Enabled = true;
                        break;

                    default:
                        throw new System.ArgumentOutOfRangeException();
                }
                
                builder.SetView(dialogView);

                //Add buttons
                builder.SetCancelable(false);
                // Passing null handlers still creates both buttons: Close dismisses on its own,
                // while OK gets its Click handler in OnStart so it can keep the dialog open when
                // the delay is zero.
                builder.SetPositiveButton("OK", (System.EventHandler<DialogClickEventArgs>) null);
                builder.SetNegativeButton("Close", (System.EventHandler<DialogClickEventArgs>)null);

                return builder.Create();
            }
        }

        /// <summary>
        /// Fills the three pickers from menuItem and uses 15 minutes when no total is stored, so a
        /// fresh timer opens at 0 h 15 min; a stored 90 gives 1 h 30 min.
        /// </summary>
        private void InitPickerValue(NumberPicker actionPicker, NumberPicker hourPicker, NumberPicker minutePicker)
        {
            var delayTimerSpan = menuItem.TotalMinutes != null ?
                                    System.TimeSpan.FromMinutes(menuItem.TotalMinutes.Value) :
                                    System.TimeSpan.FromMinutes(15);

            switch (menuItem.IsDelayEnabled)
            {
                case EBooleanStatus.Yes:
                    // A stored DelayOnOff of true selects ON (0) and false selects OFF (1);
                    // without one, an item with Firelevel above zero preselects OFF and any other
                    // item preselects ON.
                    actionPicker.Value = menuItem.DelayOnOff != null ?
                                            (menuItem.DelayOnOff.Value ? 0 : 1) :
                                            (menuItem.Firelevel > 0 ? 1 : 0);
                    hourPicker.Value = delayTimerSpan.Hours;
                    minutePicker.Value = delayTimerSpan.Minutes;
                    break;

                default:
                    // Without a set timer the action is still derived from Firelevel, and the time
                    // pickers still show the stored or 15 minute span.
                    actionPicker.Value = menuItem.Firelevel > 0 ? 1 : 0;
                    hourPicker.Value = delayTimerSpan.Hours;
                    minutePicker.Value = delayTimerSpan.Minutes;
                    break;
            }
        }

        /// <summary>
        /// Releases the Java-side wrappers and clears the properties before the base teardown; the
        /// pickers are disposed without checks because OnCreateDialog assigns them, while the radio
        /// properties are disposed only when non-null.
        /// </summary>
        public override void OnDestroy()
        {
            ActionPicker.Dispose();
            ActionPicker = null;

            HourPicker.Dispose();
            HourPicker = null;

            MinutePicker.Dispose();
            MinutePicker = null;

            if (RadioNothing != null)
            {
                RadioNothing.Dispose();
                RadioNothing = null;
            }

            if (RadioCancel != null)
            {
                RadioCancel.Dispose();
                RadioCancel = null;
            }

            if (RadioSet != null)
            {
                RadioSet.Dispose();
                RadioSet = null;
            }

            if (RadioDelayGroup != null)
            {
                RadioDelayGroup.Dispose();
                RadioDelayGroup = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// The button lookup comes after base.OnStart because the dialog is shown there and its
        /// buttons exist only once it is shown; attaching the handlers then needs the widgets
        /// OnCreateDialog assigned.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            var customAlertDialog = Dialog as AlertDialog;
            if (customAlertDialog != null)
            {
                PositiveButton = customAlertDialog.GetButton((int)DialogButtonType.Positive);
            }
            
            ReRegisterEvents();
        }

        /// <summary>
        /// Removing before adding keeps each handler attached once when OnStart runs again after
        /// OnStop.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveWidgetEvents();
            AddWidgetEvents();
        }

        public void RemoveWidgetEvents()
        {
            ActionPicker.ValueChanged -= ActionPickerOnValueChanged;
            HourPicker.ValueChanged -= HourPickerOnValueChanged;
            MinutePicker.ValueChanged -= MinutePickerOnValueChanged;
            RadioDelayGroup.CheckedChange -= RadioDelayGroupOnCheckedChange;

            PositiveButton.Click -= ScriptDelayTimerOnClick;
        }

        public void AddWidgetEvents()
        {
            ActionPicker.ValueChanged += ActionPickerOnValueChanged;
            HourPicker.ValueChanged += HourPickerOnValueChanged;
            MinutePicker.ValueChanged += MinutePickerOnValueChanged;
            RadioDelayGroup.CheckedChange += RadioDelayGroupOnCheckedChange;

            // Attaching a Click handler to the OK button replaces the dialog's own click handling,
            // so the dialog closes only when ScriptDelayTimerOnClick calls Dismiss.
            PositiveButton.Click += ScriptDelayTimerOnClick;
        }

        /// <summary>
        /// Writes the chosen state into menuItem from the tracked properties. No timer clears both
        /// the action and the total; a cancelled timer keeps the chosen action but clears the
        /// total; a set timer stores both.
        /// </summary>
        private void ScriptDelayTimerOnClick(object sender, System.EventArgs e)
        {
            switch (RadioDelayGroup.CheckedRadioButtonId)
            {
                case Resource.Id.RadioDelayNothing:
                    menuItem.IsDelayEnabled = EBooleanStatus.None;
                    menuItem.DelayOnOff = null;
                    menuItem.TotalMinutes = null;
                    break;

                case Resource.Id.RadioDelayCancel:
                    menuItem.IsDelayEnabled = EBooleanStatus.No;
                    menuItem.DelayOnOff = HasOnSelected;
                    menuItem.TotalMinutes = null;
                    break;

                case Resource.Id.RadioDelaySet:
                    // A delay of 0 h 0 min is refused and the dialog stays open.
                    if (HourSelected * 60 + MinuteSelected <= 0)
                    {
                        SDialogHandler.ShowAlertDialog(Activity, "Error", "Please select the hours or minutes");
                        return;
                    }
                    menuItem.IsDelayEnabled = EBooleanStatus.Yes;
                    menuItem.DelayOnOff = HasOnSelected;
                    // For example 1 h 30 min gives 90. A zero total is rejected above, before
                    // menuItem is changed.
                    menuItem.TotalMinutes = HourSelected * 60 + MinuteSelected;
                    break;
            }

            //Refresh all related data in UI
            adapter.NotifyDataSetInvalidated();
            adapter.NotifyDataSetChanged();

            // Reached by every path except a rejected zero delay, so the adapter is refreshed and
            // the dialog closed whenever the item may have changed.
            Dismiss();
        }

        /// <summary>
        /// Maps the picker's 0-based values onto the list's strings, so the two-entry ActionList
        /// gives a range of 0 to 1; a null picker is ignored.
        /// </summary>
        private void SetupActionPickerValue(NumberPicker numberPicker, List<string> dataList)
        {
            if (numberPicker == null)
            {
                return;
            }
            
            numberPicker.MinValue = 0;
            numberPicker.MaxValue = dataList.Count - 1;
            numberPicker.SetDisplayedValues(dataList.ToArray());
        }

        /// <summary>
        /// NewVal indexes ActionList directly, so 0 gives true and 1 gives false.
        /// </summary>
        private void ActionPickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            HasOnSelected = ActionList[valueChangeEventArgs.NewVal].Equals("ON");
        }

        private void MinutePickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            MinuteSelected = valueChangeEventArgs.NewVal;
        }

        /// <summary>
        /// Choosing hour 23, the top of the range, forces the minutes to 0 and locks the minute
        /// picker, and any other hour unlocks it again. MinuteSelected is assigned together with
        /// the picker because that value is set in code rather than scrolled.
        /// </summary>
        private void HourPickerOnValueChanged(object sender, NumberPicker.ValueChangeEventArgs valueChangeEventArgs)
        {
            MinutePicker.Enabled = true;
            if (valueChangeEventArgs.NewVal == System.DateTime.MaxValue.Hour)
            {
                MinuteSelected = MinutePicker.Value = 0;
                MinutePicker.Enabled = false;
            }
            
            HourSelected = valueChangeEventArgs.NewVal;
        }

        /// <summary>
        /// Mirrors the enabling in OnCreateDialog: only the set option enables the three pickers,
        /// and unlisted ids leave them as they are.
        /// </summary>
        private void RadioDelayGroupOnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs checkedChangeEventArgs)
        {
            switch (checkedChangeEventArgs.CheckedId)
            {
                case Resource.Id.RadioDelayNothing:
                    ActionPicker.Enabled = false;
                    HourPicker.Enabled = false;
                    MinutePicker.Enabled = false;
                    break;

                case Resource.Id.RadioDelayCancel:
                    ActionPicker.Enabled = false;
                    HourPicker.Enabled = false;
                    MinutePicker.Enabled = false;
                    break;

                case Resource.Id.RadioDelaySet:
                    ActionPicker.Enabled = true;
                    HourPicker.Enabled = true;
                    MinutePicker.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Detaches the handlers OnStart attached, so the widgets don't call back into a stopped
        /// dialog.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            RemoveWidgetEvents();
        }
    }
}
