using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Android.Host;
using Downloads;
using FenbeTra;
using Gateway;
using Relay;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The app on the Android host against the stand-in gateway (in-process, state fresh from gateway.json), each
    /// session with its own data folder. Use: <c>using (var app = new AppSession()) { app.LogIn(); ... }</c>.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        /// <summary>The user gateway.json already holds.</summary>
        public const string User = "admin", Password = "admin123";

        readonly StringWriter log = new StringWriter();
        readonly TextWriter syncLog;

        public GatewayDevice Gateway { get; }

        /// <summary>What the gateway received ("&lt;&lt; json") and sent ("&gt;&gt; json"), one line each.</summary>
        public string GatewayLog { get { lock (syncLog) return log.ToString(); } }
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "bralefen-" + Guid.NewGuid().ToString("N"));

        /// <summary>The app's fixed addresses point at the stand-ins on loopback (read when first used): the gateway on
        /// 127.0.0.1, the relay on its own 127.0.0.2, the download site on 127.0.0.1.</summary>
        [ModuleInitializer]
        internal static void PointAppAtLoopback()
        {
            Environment.SetEnvironmentVariable("FENBETRA_BROADCAST_BASE", "127.0.0.1");
            Environment.SetEnvironmentVariable("FENBETRA_GATEWAY_HOST", RelayServer.DefaultHost);
            Environment.SetEnvironmentVariable("BRALEFEN_VENDOR_SITE", "http://127.0.0.1:" + DownloadSite.DefaultPort);
            Environment.SetEnvironmentVariable("BRALEFEN_FIRMWARE_SITE", "http://127.0.0.1:" + DownloadSite.DefaultPort);
        }

        /// <summary>Starts the gateway and the app at its start screen, the app holding a profile for User with this password (none if null).</summary>
        public AppSession(string profilePassword = Password)
        {
            syncLog = TextWriter.Synchronized(log);
            Gateway = new GatewayDevice(Path.Combine(AppContext.BaseDirectory, "gateway.json")) { Log = syncLog };
            Gateway.Start();
            if (profilePassword != null)
                SaveProfile(User, profilePassword);
            // The library's client lives as long as the process: a fresh app starts with no network known.
            CalvonexGlobalComponents.Client.StopConnect();
            CalvonexGlobalComponents.Client.ActiveNetwork = ENetworkType.None;
            CalvonexGlobalComponents.Client.ActiveNetworkState = default(ENetworkState);
            CalvonexGlobalComponents.Client.WifiNetworkSSID = null;
            AndroidHost.Start(typeof(SApplication).Assembly, DataDir);
            WaitActivity<SStartActivity>();
        }

        public string ProfilePath { get { return Path.Combine(DataDir, "files", "profileList.json"); } }

        /// <summary>The profile list as the app keeps it (encrypted profileList.json), or null.</summary>
        public List<CalvonexProfileClient> Profiles()
        {
            FileWriter.filepath = ProfilePath;
            return FileWriter.LoadFile<List<CalvonexProfileClient>>();
        }

        /// <summary>Saves a profile for the gateway as the search screen does after pairing.</summary>
        public void SaveProfile(string user, string password)
        {
            var list = File.Exists(ProfilePath) ? Profiles() : new List<CalvonexProfileClient>();
            list.Add(new CalvonexProfileClient
            {
                IPAddress = "127.0.0.1", Port = Gateway.Port, Name = Gateway.State.Name, SerialNo = Gateway.State.SerialNo,
                UserSerialNo = Gateway.State.UserSerialNo, SSID = "\"" + AndroidHost.Ssid + "\"", UserName = user, Password = password, UserID = 1
            });
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            FileWriter.filepath = ProfilePath;
            FileWriter.SaveFile(list);
        }

        /// <summary>Start screen → Login → Connect with the first saved profile; waits for the home screen with its devices.</summary>
        public void LogIn()
        {
            AndroidHost.Click("startLoginButton");
            WaitActivity<SLoginActivity>();
            AndroidHost.Click("login_connect_button");
            WaitActivity<SHomeActivity>(15000);
            WaitScreen("Ceiling");
        }

        /// <summary>Waits until the top activity is a T.</summary>
        public void WaitActivity<T>(int timeoutMillis = 5000)
        {
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is T, timeoutMillis), "expected " + typeof(T).Name + " on\n" + AndroidHost.Screen());
        }

        /// <summary>Waits until the screen (activity, dialogs, new toasts) shows the text; returns the screen.</summary>
        public string WaitScreen(string text, int timeoutMillis = 10000)
        {
            string screen = null;
            AndroidHost.WaitFor(() => (screen = AndroidHost.Screen()).Contains(text), timeoutMillis);
            Assert.True(screen.Contains(text), "expected \"" + text + "\" on\n" + screen);
            return screen;
        }

        public void Dispose()
        {
            AndroidHost.Stop();
            CalvonexGlobalComponents.Client.StopConnect();
            CalvonexGlobalComponents.BroadcastClientHandler.Clear();
            Gateway.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
