// Stand-in for Android.Content of Mono.Android: Context, Intent, receivers, shared preferences, dialog interfaces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0,
        WorldReadable = 1,
        WorldWriteable = 2,
        Append = 32768,
        MultiProcess = 4,
    }

    /// <summary>Access to the application environment; everything answers from the host.</summary>
    public abstract partial class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        public const string LayoutInflaterService = "layout_inflater";

        protected Context() { }
        protected Context(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual Context ApplicationContext { get { return AndroidHost.Application; } }
        public virtual string PackageName { get { return AndroidHost.PackageName; } }
        public virtual PackageManager PackageManager { get { return PackageManager.Instance; } }
        public virtual Android.Content.Res.Resources Resources { get { return AndroidHost.Resources; } }
        public virtual int ThemeResId { get; protected set; }

        public virtual void SetTheme(int resid) { ThemeResId = resid; }

        public virtual Java.Lang.Object GetSystemService(string name) { return AndroidHost.GetSystemService(this, name); }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { return AndroidHost.RegisterReceiver(this, receiver, filter); }
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) { AndroidHost.UnregisterReceiver(receiver); }

        public virtual void StartActivity(Intent intent) { AndroidHost.StartActivity(this, intent); }

        /// <summary>
        /// The mode is ignored: Append, MultiProcess and the world modes change nothing, and a name
        /// gives back the same cached instance whatever the mode.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) { return SharedPreferences.Get(name); }

    }

    /// <summary>A Context that hands every call to its base context.</summary>
    public partial class ContextWrapper : Context
    {
        /// <summary>
        /// Only ApplicationContext forwards to BaseContext. Resources, PackageName,
        /// GetSystemService, StartActivity and the rest still answer from the host as in Context,
        /// unlike Android's ContextWrapper, which forwards each call to its base.
        /// </summary>
        public ContextWrapper(Context @base) { BaseContext = @base; }
        protected ContextWrapper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context BaseContext { get; private set; }

        public override Context ApplicationContext { get { return BaseContext != null ? BaseContext.ApplicationContext : base.ApplicationContext; } }
    }

    [Flags]
    public enum ActivityFlags
    {
        NoHistory = 0x40000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        ClearTop = 0x04000000,
        ReorderToFront = 0x00020000,
        NoAnimation = 0x00010000,
        ClearTask = 0x00008000,
    }

    /// <summary>Names the activity to start (by class) or the broadcast to send (by action), with extras.</summary>
    public partial class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";

        public Intent(string action) { Action = action; }
        /// <summary>
        /// packageContext is ignored, so the intent keeps only the class. Android's component would
        /// also hold the context's package name.
        /// </summary>
        public Intent(Context packageContext, Type type) { ComponentType = type; }
        public Intent(Intent o)
        {
            Action = o.Action; ComponentType = o.ComponentType; Flags = o.Flags;
            if (o.extras != null) extras = new Bundle(o.extras);
        }

        Bundle extras;

        public string Action { get; set; }
        public ActivityFlags Flags { get; set; }
        /// <summary>The activity class this intent names (the component).</summary>
        public Type ComponentType { get; set; }
        public Bundle Extras { get { return extras == null ? null : new Bundle(extras); } }

        Bundle Ext { get { return extras ?? (extras = new Bundle()); } }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string value) { Ext.PutString(name, value); return this; }
        public Intent PutExtra(string name, int value) { Ext.PutInt(name, value); return this; }
        public Intent PutExtra(string name, bool value) { Ext.PutBoolean(name, value); return this; }

        public string GetStringExtra(string name) { return extras?.GetString(name); }

        public override string ToString() { return "Intent { act=" + Action + " cmp=" + ComponentType?.Name + " }"; }
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        /// <summary>
        /// The filter holds one action, fixed at construction. Android's IntentFilter can take more
        /// actions, categories and data through AddAction and related methods.
        /// </summary>
        public IntentFilter(string action) { actions.Add(action); }

        public bool HasAction(string action) { return actions.Contains(action); }
    }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }

        public abstract void OnReceive(Context context, Intent intent);
    }

    public partial interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public partial interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Clear();
        bool Commit();
    }

    /// <summary>Shared preferences kept as Android does: one XML map per name under the data folder's shared_prefs.</summary>
    internal sealed partial class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();

        readonly string path;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        SharedPreferences(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var e in XDocument.Load(path).Root.Elements())
            {
                var key = (string)e.Attribute("name");
                var v = (string)e.Attribute("value");
                switch (e.Name.LocalName)
                {
                    case "string": values[key] = e.Value; break;
                    case "int": values[key] = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "long": values[key] = long.Parse(v, CultureInfo.InvariantCulture); break;
                    case "float": values[key] = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "boolean": values[key] = bool.Parse(v); break;
                }
            }
        }

        internal static SharedPreferences Get(string name)
        {
            lock (open)
            {
                var path = Path.Combine(AndroidHost.DataDir, "shared_prefs", name + ".xml");
                SharedPreferences p;
                if (!open.TryGetValue(path, out p))
                    open[path] = p = new SharedPreferences(path);
                return p;
            }
        }

        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }

        T Get<T>(string key, T defValue)
        {
            lock (values)
            {
                object v;
                if (!values.TryGetValue(key, out v)) return defValue;
                if (v is T t) return t;
                throw new InvalidCastException(key + " is a " + v.GetType().Name);
            }
        }

        public string GetString(string key, string defValue) { return Get(key, defValue); }
        public int GetInt(string key, int defValue) { return Get(key, defValue); }
        public bool GetBoolean(string key, bool defValue) { return Get(key, defValue); }

        public ISharedPreferencesEditor Edit() { return new Editor(this); }

        void Save()
        {
            var root = new XElement("map");
            lock (values)
                foreach (var kv in values)
                {
                    if (kv.Value is string s) { root.Add(new XElement("string", new XAttribute("name", kv.Key), s)); continue; }
                    var tag = kv.Value is int ? "int" : kv.Value is long ? "long" : kv.Value is float ? "float" : "boolean";
                    var text = kv.Value is bool b ? (b ? "true" : "false") : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    root.Add(new XElement(tag, new XAttribute("name", kv.Key), new XAttribute("value", text)));
                }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(root).Save(path);
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences owner;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;

            public Editor(SharedPreferences owner) { this.owner = owner; }

            ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }

            public ISharedPreferencesEditor PutString(string key, string value) { return Put(key, value); }
            public ISharedPreferencesEditor PutInt(string key, int value) { return Put(key, value); }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) { return Put(key, value); }
            public ISharedPreferencesEditor Clear() { clear = true; return this; }

            public bool Commit()
            {
                lock (owner.values)
                {
                    if (clear) owner.values.Clear();
                    foreach (var kv in changes)
                        if (kv.Value == null) owner.values.Remove(kv.Key); else owner.values[kv.Key] = kv.Value;
                    changes.Clear();
                    clear = false;
                    owner.Save();
                }
                // This always returns true. A failed write throws out of Save instead, after the
                // in-memory values have already changed, whereas Android's commit returns false
                // when the write fails.
                return true;
            }
        }
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3,
    }

    public partial interface IDialogInterface : Android.Runtime.IJavaObject
    {
    }

    public partial interface IDialogInterfaceOnClickListener : Android.Runtime.IJavaObject
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public partial interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject
    {
        void OnCancel(IDialogInterface dialog);
    }

    public partial interface IDialogInterfaceOnDismissListener : Android.Runtime.IJavaObject
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }

        public int Which { get; }
    }

    public partial class DialogKeyEventArgs : EventArgs
    {
        public DialogKeyEventArgs(bool handled, Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
        {
            Handled = handled; KeyCode = keyCode; Event = e;
        }

        public bool Handled { get; set; }
        public Android.Views.Keycode KeyCode { get; }
        public Android.Views.KeyEvent Event { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        MetaData = 128,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Behind = 3,
        Sensor = 4,
        Nosensor = 5,
        SensorLandscape = 6,
        SensorPortrait = 7,
    }

    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1,
        Mnc = 2,
        Locale = 4,
        Touchscreen = 8,
        Keyboard = 16,
        KeyboardHidden = 32,
        Navigation = 64,
        Orientation = 128,
        ScreenLayout = 256,
        UiMode = 512,
        ScreenSize = 1024,
        SmallestScreenSize = 2048,
        FontScale = 1073741824,
    }

    public partial class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public partial class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public partial class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }

        /// <summary>Package info of the app, read from its Properties/AndroidManifest.xml.</summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the app's own package is known: any other name throws NameNotFoundException,
            // even for an installed package. flags is ignored, so nothing extra is filled in for
            // Activities or MetaData.
            if (packageName != AndroidHost.PackageName)
                throw new NameNotFoundException(packageName);
            var manifest = AndroidHost.Manifest;
            int code;
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = (string)manifest?.Attribute(AndroidHost.AndroidNs + "versionName"),
                VersionCode = int.TryParse((string)manifest?.Attribute(AndroidHost.AndroidNs + "versionCode"), out code) ? code : 0,
            };
        }
    }
}
