/*
 * Drives the app through its add-device screens and device pages while the test plays the
 * gateway's side, then checks both the screen text and the gateway's recorded state. Each test
 * opens an AppSession in a using block and logs in. Helpers such as OpenAddScreen, HomeMenu,
 * ShowPage and DeleteFromPage reach a screen, and app.Gateway then makes devices appear or remote
 * buttons press. The tests assert on GatewayLog, on Detecting, and on the device lists in
 * Gateway.State, reading that state only inside lock(app.Gateway.Sync).
 */
using System.Linq;
using Android.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// Adding devices from the home menu's "Add Devices" (detect, add in setup mode), a device's communication
    /// settings, and deleting devices from their pages, against the stand-in gateway.
    /// </summary>
    public class AddRemoveDeviceTests
    {
        /// <summary>Home → menu "Add Devices" → the preference of the add screen.</summary>
        private static void OpenAddScreen(AppSession app, string pref)
        {
            // Logging in first leaves the app on home, where HomeMenu can reach "Add Devices";
            // callers then wait for the specific add activity that the preference opens.
            app.LogIn();
            HomeMenu("Add Devices");
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SAddDevicesPreferenceActivity));
            AndroidHost.Pref(pref, null);
        }

        /// <summary>The home menu ignores a tap within a second of the last one (also one from the session before).</summary>
        private static void HomeMenu(string title)
        {
            // The one-second pause keeps each tap outside the ignore window, so back-to-back
            // HomeMenu calls, or a call right after LogIn or a dialog, are all honoured.
            AndroidHost.Wait(1000);
            AndroidHost.Menu(title);
        }

        /// <summary>OK on "Device Successfully Added" updates the gateway; OK on its reply returns home.</summary>
        private static void AddedThenHome(AppSession app)
        {
            AndroidHost.Button("OK");
            // Both conditions are required: the first dialog must be gone and the "SUCCESS" reply
            // must be shown, so the second OK lands on the reply and not on the first dialog.
            Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Device Successfully Added") && AndroidHost.Screen().Contains("SUCCESS")));
            AndroidHost.Button("OK");
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SHomeActivity));
        }

        /// <summary>Drawer "View Devices", then the device page (1 switches, 2 sensors, 3 remotes, 5 siren and alarm).</summary>
        private static void ShowPage(AppSession app, int page)
        {
            // The "home" menu opens the drawer, and its row 0 is "View Devices", which shows pager
            // page 0.
            AndroidHost.Menu("home");
            AndroidHost.Item("DrawerListView", 0);
            // There is one swipe per page starting from page 0, so page 5 takes five swipes;
            // WaitScreen then confirms that the pager reports that index.
            for (var i = 0; i < page; i++)
                AndroidHost.Swipe("pager", 1);
            app.WaitScreen("pager ViewPager page " + page);
        }

        /// <summary>
        /// Detects a four-switch device with the new-device option on, checks that the list holds
        /// only that device, stays on the screen when leaving is offered, then adds the device and
        /// finds it on the switches page.
        /// </summary>
        [Fact]
        public void SmartSwitchIsDetectedFilteredAndAdded()
        {
            using (var app = new AppSession())
            {
                OpenAddScreen(app, "add_smart_switch");
                Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SAddSmartSwitchActivity));

                // "new device only" asks the gateway for new devices only.
                AndroidHost.Click("DetectNewDeviceSwitch");
                AndroidHost.Click("StartDetectButton");
                app.WaitScreen("Steps to detect Smart Switch");
                // Detecting names the device type the gateway is detecting; it returns to null
                // once detection stops, as checked after OK.
                Assert.Equal("SmartSwitch", app.Gateway.Detecting);
                Assert.Contains("<< {\"Command\":\"StartDetectSmartSwitch\",\"NewDevice\":true}", app.GatewayLog);
                // DeviceAppears makes the gateway report this serial; the screen then shows its
                // name with user serial, and a detected count of 1.
                app.Gateway.DeviceAppears("07A00004");
                Assert.Contains("LatestSerialNumberTextView TextView \"Smart Switch 4 On/Off (SW-000004)\"", app.WaitScreen("SW-000004"));
                Assert.Contains("DeviceDetectedTextView TextView \"1\"", AndroidHost.Screen());
                AndroidHost.Click("OkButton");
                Assert.True(AndroidHost.WaitFor(() => app.Gateway.Detecting == null));
                var screen = app.WaitScreen("StartDetectButton Button \"START\"");
                Assert.Contains("SublabelView TextView \"SW-000004\"", screen);
                // SW-000001 is not among the rows: only the switch reported during this detection
                // is listed.
                Assert.DoesNotContain("SW-000001", screen);

                // Back is pressed only after the progress dialog has closed, so it reaches the add
                // screen rather than the dialog.
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("-- dialog")));
                AndroidHost.Back();
                // Leaving with unadded devices asks for confirmation; NO keeps the screen and its
                // list, so the add below still has the row.
                app.WaitScreen("The currently unadded devices will be removed");
                AndroidHost.Button("NO");

                AndroidHost.Click("AddDeviceButton");
                app.WaitScreen("Device Successfully Added");
                // SwitchList.Count == 4 checks that the gateway stored all four switches under the
                // one device serial.
                lock (app.Gateway.Sync)
                    Assert.Contains(app.Gateway.State.SmartSwitchList, s => s.SerialNo == "07A00004" && s.SwitchList.Count == 4);
                AddedThenHome(app);
                ShowPage(app, 1);
                app.WaitScreen("Smart Switch 4 On/Off 4");
            }
        }
    
        /// <summary>
        /// Reads a switch's RF ID and channel, then runs the follow-device chain until the gateway
        /// and every switch carry that ID.
        /// </summary>
        [Fact]
        public void CommunicationSettingsFollowTheDevice()
        {
            using (var app = new AppSession())
            {
                OpenAddScreen(app, "add_smart_switch");
                app.WaitActivity<SAddSmartSwitchActivity>();
                AndroidHost.Click("RetrieveCommunicationSettingsButton");
                app.WaitScreen("Please perform one of the following");
                app.Gateway.DeviceAppears("07A00004");
                var screen = app.WaitScreen("rfidTextView TextView \"26.43.60.77\"");
                Assert.Contains("rfChannelTextView TextView \"7\"", screen);

                AndroidHost.Click("followDeviceButton");
                // The RHC chain: alarm interface, switches, sensors, pocket remotes (each takes it on a button press), gateway.
                for (var step = 0; step < 20 && !AndroidHost.Screen().Contains("Device Communication has been configured!"); step++)
                {
                    // Each pass takes about a second: it presses Continue when offered, or presses
                    // a button on remote D0A00001 when a pocket-remote press prompt is shown,
                    // otherwise it only waits. After 20 passes the WaitScreen below decides.
                    var text = AndroidHost.Screen();
                    if (text.Contains("\"Continue\""))
                        AndroidHost.Button("Continue");
                    else if (text.Contains("Pocket Remote") && text.Contains("press"))
                        app.Gateway.PressRemote("D0A00001", 1, false);
                    AndroidHost.Wait(1000);
                }
                app.WaitScreen("Device Communication has been configured!");
                lock (app.Gateway.Sync)
                {
                    // Comparing both values as one array makes a failure show the ID and the
                    // channel together.
                    Assert.Equal(new object[] { "1A2B3C4D", 7 }, new object[] { app.Gateway.State.RFID, app.Gateway.State.RFChannel });
                    // Assert.All requires every switch in the list to hold the new ID, not just
                    // the detected one.
                    Assert.All(app.Gateway.State.SmartSwitchList, s => Assert.Equal("1A2B3C4D", s.RFID));
                }
            }
        }

        /// <summary>Waits for the detection to stop and its progress dialog to close.</summary>
        private static void DetectionStopped(AppSession app)
        {
            // Both conditions must hold before the next click; a tap while the dialog is still up
            // would go to the dialog instead of the list.
            Assert.True(AndroidHost.WaitFor(() => app.Gateway.Detecting == null && !AndroidHost.Screen().Contains("-- dialog")));
        }

        /// <summary>The device page's overflow menu entry, confirmed: setup mode, then the pending delete.</summary>
        private static void DeleteFromPage(AppSession app, string overflowButton, string entry)
        {
            // This pause matches the one-second pause in HomeMenu before the overflow menu is
            // opened.
            AndroidHost.Wait(1000);
            AndroidHost.Click(overflowButton);
            AndroidHost.Menu(entry);
            AndroidHost.Button("Yes");
            app.WaitScreen("Update Success!");
            AndroidHost.Button("OK");
        }

        /// <summary>
        /// With "Detect New Devices" off, checks that a lone siren report is skipped without
        /// errors, that the already-added sensor can be dropped from the list, and that only the
        /// new sensor is added.
        /// </summary>
        [Fact]
        public void WirelessSensorIsDetectedPickedAndAdded()
        {
            using (var app = new AppSession())
            {
                OpenAddScreen(app, "add_wireless_sensor");
                app.WaitActivity<SAddWirelessSensorActivity>();
                AndroidHost.Click("StartDetectButton");
                app.WaitScreen("Press the tamper switch 4 times");
                Assert.Equal("Sensor", app.Gateway.Detecting);
                // A siren (model 130) reported alone is not listed.
                app.Gateway.Push(JObject.Parse("{\"Command\":\"DeviceDetect\",\"SerialNo\":\"82A00003\",\"UserSerialNo\":\"WS-000003\",\"ModelNo\":130}"), true);
                // "Detect New Devices" is off: a sensor already added is reported too.
                app.Gateway.DeviceAppears("84A00005");
                app.Gateway.DeviceAppears("81A00001");
                // A count of 2 shows that the siren report was skipped and both sensors were kept;
                // the old sensor is listed under the name it already has on the gateway, Front
                // Door.
                Assert.Contains("DeviceNoUserTextView2 TextView \"Front Door (WS-000001)\"", app.WaitScreen("DeviceNoUserTextView1 TextView \"2\""));
                // Errors must stay empty, so skipping the siren report raised nothing in the app.
                Assert.Empty(AndroidHost.Errors);
                AndroidHost.Click("OKButton");
                DetectionStopped(app);

                // The row's remove button takes it off the list, so it is not added.
                AndroidHost.Click("RemoveListButton#1");
                var screen = app.WaitScreen("StartDetectButton Button \"START\"");
                Assert.Contains("SublabelView TextView \"WS-000005\"", screen);
                Assert.DoesNotContain("WS-000001", screen);
                AndroidHost.Click("AddDeviceButton");
                app.WaitScreen("Device Successfully Added");
                lock (app.Gateway.Sync)
                {
                    // The added sensor is stored with the model from its report, 132.
                    Assert.Contains(app.Gateway.State.SensorList, s => s.SerialNo == "84A00005" && s.Model == 132);
                    // Assert.Single shows that the removed row did not add the existing sensor a
                    // second time.
                    Assert.Single(app.Gateway.State.SensorList, s => s.SerialNo == "81A00001");
                }
                AddedThenHome(app);
            }
        }

        /// <summary>
        /// Checks that a siren and an alarm interface exclude each other: the siren is refused
        /// while an alarm interface exists. Once both are deleted from page 5 the siren can be
        /// added, and the alarm is then refused.
        /// </summary>
        [Fact]
        public void SirenIsRefusedUntilTheAlarmDevicesAreDeletedFromTheirPage()
        {
            using (var app = new AppSession())
            {
                OpenAddScreen(app, "add_wireless_siren_sensor");
                app.WaitScreen("Unable to add Wireless Siren Sensor because Wireless Alarm has existed in the gateway.");
                AndroidHost.Button("OK");
                AndroidHost.Back();
                app.WaitActivity<SHomeActivity>();

                ShowPage(app, 5);
                // Refresh Device List fills the siren page, which lists the siren first and the
                // alarm interface after it.
                HomeMenu("Refresh Device List");
                app.WaitScreen("s_siren_alarm_item_serial_no TextView \"WS-000003\"");
                DeleteFromPage(app, "button_more", "Delete Wireless Siren Sensor");
                // Once the siren is gone, the alarm interface row is shown and is deleted next
                // with the same overflow menu.
                app.WaitScreen("s_siren_alarm_item_serial_no TextView \"WA-000001\"");
                DeleteFromPage(app, "button_more", "Delete Wireless Alarm Interface");
                // "Add Siren" shows once the page holds neither device.
                app.WaitScreen("addSirenButton Button \"Add Siren\"");
                lock (app.Gateway.Sync)
                {
                    // A null AlarmData means no alarm interface is left on the gateway, and the
                    // siren 82A00003 is gone from the sensor list.
                    Assert.Null(app.Gateway.State.AlarmData);
                    Assert.DoesNotContain(app.Gateway.State.SensorList, s => s.SerialNo == "82A00003");
                }

                HomeMenu("Add Devices");
                app.WaitActivity<SAddDevicesPreferenceActivity>();
                AndroidHost.Pref("add_wireless_siren_sensor", null);
                app.WaitActivity<SAddWirelessSirenSensorActivity>();
                AndroidHost.Click("StartDetectButton");
                app.WaitScreen("Open the cover of your Wireless Siren Sensor");
                Assert.Equal("SirenSensor", app.Gateway.Detecting);
                app.Gateway.DeviceAppears("82A00003");
                app.WaitScreen("DeviceInfoTextView TextView \"Siren (WS-000003)\"");
                AndroidHost.Click("OkButton");
                DetectionStopped(app);
                AndroidHost.Click("AddDeviceButton");
                app.WaitScreen("Device Successfully Added");
                lock (app.Gateway.Sync)
                    Assert.Contains(app.Gateway.State.SensorList, s => s.SerialNo == "82A00003" && s.Model == 130);
                AddedThenHome(app);

                HomeMenu("Add Devices");
                app.WaitActivity<SAddDevicesPreferenceActivity>();
                AndroidHost.Pref("add_wireless_alarm", null);
                // With a siren now on the gateway, adding an alarm is refused in turn.
                app.WaitScreen("Unable to add Wireless Alarm because Wireless Siren Sensor has existed in the gateway.");
            }
        }

        /// <summary>
        /// Adds one alarm interface after detecting two of them, then checks that a second add is
        /// refused.
        /// </summary>
        [Fact]
        public void WirelessAlarmIsAddedOnceOnly()
        {
            using (var app = new AppSession())
            {
                // A gateway holding no alarm interface and no siren.
                lock (app.Gateway.Sync)
                {
                    // The session's gateway starts with an alarm interface and a siren, either of
                    // which makes the alarm add screen refuse; both are cleared under the lock
                    // before the app reads them.
                    app.Gateway.State.AlarmData = null;
                    app.Gateway.State.SensorList.RemoveAll(s => s.Model == 130);
                }
                OpenAddScreen(app, "add_wireless_alarm");
                app.WaitActivity<SAddWirelessAlarmActivity>();
                AndroidHost.Click("DetectSmartSwitchActivity_StartDetectButton");
                app.WaitScreen("Steps to detect Wireless Alarm Interface");
                Assert.Equal("AlarmInterface", app.Gateway.Detecting);
                app.Gateway.DeviceAppears("90A00002");
                app.WaitScreen("DetectSmartSwitchSteps_DetectedTextView TextView \"Wireless Alarm Interface (WA-000002)\"");
                // A second interface in range is listed beside the first, and taken off the list before the add.
                app.Gateway.DeviceAppears("90A00003", 144);
                app.WaitScreen("DetectSmartSwitchSteps_DetectedCountTextView TextView \"2\"");
                AndroidHost.Click("DetectSmartSwitchSteps_DetectedButton");
                DetectionStopped(app);
                // Removing the second row before the add leaves 90A00002 as the only interface, so
                // it becomes AlarmData.
                AndroidHost.Click("RemoveListButton#1");
                AndroidHost.Click("DetectSmartSwitchActivity_AddDevicesButton");
                app.WaitScreen("Device Successfully Added");
                lock (app.Gateway.Sync)
                    Assert.Equal("90A00002", app.Gateway.State.AlarmData?.SerialNo);
                AddedThenHome(app);

                HomeMenu("Add Devices");
                app.WaitActivity<SAddDevicesPreferenceActivity>();
                AndroidHost.Pref("add_wireless_alarm", null);
                // Once AlarmData is set, opening the alarm add screen again shows the refusal.
                app.WaitScreen("Unable to add Wireless Alarm because another Wireless Alarm has existed in the gateway.");
            }
        }

        /// <summary>
        /// Adds a grey pocket remote through its own add screen, then deletes it from the remotes
        /// page, leaving only the remote D0A00001 that was there before.
        /// </summary>
        [Fact]
        public void PocketRemoteIsAddedAndDeletedFromItsPage()
        {
            using (var app = new AppSession())
            {
                OpenAddScreen(app, "add_pocket_remote");
                app.WaitActivity<SAddPocketRemoteActivity>();
                AndroidHost.Click("AddPRemote_StartDetectButton");
                app.WaitScreen("Press the program button on the Pocket Remote");
                Assert.Equal("PocketRemote", app.Gateway.Detecting);
                // This screen detects new devices only.
                Assert.Contains("<< {\"Command\":\"StartDetectPocketRemote\",\"NewDevice\":true}", app.GatewayLog);
                app.Gateway.DeviceAppears("D1A00002");
                var screen = app.WaitScreen("AddPRemote_Dialog_DetectedDeviceID TextView \"Pocket Remote (Grey) (PR-000002)\"");
                Assert.Contains("AddPRemote_Dialog_DetectCounter TextView \"1\"", screen);
                AndroidHost.Click("AddPRemote_Dialog_AddStepActionButton");
                DetectionStopped(app);
                AndroidHost.Click("AddPRemote_AddDeviceButton");
                app.WaitScreen("Device Successfully Added");
                lock (app.Gateway.Sync)
                    Assert.Contains(app.Gateway.State.PocketRemoteList, r => r.SerialNo == "D1A00002");
                AddedThenHome(app);

                ShowPage(app, 3);
                app.WaitScreen("Text1 TextView \"Pocket Remote (Grey)\"");
                // Spinner entry 1 is selected before the overflow menu opens, so the delete
                // applies to that remote.
                AndroidHost.Item("FragSubPocketRemoteSpinner", 1);
                DeleteFromPage(app, "FragSubPocketRemoteOverflowButton", "Delete Pocket Remote");
                // The screen text is the failure message, so a timeout shows what was on screen.
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Pocket Remote (Grey)")), AndroidHost.Screen());
                Assert.Contains("Text1 TextView \"Remote\"", AndroidHost.Screen());
                lock (app.Gateway.Sync)
                    Assert.Equal(new[] { "D0A00001" }, app.Gateway.State.PocketRemoteList.Select(r => r.SerialNo));
            }
        }
    }
}
