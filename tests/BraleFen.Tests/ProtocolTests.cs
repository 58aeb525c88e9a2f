/*
 * Feeds hand-written JSON replies into CalvonexCommands.Parse with the shared global client, then
 * checks which EventManager events fired and what their arguments carry. Each test subscribes
 * plain lambdas first. The asserts come straight after the Reply calls, so they rely on every
 * handler having run by the time Parse returns. Most subscriptions are never removed, so they stay
 * on the shared client. Two further tests restart the client's broadcast search from its own
 * finish event, and round-trip a script through CalvonexScriptParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenbeTra;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// Gateway replies through CalvonexCommands.Parse into the app's client, the search thread, and scripts through the parser.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Each read goes to the global client, so every test drives the same instance and its
        /// event list.
        /// </summary>
        private static CalvonexNetworkHandler2 Client { get { return CalvonexGlobalComponents.Client; } }

        private static void Reply(string json)
        {
            // The text becomes a JObject and is dispatched with the client, whose EventManager
            // raises the resulting events.
            CalvonexCommands.Parse(Client, JObject.Parse(json));
        }

        [Fact]
        public void SetupAndDetectReplies()
        {
            var replies = new List<BBReplyHandlerArgs>();
            List<CalvonexDeviceInfo> detected = null;
            bool gatewayButton = false;
            // Only EnterSetupMode and AddDevice land here, at indexes 0 and 1, so neither
            // DeviceDetect reply may raise BBReply.
            Client.EventManager.BBReply += (s, a) => replies.Add(a);
            Client.EventManager.DeviceDetected += (s, a) => detected = a.DeviceInfo;
            Client.EventManager.EIDevDetected += (s, a) => gatewayButton = true;

            Reply("{\"Command\":\"EnterSetupMode\",\"Reply\":true,\"Status\":true,\"Message\":\"\",\"InSetupMode\":true}");
            // This detect, serial E5000001 with model 229, is what sets gatewayButton through
            // EIDevDetected.
            Reply("{\"Command\":\"DeviceDetect\",\"SerialNo\":\"E5000001\",\"ModelNo\":229}");
            Reply("{\"Command\":\"DeviceDetect\",\"SerialNo\":\"DT-NEW-1\",\"ModelNo\":101,\"RFID\":\"1.2.3.4\",\"RFChannel\":2}");
            // A false Status with a message is passed through as a reply, not as an error.
            Reply("{\"Command\":\"AddDevice\",\"Reply\":true,\"Status\":false,\"Message\":\"Full\"}");

            Assert.True(replies[0].InSetupMode);
            Assert.True(gatewayButton);
            Assert.Contains(detected, d => d.SerialNo == "DT-NEW-1" && d.RFChannel == 2);
            Assert.Equal("AddDevice", replies[1].Command);
            Assert.False(replies[1].Status);
            Assert.Equal("Full", replies[1].Message);
        }

        [Fact]
        public void RadioRidTimeAndSettingsReplies()
        {
            ReceivedRFCommHandlerArgs rf = null;
            int rid = 0;
            ScheduleDeviceRTCSyncArgs schedule = null;
            int alarmLight = 0;
            string remote = null;
            Client.EventManager.ReceivedRFComm += (s, a) => rf = a;
            Client.EventManager.ReceivedRID += (s, a) => rid = a.RID;
            Client.EventManager.ScheduleDeviceRTCSync += (s, a) => schedule = a;
            Client.EventManager.SystemSettingsReceived += (s, a) => alarmLight = a.SystemSettings.AlarmLightDuration;
            Client.EventManager.PocketRemoteRHCReply += (s, a) => remote = a.Success;

            Reply("{\"Command\":\"GetRFComm\",\"RFID\":\"0A1B2C3D\",\"RFChannel\":3}");
            Reply("{\"Command\":\"GetRID\",\"RID\":17}");
            Reply("{\"Command\":\"GetScheduleDeviceRTCSync\",\"SyncAtStartup\":true,\"ScheduleType\":3,\"Time\":\"07:30\"}");
            Reply("{\"Command\":\"GetSystemSetting\",\"AlarmLightDuration\":30}");
            Reply("{\"Command\":\"PocketRemoteRHC\",\"Reply\":true,\"Status\":true,\"Success\":\"PR1\",\"Message\":\"\"}");

            // "0A1B2C3D" is read as four hex byte pairs: 0x0A=10, 0x1B=27, 0x2C=44, 0x3D=61.
            Assert.Equal(new[] { 10, 27, 44, 61 }, rf.RFID);
            Assert.Equal(3, rf.RFChannel);
            Assert.Equal(17, rid);
            Assert.True(schedule.SyncAtStartup);
            Assert.Equal(3, schedule.ScheduleType);
            Assert.Equal(30, alarmLight);
            Assert.Equal("PR1", remote);
        }

        [Fact]
        public void CommandModeReplies()
        {
            var received = new List<CalvonexProgrammingModeHandler>();
            Client.EventManager.CommandModeReceived += (s, a) => received.Add(a.ProgrammingModeHandler);

            // Empty entries keep their slot, so the first state stays at index 0.
            Reply("{\"Command\":\"GetSensorCommands\",\"SerialNo\":\"WS1\",\"States\":[\"beep SW1\",\"\"]}");
            Reply("{\"Command\":\"GetPocketRemoteCommands\",\"SerialNo\":\"PR1\",\"PRStates\":[[\"a\",\"b\"],[\"\",\"\"],[\"\",\"\"],[\"\",\"\"],[\"\",\"beep SW1\"]]}");

            // The command name picks the handler subclass: sensor commands give the _WS type and
            // pocket remote commands give the _PR type.
            Assert.IsType<CalvonexProgrammingModeHandler_WS>(received[0]);
            Assert.Equal("beep SW1", received[0].States[0]);
            // PRStates holds five pairs, and [4][1] is the second entry of the last pair.
            Assert.Equal("beep SW1", ((CalvonexProgrammingModeHandler_PR)received[1]).PRStates[4][1]);
        }

        [Fact]
        public void FirmwareReplies()
        {
            CalvonexGatewayFirmwareStatus status = null;
            string acked = null;
            Client.EventManager.FirmwareStatus += (s, a) => status = a.Status;
            Client.EventManager.BBReply += (s, a) => acked = a.Command;

            // Here Status is a string mapped onto EFirmwareUpdateStatus, unlike the boolean Status
            // of other replies.
            Reply("{\"Command\":\"FirmwareStatus\",\"SerialNo\":\"E5000001\",\"Reply\":true,\"Status\":\"Success\",\"Message\":\"done\"}");
            Reply("{\"Command\":\"UpdateGatewayFirmware\",\"Reply\":true,\"Status\":true}");

            Assert.Equal(EFirmwareUpdateStatus.Success, status.Status);
            Assert.Equal("UpdateGatewayFirmware", acked);
        }

        [Fact]
        public void ErrorReplyAndUnknownCommand()
        {
            BBReplyHandlerArgs error = null;
            string toast = null;
            Client.EventManager.BBReply += (s, a) => error = a;
            Client.EventManager.LogToast += (s, a) => toast = a.Message;

            // A lowercase "status" command carrying a Value becomes a failed BBReply whose Message
            // is that Value.
            Reply("{\"Command\":\"status\",\"Value\":\"Server side error occurred\"}");
            // An unrecognised command throws nothing and only raises a LogToast naming it.
            Reply("{\"Command\":\"NoSuchThing\"}");

            Assert.Equal("status", error.Command);
            Assert.False(error.Status);
            Assert.Equal("Server side error occurred", error.Message);
            Assert.Contains("-UNKNOWN COMMAND-", toast);
            Assert.Contains("NoSuchThing", toast);
        }

        [Fact]
        public void SearchStartedAsTheLastOneFinishesRuns()
        {
            int finishes = 0;
            var rerunFinished = new System.Threading.ManualResetEventSlim();
            EventHandler again = (s, a) =>
            {
                // Interlocked is used because the finish may be raised off the test thread. The
                // first finish restarts the search from inside its own handler, and only a second
                // finish would set the event.
                if (System.Threading.Interlocked.Increment(ref finishes) == 1)
                    Client.StartBroadCasting();
                else
                    rerunFinished.Set();
            };
            Client.EventManager.FinishBroadcasting += again;
            try
            {
                Client.StartBroadCasting();
                Assert.True(Android.Host.AndroidHost.WaitFor(() => finishes > 0, 20000));
                // The restarted search must neither finish within two seconds nor be dropped, and
                // IsBroadcasting confirms it is still running.
                Assert.False(rerunFinished.Wait(2000));
                Assert.True(Client.IsBroadcasting());
            }
            finally
            {
                // Unhooking and stopping in finally keeps the search from running on into other
                // tests on the shared client.
                Client.EventManager.FinishBroadcasting -= again;
                Client.StopBroadcasting();
            }
        }

        [Fact]
        public void ScriptRoundTrips()
        {
            string script = string.Join("\n",
                "toggleoneswitch SW1 2",
                "toggleallswitches SW1 3 1 2 255",
                "setallfirelevel SW1 2 100 0",
                "setallalarmtriggerfirelevel SW1 2 50 0 1",
                "sms \"Alarm\\r\\non\" \"Ann\" \"555\" ",
                "beep SW1",
                "setswitchdelaytimer SW1 1 2 90",
                "cancelswitchdelaytimer SW1 1");

            // The appended unknown keyword gives a ninth entry.
            List<CalvonexProgrammingMode> modes = CalvonexScriptParser.ParseScript(script + "\nnosuchword 1");

            Assert.IsType<CalvonexProgrammingMode_Set1Switch>(modes[0]);
            // The \r\n escapes inside the quoted argument become real carriage return and line
            // feed characters.
            Assert.Equal("Alarm\r\non", ((CalvonexProgrammingMode_SMS)modes[4]).Message);
            // An unknown word yields a null entry at its position instead of being skipped or
            // throwing.
            Assert.Null(modes[8]);
            // ToScript on the first eight entries must reproduce each line exactly, including the
            // trailing space after the sms arguments.
            Assert.Equal(script, string.Join("\n", modes.Take(8).Select(m => m.ToScript())));
        }
    }
}
