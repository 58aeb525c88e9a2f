using System;
using System.Collections.Generic;
using System.IO;
using FenbeTra;
using Xunit;

namespace BraleFen.Tests
{
    /// <summary>
    /// The saved profile list goes through FileWriter's AES encryption.
    /// </summary>
    public class FileWriterTests
    {
        [Fact]
        public void EncryptedProfileListRoundTrips()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            FileWriter.filepath = path;
            try
            {
                var profiles = new List<CalvonexProfileClient>
                {
                    new CalvonexProfileClient { IPAddress = "127.0.0.1", Port = 8000, SerialNo = "E5000123", UserName = "owner", Password = "secret", SSID = "home" }
                };

                FileWriter.SaveFile(profiles);
                string onDisk = File.ReadAllText(path);
                var loaded = FileWriter.LoadFile<List<CalvonexProfileClient>>();

                Assert.DoesNotContain("secret", onDisk);
                Assert.DoesNotContain("E5000123", onDisk);
                Assert.Single(loaded);
                Assert.Equal("127.0.0.1", loaded[0].IPAddress);
                Assert.Equal(8000, loaded[0].Port);
                Assert.Equal("E5000123", loaded[0].SerialNo);
                Assert.Equal("owner", loaded[0].UserName);
                Assert.Equal("secret", loaded[0].Password);
                Assert.Equal("home", loaded[0].SSID);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
