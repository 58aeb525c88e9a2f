using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using FenbeTra;
using Gateway;
using Relay;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The app's client away from the gateway's Wi-Fi: through the stand-in relay (TLS, 127.0.0.1:8001) to the stand-in
    /// gateway (127.0.0.1:8000).
    /// </summary>
    public class RelayTests : IDisposable
    {
        private const string GatewaySerial = "E5A00001";

        private static CalvonexNetworkHandler2 Client { get { return CalvonexGlobalComponents.Client; } }

        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly DisconnectedHandler disconnected;
        private readonly LoginSuccessfulHandler loginSuccessful;
        private readonly LoginFailedHandler loginFailed;
        private readonly GatewayRestartHandler gatewayRestart;
        private readonly DisplayDataHandler displayData;
        private readonly UpdateDataHandler updateData;
        private GatewayDevice gateway;
        private RelayServer relay;

        /// <summary>The relay host is read when the client is first made, so it is set before any test runs.</summary>
        [ModuleInitializer]
        internal static void SetRelayHost()
        {
            if (Environment.GetEnvironmentVariable("FENBETRA_GATEWAY_HOST") == null)
                Environment.SetEnvironmentVariable("FENBETRA_GATEWAY_HOST", "127.0.0.1");
        }

        public RelayTests()
        {
            Client.EventManager.Disconnected += disconnected = (s, a) => events.Add("Disconnected:" + a.Message);
            Client.EventManager.LoginSuccessful += loginSuccessful = (s, a) => events.Add("LoginSuccessful");
            Client.EventManager.LoginFailed += loginFailed = (s, a) => events.Add("LoginFailed:" + a.Message);
            Client.EventManager.GatewayRestart += gatewayRestart = (s, a) => events.Add("GatewayRestart");
            Client.EventManager.DisplayData += displayData = (s, a) => events.Add("DisplayData:" + a.Data.SmartSwitchList.Count);
            Client.EventManager.UpdateData += updateData = (s, a) => events.Add("UpdateData:" + a.SmartData.SmartSwitchList[0].SwitchList[0].FireLevel);
        }

        public void Dispose()
        {
            Client.StopConnect();
            Client.EventManager.Disconnected -= disconnected;
            Client.EventManager.LoginSuccessful -= loginSuccessful;
            Client.EventManager.LoginFailed -= loginFailed;
            Client.EventManager.GatewayRestart -= gatewayRestart;
            Client.EventManager.DisplayData -= displayData;
            Client.EventManager.UpdateData -= updateData;
            relay?.Dispose();
            gateway?.Dispose();
        }

        private void Start(string gatewayAddress = "127.0.0.1:8000")
        {
            gateway = new GatewayDevice(Path.Combine(AppContext.BaseDirectory, "gateway.json")) { Log = null };
            gateway.Start();
            relay = new RelayServer(GatewaySerial + "=" + gatewayAddress) { Log = null };
            relay.Start();
        }

        /// <summary>Logs in with a saved profile while the phone is on another Wi-Fi, or on mobile data.</summary>
        private static void Connect(string password, string serialNo = GatewaySerial, bool mobileData = false)
        {
            CalvonexGlobalComponents.UserDataHandler.CurrentProfile = new CalvonexProfileClient
            {
                SerialNo = serialNo, UserName = "admin", Password = password, SSID = "\"HomeGateway\"", IPAddress = "127.0.0.1", Port = 8000
            };
            Client.ActiveNetwork = mobileData ? ENetworkType.MobileData : ENetworkType.Wifi;
            Client.ActiveNetworkState = ENetworkState.Connected;
            Client.WifiNetworkSSID = mobileData ? null : "\"CoffeeShop\"";
            Client.StartConnect();
        }

        private void Expect(string expected)
        {
            string received;
            while (events.TryTake(out received, 20000))
            {
                if (received == expected)
                    return;
            }
            Assert.Fail("no " + expected);
        }

        [Fact]
        public void LoginAndSwitchThroughRelay()
        {
            Start();
            Connect("admin123");

            Expect("LoginSuccessful");
            Assert.Equal(EGatewayConnectionType.Server, Client.ConnectionType);
            Assert.True(Client.IsUsingCloudServer);
            Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
            Expect("DisplayData:2");
            Client.SendCommand(CalvonexCommands.SetFireLevelCommand("04A00001", 1, 60), true);
            Expect("UpdateData:60");
            lock (gateway.Sync)
                Assert.Equal(60, gateway.State.SmartSwitchList[0].SwitchList[0].FireLevel);

            relay.SendToClients("Restart", "Gateway restarting");
            Expect("GatewayRestart");
        }

        [Fact]
        public void WrongPasswordEndsInLoginFailed()
        {
            Start();
            Connect("wrong", mobileData: true);

            Expect("LoginFailed:Invalid user name or password");
        }

        [Fact]
        public void UnknownGatewayEndsInDisconnected()
        {
            Start();
            Connect("admin123", "E5FFFFFF");

            Expect("Disconnected:Disconnected from server");
        }

        [Fact]
        public void OfflineGatewayEndsInDisconnected()
        {
            Start("127.0.0.1:8009");
            Connect("admin123");

            Expect("Disconnected:Gateway E5A00001 is offline");
        }
    }
}
