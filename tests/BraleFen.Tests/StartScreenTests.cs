/*
 * Starts a fresh Android host for each test with its own temporary data directory, then stops it
 * and deletes the directory in Dispose. xUnit builds a new instance per test, so no state carries
 * over between tests. The test checks the version text and that each start button opens its
 * activity, with Back returning to the start screen. It then turns the network off and expects the
 * notice, with no errors recorded by the host.
 */
using System;
using System.IO;
using Android.Host;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The start screen on the Android stand-in: the version, its two buttons, the notice without a network.
    /// </summary>
    public class StartScreenTests : IDisposable
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes, which keeps every run's directory
        /// distinct.
        /// </summary>
        readonly string dataDir = Path.Combine(Path.GetTempPath(), "bralefen-" + Guid.NewGuid().ToString("N"));

        public StartScreenTests()
        {
            AndroidHost.Start(typeof(SApplication).Assembly, dataDir);
        }

        public void Dispose()
        {
            AndroidHost.Stop();
            // Only an IOException during cleanup is ignored; any other exception still fails the
            // test.
            try { Directory.Delete(dataDir, true); } catch (IOException) { }
        }

        [Fact]
        public void StartScreenOpensLoginAndSearchAndWarnsWithoutNetwork()
        {
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SStartActivity));
            string screen = AndroidHost.Screen();
            Assert.Contains("activity_start_versionNumber TextView \"V 1.0\"", screen);
            // The network is on at startup, so the notice must not show yet.
            Assert.DoesNotContain("Please connect Wifi", screen);

            AndroidHost.Click("startLoginButton");
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SLoginActivity));
            AndroidHost.Back();
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SStartActivity));

            AndroidHost.Click("startSearchGatewayButton");
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SBroadcastActivity));
            AndroidHost.Back();
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.TopActivity is SStartActivity));

            AndroidHost.SetNetwork(HostNetwork.Off);
            Assert.True(AndroidHost.WaitFor(() => AndroidHost.Screen().Contains("Please connect Wifi or turn on Data connection.")));
            Assert.Empty(AndroidHost.Errors);
        }
    }
}
