/*
 * Drives the app's Settings screens through AndroidHost taps and text entry, then checks that the
 * gateway's state changed to match. Each test opens an AppSession, which gives the app and the
 * Gateway it talks to. Steps are separated by WaitScreen or WaitActivity, so each tap lands on a
 * screen that has loaded. Gateway.State is read only while holding a lock on Gateway.Sync. The
 * firmware test also starts a DownloadSite, and the demo test routes the login through a
 * RelayServer.
 */
using System;
using System.Linq;
using Downloads;
using Android.Host;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The home drawer's Settings page and the screens it opens, against the stand-in gateway: time, system,
    /// communication, update, web and display.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>Logs in and opens the drawer's Settings page, then the given entry.</summary>
        private static void OpenSettings(AppSession app, string key)
        {
            app.LogIn();
            // The half-second wait lets the drawer open before item 1, the Settings entry, is
            // tapped. Waiting for the pref row means the tap on key reaches a listed entry, and
            // the null value means a plain tap.
            AndroidHost.Menu("home");
            AndroidHost.Wait(500);
            AndroidHost.Item("DrawerListView", 1);
            app.WaitScreen("pref " + key);
            AndroidHost.Pref(key, null);
        }

        [Fact]
        public void TimeSyncSetsTheGatewayClockAndScheduleKeepsSyncAtStartup()
        {
            using (var app = new AppSession())
            {
                lock (app.Gateway.Sync)
                {
                    // Startup sync is turned off and the clock is set five hours off, so both the
                    // sync and the schedule result can be seen afterwards.
                    app.Gateway.State.Schedule.SyncAtStartup = false;
                    app.Gateway.ClockOffset = TimeSpan.FromHours(-5);
                }
                OpenSettings(app, "time_settings");
                app.WaitActivity<STimePreferenceActivity>();
                AndroidHost.Pref("sync_time", null);
                app.WaitScreen("Synchronize the time now?");
                AndroidHost.Button("OK");
                app.WaitScreen("Gateway Time has been synchronized!");
                // After the sync, the gateway clock must be within five seconds of the host clock.
                Assert.InRange(app.Gateway.ClockOffset.TotalSeconds, -5, 5);
                AndroidHost.Button("OK");

                // The key is spelled as the app defines it.
                AndroidHost.Pref("shcedule_time_sync", null);
                app.WaitScreen("03:00");
                AndroidHost.Click("sync_select_day_layout");
                app.WaitScreen("Select Days");
                // A picker value of 3 is stored as ScheduleType 4, as the assert below shows.
                AndroidHost.Text("picker", "3");
                AndroidHost.Button("OK");
                AndroidHost.Click("sync_select_time_layout");
                AndroidHost.Text("time", "21:30");
                AndroidHost.Button("Done");
                AndroidHost.Button("OK");
                app.WaitScreen("Gateway Schedule Time has been configured!");
                lock (app.Gateway.Sync)
                {
                    var schedule = app.Gateway.State.Schedule;
                    // Configuring the schedule leaves SyncAtStartup as it was, false.
                    Assert.Equal((false, 4, "21:30"), (schedule.SyncAtStartup, schedule.ScheduleType, schedule.Time));
                }
            }
        }

        [Fact]
        public void AlarmLightDurationShowsAndSetsTheGatewayValue()
        {
            using (var app = new AppSession())
            {
                OpenSettings(app, "system_settings");
                app.WaitActivity<SSystemPreferenceActivity>();
                // The row shows the gateway's starting value of 30 before it is changed to 120.
                app.WaitScreen("pref alarm_light_duration \"Alarm Light Duration\" - 30");
                AndroidHost.Pref("alarm_light_duration", "120");
                app.WaitScreen("- 120");
                // The set command reaches the gateway asynchronously, so the test polls rather
                // than reading the value once.
                Assert.True(AndroidHost.WaitFor(() => { lock (app.Gateway.Sync) return app.Gateway.State.AlarmLightDuration == 120; }));
            }
        }

        [Fact]
        public void CommunicationChangesRfidAndChannelOnEveryDeviceAndTheRid()
        {
            using (var app = new AppSession())
            {
                OpenSettings(app, "communication_settings");
                app.WaitActivity<SCommunicationPreferenceActivity>();
                AndroidHost.Pref("change_rfid", null);
                // The dialog opens with the gateway's current channel, 5, and the random button
                // must replace the typed 6.
                app.WaitScreen("ChangeRFChannelEditText EditText \"5\"");
                AndroidHost.Text("ChangeRFChannelEditText", "6");
                AndroidHost.Click("GenerateRandomRFChannelButton");
                Assert.DoesNotContain("ChangeRFChannelEditText EditText \"6\"", AndroidHost.Screen());
                // A group past 255 or a field that holds no number sends nothing; an empty channel is simply redrawn.
                AndroidHost.Text("ChangeRFIDGroup1EditText", "256");
                AndroidHost.Button("OK");
                AndroidHost.Wait(1000);
                AndroidHost.Text("ChangeRFIDGroup1EditText", "");
                AndroidHost.Text("ChangeRFChannelEditText", "");
                AndroidHost.Button("OK");
                AndroidHost.Click("GenerateRandomRFChannelButton");
                // None of the invalid attempts may have sent SetIOInterfaceRHC to the gateway.
                Assert.DoesNotContain("\"Command\":\"SetIOInterfaceRHC\"", app.GatewayLog);
                AndroidHost.Wait(1000);
                // Decimal groups 18, 52, 86 and 120 are hex 12, 34, 56 and 78, which gives the
                // RFID "12345678" checked below.
                foreach (var (id, value) in new[] { ("Group1", "18"), ("Group2", "52"), ("Group3", "86"), ("Group4", "120") })
                    AndroidHost.Text("ChangeRFID" + id + "EditText", value);
                AndroidHost.Text("ChangeRFChannelEditText", "9");
                AndroidHost.Button("OK");
                // The change walks each device kind in turn: alarm interface, smart switch, sensor
                // in setup mode, then pocket remote. Each step waits for Continue.
                app.WaitScreen("Wireless Alarm Interface RFID and RFChannel has been updated!");
                AndroidHost.Button("Continue");
                app.WaitScreen("Smart Switch RFID and RFChannel has been updated!");
                AndroidHost.Button("Continue");
                app.WaitScreen("ensure the Wireless Sensor is in Setup Mode");
                AndroidHost.Button("Continue");
                app.WaitScreen("Wireless Sensor RFID and RFChannel has been updated!");
                AndroidHost.Button("Continue");
                app.WaitScreen("press the program button until it beeps");
                // This presses the program button on remote D0A00001, which lets the pocket remote
                // step finish.
                app.Gateway.PressRemote("D0A00001", 1, false);
                app.WaitScreen("Pocket Remote RFID and RFChannel has been updated!");
                AndroidHost.Button("Continue");
                app.WaitScreen("RFID and RF Channel has been configured successfully!");
                AndroidHost.Button("OK");
                lock (app.Gateway.Sync)
                {
                    var state = app.Gateway.State;
                    // The gateway's own RFID and channel are wrapped in a SmartSwitch, so one
                    // assertion covers the alarm interface, the first remote, every switch, every
                    // sensor and the gateway.
                    var devices = new Gateway.Device[] { state.AlarmData, state.PocketRemoteList[0] }.Concat(state.SmartSwitchList).Concat(state.SensorList);
                    Assert.All(devices.Append(new Gateway.SmartSwitch { RFID = state.RFID, RFChannel = state.RFChannel }),
                        d => Assert.Equal(("12345678", 9), (d.RFID, d.RFChannel)));
                }

                AndroidHost.Wait(1000);
                AndroidHost.Pref("change_rid", null);
                // The RID dialog opens at 1, and the generate button must change it before 321 is
                // typed.
                app.WaitScreen("et_dialog_rid_value EditText \"1\"");
                AndroidHost.Click("b_generate_rid");
                Assert.DoesNotContain("et_dialog_rid_value EditText \"1\"", AndroidHost.Screen());
                AndroidHost.Text("et_dialog_rid_value", "321");
                AndroidHost.Button("OK");
                app.WaitScreen("SUCCESS");
                lock (app.Gateway.Sync)
                    Assert.Equal(321, app.Gateway.State.RID);
            }
        }

        [Fact]
        public void UpdateChecksListsAndUpdatesTheGatewayFirmwareThenReconnects()
        {
            using (var site = new DownloadSite { Log = null })
            using (var app = new AppSession())
            {
                site.Start();
                app.LogIn();
                AndroidHost.Menu("home");
                AndroidHost.Wait(500);
                AndroidHost.Item("DrawerListView", 1);
                app.WaitScreen("pref update_firmware");
                // Opened while no bootloader version is known, the screen takes its row away and puts it back when the
                // gateway's reply brings the version.
                AndroidHost.Wait(500);
                // The bootloader version is cleared on the UI thread through Invoke, so the screen
                // opens without it.
                AndroidHost.Invoke(() => FenbeTra.CalvonexGlobalComponents.GatewayInfoHandler.EIDevBootloaderVersion = null);
                AndroidHost.Pref("update_firmware", null);
                app.WaitActivity<SUpdateFirmwarePreferenceActivity>();
                app.WaitScreen("Firmware version: 2.10");
                app.WaitScreen("Firmware version: 1.20");
                // Removing and restoring the row must log no errors.
                Assert.Empty(AndroidHost.Errors);
                AndroidHost.Pref("check_update_software_gateway", null);
                // The software check finds nothing newer, while the gateway firmware check that
                // follows finds an update.
                app.WaitScreen("UP TO DATE");
                AndroidHost.Button("OK");
                AndroidHost.Pref("all_firmware_versions", null);
                app.WaitScreen("Version 2.1: Schedule time sync");
                AndroidHost.Button("CANCEL");
                AndroidHost.Pref("check_update_firmware_gateway", null);
                app.WaitScreen("NEW UPDATE AVAILABLE");
                AndroidHost.Button("UPDATE");
                app.WaitScreen("Gateway Firmware has been updated successfully!");
                lock (app.Gateway.Sync)
                    Assert.Equal(2.2m, app.Gateway.State.SystemInfo.EIDevVersion);
                AndroidHost.Button("OK");
                app.WaitScreen("Restarting Connection. Please wait");
                // The reconnect gets a longer 25-second wait, and the version shown afterwards
                // must be 2.20.
                app.WaitScreen("Firmware version: 2.20", 25000);
                Assert.True(FenbeTra.CalvonexGlobalComponents.Client.IsConnected());
            }
        }

        [Fact]
        public void WebAndDisplaySettingsOpenTheirScreens()
        {
            using (var app = new AppSession())
            {
                OpenSettings(app, "web_settings");
                app.WaitActivity<SWebPreferenceActivity>();
                AndroidHost.Back();
                app.WaitActivity<SHomeActivity>();
                // Waiting after returning home lets the Settings page settle before the next entry
                // is tapped.
                AndroidHost.Wait(1000);
                AndroidHost.Pref("display_settings", null);
                app.WaitActivity<SDisplayPreferenceActivity>();
            }
        }

        [Fact]
        public void DemoLoginConnectsWithTheDemoSettings()
        {
            var relayLog = new System.IO.StringWriter();
            using (var app = new AppSession(null))
            using (var relay = new Relay.RelayServer(app.Gateway.State.SerialNo + "=127.0.0.1:" + app.Gateway.Port) { Log = relayLog })
            {
                relay.Start();
                try
                {
                    AndroidHost.Click("startLoginButton");
                    app.WaitActivity<SLoginActivity>();
                    AndroidHost.Click("BDLogInActivity_SettingsButton");
                    app.WaitScreen("Demo Settings");
                    foreach (var (id, value) in new[] { ("Host", "127.0.0.1"), ("Port", "8001"), ("User", AppSession.User), ("Password", AppSession.Password) })
                        AndroidHost.Text("DemoSettings" + id + "EditText", value);
                    AndroidHost.Button("SAVE");
                    AndroidHost.Click("BDLogInActivity_LogInButton");
                    app.WaitActivity<SHomeActivity>(15000);
                    app.WaitScreen("Ceiling");
                    // A demo login is shown as a SERVER connection.
                    Assert.Contains("ConnectionTypeText TextView \"SERVER\"", AndroidHost.Screen());
                    lock (relayLog)
                        Assert.Contains("\"UserName\":\"admin\",\"Password\":\"admin123\",\"SerialNo\":\"UNKNOWN\"", relayLog.ToString());
                    // The "<<" entry shows the gateway received a Login for the demo user.
                    Assert.Contains("<< {\"Command\":\"Login\",\"UserName\":\"admin\"", app.GatewayLog);
                }
                finally
                {
                    // The shared client keeps this flag, so it is cleared even when an assert
                    // fails. Otherwise later tests would start in demo mode.
                    FenbeTra.CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
                }
            }
        }
    }
}
