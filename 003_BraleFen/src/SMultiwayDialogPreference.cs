/*
 * Stores an integer preference edited in a dialog with a NumberPicker, whose use is switched on
 * and off by a CheckedTextView. Limits, the toggle's initial state, prefix and suffix come from
 * XML attributes when the preference is constructed. Confirming with OK saves the picker value
 * clamped to the limits when the toggle is checked, or 0 when it is not. The change listener can
 * veto the save. The summary is rebuilt from the prefix, Value and suffix whenever the row or
 * dialog is bound and after each save.
 */
using System;
using Android.App;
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
    public class SMultiwayDialogPreference : DialogPreference
    {
        private string Tag => this.Class.Name;
        /// <summary>
        /// max is read from the Android namespace, while min, enableMultiway, prefix and suffix are
        /// read from the application namespace.
        /// </summary>
        private const string Androidns = "http://schemas.android.com/apk/res/android";
        private const string Applicationns = "http://preferences.example";

        /// <summary>
        /// DefaultMinValue and DefaultMaxValue apply when the attributes are absent. DefaultValue
        /// is used when no persisted or XML default value exists.
        /// </summary>
        private const int DefaultMinValue = 0;
        private const int DefaultMaxValue = 100;
        private const int DefaultValue = 50;

        /// <summary>
        /// Both are set only in OnBindDialogView and remain null until the dialog has been shown
        /// once.
        /// </summary>
        private NumberPicker numberPicker;
        private CheckedTextView checkedTextView;

        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public bool EnableMultiway { get; set; }
        public int Value { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }

        /// <summary>
        /// Used by the Xamarin runtime to wrap an existing Java object. It skips InitPreference, so
        /// the properties keep their C# defaults.
        /// </summary>
        protected SMultiwayDialogPreference(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Passes null attributes, so every value in SetValuesFromXml falls back to its default.
        /// </summary>
        public SMultiwayDialogPreference(Context context)
            : this(context, null)
        {
        }

        public SMultiwayDialogPreference(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            InitPreference(context, attrs);
        }

        public SMultiwayDialogPreference(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            InitPreference(context, attrs);
        }

        private void InitPreference(Context context, IAttributeSet attrs)
        {
            SetValuesFromXml(attrs);
            DialogLayoutResource = Resource.Layout.MultiwayDialog;
            PositiveButtonText = "OK";
            NegativeButtonText = "Cancel";
            DialogIcon = null;
        }

        private void SetValuesFromXml(IAttributeSet attrs)
        {
            // A null attrs or a missing attribute yields the default. MinValue is not checked
            // against MaxValue.
            MaxValue = attrs?.GetAttributeIntValue(Androidns, "max", DefaultMaxValue) ?? DefaultMaxValue;
            MinValue = attrs?.GetAttributeIntValue(Applicationns, "min", DefaultMinValue) ?? DefaultMinValue;
            EnableMultiway = attrs?.GetAttributeBooleanValue(Applicationns, "enableMultiway", false) ?? false;

            Prefix = GetAttributeStringValue(attrs, Applicationns, "prefix", "");
            Suffix = GetAttributeStringValue(attrs, Applicationns, "suffix", "");
        }

        /// <summary>
        /// Returns DefaultValue when attrs is null or the attribute is absent. An attribute present
        /// with an empty value is returned as an empty string.
        /// </summary>
        private string GetAttributeStringValue(IAttributeSet attrs, string Namespace, string Name, string DefaultValue)
        {
            string temp = attrs?.GetAttributeValue(Namespace, Name);
            if (temp == null)
                temp = DefaultValue;

            return temp;
        }

        protected override View OnCreateView(ViewGroup parent)
        {
            View layout = base.OnCreateView(parent);
            // The cast requires the base row view to be a LinearLayout and throws otherwise.
            LinearLayout parentLayout = (LinearLayout)layout;
            parentLayout.Orientation = Orientation.Vertical;
            return layout;
        }

        protected override void OnBindView(View view)
        {
            base.OnBindView(view);
            // The spaces are added even when prefix or suffix is empty. Prefix "" with Value 5 and
            // Suffix "s" gives " 5 s".
            Summary = $"{Prefix + " "}{Value}{" " + Suffix}";
        }

        protected override void OnBindDialogView(View view)
        {
            base.OnBindDialogView(view);
            if (view != null)
            {
                TextView dialogMessage = view.FindViewById<TextView>(Resource.Id.dialog_message);
                dialogMessage.Text = DialogMessage;

                checkedTextView = view.FindViewById<CheckedTextView>(Resource.Id.il_multiway);
                numberPicker = view.FindViewById<NumberPicker>(Resource.Id.numberPicker);
                numberPicker.MinValue = MinValue;
                numberPicker.MaxValue = MaxValue;
                // A stored Value below MinValue, such as the 0 saved while the toggle was off,
                // opens at MinValue.
                numberPicker.Value = Value < MinValue ? MinValue : Value;
                checkedTextView.Checked = EnableMultiway;
                numberPicker.Enabled = EnableMultiway;

                // Removing before adding keeps one click handler if the same view is bound again.
                checkedTextView.Click -= CheckedTextViewOnClick;
                checkedTextView.Click += CheckedTextViewOnClick;
                Summary = $"{Prefix + " "}{Value}{" " + Suffix}";
            }
        }

        private void CheckedTextViewOnClick(object sender, EventArgs eventArgs)
        {
            if (!(sender is CheckedTextView ctv))
                return;

            if (numberPicker == null)
                return;

            // The click flips the check here and enables the picker only while it is checked.
            ctv.Checked = !ctv.Checked;
            numberPicker.Enabled = ctv.Checked;
        }

        protected override void OnDialogClosed(bool positiveResult)
        {
            base.OnDialogClosed(positiveResult);
            if(!positiveResult) return;

            // EnableMultiway is taken from the toggle before the listener runs, so a vetoed change
            // still updates it.
            EnableMultiway = checkedTextView.Checked;

            int tempValue = numberPicker.Value;

            // With MinValue 1 and MaxValue 10, a checked picker showing 7 saves 7, while an
            // unchecked toggle saves 0 even though 0 is below MinValue.
            if (checkedTextView.Checked)
            {
                if (tempValue > MaxValue)
                    tempValue = MaxValue;
                else if (tempValue < MinValue)
                    tempValue = MinValue;
            }
            else
            {
                tempValue = 0;
            }

            // A listener that returns false resets the picker to the previous Value, and nothing
            // is persisted.
            if (!CallChangeListener(tempValue))
            {
                numberPicker.Value = Value;
                return;
            }

            Value = tempValue;
            Summary = $"{Prefix + " "}{Value}{" " + Suffix}";
            PersistInt(tempValue);
        }

        protected override Java.Lang.Object OnGetDefaultValue(TypedArray a, int index)
        {
            return a.GetInt(index, DefaultValue);
        }

        /// <summary>
        /// Restoring uses the persisted int, or 50 if none is stored. Otherwise the XML default is
        /// converted to int, with a failure logged and 0 used, and the result is persisted so the
        /// next load restores it.
        /// </summary>
        protected override void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue)
        {
            if (restorePersistedValue)
            {
                Value = GetPersistedInt(DefaultValue);
                return;
            }

            int temp = 0;
            try
            {
                temp = (int)defaultValue;
            }
            catch (Exception)
            {
                Log.Error(Tag, "Invalid default value: " + defaultValue);
            }

            PersistInt(temp);
            Value = temp;
        }

        public override bool Enabled
        {
            get { return base.Enabled; }
            // The picker follows the preference's enabled state only once the dialog has been
            // bound. Enabling the preference enables the picker regardless of the toggle.
            set
            {
                base.Enabled = value;
                if (numberPicker != null)
                    numberPicker.Enabled = value;
            }
        }
    }
}
