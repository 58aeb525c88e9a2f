// Stand-in for Android.Preferences of Mono.Android: preference screens read from the app's Resources/xml,
// values kept in the default shared preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Preferences
{
    public partial class Preference : Java.Lang.Object
    {
        const string Ns = XmlAttributeSet.AndroidNs;
        bool enabled = true;

        protected Preference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Preference(Context context) : this(context, null) { }
        public Preference(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }

        public Preference(Context context, IAttributeSet attrs, int defStyle)
        {
            Context = context;
            Persistent = true;
            if (attrs == null) return;
            Key = attrs.GetAttributeValue(Ns, "key");
            Title = PreferenceInflater.Text(context, attrs.GetAttributeValue(Ns, "title"));
            Summary = PreferenceInflater.Text(context, attrs.GetAttributeValue(Ns, "summary"));
            enabled = attrs.GetAttributeBooleanValue(Ns, "enabled", true);
            Persistent = attrs.GetAttributeBooleanValue(Ns, "persistent", true);
            var def = attrs.GetAttributeValue(Ns, "defaultValue");
            if (def != null)
                DefaultValue = OnGetDefaultValue(new TypedArray(new object[] { PreferenceInflater.Text(context, def) }), 0);
        }

        public Context Context { get; private set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public virtual string Summary { get; set; }
        public bool Persistent { get; set; }
        internal Java.Lang.Object DefaultValue { get; set; }
        internal PreferenceGroup Parent { get; set; }

        /// <summary>
        /// Gives only this preference's own flag. Android's isEnabled also requires the
        /// preference's dependency to be met. This stub never reads android:dependency, so
        /// dependent preferences stay enabled.
        /// </summary>
        public virtual bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public ISharedPreferences SharedPreferences { get { return PreferenceManager.GetDefaultSharedPreferences(Context); } }

        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

        /// <summary>Asks the change listener; true (store the value) when there is none or it accepts.</summary>
        protected bool CallChangeListener(Java.Lang.Object newValue)
        {
            var handler = PreferenceChange;
            if (handler == null) return true;
            var args = new PreferenceChangeEventArgs(true, newValue);
            handler(this, args);
            return args.Handled;
        }

        /// <summary>A tap on the preference.</summary>
        public void PerformClick()
        {
            if (!Enabled) return;
            OnClick();
            PreferenceClick?.Invoke(this, new PreferenceClickEventArgs());
        }

        protected virtual void OnClick() { }

        /// <summary>
        /// Builds the row in code with only a title and a summary view. Android inflates a row
        /// layout that also has an icon and a widget frame.
        /// </summary>
        protected virtual View OnCreateView(ViewGroup parent)
        {
            var layout = new LinearLayout(Context) { Orientation = Orientation.Horizontal };
            layout.AddView(new TextView(Context) { Id = FrameworkIds.Title });
            layout.AddView(new TextView(Context) { Id = FrameworkIds.Summary });
            return layout;
        }

        /// <summary>
        /// Sets only the two texts. Android's onBindView also hides an empty summary and applies
        /// the enabled state to the row's views.
        /// </summary>
        protected virtual void OnBindView(View view)
        {
            var title = view.FindViewById<TextView>(FrameworkIds.Title);
            if (title != null) title.Text = Title;
            var summary = view.FindViewById<TextView>(FrameworkIds.Summary);
            if (summary != null) summary.Text = Summary;
        }

        /// <summary>Builds and binds the preference's row as the list does when it shows it.</summary>
        public View GetView(View convertView, ViewGroup parent)
        {
            var view = convertView ?? OnCreateView(parent);
            OnBindView(view);
            return view;
        }

        protected virtual Java.Lang.Object OnGetDefaultValue(TypedArray a, int index) { return null; }
        protected virtual void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue) { }

        /// <summary>Run when the preference joins a screen: persisted value, or else the XML default.</summary>
        internal void DispatchSetInitialValue()
        {
            if (!ShouldPersist() || !SharedPreferences.Contains(Key))
            {
                if (DefaultValue != null) OnSetInitialValue(false, DefaultValue);
            }
            else
                OnSetInitialValue(true, null);
        }

        protected bool ShouldPersist() { return Persistent && !string.IsNullOrEmpty(Key); }

        protected virtual bool PersistString(string value)
        {
            if (!ShouldPersist()) return false;
            SharedPreferences.Edit().PutString(Key, value).Commit();
            return true;
        }

        protected virtual bool PersistInt(int value)
        {
            if (!ShouldPersist()) return false;
            SharedPreferences.Edit().PutInt(Key, value).Commit();
            return true;
        }

        protected virtual bool PersistBoolean(bool value)
        {
            if (!ShouldPersist()) return false;
            SharedPreferences.Edit().PutBoolean(Key, value).Commit();
            return true;
        }

        protected string GetPersistedString(string defaultReturnValue) { return ShouldPersist() ? SharedPreferences.GetString(Key, defaultReturnValue) : defaultReturnValue; }
        protected int GetPersistedInt(int defaultReturnValue) { return ShouldPersist() ? SharedPreferences.GetInt(Key, defaultReturnValue) : defaultReturnValue; }
        protected bool GetPersistedBoolean(bool defaultReturnValue) { return ShouldPersist() ? SharedPreferences.GetBoolean(Key, defaultReturnValue) : defaultReturnValue; }

        /// <summary>The value shown on screen for this preference (host use).</summary>
        internal virtual string DisplayValue { get { return null; } }

        /// <summary>Sets a value as the user would through the preference's own dialog (host use).</summary>
        /// <summary>A value slides a seek bar in the row (a custom preference's own bar); else a tap.</summary>
        internal virtual void SetValueFromUser(string value)
        {
            var bar = value == null ? null : SeekBarIn(GetView(null, null));
            if (bar != null && bar.Enabled) bar.Slide(int.Parse(value)); else PerformClick();
        }

        static SeekBar SeekBarIn(View view)
        {
            if (view is SeekBar bar) return bar;
            var group = view as ViewGroup;
            for (var i = 0; group != null && i < group.ChildCount; i++)
                if ((bar = SeekBarIn(group.GetChildAt(i))) != null) return bar;
            return null;
        }

        public partial class PreferenceClickEventArgs : EventArgs
        {
        }

        public partial class PreferenceChangeEventArgs : EventArgs
        {
            public PreferenceChangeEventArgs(bool handled, Java.Lang.Object newValue)
            {
                Handled = handled; NewValue = newValue;
            }

            public bool Handled { get; set; }
            public Java.Lang.Object NewValue { get; }
        }
    }

    public abstract partial class PreferenceGroup : Preference
    {
        readonly List<Preference> children = new List<Preference>();

        protected PreferenceGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        protected PreferenceGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>
        /// android:order is not read, so children keep insertion order. Android sorts children by
        /// any order given.
        /// </summary>
        public bool AddPreference(Preference preference)
        {
            if (preference == null) throw new ArgumentNullException(nameof(preference));
            if (children.Contains(preference)) return true;
            children.Add(preference);
            preference.Parent = this;
            preference.DispatchSetInitialValue();
            return true;
        }

        public bool RemovePreference(Preference preference)
        {
            if (preference == null || !children.Remove(preference)) return false;
            preference.Parent = null;
            return true;
        }

        /// <summary>
        /// Searches only the children. Android's findPreference first returns the group itself when
        /// its own key matches.
        /// </summary>
        public Preference FindPreference(string key)
        {
            foreach (var p in children)
            {
                if (p.Key == key) return p;
                if (p is PreferenceGroup g)
                {
                    var found = g.FindPreference(key);
                    if (found != null) return found;
                }
            }
            return null;
        }

        internal IEnumerable<Preference> Children { get { return children; } }
    }

    public partial class PreferenceCategory : PreferenceGroup
    {
        protected PreferenceCategory(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public PreferenceCategory(Context context) : base(context, null) { }
        public PreferenceCategory(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public sealed partial class PreferenceScreen : PreferenceGroup
    {
        internal PreferenceScreen(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class TwoStatePreference : Preference
    {
        bool isChecked;

        protected TwoStatePreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Unlike Android, android:summaryOn, android:summaryOff and android:disableDependentsState
        /// are not read here.
        /// </summary>
        public TwoStatePreference(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool Checked
        {
            get { return isChecked; }
            // Always persists and sends no change notification. Android's setChecked writes only
            // when the value changes or was never set, and then notifies the views and dependents.
            set { isChecked = value; PersistBoolean(value); }
        }

        protected override void OnClick()
        {
            var newValue = !Checked;
            if (CallChangeListener(newValue)) Checked = newValue;
        }

        protected override Java.Lang.Object OnGetDefaultValue(TypedArray a, int index) { return a.GetBoolean(index, false); }

        protected override void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue)
        {
            Checked = restorePersistedValue ? GetPersistedBoolean(isChecked) : (bool)defaultValue;
        }

        internal override string DisplayValue { get { return Checked ? "[x]" : "[ ]"; } }

        internal override void SetValueFromUser(string value)
        {
            bool b;
            if (value == null || (bool.TryParse(value, out b) && b != Checked)) PerformClick();
        }
    }

    public partial class CheckBoxPreference : TwoStatePreference
    {
        protected CheckBoxPreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public CheckBoxPreference(Context context) : base(context, null) { }
        public CheckBoxPreference(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class SwitchPreference : TwoStatePreference
    {
        public SwitchPreference(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>A preference that opens a dialog (title, message, optional layout, OK/Cancel).</summary>
    public abstract partial class DialogPreference : Preference, IDialogInterfaceOnDismissListener
    {
        int whichButtonClicked;

        protected DialogPreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public DialogPreference(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }

        public DialogPreference(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            const string ns = XmlAttributeSet.AndroidNs;
            if (attrs == null) return;
            DialogTitle = PreferenceInflater.Text(context, attrs.GetAttributeValue(ns, "dialogTitle"));
            DialogMessage = PreferenceInflater.Text(context, attrs.GetAttributeValue(ns, "dialogMessage"));
            PositiveButtonText = PreferenceInflater.Text(context, attrs.GetAttributeValue(ns, "positiveButtonText"));
            NegativeButtonText = PreferenceInflater.Text(context, attrs.GetAttributeValue(ns, "negativeButtonText"));
            DialogLayoutResource = attrs.GetAttributeResourceValue(ns, "dialogLayout", 0);
        }

        public string DialogTitle { get; set; }
        public string DialogMessage { get; set; }
        public string PositiveButtonText { get; set; }
        public string NegativeButtonText { get; set; }
        public int DialogLayoutResource { get; set; }
        public Android.Graphics.Drawables.Drawable DialogIcon { get; set; }
        public Dialog Dialog { get; private set; }

        protected override void OnClick()
        {
            if (Dialog != null && Dialog.IsShowing) return;
            ShowDialog(null);
        }

        protected virtual void ShowDialog(Bundle state)
        {
            whichButtonClicked = (int)DialogButtonType.Negative;
            // Ignores the state bundle and DialogIcon. A null button text falls back to fixed
            // English "OK"/"Cancel"; Android gets localized ok/cancel from its default style and
            // hides a button whose text was set to null.
            var builder = new AlertDialog.Builder(Context)
                .SetTitle(DialogTitle ?? Title)
                .SetPositiveButton(PositiveButtonText ?? "OK", (s, e) => whichButtonClicked = e.Which)
                .SetNegativeButton(NegativeButtonText ?? "Cancel", (s, e) => whichButtonClicked = e.Which);
            var content = OnCreateDialogView();
            if (content != null)
            {
                OnBindDialogView(content);
                builder.SetView(content);
            }
            else if (DialogMessage != null)
                builder.SetMessage(DialogMessage);
            OnPrepareDialogBuilder(builder);
            var dialog = builder.Create();
            dialog.SetOnDismissListener(this);
            Dialog = dialog;
            dialog.Show();
        }

        protected virtual View OnCreateDialogView()
        {
            return DialogLayoutResource == 0 ? null : LayoutInflater.From(Context).Inflate(DialogLayoutResource, null);
        }

        protected virtual void OnBindDialogView(View view)
        {
            var message = view.FindViewById<TextView>(FrameworkIds.Message);
            if (message != null && DialogMessage != null) message.Text = DialogMessage;
        }

        protected virtual void OnPrepareDialogBuilder(AlertDialog.Builder builder) { }

        protected virtual void OnDialogClosed(bool positiveResult) { }

        public void OnDismiss(IDialogInterface dialog)
        {
            Dialog = null;
            OnDialogClosed(whichButtonClicked == (int)DialogButtonType.Positive);
        }
    }

    public partial class EditTextPreference : DialogPreference
    {
        string text;
        EditText editText;

        protected EditTextPreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public EditTextPreference(Context context) : base(context, null) { }
        public EditTextPreference(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public string Text
        {
            get { return text; }
            set { text = value; PersistString(value); }
        }

        public EditText EditText { get { return editText ?? (editText = new EditText(Context) { Id = FrameworkIds.Edit }); } }

        protected override View OnCreateDialogView()
        {
            var layout = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            if (DialogMessage != null) layout.AddView(new TextView(Context) { Id = FrameworkIds.Message, Text = DialogMessage });
            var parent = EditText.Parent as ViewGroup;
            if (parent != null) parent.RemoveView(EditText);
            layout.AddView(EditText);
            return layout;
        }

        protected override void OnBindDialogView(View view)
        {
            base.OnBindDialogView(view);
            EditText.Text = Text;
        }

        protected override void OnDialogClosed(bool positiveResult)
        {
            if (!positiveResult) return;
            var value = EditText.Text;
            if (CallChangeListener(value)) Text = value;
        }

        protected override Java.Lang.Object OnGetDefaultValue(TypedArray a, int index) { return a.GetString(index); }

        protected override void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue)
        {
            Text = restorePersistedValue ? GetPersistedString(text) : defaultValue?.ToString();
        }

        internal override string DisplayValue { get { return Text; } }

        internal override void SetValueFromUser(string value)
        {
            if (value == null) { PerformClick(); return; }
            if (Enabled && CallChangeListener(value)) Text = value;
        }
    }

    public partial class ListPreference : DialogPreference
    {
        string value;

        protected ListPreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public ListPreference(Context context) : base(context, null) { }

        /// <summary>
        /// Unlike Android's ListPreference, this stub does not read android:entries or
        /// android:entryValues. For XML-declared lists, both arrays stay null until set in code.
        /// </summary>
        public ListPreference(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public string[] Entries { get; set; }
        public string[] EntryValues { get; set; }

        public string Value
        {
            get { return value; }
            // Always persists and sends no notification. Android writes only on a change or the
            // first set.
            set { this.value = value; PersistString(value); }
        }

        public string Entry
        {
            // Returns null when the index is past the end of Entries. Android indexes without that
            // check and throws there.
            get { var i = FindIndexOfValue(value); return i >= 0 && Entries != null && i < Entries.Length ? Entries[i] : null; }
        }

        public void SetEntries(string[] entries) { Entries = entries; }
        public void SetEntryValues(string[] entryValues) { EntryValues = entryValues; }

        public void SetValueIndex(int index)
        {
            if (EntryValues != null) Value = EntryValues[index];
        }

        public int FindIndexOfValue(string value)
        {
            if (value == null || EntryValues == null) return -1;
            for (var i = EntryValues.Length - 1; i >= 0; i--)
                if (EntryValues[i] == value) return i;
            return -1;
        }

        protected override void OnPrepareDialogBuilder(AlertDialog.Builder builder)
        {
            // Android throws when either array is null, shows a single-choice list with the
            // current value checked and no OK button, and stores the choice in onDialogClosed.
            // This stub shows a plain list (empty when Entries is null), keeps OK/Cancel, and
            // stores the choice as soon as an item is tapped.
            builder.SetItems(Entries ?? new string[0], (s, e) => Choose(e.Which));
        }

        void Choose(int index)
        {
            if (EntryValues == null || index < 0 || index >= EntryValues.Length) return;
            var newValue = EntryValues[index];
            if (CallChangeListener(newValue)) Value = newValue;
        }

        protected override Java.Lang.Object OnGetDefaultValue(TypedArray a, int index) { return a.GetString(index); }

        protected override void OnSetInitialValue(bool restorePersistedValue, Java.Lang.Object defaultValue)
        {
            Value = restorePersistedValue ? GetPersistedString(value) : defaultValue?.ToString();
        }

        internal override string DisplayValue { get { return Entry ?? Value; } }

        internal override void SetValueFromUser(string v)
        {
            if (v == null) { PerformClick(); return; }
            if (!Enabled) return;
            var index = FindIndexOfValue(v);
            if (index < 0 && Entries != null) index = Array.IndexOf(Entries, v);
            if (index < 0) throw new ArgumentException("no entry " + v);
            Choose(index);
        }
    }

    public partial class PreferenceManager : Java.Lang.Object
    {
        internal static readonly PreferenceManager Instance = new PreferenceManager();

        /// <summary>The app's default preferences: shared_prefs/&lt;package&gt;_preferences.xml.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            return context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
        }

        public PreferenceScreen CreatePreferenceScreen(Context context) { return new PreferenceScreen(context, null); }
    }

    /// <summary>An activity showing a preference screen as its content.</summary>
    public partial class PreferenceActivity : ListActivity
    {
        public PreferenceActivity() { }

        PreferenceScreen preferenceScreen;
        public PreferenceScreen PreferenceScreen
        {
            get { return preferenceScreen; }
            set
            {
                preferenceScreen = value;
                if (!(ContentView is PreferenceListView)) SetContentView(new PreferenceListView(this, () => PreferenceScreen));
            }
        }
        /// <summary>
        /// One shared instance serves every activity. Android gives each PreferenceActivity its own
        /// PreferenceManager.
        /// </summary>
        public PreferenceManager PreferenceManager { get { return PreferenceManager.Instance; } }

        public void AddPreferencesFromResource(int preferencesResId)
        {
            PreferenceScreen = PreferenceInflater.Inflate(this, preferencesResId, PreferenceScreen);
        }

        public Preference FindPreference(string key) { return PreferenceScreen?.FindPreference(key); }
    }

    /// <summary>A fragment showing a preference screen.</summary>
    public abstract partial class PreferenceFragment : Fragment
    {
        protected PreferenceFragment() { }

        public PreferenceScreen PreferenceScreen { get; set; }

        public void AddPreferencesFromResource(int preferencesResId)
        {
            PreferenceScreen = PreferenceInflater.Inflate(Activity, preferencesResId, PreferenceScreen);
        }

        public Preference FindPreference(string key) { return PreferenceScreen?.FindPreference(key); }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new PreferenceListView(Activity, () => PreferenceScreen);
        }
    }

    /// <summary>The list that shows a preference screen; the host prints its preferences.</summary>
    internal sealed partial class PreferenceListView : LinearLayout
    {
        readonly Func<PreferenceScreen> screen;

        public PreferenceListView(Context context, Func<PreferenceScreen> screen) : base(context) { this.screen = screen; }

        public PreferenceScreen Screen { get { return screen(); } }
    }

    /// <summary>android.R.id values of the framework's preference layouts.</summary>
    internal static class FrameworkIds
    {
        internal const int Edit = 16908291, Message = 16908299, Summary = 16908304, Title = 16908310;
    }

    /// <summary>Reads Resources/xml/&lt;name&gt;.xml into a preference hierarchy.</summary>
    internal static class PreferenceInflater
    {
        internal static PreferenceScreen Inflate(Context context, int xmlResId, PreferenceScreen into)
        {
            var name = context.Resources.GetResourceEntryName(xmlResId);
            var path = Path.Combine(AndroidHost.AppRoot, "Resources", "xml", name + ".xml");
            var root = XDocument.Load(path).Root;
            var screen = into ?? new PreferenceScreen(context, Attributes(context, root));
            foreach (var child in root.Elements())
                screen.AddPreference(Create(context, child));
            return screen;
        }

        static Preference Create(Context context, XElement element)
        {
            var attrs = Attributes(context, element);
            var tag = element.Name.LocalName;
            Preference pref;
            switch (tag)
            {
                case "PreferenceScreen": pref = new PreferenceScreen(context, attrs); break;
                case "PreferenceCategory": pref = new PreferenceCategory(context, attrs); break;
                case "Preference": pref = new Preference(context, attrs); break;
                case "CheckBoxPreference": pref = new CheckBoxPreference(context, attrs); break;
                case "SwitchPreference": pref = new SwitchPreference(context, attrs); break;
                case "EditTextPreference": pref = new EditTextPreference(context, attrs); break;
                case "ListPreference": pref = new ListPreference(context, attrs); break;
                default:
                    var type = AndroidHost.FindType(tag);
                    if (type == null) throw new InvalidOperationException("Unknown preference class " + tag);
                    pref = (Preference)Activator.CreateInstance(type, context, attrs);
                    break;
            }
            if (pref is PreferenceGroup group)
                foreach (var child in element.Elements())
                    group.AddPreference(Create(context, child));
            return pref;
        }

        static XmlAttributeSet Attributes(Context context, XElement element)
        {
            var set = new XmlAttributeSet { ResolveReference = r => AndroidHost.ResolveReference(context, r) };
            foreach (var a in element.Attributes())
                if (!a.IsNamespaceDeclaration) set.Add(a.Name.NamespaceName, a.Name.LocalName, a.Value);
            return set;
        }

        /// <summary>An attribute text: "@string/x" resolved, anything else as written.</summary>
        internal static string Text(Context context, string value)
        {
            if (value == null || !value.StartsWith("@string/")) return value;
            return context.Resources.GetString(AndroidHost.ResolveReference(context, value));
        }
    }
}

namespace Android.App
{
    public partial class ListActivity : Activity
    {
        public ListActivity() { }
    }
}
