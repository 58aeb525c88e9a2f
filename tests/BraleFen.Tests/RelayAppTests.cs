/*
 * Tests the app's remote path by opening an AppSession, starting a RelayServer that routes the
 * session gateway's serial number to that gateway's local port, and driving the Android host UI.
 * The nested using blocks dispose the relay before the session. One test moves to another Wi-Fi
 * and turns on a switch through the relay. One checks the login errors for a wrong password and
 * for a serial the relay cannot route. One checks that a relay restart notice reconnects the
 * firmware screen and that dropped gateways leave the client disconnected.
 */
using Android.Host;
using FenbeTra;
using Relay;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The app away from the gateway's Wi-Fi (another SSID, or mobile data): logging in with the saved profile goes
    /// through the stand-in relay (TLS, 127.0.0.2:8001) to the stand-in gateway.
    /// </summary>
    public class RelayAppTests
    {
        private static RelayServer StartRelay(AppSession app)
        {
            var relay = new RelayServer(app.Gateway.State.SerialNo + "=127.0.0.1:" + app.Gateway.Port) { Log = null };
            relay.Start();
            return relay;
        }

        [Fact]
        public void OnAnotherWifiTheAppWorksThroughTheRelay()
        {
            // The SSID is shared host state, so the finally block restores it for later tests even
            // if an assertion fails.
            string homeSsid = AndroidHost.Ssid;
            try
            {
                using (var app = new AppSession())
                using (var relay = StartRelay(app))
                {
                    // A phone leaves one Wi-Fi before it joins another.
                    AndroidHost.SetNetwork(HostNetwork.Off);
                    app.WaitScreen("Please connect Wifi or turn on Data connection.");
                    // The SSID changes while the network is off, so turning Wi-Fi back on counts
                    // as a network type change and the app reads the new name.
                    AndroidHost.Ssid = "CoffeeShop";
                    AndroidHost.SetNetwork(HostNetwork.Wifi);
                    Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Please connect Wifi")));

                    app.LogIn();
                    AndroidHost.Menu("home");
                    // The "SERVER" connection type shows that the login went through the relay and
                    // not over the local network.
                    app.WaitScreen("ConnectionTypeText TextView \"SERVER\"");
                    AndroidHost.Menu("home");
                    // Two swipes forward and one back end on page 1, where the icon clicked next
                    // lives.
                    AndroidHost.Swipe("pager", 1);
                    app.WaitScreen("Bedside");
                    AndroidHost.Swipe("pager", 1);
                    app.WaitScreen("Hall Motion");
                    AndroidHost.Swipe("pager", -1);
                    app.WaitScreen("pager ViewPager page 1");
                    AndroidHost.Click("IconView#0");
                    // The gateway updates its state on another thread, so the read takes its Sync
                    // lock; a level of 100 shows the click reached the gateway.
                    Assert.True(AndroidHost.WaitFor(() => { lock (app.Gateway.Sync) return app.Gateway.State.SmartSwitchList[0].SwitchList[0].FireLevel == 100; }));
                    Assert.True(CalvonexGlobalComponents.Client.IsUsingCloudServer);
                }
            }
            finally
            {
                AndroidHost.Ssid = homeSsid;
                // The app reads the SSID only when the network type changes; the next start must read it again.
                CalvonexGlobalComponents.Client.ActiveNetwork = ENetworkType.None;
            }
        }

        [Fact]
        public void WrongPasswordAndUnknownGatewayShowTheLoginError()
        {
            // Here the session uses "wrong", which this test expects the first login to reject.
            using (var app = new AppSession("wrong"))
            using (StartRelay(app))
            {
                // Mobile data keeps the app on the relay path.
                AndroidHost.SetNetwork(HostNetwork.Mobile);
                AndroidHost.Click("startLoginButton");
                app.WaitActivity<SLoginActivity>();
                AndroidHost.Click("login_connect_button");
                app.WaitScreen("Invalid user name or password");
                AndroidHost.Button("OK");

                // The saved profile is rewritten with the right password but a serial that has no
                // relay route, so the second attempt fails at the gateway step rather than at the
                // password.
                var profiles = app.Profiles();
                profiles[0].Password = AppSession.Password;
                profiles[0].SerialNo = "E5FFFFFF";
                // SaveFile writes to FileWriter.filepath, so the path is set first to this
                // session's profile file.
                FileWriter.filepath = app.ProfilePath;
                FileWriter.SaveFile(profiles);
                AndroidHost.Back();
                app.WaitActivity<SStartActivity>();
                AndroidHost.Wait(1000);
                AndroidHost.Click("startLoginButton");
                app.WaitActivity<SLoginActivity>();
                AndroidHost.Click("login_connect_button");
                app.WaitScreen("Unable to establish connection to the gateway. Disconnected from server");
            }
        }

        [Fact]
        public void RelayRestartReconnectsAndOfflineStopsTheFirmwareScreen()
        {
            using (var app = new AppSession())
            using (var relay = StartRelay(app))
            {
                AndroidHost.SetNetwork(HostNetwork.Mobile);
                app.LogIn();
                AndroidHost.Menu("home");
                AndroidHost.Wait(500);
                AndroidHost.Item("DrawerListView", 1);
                app.WaitScreen("pref update_firmware");
                AndroidHost.Pref("update_firmware", null);
                app.WaitActivity<SUpdateFirmwarePreferenceActivity>();

                // The relay pushes a restart notice to every connected client.
                relay.SendToClients("Restart", "Gateway restarting");
                app.WaitScreen("Restarting Connection. Please wait");
                // The screen connects again after 15 s.
                app.WaitScreen("Connected to Calvonex Server", 25000);

                // Once the relay drops its gateway connections, the client must report itself
                // disconnected.
                relay.DropGateways();
                Assert.True(AndroidHost.WaitFor(() => !CalvonexGlobalComponents.Client.IsConnected()));
            }
        }
    }
}
