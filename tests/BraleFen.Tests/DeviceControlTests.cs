/*
 * Drives the app through the Android host against the in-process gateway: each test logs in with a
 * fresh AppSession, swipes the home pager to one device page, taps or types into views, and then
 * checks both sides. The gateway side is read from its State under the gateway's Sync lock, and
 * the app side from the text dump of the screen, often with regexes. Every check polls with a
 * timeout because commands travel to the gateway and back asynchronously. Disposing the session at
 * the end of each using block lets the next session start again from gateway.json.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Host;
using Android.Widget;
using Gateway;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>Controlling the devices from the home screen's device pages against the stand-in gateway.</summary>
    public class DeviceControlTests
    {
        /// <summary>
        /// Serial numbers of smart switches in gateway.json: Living holds the Ceiling row's button
        /// 1, and Bedroom holds the dimmed button 1.
        /// </summary>
        const string Living = "04A00001", Bedroom = "0AA00002", Remote = "D0A00001";

        /// <summary>
        /// Reads under the gateway's Sync lock, the same lock the tests take when they change State
        /// directly.
        /// </summary>
        static T Stored<T>(AppSession app, Func<GatewayState, T> read)
        {
            lock (app.Gateway.Sync)
                return read(app.Gateway.State);
        }

        /// <summary>
        /// Polls for up to 10 s; if it fails, the assertion message is the current screen dump.
        /// </summary>
        static void WaitStored(AppSession app, Func<GatewayState, bool> condition)
        {
            Assert.True(AndroidHost.WaitFor(() => Stored(app, condition), 10000), AndroidHost.Screen());
        }

        /// <summary>
        /// Looks the switch up by serial number and then its button by number, so both must exist
        /// in the state.
        /// </summary>
        static SmartButton Button(GatewayState state, string serialNo, int switchNo)
        {
            return state.SmartSwitchList.Find(s => s.SerialNo == serialNo).SwitchList.Find(b => b.SwitchNo == switchNo);
        }

        /// <summary>
        /// Page indexes used below: 0 favourites and macros, 1 switches, 2 sensors, 3 pocket
        /// remote, 5 siren and alarm. Each swipe moves one page; for example, page 3 takes three
        /// swipes and then waits for "pager ViewPager page 3". The caller disposes the returned
        /// session.
        /// </summary>
        static AppSession LogInAt(int page)
        {
            var app = new AppSession();
            app.LogIn();
            for (var i = 0; i < page; i++)
                AndroidHost.Swipe("pager", 1);
            app.WaitScreen("pager ViewPager page " + page);
            return app;
        }

        /// <summary>The icon of the list row labelled so.</summary>
        static string RowIcon(string label)
        {
            // Takes the drawable name after '@' on the IconView line that sits just before the
            // label's TextView. For example, "IconView ImageView @sw_output_idle" followed by
            // LabelView TextView "Ceiling" gives "sw_output_idle". Returns an empty string when
            // the row is not on screen.
            return Regex.Match(AndroidHost.Screen(), "IconView \\w+ @(\\w+)\\s+LabelView TextView \"" + label + "\"").Groups[1].Value;
        }

        static void WaitRowIcon(string label, string icon)
        {
            Assert.True(AndroidHost.WaitFor(() => RowIcon(label) == icon, 10000), AndroidHost.Screen());
        }

        static void WaitNoProgress()
        {
            // A ProgressBar in the dump means the app is still waiting on a command, so this holds
            // until it has gone.
            Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("progress ProgressBar"), 10000), AndroidHost.Screen());
        }

        [Fact]
        public void SwitchGoesOnAndOffFromItsRow()
        {
            using (var app = LogInAt(1))
            {
                // Ceiling starts off in gateway.json, at level 0 with the idle icon.
                Assert.Equal("sw_output_idle", RowIcon("Ceiling"));
                AndroidHost.Click("IconView#0");
                // Tapping a row icon toggles the switch; on means level 100.
                WaitStored(app, s => Button(s, Living, 1).FireLevel == 100);
                WaitRowIcon("Ceiling", "sw_output_rec_idle");

                // Keeps the second tap more than a second after the first, the same spacing used
                // before every repeated tap in these tests.
                AndroidHost.Wait(1100);
                AndroidHost.Click("IconView#0");
                WaitStored(app, s => Button(s, Living, 1).FireLevel == 0);
                WaitRowIcon("Ceiling", "sw_output_idle");
            }
        }

        [Fact]
        public void DimmerDialogSetsTheLevel()
        {
            using (var app = LogInAt(1))
            {
                AndroidHost.Click("DimmerButton");
                // Level 40 starts the seek bar at 39, shown as 40.
                Assert.Contains("DimmerSeekbar SeekBar progress=39", app.WaitScreen("DimmerTextView TextView \"40\""));
                AndroidHost.Click("IncreaseDimmer");
                WaitStored(app, s => Button(s, Bedroom, 1).FireLevel == 41);
                app.WaitScreen("DimmerTextView TextView \"41\"");
                AndroidHost.Click("DecreaseDimmer");
                WaitStored(app, s => Button(s, Bedroom, 1).FireLevel == 40);
                app.WaitScreen("DimmerTextView TextView \"40\"");
                // Setting the seek bar to 74 stores level 75, because level is progress plus one.
                AndroidHost.Text("DimmerSeekbar", "74");
                WaitStored(app, s => Button(s, Bedroom, 1).FireLevel == 75);
                app.WaitScreen("DimmerSeekbar SeekBar progress=74");
                // After the dialog closes, the row's button shows the new level as a percentage.
                AndroidHost.Button("Close");
                app.WaitScreen("DimmerButton Button \"75%\"");
            }
        }

        [Fact]
        public void DelayTimerIsSetAndCancelled()
        {
            using (var app = LogInAt(1))
            {
                AndroidHost.Click("DelayButton#0");
                app.WaitScreen("Timer is not active");
                AndroidHost.Text("minute_numberpicker", "10");
                AndroidHost.Click("positiveButton");
                // TimerDelayAction 1 is an ON timer.
                WaitStored(app, s => Button(s, Living, 1).TimerDelay_Enabled && Button(s, Living, 1).TimerDelayAction == 1);
                Assert.Matches("Switch will turn ON in about (9|10) minutes\\.", app.WaitScreen("Switch will turn ON"));

                // An OFF timer reads action 0 back.
                AndroidHost.Wait(1100);
                // Picker value 1 selects OFF, which the gateway stores as action 0.
                AndroidHost.Text("action_numberpicker", "1");
                AndroidHost.Text("hour_numberpicker", "1");
                AndroidHost.Text("minute_numberpicker", "5");
                AndroidHost.Click("positiveButton");
                WaitStored(app, s => Button(s, Living, 1).TimerDelayAction == 0);
                Assert.Matches("Switch will turn OFF in about 1 hour and (4|5) minutes\\.", app.WaitScreen("Switch will turn OFF"));

                // This button cancels the timer, and the gateway then stores it as disabled.
                AndroidHost.Click("delayButton1");
                WaitStored(app, s => !Button(s, Living, 1).TimerDelay_Enabled);
                app.WaitScreen("Timer is not active");
            }
        }

        [Fact]
        public void TimerAndInfoDialogsShowTheGatewaysValues()
        {
            using (var app = LogInAt(1))
            {
                AndroidHost.Click("H24Button#0");
                // Formats the expected times with the current culture's short-time pattern, so the
                // text follows whatever culture the tests run under.
                string on = Convert.ToDateTime("18:30").ToString("t"), off = Convert.ToDateTime("23:00").ToString("t");
                var screen = app.WaitScreen("SmartSwitch Timer Control");
                Assert.Contains("s_24htimer_detail TextView \"ACTIVE:  | ON - " + on + ", Mon, Fri | OFF - " + off + ", Sat\"", screen);
                Assert.Contains("s_24htimer_detail2 TextView \"INACTIVE\"", screen);
                AndroidHost.Click("s_24htimer_layout");
                // The two-character sequence backslash-n stands for the line break inside the
                // dialog text as the dump writes it.
                app.WaitScreen("ON - " + on + ", Mon, Fri\\nOFF - " + off + ", Sat");
                // The first Close shuts the detail dialog, and the second shuts the timer dialog.
                AndroidHost.Button("Close");
                AndroidHost.Button("Close");

                AndroidHost.Click("MoreOverflowButton#0");
                screen = app.WaitScreen("Ceiling Details");
                Assert.Matches("LabelView TextView \"Timer24H_Enabled\"\\s+DateTimeLabelView TextView \"True\"", screen);
                Assert.Matches("LabelView TextView \"SmartSwitch Name\"\\s+DateTimeLabelView TextView \"Living Room\"", screen);
            }
        }

        [Fact]
        public void SensorPageShowsStatesAndTheNumberedLog()
        {
            using (var app = LogInAt(2))
            {
                Assert.Equal("sensor_state_ga_white", RowIcon("Front Door"));
                // The change is made on the gateway side; the row turns red once the app picks it
                // up.
                app.Gateway.SetSensor("81A00001", true);
                WaitRowIcon("Front Door", "sensor_state_ga_red");

                AndroidHost.Click("MoreOverflowButton#0");
                AndroidHost.Menu("Sensor Log");
                // Waiting for row number 3 ensures the log list has loaded to its third entry
                // before the rows are read.
                var screen = app.WaitScreen("LabelView TextView \"3\"");
                Assert.Contains("Log Details for Front Door (WS-000001)", screen);
                // Pairs each row number with its status text; \d matches only single-digit row
                // numbers.
                var statuses = Regex.Matches(screen, "LabelView TextView \"(\\d)\"\\s+DateTimeLabelView TextView \"[^\"]+\"\\s+StatusLabelView TextView \"(\\w+)\"")
                    .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value);
                Assert.Equal(new[] { "1 True", "2 False", "3 True" }, statuses);
            }
        }

        [Fact]
        public void PocketRemoteButtonsArePressedShortAndLong()
        {
            using (var app = LogInAt(3))
            {
                app.WaitScreen("Text1 TextView \"Remote\"");
                // Each press waits until the gateway has counted it and the progress dialog is
                // gone, so presses are recorded strictly in order. The lambda captures the loop
                // variable safely because it is evaluated within the same iteration.
                for (var button = 1; button <= 5; button++)
                {
                    AndroidHost.Click("FragSubPocketRemoteButton" + button);
                    WaitStored(app, s => s.PocketRemoteList[0].Presses.Count == button);
                    WaitNoProgress();
                }
                AndroidHost.Wait(1000);
                for (var button = 1; button <= 5; button++)
                {
                    AndroidHost.LongClick("FragSubPocketRemoteButton" + button);
                    // Long presses are counted after the five short ones, so button n brings the
                    // total to 5 + n.
                    WaitStored(app, s => s.PocketRemoteList[0].Presses.Count == 5 + button);
                    WaitNoProgress();
                }
                Assert.Equal(new[] { "1 short", "2 short", "3 short", "4 short", "5 short", "1 long", "2 long", "3 long", "4 long", "5 long" },
                    Stored(app, s => s.PocketRemoteList[0].Presses.ToArray()));

                // With no remote left on the gateway, the buttons and the overflow menu have nothing to act on.
                lock (app.Gateway.Sync)
                    app.Gateway.State.PocketRemoteList.Clear();
                // Clearing the list alone leaves the app showing the remote; the refresh makes the
                // app drop it from the page.
                AndroidHost.Menu("Refresh Device List");
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("Text1 TextView \"Remote\"")), AndroidHost.Screen());
                // With no remote loaded, these taps have nothing to act on, and the overflow menu
                // lacks the delete entry.
                AndroidHost.Click("FragSubPocketRemoteButton1");
                AndroidHost.Click("FragSubPocketRemoteOverflowButton");
                Assert.DoesNotContain("Delete Pocket Remote", AndroidHost.Screen());
            }
        }

        [Fact]
        public void MacrosSwitchEverySwitchAndShowTheirInfo()
        {
            using (var app = LogInAt(0))
            {
                // The dump puts "[1]" before the second row, so this checks that "Turn All Off" is
                // row 0 and "Macro 1" is row 1.
                Assert.Matches("LabelView TextView \"Turn All Off\"\\s+ActivateMacroButton Button \"Activate\"\\s+\\[1\\]\\s+LabelView TextView \"Macro 1\"",
                    app.WaitScreen("Turn All Off"));
                // Macro 1 sets every button of every switch to level 100.
                AndroidHost.Click("ActivateMacroButton#1");
                WaitStored(app, s => s.SmartSwitchList.SelectMany(x => x.SwitchList).All(b => b.FireLevel == 100));

                // Moves four pages on, from the home page to the macro list.
                AndroidHost.Swipe("pager", 4);
                app.WaitScreen("SceneMacroList");
                AndroidHost.Click("LabelView#0");
                var screen = app.WaitScreen("Macro Info");
                Assert.Equal(4, Regex.Matches(screen, "LabelView TextView \"Switch \\d\"").Count);
                AndroidHost.Button("Done");
                // Row 0, "Turn All Off", brings every button back to 0.
                AndroidHost.Click("ActivateMacroButton#0");
                WaitStored(app, s => s.SmartSwitchList.SelectMany(x => x.SwitchList).All(b => b.FireLevel == 0));
            }
        }

        [Fact]
        public void SirenAndAlarmPageShowsTheirStates()
        {
            using (var app = LogInAt(5))
            {
                AndroidHost.Menu("Refresh Device List");
                app.WaitScreen("label TextView \"Siren\"");
                app.WaitScreen("sublabel TextView \"Status: Active\"");
                // The model-130 sensor shown as "Siren" is triggered from the gateway side.
                app.Gateway.SetSensor("82A00003", true);
                app.WaitScreen("sublabel TextView \"Status: Triggered\"");
            }
            // A fresh session reloads gateway.json, so the siren sensor is back until it is
            // removed here before login; the page then lists the Wireless Alarm Interface, which
            // SetSiren drives.
            using (var app = new AppSession())
            {
                lock (app.Gateway.Sync)
                    app.Gateway.State.SensorList.RemoveAll(s => s.Model == 130);
                app.LogIn();
                AndroidHost.Swipe("pager", 5);
                // The menu takes one tap a second, across sessions too.
                AndroidHost.Wait(1100);
                AndroidHost.Menu("Refresh Device List");
                app.WaitScreen("label TextView \"Wireless Alarm Interface\"");
                app.WaitScreen("sublabel TextView \"Status: Active\"");
                app.Gateway.SetSiren(true);
                app.WaitScreen("sublabel TextView \"Status: Triggered\"");
            }
        }

        /// <summary>A command the gateway leaves unanswered times out: the row falls back to the saved list, shown offline.</summary>
        [Fact]
        public void TimedOutCommandShowsTheSwitchOffline()
        {
            using (var app = LogInAt(1))
            {
                // From here the gateway receives SetFireLevel but never replies.
                app.Gateway.Ignore("SetFireLevel");
                AndroidHost.Click("IconView#0");
                // Toast.Shown is locked while read because the app adds toasts from its own
                // thread; the 20 s limit leaves room for the command timeout.
                Assert.True(AndroidHost.WaitFor(() => { lock (Toast.Shown) return Toast.Shown.Any(t => t.Contains("Could not reach gateway")); }, 20000));
                WaitRowIcon("Ceiling", "sw_output_idle_error");
                WaitNoProgress();
                // The ignored command was never applied, so the level is still 0.
                Assert.Equal(0, Stored(app, s => Button(s, Living, 1).FireLevel));
            }
        }

        /// <summary>A level the gateway refuses ends the wait at once; the switches keep their state, and the next tap switches.</summary>
        [Fact]
        public void RefusedSwitchCommandKeepsTheSwitches()
        {
            using (var app = LogInAt(1))
            {
                // From here the gateway replies to SetFireLevel with Status false.
                app.Gateway.Fail("SetFireLevel");
                AndroidHost.Click("IconView#0");
                WaitLog(app, "\"Command\":\"SetFireLevel\",\"Reply\":true,\"Status\":false");
                // The 3 s limit is far shorter than the timeout path and checks that a refusal
                // ends the wait at once.
                Assert.True(AndroidHost.WaitFor(() => !AndroidHost.Screen().Contains("progress ProgressBar"), 3000), AndroidHost.Screen());
                Assert.Equal("sw_output_idle", RowIcon("Ceiling"));
                // Turns the refusal off again.
                app.Gateway.Fail("SetFireLevel", false);
                AndroidHost.Wait(1100);
                AndroidHost.Click("IconView#0");
                WaitStored(app, s => Button(s, Living, 1).FireLevel == 100);
                WaitRowIcon("Ceiling", "sw_output_rec_idle");
            }
        }

        /// <summary>The Favourites row keeps its first switch object; the next level follows the library's current one.</summary>
        [Fact]
        public void FavouriteSwitchGoesOnAndOff()
        {
            using (var app = LogInAt(0))
            {
                AndroidHost.Click("IconView#0");
                WaitStored(app, s => Button(s, Living, 1).FireLevel == 100);
                // The second tap waits until the first command has finished.
                WaitNoProgress();
                AndroidHost.Wait(1100);
                AndroidHost.Click("IconView#0");
                WaitStored(app, s => Button(s, Living, 1).FireLevel == 0);
            }
        }

        /// <summary>A press the gateway refuses (the remote is gone from it) closes the progress dialog without an error.</summary>
        [Fact]
        public void RefusedRemotePressChangesNothing()
        {
            using (var app = LogInAt(3))
            {
                app.WaitScreen("Text1 TextView \"Remote\"");
                // The remote is cleared without a refresh, so the app still shows it and sends a
                // press that the gateway refuses.
                lock (app.Gateway.Sync)
                    app.Gateway.State.PocketRemoteList.Clear();
                AndroidHost.Click("FragSubPocketRemoteButton1");
                Assert.Contains("\"Command\":\"PressPocketRemoteButton\",\"Reply\":true,\"Status\":false", WaitLog(app, "\"Status\":false"));
                WaitNoProgress();
                // The refused press raised no error on the host.
                Assert.Empty(AndroidHost.Errors);
            }
        }

        /// <summary>
        /// Polls the gateway's synchronized log for up to 10 s and returns all of it, so callers
        /// can check more of it than the awaited text.
        /// </summary>
        static string WaitLog(AppSession app, string text)
        {
            Assert.True(AndroidHost.WaitFor(() => app.GatewayLog.Contains(text), 10000), app.GatewayLog);
            return app.GatewayLog;
        }
    }
}
