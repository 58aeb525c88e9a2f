/*
 * Wraps an Android NumberPicker in a "SELECT ZONE" alert dialog that cannot be cancelled, tied to
 * one CalvonexWirelessSensor, and reports the choice through a callback. The constructor that is
 * used sets the mode: either a numeric min/max range, or a list of display strings indexed from
 * zero. CreatePickerView configures the picker for whichever callback is set. OK then passes the
 * picker and the sensor to that same callback inside an event-args object, so the receiver reads
 * the chosen value from the picker itself; Cancel only closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Widget;
using FenbeTra;
using DialogClickEventArgs = Android.Content.DialogClickEventArgs;
using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace BraleFen
{
    public class SPickerDialog : DialogFragment
    {
        /// <summary>
        /// Each constructor sets at most one of these and leaves the other null, and which one is
        /// non-null selects the mode in CreatePickerView and SetNumberPickerValue.
        /// </summary>
        private readonly EventHandler<NumberValueSetEventArgs> valueCallback;
        private readonly EventHandler<NumberDisplayedValueSetEventArgs> displayedCallback;
        private CalvonexWirelessSensor Sensor { get; set; }
        /// <summary>
        /// Created in CreatePickerView and handed to the callback as the live picker object, not a
        /// copy of its value.
        /// </summary>
        public NumberPicker numberPicker;

        private int minValue;
        private int maxValue;
        private int value;
        private List<string> displayedValues;

        public SPickerDialog(int minValue, int maxValue, CalvonexWirelessSensor sensor,int value,  EventHandler<NumberValueSetEventArgs> callback)
        {
            this.valueCallback = callback;
            this.Sensor = sensor;
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.value = value;
        }

        /// <summary>
        /// Picker indices run from 0 to Count-1, so a three-item list gives the range 0..2 and
        /// value picks the starting item by its index. An empty list gives maxValue -1.
        /// </summary>
        public SPickerDialog(List<string> displayedValues, int value, CalvonexWirelessSensor sensor, EventHandler<NumberDisplayedValueSetEventArgs> callback)
        {
            this.displayedCallback = callback;
            this.Sensor = sensor;
            this.displayedValues = displayedValues;
            this.minValue = 0;
            this.maxValue = this.displayedValues.Count-1;
            this.value = value;

        }

        /// <summary>
        /// SetTitle and SetMesage take effect only once OnCreateDialog has produced Dialog; before
        /// that they do nothing.
        /// </summary>
        public void SetTitle(string title)
        {
            if (Dialog != null)
                Dialog.SetTitle(title);
        }

        public void SetMesage(string message)
        {
                var dialog = Dialog as AlertDialog;
                if (dialog != null)
                    dialog.SetMessage(message);
        }


        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, 16973939))
            {
                using (var builder = new AlertDialog.Builder(contextThemeWrapper))
                {
                    builder.SetTitle("SELECT ZONE");

                    builder.SetView(CreatePickerView());

                    // OK routes to SetNumberPickerValue. Cancel has a null handler, so it just
                    // closes the dialog.
                    builder.SetPositiveButton("OK", SetNumberPickerValue);
                    builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
                    builder.SetCancelable(false);

                    return builder.Create();
                }
            }
        }

        /// <summary>
        /// If both callbacks were somehow set, valueCallback wins. If neither is set, OK does
        /// nothing.
        /// </summary>
        private void SetNumberPickerValue(object sender, DialogClickEventArgs dialogClickEventArgs)
        {
            if (valueCallback != null)
            {
                valueCallback(sender, new NumberValueSetEventArgs(numberPicker, Sensor));
            }
            else if (displayedCallback != null)
            {
                displayedCallback(sender, new NumberDisplayedValueSetEventArgs(numberPicker,Sensor));
            }
        }

        private View CreatePickerView()
        {
            numberPicker = new NumberPicker(Activity);

            if (valueCallback != null)
            {
                numberPicker.MinValue = minValue;
                numberPicker.MaxValue = maxValue;
                numberPicker.Value = value;
            }
            else if (displayedCallback != null && displayedValues.Count > 0)
            {
                // The display strings are set before the range is widened to cover them.
                numberPicker.SetDisplayedValues(displayedValues.ToArray());
                numberPicker.MinValue = minValue;
                numberPicker.MaxValue = maxValue;
                numberPicker.Value = value;
            }

            var layout = new LinearLayout(Activity);
            // Wrap-content size with weight 1, centered in a vertical layout with 10-pixel side
            // padding.
            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent, 1);

            layout.Orientation = Orientation.Vertical;
            layout.SetGravity(GravityFlags.Center);
            layout.SetPadding(10, 0, 10, 0);

            layout.AddView(numberPicker, layoutParams);

            return layout;
        }

        /// <summary>
        /// Assumes CreatePickerView has run; the picker is disposed and the field cleared before
        /// the base call.
        /// </summary>
        public override void OnDestroy()
        {
            numberPicker.Dispose();
            numberPicker = null;
            base.OnDestroy();
        }
    }

    /// <summary>
    /// Carries the picker and sensor to the display-list callback. It has the same shape as
    /// NumberValueSetEventArgs and differs only in type, which matches each mode's handler
    /// signature.
    /// </summary>
    public class NumberDisplayedValueSetEventArgs : EventArgs
    {
        public NumberPicker NumberPicker { get; private set; }
        public CalvonexWirelessSensor Sensor { get; private set; }

        public NumberDisplayedValueSetEventArgs(NumberPicker numberPicker, CalvonexWirelessSensor sensor)
        {
            this.NumberPicker = numberPicker;
            this.Sensor = sensor;
        }
    }

    /// <summary>
    /// Carries the picker and sensor to the numeric-range callback; the receiver reads
    /// NumberPicker.Value for the chosen number.
    /// </summary>
    public class NumberValueSetEventArgs : EventArgs
    {
        public NumberPicker NumberPicker { get; private set; }
        public CalvonexWirelessSensor Sensor { get; private set; }

        public NumberValueSetEventArgs(NumberPicker numberPicker, CalvonexWirelessSensor sensor)
        {
            this.NumberPicker = numberPicker;
            this.Sensor = sensor;
        }
    }
}
