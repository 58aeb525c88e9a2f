using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Collector;
using Xamarin;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// Starts the stand-in collector and initializes Insights once: the library is static, so every test shares it.
    /// </summary>
    public class InsightsFixture : IDisposable
    {
        public readonly InsightsCollector Collector = new InsightsCollector(18091) { Log = null };

        /// <summary>New per run, so that hashes cached on disk by earlier runs don't hold back the identity.</summary>
        public readonly string Key = "test" + Guid.NewGuid().ToString("N");

        public InsightsFixture()
        {
            Collector.Start();
            Android.Host.AndroidHost.SetNetwork(Android.Host.HostNetwork.Wifi);
            Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", Collector.ApiHost);
            Insights.Initialize(Key, new Android.App.Application());
        }

        public void Dispose()
        {
            Collector.Dispose();
        }
    }

    /// <summary>
    /// The Insights jobs through Xamarin.Insights, checked by what the collector received (sends go out 5 s after queueing).
    /// </summary>
    public class InsightsTests : IClassFixture<InsightsFixture>
    {
        private const int Timeout = 20000;
        private readonly InsightsFixture fixture;

        public InsightsTests(InsightsFixture fixture)
        {
            this.fixture = fixture;
        }

        private CollectedItem WaitFor(string endpoint, Func<CollectedItem, bool> match)
        {
            return fixture.Collector.WaitFor(fixture.Key, i => i.Endpoint == endpoint && match(i), Timeout);
        }

        private static string Get(CollectedItem item, params string[] path)
        {
            var element = item.Json;
            foreach (var name in path)
                element = element.GetProperty(name);
            return element.ToString();
        }

        [Fact]
        public void InitializeAndIdentify()
        {
            string uid = "user-" + fixture.Key;
            Insights.Identify(uid, new Dictionary<string, string> { { Insights.Traits.Email, "ada@example.com" } });

            Assert.NotNull(WaitFor("track", i => Get(i, "trackIdentifier") == "X-App-State" && Get(i, "data", "status") == "Started"));
            var identity = WaitFor("identity", i => Get(i, "uid") == uid);
            Assert.NotNull(identity);
            Assert.Equal("ada@example.com", Get(identity, "traits", "email"));
        }

        [Fact]
        public void Track()
        {
            Insights.Track("Switched", new Dictionary<string, string> { { "device", "Lamp" }, { "state", "on" } });

            var item = WaitFor("track", i => Get(i, "trackIdentifier") == "Switched");
            Assert.NotNull(item);
            Assert.Equal("Lamp", Get(item, "data", "device"));
            Assert.Equal("on", Get(item, "data", "state"));
        }

        /// <summary>
        /// With HardwareInfo disabled, an event is sent whole, and the device info (which the collector asks for) without
        /// its manufacturer and model.
        /// </summary>
        [Fact]
        public void TrackWithHardwareInfoDisabled()
        {
            Insights.DisableCollectionTypes = Insights.CollectionTypes.HardwareInfo;
            fixture.Collector.RequestDeviceInfo = true;
            try
            {
                Insights.Track("Dimmed", "device", "Lamp");

                var item = WaitFor("track", i => Get(i, "trackIdentifier") == "Dimmed");
                Assert.NotNull(item);
                Assert.Equal("Lamp", Get(item, "data", "device"));
                Assert.True(item.Json.TryGetProperty("timestamp", out _));
                var device = WaitFor("device", i => !i.Payload.Contains("manufacturer"));
                Assert.NotNull(device);
                Assert.Equal("Android", Get(device, "info", "os"));
                Assert.False(device.Json.GetProperty("info").TryGetProperty("model", out _));
            }
            finally
            {
                fixture.Collector.RequestDeviceInfo = false;
                Insights.DisableCollectionTypes = Insights.CollectionTypes.None;
            }
        }

        [Fact]
        public void TrackTime()
        {
            using (Insights.TrackTime("Discovery", "gateways", "1"))
                Thread.Sleep(300);

            var item = WaitFor("track", i => Get(i, "trackIdentifier") == "Discovery");
            Assert.NotNull(item);
            Assert.Equal("1", Get(item, "data", "gateways"));
            Assert.True(int.Parse(Get(item, "data", "x-Xamarin-Duration")) >= 300);

            // Stopped inside its using block, the handle is sent once and its Dispose does not throw.
            using (var handle = Insights.TrackTime("Pairing"))
                handle.Stop();
            Assert.NotNull(WaitFor("track", i => Get(i, "trackIdentifier") == "Pairing"));
        }

        [Fact]
        public void ReportHandledException()
        {
            try
            {
                throw new FormatException("bad number");
            }
            catch (FormatException e)
            {
                Insights.Report(e, "screen", "login", ReportSeverity.Error);
            }

            var item = WaitFor("crash", i => Get(i, "message") == "bad number");
            Assert.NotNull(item);
            Assert.Equal("X-Handled-Exception", Get(item, "source"));
            Assert.Equal("Error", Get(item, "severity"));
            Assert.Equal("System.FormatException", Get(item, "exceptionType"));
            Assert.Equal("login", Get(item, "data", "screen"));
        }

        /// <summary>
        /// While transmission is off, Save puts the queued item in the journal file and nothing is sent; once on, it is.
        /// </summary>
        [Fact]
        public async Task SaveToDiskWhileTransmissionDisabled()
        {
            Insights.DisableDataTransmission = true;
            try
            {
                Insights.Track("Offline", "reason", "test");
                string saved = "";
                for (int n = 0; n < 20 && !saved.Contains("Offline"); n++)
                {
                    await Insights.Save();
                    saved = ReadJournals();
                }
                Assert.Contains("reason", saved);

                await Task.Delay(7000);
                Assert.DoesNotContain(fixture.Collector.Received(fixture.Key), i => i.Payload.Contains("Offline"));
            }
            finally
            {
                Insights.DisableDataTransmission = false;
            }
            Assert.NotNull(WaitFor("track", i => Get(i, "trackIdentifier") == "Offline" && Get(i, "data", "reason") == "test"));
        }

        private string ReadJournals()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string text = "";
                foreach (var name in store.GetFileNames("XamarinInsightsJournalv2-*-" + fixture.Key + "-*"))
                {
                    using (var file = store.OpenFile(name, FileMode.Open, FileAccess.Read))
                    using (var reader = new StreamReader(new GZipStream(file, CompressionMode.Decompress)))
                        text += reader.ReadToEnd();
                }
                return text;
            }
        }

        /// <summary>
        /// A crash on the UI thread, which the host passes to the runtime's hook as Android does; its report is in the
        /// saved journal when the handler returns, even when the journal is full and set aside as the crash comes in.
        /// </summary>
        [Fact]
        public void UnhandledException()
        {
            var crash = new InvalidOperationException("crash in test");
            Insights.DisableDataTransmission = true;
            try
            {
                // Past the size limit and a second old, the journal is set aside by the "Crashed" event's queueing.
                Insights.Track("Backlog", "log", new string('x', 300000));
                Thread.Sleep(1100);
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => throw crash);
                Android.Host.AndroidHost.WaitIdle();
                lock (Android.Host.AndroidHost.Errors)
                    Android.Host.AndroidHost.Errors.Remove(crash);
                Assert.Contains("crash in test", ReadJournals());
            }
            finally
            {
                Insights.DisableDataTransmission = false;
            }

            Assert.NotNull(WaitFor("track", i => Get(i, "trackIdentifier") == "X-App-State" && Get(i, "data", "status") == "Crashed"));
            var item = WaitFor("crash", i => Get(i, "message") == "crash in test");
            Assert.NotNull(item);
            Assert.Equal("X-Unhandled-Exception", Get(item, "source"));
        }
    }
}
