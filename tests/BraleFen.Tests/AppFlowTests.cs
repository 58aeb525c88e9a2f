/*
 * Runs the app from its start screen while AppSession holds the gateway: gateway search, pairing
 * through the setup button, login with a saved profile, the home drawer and device pages, logout
 * and exit, loss and return of the network, and the library console. AppSession(null) starts
 * without a saved profile, and AppSession("wrong") starts with a profile the gateway rejects.
 * Checks combine screen text, the gateway's State read under its Sync lock, the profile file, and
 * the library client's connection and login state. The static import of AppSession brings User and
 * Password into scope.
 */
using System.IO;
using System.Linq;
using Android.Host;
using FenbeTra;
using Xunit;
using static BraleFen.Tests.AppSession;

namespace BraleFen.Tests
{
    /// <summary>
    /// The app's own screens from the start screen against the stand-in gateway: search, pair, log in, home, log out,
    /// network change, console.
    /// </summary>
    public class AppFlowTests
    {
        /// <summary>With no saved profile the start screen offers the search; its scan lists the gateway.</summary>
        private static void SearchGateways(AppSession app)
        {
            app.WaitScreen("do not have any saved Gateway profiles");
            AndroidHost.Button("OK");
            app.WaitActivity<SBroadcastActivity>();
            AndroidHost.Click("BroadcastStartButton");
            // The scan is given 20 seconds and must report exactly one gateway before OK closes
            // the summary.
            app.WaitScreen("Total Gateway(s) detected: 1", 20000);
            AndroidHost.Button("OK");
        }

        [Fact]
        public void SearchListsTheGatewayAndClearEmptiesTheList()
        {
            using (var app = new AppSession(null))
            {
                SearchGateways(app);
                Assert.Contains("LabelView TextView \"Home Gateway\"", app.WaitScreen("127.0.0.1:8000"));
                AndroidHost.Click("BroadcastClearButton");
                Assert.DoesNotContain("Home Gateway", AndroidHost.Screen());

                // A broadcast reply (the library's reconnect search) reaching the login screen with no saved profile changes nothing.
                AndroidHost.Back();
                app.WaitActivity<SStartActivity>();
                AndroidHost.Click("startLoginButton");
                app.WaitActivity<SLoginActivity>();
                // The library's broadcast search is started directly and waited on until
                // BroadcastClientHandler.Count is above zero. WaitIdle then lets the login screen
                // handle the reply before the search stops; the empty Errors list shows nothing
                // failed.
                CalvonexGlobalComponents.Client.StartBroadCasting();
                Assert.True(AndroidHost.WaitFor(() => CalvonexGlobalComponents.BroadcastClientHandler.Count > 0));
                AndroidHost.WaitIdle();
                CalvonexGlobalComponents.Client.StopBroadcasting();
                Assert.Empty(AndroidHost.Errors);
            }
        }

        [Fact]
        public void PairingRegistersTheUserSavesTheProfileAndOpensHome()
        {
            using (var app = new AppSession(null))
            {
                SearchGateways(app);
                AndroidHost.Item("BroadcastListView", 0);
                app.WaitScreen("Please press the setup button on the gateway");
                // Tapping the listed gateway puts it into setup mode, and Cancel must take it out
                // again.
                Assert.True(app.Gateway.InSetupMode);
                AndroidHost.Button("Cancel");
                Assert.True(AndroidHost.WaitFor(() => !app.Gateway.InSetupMode));

                // A second's pause separates the Cancel from the next tap on the same list row.
                AndroidHost.Wait(1000);
                AndroidHost.Item("BroadcastListView", 0);
                app.WaitScreen("Please press the setup button on the gateway");
                app.Gateway.PressSetupButton();
                app.WaitScreen("Enter a new Username to register in the gateway");
                // An empty submit is rejected with a blank-name notice; OK brings back the same
                // prompt for the real entry.
                AndroidHost.Button("Submit");
                app.WaitScreen("Username cannot be blank");
                AndroidHost.Button("OK");
                app.WaitScreen("Enter a new Username to register in the gateway");
                AndroidHost.Text("AlertEnterUsernameUsernameEditText", "carol");
                AndroidHost.Text("AlertEnterUsernamePasswordEditText", "pw3");
                AndroidHost.Button("Submit");
                app.WaitActivity<SHomeActivity>(15000);

                // The gateway must now hold the new user with the password typed in.
                lock (app.Gateway.Sync)
                    Assert.Contains(app.Gateway.State.Users, u => u.UserName == "carol" && u.Password == "pw3");
                var profile = Assert.Single(app.Profiles());
                // The saved profile pairs the credentials with both gateway serials, E5A00001 and
                // CG-100001.
                Assert.Equal(new[] { "carol", "pw3", "E5A00001", "CG-100001" }, new[] { profile.UserName, profile.Password, profile.SerialNo, profile.UserSerialNo });
                // The name is not in the profile file as plain text, yet Profiles() reads it back,
                // so the file stores it in another form.
                Assert.DoesNotContain("carol", File.ReadAllText(app.ProfilePath));

                // The paired profile logs in again when the network comes back.
                AndroidHost.SetNetwork(HostNetwork.Off);
                app.WaitScreen("Please connect Wifi or turn on Data connection.");
                AndroidHost.SetNetwork(HostNetwork.Wifi);
                // Login must reach Success within 15 seconds of Wi-Fi returning, and no
                // invalid-login notice may appear, so the saved credentials were accepted.
                Assert.True(AndroidHost.WaitFor(() => CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Success, 15000));
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Please connect Wifi")));
                Assert.DoesNotContain("Invalid user name", AndroidHost.Screen());
            }
        }

        [Fact]
        public void LoginWithSavedProfileRefusesWrongPasswordDeletesAndLogsIn()
        {
            // The saved profile is rejected at login, then deleted by long press; a correct
            // profile is then saved and logs in.
            using (var app = new AppSession("wrong"))
            {
                AndroidHost.Click("startLoginButton");
                app.WaitScreen("Text1 TextView \"admin (CG-100001)\"");
                AndroidHost.Click("login_connect_button");
                app.WaitScreen("Invalid user name or password");
                AndroidHost.Button("OK");
                AndroidHost.Back();
                app.WaitActivity<SStartActivity>();

                AndroidHost.Wait(1000);
                AndroidHost.Click("startLoginButton");
                app.WaitActivity<SLoginActivity>();
                // A long press on the profile spinner offers to delete the profile; after OK,
                // Profiles() is empty and connecting asks for a search.
                AndroidHost.LongClick("login_serialno_spinner");
                app.WaitScreen("Are you sure you want to delete the profile?");
                AndroidHost.Button("OK");
                Assert.Empty(app.Profiles());
                AndroidHost.Wait(1000);
                AndroidHost.Click("login_connect_button");
                app.WaitScreen("Please search for a gateway first");

                // User and Password come from AppSession through the static import; saving them
                // gives LogIn a working profile.
                app.SaveProfile(User, Password);
                AndroidHost.Back();
                app.LogIn();
            }
        }

        [Fact]
        public void HomeShowsGatewayTimeLinkAndDevicePagesAndRefreshes()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                AndroidHost.Menu("home");
                var drawer = app.WaitScreen("ConnectionTypeText TextView \"DIRECT\"");
                // The gateway time must show as two digits, a colon and two digits.
                Assert.Matches("GatewayTimeText TextView \"\\d\\d:\\d\\d\"", drawer);
                Assert.Contains("SubTitleTextView TextView \"admin's Gateway\"", drawer);

                // Drawer row 1 opens the system settings preferences and row 2 the screen with the
                // version text.
                AndroidHost.Item("DrawerListView", 1);
                app.WaitScreen("pref system_settings");
                OpenDrawerItem(2);
                app.WaitScreen("Version 1.0");

                OpenDrawerItem(0);
                // Row N lists the texts expected on pager page N. The first text is waited for,
                // and the rest must be on that same screen.
                string[][] pages =
                {
                    new[] { "Macro 1", "Ceiling" }, new[] { "Wall", "Bedside" }, new[] { "Front Door", "Hall Motion" },
                    new[] { "Remote" }, new[] { "Macro" }, new[] { "Add Siren", "Add Alarm" }
                };
                for (var page = 0; page < pages.Length; page++)
                {
                    if (page > 0)
                        AndroidHost.Swipe("pager", 1);
                    app.WaitScreen("pager ViewPager page " + page);
                    var screen = app.WaitScreen(pages[page][0]);
                    foreach (var text in pages[page])
                        Assert.True(screen.Contains(text), text + " missing on page " + page + "\n" + screen);
                }

                // The siren page fills on the next device list; the siren goes before the alarm interface. A long name of
                // multi-byte characters spans several reads of that reply.
                var sirenName = "Hall Siren " + new string('\u20AC', 6000);
                lock (app.Gateway.Sync)
                    app.Gateway.State.SensorList.Find(sensor => sensor.Model == 130).Name = sirenName;
                AndroidHost.Menu("Refresh Device List");
                app.WaitScreen(sirenName);

                // Refresh Gateway, once confirmed, must send BBUpdateIDev, seen as a "<<" line in
                // the gateway log like the detect commands.
                AndroidHost.Menu("Refresh Gateway");
                AndroidHost.Button("OK");
                Assert.True(AndroidHost.WaitFor(() => app.GatewayLog.Contains("<< {\"Command\":\"BBUpdateIDev\"}")));
                Assert.Empty(AndroidHost.Errors);
            }
        }

        /// <summary>
        /// Opens the drawer, pauses half a second, then taps the given row.
        /// </summary>
        private static void OpenDrawerItem(int row)
        {
            AndroidHost.Menu("home");
            AndroidHost.Wait(500);
            AndroidHost.Item("DrawerListView", row);
        }

        [Fact]
        public void LogoutReturnsToStartAndExitClosesTheApp()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                AndroidHost.Menu("home");
                AndroidHost.Click("LogoutItemView");
                AndroidHost.Button("Yes");
                app.WaitActivity<SStartActivity>();
                // Logout disconnects the client, but the saved profile file userInfo.json stays in
                // place.
                Assert.False(CalvonexGlobalComponents.Client.IsConnected());
                Assert.True(File.Exists(Path.Combine(app.DataDir, "files", "userInfo.json")));

                app.LogIn();
                AndroidHost.Menu("home");
                AndroidHost.Click("ExitItemView");
                AndroidHost.Button("Yes");
                // Exit closes the app and also leaves the client disconnected.
                Assert.True(AndroidHost.WaitFor(() => AndroidHost.AppClosed));
                Assert.False(CalvonexGlobalComponents.Client.IsConnected());
            }
        }

        [Fact]
        public void NetworkOffShowsNoticeAndWifiLogsInAgain()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                // Turning the network off must show the notice and drop the connection. Wi-Fi must
                // then bring login back within 15 seconds while home stays on top.
                AndroidHost.SetNetwork(HostNetwork.Off);
                app.WaitScreen("Please connect Wifi or turn on Data connection.");
                Assert.False(CalvonexGlobalComponents.Client.IsConnected());
                AndroidHost.SetNetwork(HostNetwork.Wifi);
                Assert.True(AndroidHost.WaitFor(() => CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Success, 15000));
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Please connect Wifi")));
                Assert.True(AndroidHost.TopActivity is SHomeActivity);
            }
        }

        [Fact]
        public void ConsoleShowsClearsAndDumpsTheLibraryLog()
        {
            using (var app = new AppSession(null))
            {
                // Without a saved profile, OK on the start notice leads to the broadcast screen,
                // where the console is reached without logging in.
                AndroidHost.Button("OK");
                app.WaitActivity<SBroadcastActivity>();
                // A line written to the library log must show up in the console.
                CalvonexLog.WriteLog(this, "console test line", ELogType.Log);
                AndroidHost.Click("BroadcastDebugButton");
                AndroidHost.Menu("Show Console");
                app.WaitScreen("console test line");
                AndroidHost.Click("CalvonexDialogOverflowButton");
                AndroidHost.Menu("Dump Console Log");
                app.WaitScreen("Console Log has been dumped to file");
                // The dump writes CALVONEX_DEBUG_TEXT_*.log files under the app's files folder,
                // and at least one must contain the line.
                Assert.Contains(Directory.GetFiles(Path.Combine(app.DataDir, "files"), "CALVONEX_DEBUG_TEXT_*.log"),
                    f => File.ReadAllText(f).Contains("console test line"));
                // A second's pause comes before the overflow menu is opened again.
                AndroidHost.Wait(1000);
                AndroidHost.Click("CalvonexDialogOverflowButton");
                AndroidHost.Menu("Clear Console Log");
                // Clearing asks for confirmation; after YES the line is gone from the console.
                AndroidHost.Button("YES");
                app.WaitScreen("Console Messages has been cleared");
                Assert.DoesNotContain("console test line", AndroidHost.Screen());
            }
        }
    }
}
