/*
 * A dialog preference that lets the user pick an integer with a NumberPicker and saves it as an
 * int. The constructors read the bounds, prefix and suffix from XML attributes. OnSetInitialValue
 * then loads the saved value or the XML default. OnBindView writes a summary only when none is
 * set. OnBindDialogView sets up the picker in one of two modes: a plain numeric range, or labels
 * from DisplayedValues when IsCollection is true and the list has entries. OnDialogClosed clamps
 * the picked value and asks the change listener to approve it; it then either saves it or puts the
 * old value back, using the picker stored by the bind step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace BraleFen
{
    public class SNumberPickerDialogPreference : DialogPreference
    {
        const string Androidns = "http://schemas.android.com/apk/res/android";
        const string Applicationns = "http://calvonex.com.my";
        const int DefaultMinValue = 0;
        const int DefaultMaxValue = 100;
        const int DefaultValue = 0;
        /// <summary>
        /// Log tag taken from the Java class name of this instance, used when a bad default value
        /// is reported.
        /// </summary>
        private string Tag { get { return Class.Name; } }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int Value { get; set; }
        /// <summary>
        /// Takes effect only together with a non-empty DisplayedValues; in that mode Value is also
        /// used as an index into DisplayedValues when the summary is built.
        /// </summary>
        public bool IsCollection { get; set; }
        public IList<string> DisplayedValues { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        /// <summary>
        /// Assigned in OnBindDialogView and null until a dialog has been bound; OnDialogClosed and
        /// the Enabled setter read it.
        /// </summary>
        public NumberPicker NumberPicker { get; private set; }

        /// <summary>
        /// Used by the runtime to wrap an existing Java object; InitPreference does not run here,
        /// so MinValue and MaxValue stay 0 and Prefix and Suffix stay null.
        /// </summary>
        protected SNumberPickerDialogPreference(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Passes null attributes, so SetValuesFromXml falls back to MaxValue 100, MinValue 0 and
        /// empty prefix and suffix.
        /// </summary>
        public SNumberPickerDialogPreference(Context context)
            : this(context, null)
        {
        }

        public SNumberPickerDialogPreference(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            InitPreference(context, attrs);
        }

        public SNumberPickerDialogPreference(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            InitPreference(context, attrs);
        }

        private void InitPreference(Context context, IAttributeSet attrs)
        {
            SetValuesFromXml(attrs);
            // The dialog layout must contain the textView and numberPicker ids that
            // OnBindDialogView looks up.
            DialogLayoutResource = Resource.Layout.dialog_preference;
            PositiveButtonText = "OK";
            NegativeButtonText = "Cancel";
            DialogIcon = (Drawable)null;
        }
        private void SetValuesFromXml(IAttributeSet attrs)
        {
            // max is read from the Android namespace, while min, prefix and suffix come from the
            // application namespace; null attributes give the defaults.
            MaxValue = attrs?.GetAttributeIntValue(Androidns, "max", DefaultMaxValue) ?? DefaultMaxValue;
            MinValue = attrs?.GetAttributeIntValue(Applicationns, "min", DefaultMinValue) ?? DefaultMinValue;
            Prefix = GetAttributeStringValue(attrs, Applicationns, "prefix", "");
            Suffix = GetAttributeStringValue(attrs, Applicationns, "suffix", "");
        }

        private string GetAttributeStringValue(IAttributeSet attrs, string Namespace, string name, string defaultValue)
        {
            // GetAttributeValue yields null when the attribute is absent, and that null is
            // replaced by the default.
            string stringValue = attrs?.GetAttributeValue(Namespace, name);
            if (stringValue == null)
                stringValue = defaultValue;
            return stringValue;
        }

        protected override View OnCreateView(ViewGroup parent)
        {
            View view = base.OnCreateView(parent);
            // The cast assumes the base view is a LinearLayout; its children are then stacked
            // vertically.
            var layout = (LinearLayout)view;
            layout.Orientation = Orientation.Vertical;
            return view;
        }

        protected override void OnBindView(View view)
        {
            // A negative value is raised to 0 before it can be shown or used as a list index.
            if (Value < 0)
            {
                Value = 0;
            }
            if (IsCollection && DisplayedValues != null && DisplayedValues.Count > 0)
            {
                // Set only when empty, so a summary from XML or from OnDialogClosed is kept; with
                // Prefix "Every", Value 5 and Suffix "s" the text is "Every 5 s".
                if (string.IsNullOrEmpty(Summary))
                    Summary = string.Format("{0}{1}{2}", Prefix + " ", DisplayedValues[Value], " " + Suffix);
            }
            else if (string.IsNullOrEmpty(Summary))
            {
                Summary = string.Format("{0}{1}{2}", Prefix + " ", Value, " " + Suffix);
            }
            base.OnBindView(view);
        }

        protected override void OnBindDialogView(View view)
        {
            base.OnBindDialogView(view);
            if (view != null)
            {
                var textView = view.FindViewById<TextView>(Resource.Id.textView);
                textView.Text = DialogMessage;

                NumberPicker = view.FindViewById<NumberPicker>(Resource.Id.numberPicker);
                if (IsCollection && DisplayedValues != null && DisplayedValues.Count > 0)
                {
                    // MaxValue is capped at the last list index and written back; for example,
                    // with 5 labels and MaxValue 100 both become 4, while MaxValue 2 is used as
                    // is.
                    if (MaxValue < DisplayedValues.Count - 1)
                        NumberPicker.MaxValue = MaxValue;
                    else
                    {
                        MaxValue = DisplayedValues.Count - 1;
                        NumberPicker.MaxValue = MaxValue;
                    }
                    // MinValue is kept only when it is above 0 and below the picker maximum;
                    // otherwise it is reset to 0 and written back (MinValue 3 with maximum 4 stays
                    // 3, MinValue 4 becomes 0).
                    if (MinValue > DefaultMinValue && MinValue < NumberPicker.MaxValue)
                        NumberPicker.MinValue = MinValue;
                    else
                    {
                        MinValue = DefaultMinValue;
                        NumberPicker.MinValue = MinValue;
                    }
                    // Skip drops the first MinValue entries, so the picker labels begin at list
                    // entry MinValue.
                    NumberPicker.SetDisplayedValues(DisplayedValues.Skip(MinValue).ToArray());
                    NumberPicker.Value = Value;
                }
                else
                {
                    // In numeric mode the bounds and the current value go straight to the picker.
                    NumberPicker.MinValue = MinValue;
                    NumberPicker.MaxValue = MaxValue;
                    NumberPicker.Value = Value;
                }
            }
        }

        protected override void OnDialogClosed(bool positiveResult)
        {
            base.OnDialogClosed(positiveResult);
            // Nothing changes unless the positive button closed the dialog.
            if (positiveResult)
            {
                if (IsCollection && DisplayedValues != null && DisplayedValues.Count > 0)
                {
                    int value = NumberPicker.Value;
                    // Clamps to the range [MinValue, MaxValue]; with bounds 2 and 10, a picked 12
                    // becomes 10 and a picked 1 becomes 2.
                    if (value > MaxValue)
                        value = MaxValue;
                    else if (value < MinValue)
                        value = MinValue;
                    // The listener can veto the change; if it accepts, the value is stored, shown
                    // and saved, and if it vetoes, the picker and summary go back to the previous
                    // Value.
                    if (CallChangeListener(value))
                    {
                        Value = value;
                        Summary = string.Format("{0}{1}{2}", Prefix + " ", DisplayedValues[value], " " + Suffix);
                        PersistInt(value);
                    }
                    else
                    {
                        if (Value < 0)
                        {
                            Value = 0;
                        }
                        NumberPicker.Value = Value;
                        Summary = string.Format("{0}{1}{2}", Prefix + " ", DisplayedValues[Value], " " + Suffix);
                    }
                }
                else
                {
                    int value = NumberPicker.Value;
                    if (value > MaxValue)
                        value = MaxValue;
                    else if (value < MinValue)
                        value = MinValue;
                    // The summary is written before the listener is asked, and it is rewritten
                    // from the old Value if the listener vetoes.
                    Summary = string.Format("{0}{1}{2}", Prefix + " ", value, " " + Suffix);
                    if (CallChangeListener(value))
                    {
                        Value = value;
                        PersistInt(value);
                    }
                    else
                    {
                        NumberPicker.Value = Value;
                        Summary = string.Format("{0}{1}{2}", Prefix + " ", Value, " " + Suffix);
                    }
                }
            }
        }

        protected override bool PersistInt(int value)
        {
            return base.PersistInt(value);
        }

        protected override Java.Lang.Object OnGetDefaultValue(TypedArray a, int index)
        {
            // Reads the XML default as an int, or 0 when it is missing; the framework passes the
            // result to OnSetInitialValue as defaultValue.
            return a.GetInt(index, DefaultValue);
        }

        protected override void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue)
        {
            if (restorePersistedValue)
            {
                try
                {
                    // When persistence is off, the value starts at 0; otherwise the saved int is
                    // read, falling back to 0.
                    if (ShouldPersist())
                        Value = GetPersistedInt(DefaultValue);
                    else
                        Value = DefaultValue;

                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                int temp = 0;
                try
                {
                    // If the default cannot be cast to int, the error is logged and 0 is used; the
                    // result is saved so that later loads find it.
                    temp = (int)defaultValue;
                }
                catch (Exception)
                {

                    Log.Error(Tag, "Invalid default value: " + defaultValue);
                }

                PersistInt(temp);
                Value = temp;
            }
        }

        /// <summary>
        /// Keeps the picker's enabled state in step with the preference; before the first dialog
        /// bind there is no picker to update.
        /// </summary>
        public override bool Enabled
        {
            set
            {
                base.Enabled = value;
                if (NumberPicker != null)
                    NumberPicker.Enabled = value;
            }
            get { return base.Enabled; }
        }
    }
}
