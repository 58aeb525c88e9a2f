// Stand-in for Android.OS of Mono.Android: Bundle, Handler/Looper (on the host's UI thread), Build, Debug, Environment; and Android.Renderscripts.
using System;
using System.Collections.Generic;
using Android.Host;

namespace Android.OS
{
    /// <summary>Key/value bag of extras and saved state.</summary>
    public partial class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle() { }
        public Bundle(Bundle source) { if (source != null) PutAll(source); }

        public ICollection<string> KeySet() { return values.Keys; }
        public bool ContainsKey(string key) { return values.ContainsKey(key); }
        public bool IsEmpty { get { return values.Count == 0; } }
        public int Size() { return values.Count; }
        public void Remove(string key) { values.Remove(key); }
        public void Clear() { values.Clear(); }
        public void PutAll(Bundle bundle) { foreach (var kv in bundle.values) values[kv.Key] = kv.Value; }
        public object Get(string key) { object v; return values.TryGetValue(key, out v) ? v : null; }

        public void PutString(string key, string value) { values[key] = value; }
        public void PutInt(string key, int value) { values[key] = value; }
        public void PutLong(string key, long value) { values[key] = value; }
        public void PutBoolean(string key, bool value) { values[key] = value; }
        public void PutDouble(string key, double value) { values[key] = value; }
        public void PutFloat(string key, float value) { values[key] = value; }
        public void PutStringArrayList(string key, IList<string> value) { values[key] = value; }
        public void PutBundle(string key, Bundle value) { values[key] = value; }

        T GetValue<T>(string key, T defaultValue) { object v; return values.TryGetValue(key, out v) && v is T t ? t : defaultValue; }

        public string GetString(string key) { return GetValue<string>(key, null); }
        public string GetString(string key, string defaultValue) { return GetValue(key, defaultValue); }
        public int GetInt(string key) { return GetValue(key, 0); }
        public int GetInt(string key, int defaultValue) { return GetValue(key, defaultValue); }
        public long GetLong(string key) { return GetValue(key, 0L); }
        public long GetLong(string key, long defaultValue) { return GetValue(key, defaultValue); }
        public bool GetBoolean(string key) { return GetValue(key, false); }
        public bool GetBoolean(string key, bool defaultValue) { return GetValue(key, defaultValue); }
        public double GetDouble(string key) { return GetValue(key, 0d); }
        public float GetFloat(string key) { return GetValue(key, 0f); }
        public IList<string> GetStringArrayList(string key) { return GetValue<IList<string>>(key, null); }
        public Bundle GetBundle(string key) { return GetValue<Bundle>(key, null); }
    }

    /// <summary>The UI thread's message loop; there is one, the host's.</summary>
    public partial class Looper : Java.Lang.Object
    {
        static readonly Looper main = new Looper();

        public static Looper MainLooper { get { return main; } }
        public static Looper MyLooper() { return AndroidHost.IsUiThread ? main : null; }
        public Java.Lang.Thread Thread { get { return new Java.Lang.Thread(); } }
    }

    /// <summary>Posts work to the UI thread's queue.</summary>
    public partial class Handler : Java.Lang.Object
    {
        public Handler() { }
        public Handler(Looper looper) { }

        public Looper Looper { get { return Looper.MainLooper; } }

        public bool Post(Action action) { AndroidHost.Post(action); return true; }
        public bool Post(Java.Lang.IRunnable runnable) { AndroidHost.Post(runnable.Run); return true; }
        public bool PostDelayed(Action action, long delayMillis) { AndroidHost.PostDelayed(action, delayMillis); return true; }
        public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis) { AndroidHost.PostDelayed(runnable.Run, delayMillis); return true; }
        public void RemoveCallbacks(Action action) { AndroidHost.RemoveCallbacks(action); }
    }

    public enum BuildVersionCodes
    {
        IceCreamSandwich = 14,
        JellyBean = 16,
        JellyBeanMr1 = 17,
        Kitkat = 19,
        Lollipop = 21,
    }

    /// <summary>Build constants of the stand-in device (not the emulator's "generic_x86").</summary>
    public static partial class Build
    {
        public static string Device { get { return "host"; } }
        public static string Model { get { return "BraleFen host"; } }
        public static string Manufacturer { get { return "stand-in"; } }
        public static string Brand { get { return "stand-in"; } }
        public static string Product { get { return "host"; } }

        public static partial class VERSION
        {
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.JellyBeanMr1; } }
            public static string Release { get { return "4.2.2"; } }
        }
    }

    public static partial class Debug
    {
        public partial class MemoryInfo : Java.Lang.Object
        {
            /// <summary>Proportional set size in kB; here the process's working set.</summary>
            public int TotalPss { get; internal set; }
        }

        public static void GetMemoryInfo(MemoryInfo memoryInfo)
        {
            memoryInfo.TotalPss = (int)(System.Environment.WorkingSet / 1024);
        }
    }
}

namespace Android.OS
{
    /// <summary>Storage state; the host's external storage is always mounted.</summary>
    public static partial class Environment
    {
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState { get { return MediaMounted; } }
    }
}

namespace Android.Renderscripts
{
    /// <summary>RenderScript context (imported by the app, no member is used).</summary>
    public partial class RenderScript : Java.Lang.Object
    {
    }
}
