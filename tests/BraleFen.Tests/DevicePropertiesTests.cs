using System;
using Android.Host;
using Android.Widget;
using Gateway;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>Device properties and the command builder, each opened from a device page's overflow menu.</summary>
    public class DevicePropertiesTests
    {
        /// <summary>
        /// Runs the reader while holding the gateway's Sync lock, so the read does not interleave
        /// with other code that holds the same lock while changing the state.
        /// </summary>
        static T Stored<T>(AppSession app, Func<GatewayState, T> read)
        {
            lock (app.Gateway.Sync)
                return read(app.Gateway.State);
        }

        /// <summary>
        /// Polls the condition through Stored for up to 10 s. On timeout the assertion message is
        /// the current screen dump, which shows where the app stopped.
        /// </summary>
        static void WaitStored(AppSession app, Func<GatewayState, bool> condition)
        {
            Assert.True(AndroidHost.WaitFor(() => Stored(app, condition), 10000), AndroidHost.Screen());
        }

        /// <summary>Swipes the home pager to a page and refreshes the devices, then opens the overflow menu item.</summary>
        static void OpenFromOverflow(AppSession app, int page, string overflowButton, string label, string item)
        {
            // Swipes by the difference between the target page and the pager's current item, read
            // through Invoke. For example, from item 0 to page 2 swipes by 2, and from page 5 to
            // page 3 by -2.
            AndroidHost.Swipe("pager", page - AndroidHost.Invoke(() => ((Android.Support.V4.View.ViewPager)AndroidHost.FindView("pager")).CurrentItem));
            // Refreshing and then waiting for the label makes sure the device's row is listed
            // before its overflow button is clicked.
            AndroidHost.Menu("Refresh Device List");
            app.WaitScreen(label);
            AndroidHost.Click(overflowButton);
            AndroidHost.Menu(item);
            // Lets the screen's first request (with its progress dialog) finish.
            AndroidHost.Wait(1500);
        }

        [Fact]
        public void SensorPropertiesAreStoredOnTheGateway()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                OpenFromOverflow(app, 2, "MoreOverflowButton#1", "Hall Motion", "Properties");
                // Stored 25000 is shown as 100 ms; a picked 40 ms goes back on the stored scale.
                app.WaitScreen("Open Valid Duration\" -  100 miliseconds");
                AndroidHost.Pref("sensor_open_valid_duration", null);
                AndroidHost.Text("numberPicker", "40");
                AndroidHost.Button("OK");
                // With 25000 shown as 100 ms, each millisecond is 250 stored units, so the picked
                // 40 ms is stored as 40 × 250 = 10000.
                WaitStored(app, s => (int)s.SensorList.Find(x => x.SerialNo == "83A00002").Extra["SensorOpenValidDuration"] == 10000);
                // Each successful update shows a confirmation dialog, which must be cancelled
                // before the next preference can be used.
                app.WaitScreen("UPDATE WIRELESS MOTION SENSOR");
                AndroidHost.Button("Cancel");

                AndroidHost.Pref("sensor_timer_settings", "Timer-based");
                // Choosing "Timer-based" is expected to set TimerMode of the sensor's first
                // timer-light entry to 3.
                WaitStored(app, s => (int?)s.SensorList.Find(x => x.SerialNo == "83A00002").TimerLightProps[0]["TimerMode"] == 3);
                app.WaitScreen("UPDATE WIRELESS MOTION SENSOR");
                AndroidHost.Button("Cancel");

                AndroidHost.Pref("sensor_ambient_normal_timers", null);
                // The timer list screen is ready once its first timer's sublabel appears.
                app.WaitScreen("dSensorTimer1Sublabel");
                AndroidHost.Click("sSensorTimer1");
                app.WaitScreen("Set Sensor Timer");
                AndroidHost.Click("SSensorTimerSettingDialog_EnableCheckedTextView");
                AndroidHost.Button("OK");
                AndroidHost.Button("OK");
                WaitStored(app, s => (bool?)s.SensorList.Find(x => x.SerialNo == "83A00002").TimerLightProps[0]["Timer1Enable"] == true);
                app.WaitScreen("Wireless Sensor Timer has successfully updated.");
            }
        }

        [Fact]
        public void AlarmInterfaceDurationAndSensorZoneAreStored()
        {
            using (var app = new AppSession())
            {
                // The page shows a siren before an alarm interface.
                lock (app.Gateway.Sync) app.Gateway.State.SensorList.RemoveAll(s => s.Model == 130);
                app.LogIn();
                OpenFromOverflow(app, 5, "button_more", "Wireless Alarm Interface", "Properties");
                app.WaitScreen("properties has been retrieved");
                AndroidHost.Button("OK");
                AndroidHost.Pref("interface_open_valid_duration", null);
                AndroidHost.Text("numberPicker", "2");
                AndroidHost.Button("OK");
                // The picked 2 is expected on the gateway as 48, written here as 6 * 8.
                WaitStored(app, s => s.AlarmData.SensorOpenValidDuration == 6 * 8);
                app.WaitScreen("Wireless Alarm successfully updated.");
                AndroidHost.Button("OK");

                AndroidHost.Pref("interface_sensorlist", null);
                AndroidHost.Click("ZoneButton#1");
                // The zone picker has no id: it is reached through its dialog.
                AndroidHost.Invoke(() => ((SPickerDialog)AndroidHost.TopActivity.FragmentManager.FindFragmentByTag(string.Empty)).numberPicker.Pick(8));
                AndroidHost.Button("OK");
                // The zone picked through the dialog, 8, becomes the sensor's Area on the gateway.
                WaitStored(app, s => s.SensorList.Find(x => x.SerialNo == "83A00002").Area == 8);
            }
        }

        [Fact]
        public void PocketRemoteNameAndPinAreStoredAndABadPinIsRefused()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                OpenFromOverflow(app, 3, "FragSubPocketRemoteOverflowButton", "\"Remote\"", "Properties");
                // Waiting for this key confirms that the pocket remote's preference screen has
                // loaded before its name is edited.
                app.WaitScreen("pocket_remote_enable_pin");
                AndroidHost.Pref("pocket_remote_name", "Kitchen Remote");
                WaitStored(app, s => s.PocketRemoteList[0].Name == "Kitchen Remote");
                app.WaitScreen("UPDATE POCKET REMOTE");
                AndroidHost.Button("Cancel");

                AndroidHost.Pref("pocket_remote_pin_number", "1999");
                // The PIN "1999" is refused in the app with an error dialog, and
                // PocketRemoteList[0].Password is only expected to change with the later "2345".
                app.WaitScreen("Unknown character in the PIN number");
                AndroidHost.Button("OK");
                AndroidHost.Wait(1000); // past the preference's double-tap guard
                AndroidHost.Pref("pocket_remote_pin_number", "2345");
                WaitStored(app, s => s.PocketRemoteList[0].Password == "2345");
            }
        }

        [Fact]
        public void CommandBuilderStoresTheEditedScriptAndShowsItWhenReopened()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                OpenFromOverflow(app, 3, "FragSubPocketRemoteOverflowButton", "\"Remote\"", "Commands");
                app.WaitScreen("Toggle Ceiling");
                // Wall (the second switch of 04A00001): no change -> ON.
                AndroidHost.Click("IconView#1");
                AndroidHost.Menu("Apply");
                app.WaitScreen("Pocket Remote has been programmed successfully!");
                // The remote's first script, at PRStates[0][0], must toggle switch 1 of 04A00001
                // and set a level for switch 2, which is Wall.
                string script = Stored(app, s => s.PocketRemoteList[0].PRStates[0][0]);
                Assert.Contains("toggleoneswitch 04A00001 1", script);
                Assert.Contains("setallfirelevel 04A00001 2 -1 100", script);
                // The other states are sent back as they were.
                Assert.Equal("setallfirelevel 04A00001 2 0 0", Stored(app, s => s.PocketRemoteList[0].PRStates[0][1]));

                AndroidHost.Button("OK");
                AndroidHost.Back();
                OpenFromOverflow(app, 3, "FragSubPocketRemoteOverflowButton", "\"Remote\"", "Commands");
                app.WaitScreen("Turn on Wall");
                // Reopening the builder reads the stored script back, so Wall's sublabel shows the
                // ON that was applied.
                Assert.Equal("ON", AndroidHost.Invoke(() => ((TextView)AndroidHost.FindView("SublabelView#1")).Text));

                // Ceiling: no change -> ON replaces the loaded toggle of it, so button 1 leaves it on.
                AndroidHost.Click("IconView#0");
                AndroidHost.Menu("Apply");
                app.WaitScreen("Pocket Remote has been programmed successfully!");
                // After the ceiling's no change -> ON is applied, the first script no longer holds
                // any toggle.
                Assert.DoesNotContain("toggleoneswitch", Stored(app, s => s.PocketRemoteList[0].PRStates[0][0]));
                // Pressing button 1 of the remote makes the gateway run the stored script, so
                // switch 0 of 04A00001 ends at fire level 100.
                app.Gateway.PressRemote("D0A00001", 1, false);
                Assert.Equal(100, Stored(app, s => s.SmartSwitchList.Find(x => x.SerialNo == "04A00001").SwitchList[0].FireLevel));
            }
        }

        [Fact]
        public void AlarmInterfaceBuilderStoresADimmerLevelAndADelay()
        {
            using (var app = new AppSession())
            {
                // The page shows a siren before an alarm interface.
                lock (app.Gateway.Sync) app.Gateway.State.SensorList.RemoveAll(s => s.Model == 130);
                app.LogIn();
                OpenFromOverflow(app, 5, "button_more", "Wireless Alarm Interface", "Commands");
                app.WaitScreen("Bedside");
                AndroidHost.Click("DimmerButton");
                // The seek bar is set to 59, and the dimmer's command in the stored script is
                // expected to carry level 60.
                AndroidHost.Text("DimmerDialogSeekBar", "59");
                AndroidHost.Button("Close");
                // A delay of 0 h 0 min is refused and its row keeps no delay.
                AndroidHost.Click("DelayButton#0");
                AndroidHost.Click("RadioDelaySet");
                AndroidHost.Text("ScriptDelayInHour", "0");
                AndroidHost.Text("ScriptDelayInMinute", "0");
                AndroidHost.Button("OK");
                // The refusal comes back as a dialog, and its OK and then Close return to the
                // builder with row 0 undelayed.
                app.WaitScreen("Please select the hours or minutes");
                AndroidHost.Button("OK");
                AndroidHost.Button("Close");
                // Wall: OFF after 1 h 30 min (the picker suggests OFF for a switch the script turns on).
                AndroidHost.Click("DelayButton#1");
                AndroidHost.Click("RadioDelaySet");
                AndroidHost.Text("ScriptDelayInHour", "1");
                AndroidHost.Text("ScriptDelayInMinute", "30");
                AndroidHost.Button("OK");
                app.WaitScreen("ON, delay OFF in 1h 30m");
                AndroidHost.Menu("Apply");
                app.WaitScreen("Wireless Alarm has been programmed successfully!");
                // The delay of 1 h 30 min is stored as 90 minutes in setswitchdelaytimer, after
                // Wall's fire level. The second state is expected to be empty.
                Assert.Equal(new[] { "setallfirelevel 04A00001 2 100 100\nsetswitchdelaytimer 04A00001 2 0 90\nsetallfirelevel 0AA00002 1 60", "" },
                    Stored(app, s => s.AlarmData.States.ToArray()));
            }
        }

        [Fact]
        public void CommandBuilderShowsTheGatewaysRefusalAndRetries()
        {
            using (var app = new AppSession())
            {
                app.LogIn();
                OpenFromOverflow(app, 5, "button_more", "WS-000003", "Commands");
                app.WaitScreen("Ceiling");
                // From here the gateway refuses SetSensorCommands, so Apply shows the refusal and
                // the third sensor's first state stays empty.
                app.Gateway.Fail("SetSensorCommands");
                AndroidHost.Click("IconView");
                AndroidHost.Menu("Apply");
                app.WaitScreen("The device refused SetSensorCommands");
                Assert.Equal("", Stored(app, s => s.SensorList[2].States[0]));
                // Passing false lifts the refusal, so Retry resends the same script and the
                // gateway now stores it.
                app.Gateway.Fail("SetSensorCommands", false);
                AndroidHost.Button("Retry");
                WaitStored(app, s => s.SensorList[2].States[0] == "setallfirelevel 04A00001 2 100 -1");
                app.WaitScreen("Sensor has been programmed successfully!");

                // A refused setup-mode request is an error too, not "press the button".
                app.Gateway.Fail("EnterSetupMode");
                // The setup-mode request is sent directly through the library's client by Invoke,
                // so the refusal is tested without any screen flow.
                AndroidHost.Invoke(() => FenbeTra.CalvonexGlobalComponents.Client.SendCommand(FenbeTra.CalvonexCommands.EnterSetupModeCommand(), false));
                Assert.DoesNotContain("Please press the button", app.WaitScreen("The device refused EnterSetupMode"));
            }
        }
    }
}
