// Stand-in for Android.OS of Mono.Android: Bundle, Handler/Looper (on the host's UI thread), Build, Debug, Environment.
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

        public void PutAll(Bundle bundle) { foreach (var kv in bundle.values) values[kv.Key] = kv.Value; }

        public void PutString(string key, string value) { values[key] = value; }
        public void PutInt(string key, int value) { values[key] = value; }
        public void PutBoolean(string key, bool value) { values[key] = value; }

        T GetValue<T>(string key, T defaultValue) { object v; return values.TryGetValue(key, out v) && v is T t ? t : defaultValue; }

        public string GetString(string key) { return GetValue<string>(key, null); }
        public int GetInt(string key) { return GetValue(key, 0); }
    }

    /// <summary>The UI thread's message loop; there is one, the host's.</summary>
    public partial class Looper : Java.Lang.Object
    {
        static readonly Looper main = new Looper();

        public static Looper MainLooper { get { return main; } }
    }

    /// <summary>Posts work to the UI thread's queue.</summary>
    public partial class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) { }

        public bool Post(Action action) { AndroidHost.Post(action); return true; }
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
    /// <summary>Named by the app only in a using alias.</summary>
    public static partial class Environment
    {
    }
}
