using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using FenbeTra;
using Gateway;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The library finds, connects to and commands the stand-in gateway on loopback, as the app does.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        private const string User = "admin", Password = "admin123", Dimmer = "0AA00002";

        private static CalvonexNetworkHandler2 Client { get { return CalvonexGlobalComponents.Client; } }

        private readonly GatewayDevice device;

        /// <summary>The library reads its fixed addresses from these settings; set before it is first used.</summary>
        [ModuleInitializer]
        internal static void PointLibraryAtLoopback()
        {
            Environment.SetEnvironmentVariable("FENBETRA_BROADCAST_BASE", "127.0.0.1");
            Environment.SetEnvironmentVariable("FENBETRA_GATEWAY_HOST", "127.0.0.1");
        }

        public GatewayTests()
        {
            device = new GatewayDevice(Path.Combine(AppContext.BaseDirectory, "gateway.json")) { Log = null };
            device.Start();
        }

        public void Dispose()
        {
            Client.StopConnect();
            device.Stop();
        }

        /// <summary>Connects as the app does and sends Login on the gateway's seed; null on success, else the failure message.</summary>
        private string LogIn(string password)
        {
            string failure = null;
            var done = new ManualResetEventSlim();
            RetrievedGatewayInfoHandler info = (s, a) => Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, User, password), false);
            LoginSuccessfulHandler success = (s, a) => done.Set();
            LoginFailedHandler failed = (s, a) => { failure = a.Message; done.Set(); };
            Client.EventManager.RetrievedGatewayInfo += info;
            Client.EventManager.LoginSuccessful += success;
            Client.EventManager.LoginFailed += failed;
            try
            {
                CalvonexGlobalComponents.UserDataHandler.CurrentProfile = new CalvonexProfileClient
                {
                    IPAddress = "127.0.0.1", Port = device.Port, SerialNo = "E5A00001", SSID = "Home", UserName = User, Password = password
                };
                Client.ActiveNetwork = ENetworkType.Wifi;
                Client.ActiveNetworkState = ENetworkState.Connected;
                Client.WifiNetworkSSID = "Home";
                Client.StartConnect();
                Assert.True(done.Wait(10000), "no login reply");
            }
            finally
            {
                Client.EventManager.RetrievedGatewayInfo -= info;
                Client.EventManager.LoginSuccessful -= success;
                Client.EventManager.LoginFailed -= failed;
            }
            return failure;
        }

        private CalvonexSmartDataHandler GetDevices()
        {
            CalvonexSmartDataHandler data = null;
            var done = new ManualResetEventSlim();
            DisplayDataHandler shown = (s, a) => { data = a.Data; done.Set(); };
            Client.EventManager.DisplayData += shown;
            try
            {
                Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
                Assert.True(done.Wait(10000), "no device list");
            }
            finally
            {
                Client.EventManager.DisplayData -= shown;
            }
            return data;
        }

        [Fact]
        public void DiscoverFindsTheGateway()
        {
            var done = new ManualResetEventSlim();
            BroadcastReceivedReplyHandler found = (s, a) => done.Set();
            Client.EventManager.BroadcastReceivedReply += found;
            try
            {
                Client.StartBroadCasting();
                Assert.True(done.Wait(10000), "no discovery reply");
            }
            finally
            {
                Client.EventManager.BroadcastReceivedReply -= found;
                Client.StopBroadcasting();
            }

            var gateway = CalvonexGlobalComponents.BroadcastClientHandler.Single();
            Assert.Equal("Home Gateway", gateway.Name);
            Assert.Equal("E5A00001", gateway.SerialNo);
            Assert.Equal("CG-100001", gateway.UserSerialNo);
            Assert.Equal(8000, gateway.Port);
            Assert.True(IPAddress.IsLoopback(gateway.GatewayAddress));
        }

        [Fact]
        public void LogInSucceedsOnlyWithTheRightPassword()
        {
            Assert.Null(LogIn(Password));
            Assert.Equal(ELoginState.Success, Client.LoginStatus);
            Client.StopConnect();

            Assert.Equal("Invalid user name or password", LogIn("wrong"));
        }

        [Fact]
        public void DeviceListFillsSmartData()
        {
            Assert.Null(LogIn(Password));
            var data = GetDevices();

            Assert.Same(data, Client.SmartData);
            lock (device.Sync)
            {
                Assert.Equal(device.State.SmartSwitchList.Select(s => s.SerialNo), data.SmartSwitchList.Select(s => s.SerialNo));
                Assert.Equal(device.State.SensorList.Select(s => s.SerialNo), data.SensorList.Select(s => s.SerialNo));
                Assert.Equal(device.State.PocketRemoteList.Select(s => s.SerialNo), data.PocketRemoteList.Select(s => s.SerialNo));
                Assert.Equal(device.State.AlarmData.SerialNo, data.AlarmData.SerialNo);
            }
            Assert.Equal(40, CalvonexSmartSwitch.FindSmartSwitchBySerialNo(Dimmer).SwitchList[0].FireLevel);
        }

        [Fact]
        public void SetFireLevelChangesTheGatewayAndTheCache()
        {
            Assert.Null(LogIn(Password));
            GetDevices();
            var done = new ManualResetEventSlim();
            UpdateDataHandler updated = (s, a) => done.Set();
            Client.EventManager.UpdateData += updated;
            try
            {
                Client.SendCommand(CalvonexCommands.SetFireLevelCommand(Dimmer, 1, 75), true);
                Assert.True(done.Wait(10000), "no level update");
            }
            finally
            {
                Client.EventManager.UpdateData -= updated;
            }

            lock (device.Sync)
                Assert.Equal(75, device.State.SmartSwitchList.Single(s => s.SerialNo == Dimmer).SwitchList[0].FireLevel);
            Assert.Equal(75, CalvonexSmartSwitch.FindSmartSwitchBySerialNo(Dimmer).SwitchList[0].FireLevel);
        }

        [Fact]
        public void UnansweredCommandTimesOut()
        {
            Assert.Null(LogIn(Password));
            device.Ignore("GetSystemSetting");
            var done = new ManualResetEventSlim();
            DeviceTimedOutHandler timedOut = (s, a) => done.Set();
            Client.EventManager.DeviceTimedOut += timedOut;
            try
            {
                Client.SendCommand(CalvonexCommands.GetSystemSettingCommand(), true, 1000);
                Assert.True(done.Wait(10000), "no timeout");
            }
            finally
            {
                Client.EventManager.DeviceTimedOut -= timedOut;
            }
        }
    }
}
