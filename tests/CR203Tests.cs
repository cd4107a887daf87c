/*
 * Checks the CR203 logger class against logger images held in temporary files. Each test builds a
 * 256-byte configuration block, may append sample data, points the device list at the files, then
 * opens, reads or writes through CR203. Read attaches one image as device 0 and returns the logger
 * closed with its configuration cached, so tests that need the device again call Open(0)
 * themselves. Each Attach call replaces the device list, so only the latest images are visible.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace SolvoZo.SoundSign.Tests
{
    /// <summary>
    /// The library's functions run against the stand-in driver in stubs/, on logger images written to a
    /// temporary folder. The stand-in keeps one device table per process, so these tests stay in one
    /// class and never run in parallel.
    /// </summary>
    public class CR203Tests : IDisposable
    {
        /// <summary>
        /// setenv changes the C-level environment of the process, which native code reads;
        /// overwrite 1 replaces any earlier list.
        /// </summary>
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironment(string name, string value, int overwrite);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes with all its images.
        /// </summary>
        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("cr203-");

        public void Dispose()
        {
            folder.Delete(true);
        }

        /// <summary>
        /// A configuration block of a stopped logger with no delayed start
        /// </summary>
        private static byte[] Block()
        {
            // Offsets that the asserts bear out: name 2, start time 18 to 23, sample rate 28,
            // sample count 30, status 32, version 48, serial number 52, trigger level 58, location
            // 68.
            byte[] block = new byte[256];
            block[0] = 0x4D;
            Encoding.ASCII.GetBytes("Unit 7").CopyTo(block, 2);
            // Bytes 18 to 23 are hour, minute, second, day, month and year after 2000, so 12, 34,
            // 56, 30, 6, 25 reads as 2025-06-30 12:34:56.
            block[18] = 12; block[19] = 34; block[20] = 56;
            block[21] = 30; block[22] = 6; block[23] = 25;
            BitConverter.GetBytes((UInt16)1000).CopyTo(block, 28);
            Encoding.ASCII.GetBytes("1.02").CopyTo(block, 48);
            BitConverter.GetBytes(123456u).CopyTo(block, 52);
            BitConverter.GetBytes(65.5f).CopyTo(block, 58);
            Encoding.ASCII.GetBytes("Roof").CopyTo(block, 68);
            return block;
        }

        /// <summary>
        /// Writes images of the given loggers and attaches them, in that order
        /// </summary>
        private string[] Attach(params byte[][] images)
        {
            // The file name carries the index, so ListDevices reports logger0.img, logger1.img in
            // attach order.
            string[] paths = images.Select((image, i) => Path.Combine(folder.FullName, "logger" + i + ".img")).ToArray();
            for (int i = 0; i < images.Length; i++)
            {
                File.WriteAllBytes(paths[i], images[i]);
            }
            // The paths are joined with colons, and a path's position in this list is the index
            // that Open takes.
            SetNativeEnvironment("SIUSBXP_DEVICES", string.Join(":", paths), 1);
            return paths;
        }

        /// <summary>
        /// Attaches one logger and reads its configuration
        /// </summary>
        private CR203 Read(byte[] image)
        {
            Attach(image);
            CR203 logger = new CR203();
            logger.Open(0);
            try
            {
                logger.ReadConfiguration();
            }
            finally
            {
                // Close runs even when the read throws, so the failing read in ReadsConfiguration
                // leaves no device open.
                logger.Close();
            }
            return logger;
        }

        [Fact]
        public void GettersRefuseUnreadConfiguration()
        {
            CR203 logger = new CR203();
            Assert.Equal("NC", Assert.Throws<InvalidOperationException>(() => logger.Name).Message);
            Assert.Equal("NC", Assert.Throws<InvalidOperationException>(() => logger.State).Message);
        }

        [Fact]
        public void ListsAttachedLoggers()
        {
            Attach(Block(), Block());
            Assert.Equal(new[] { "logger0.img", "logger1.img" }, SiUSBXp.ListDevices());
        }

        [Fact]
        public void OpensAndClosesLogger()
        {
            Attach(Block());
            CR203 logger = new CR203();
            logger.Open(0);
            logger.Close();
            // Only one image is attached, so index 1 is refused.
            IOException error = Assert.Throws<IOException>(() => logger.Open(1));
            Assert.Equal("Failed To Open: SI_DEVICE_NOT_FOUND", error.Message);
        }

        [Fact]
        public void ReadsConfiguration()
        {
            // Six trailing bytes hold the three two-byte samples that the count at offset 30
            // announces.
            byte[] image = Block().Concat(new byte[6]).ToArray();
            BitConverter.GetBytes((UInt16)3).CopyTo(image, 30);
            // Status 0x07 reads as low battery, running and unread data.
            image[32] = 0x07;
            string notes = new string('n', 110) + "end";
            // Notes go 100 characters at 114 and the rest at 216: here 110 n plus "end" splits
            // into 100 and 13.
            Encoding.ASCII.GetBytes(notes.Substring(0, 100)).CopyTo(image, 114);
            Encoding.ASCII.GetBytes(notes.Substring(100)).CopyTo(image, 216);

            CR203 logger = Read(image);
            Assert.Equal("Unit 7", logger.Name);
            Assert.Equal(123456, logger.SerialNumber);
            Assert.Equal("1.02", logger.Version);
            Assert.Equal(new DateTime(2025, 6, 30, 12, 34, 56), logger.StartTime);
            Assert.Equal(1000, logger.SampleRate);
            Assert.Equal(3, logger.SampleCount);
            Assert.Equal(65.5f, logger.TriggerLevel);
            Assert.Equal("Roof", logger.Location);
            Assert.Equal(notes, logger.Notes);
            Assert.Equal(CR203.BatteryState.Low, logger.Battery);
            Assert.Equal(CR203.LoggerState.Running, logger.State);
            Assert.True(logger.UnreadData);

            // With byte 0 set to 0x05 the read fails with NCL.
            image[0] = 0x05;
            Assert.Equal("NCL", Assert.Throws<IOException>(() => Read(image)).Message);
        }

        [Fact]
        public void WritesConfiguration()
        {
            CR203 logger = Read(Block());
            // Ten 10-character and two 11-character pieces make 122 characters, so the notes fill
            // both regions.
            string notes = string.Concat(Enumerable.Range(0, 12).Select(i => "note " + i + "...."));
            logger.Open(0);
            logger.StartTime = new DateTime(2026, 3, 4, 5, 6, 7);
            logger.StartTimeOffset = 3600;
            logger.State = CR203.LoggerState.DelayStart;
            logger.SampleRate = 500;
            logger.TriggerLevel = 72.5f;
            logger.Location = "Hall B";
            logger.Notes = notes;
            logger.WriteConfiguration();
            logger.Close();

            logger.Open(0);
            logger.ReadConfiguration();
            logger.Close();
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), logger.StartTime);
            Assert.Equal(3600u, logger.StartTimeOffset);
            Assert.Equal(CR203.LoggerState.DelayStart, logger.State);
            Assert.Equal(500, logger.SampleRate);
            Assert.Equal(72.5f, logger.TriggerLevel);
            Assert.Equal("Hall B", logger.Location);
            Assert.Equal(notes, logger.Notes);
        }

        [Fact]
        public void DownloadsCalibratedLevels()
        {
            const float M = 0.25f, C = -1f, SF = 2f;
            UInt16[] raw = Enumerable.Range(0, 300).Select(i => (UInt16)(i * 3)).ToArray();
            // The samples follow the block, high byte first.
            byte[] image = Block().Concat(raw.SelectMany(r => new[] { (byte)(r >> 8), (byte)r })).ToArray();
            BitConverter.GetBytes((UInt16)raw.Length).CopyTo(image, 30);
            BitConverter.GetBytes(M).CopyTo(image, 36);
            BitConverter.GetBytes(C).CopyTo(image, 40);
            BitConverter.GetBytes(SF).CopyTo(image, 108);
            // Each level is 4.69 times (M*raw + C)*SF plus 1.6, rounded to one decimal, and levels
            // under 10 become 0; raw 30 gives 4.69*13 + 1.6 = 62.57, so 62.6, while raw 0 gives
            // -7.8, so 0.
            float[] expected = raw.Select(r => (float)Math.Round(4.69f * ((M * r + C) * SF) + 1.6f, 1))
                .Select(level => level < 10 ? 0 : level).ToArray();

            CR203 logger = Read(image);
            logger.Open(0);
            float[] levels = logger.ReadData();
            logger.Close();
            Assert.Equal(expected, levels);
            Assert.Contains(0f, levels);

            // Rereading the configuration after a download must still succeed.
            logger.Open(0);
            logger.ReadConfiguration();
            logger.Close();
        }

        [Fact]
        public void StatusBitsAndStartTime()
        {
            byte[] image = Block();
            // Status 0x0C reads as empty battery, stopped and no unread data.
            image[32] = 0x0C;
            CR203 logger = Read(image);
            Assert.Equal(CR203.BatteryState.Empty, logger.Battery);
            Assert.Equal(CR203.LoggerState.Stopped, logger.State);
            Assert.False(logger.UnreadData);

            // Status 0x01 reads as good battery and delayed start.
            image[32] = 0x01;
            // Month 13 makes no valid date, so StartTime comes back as DateTime.MinValue.
            image[22] = 13;
            BitConverter.GetBytes(60u).CopyTo(image, 24);
            logger = Read(image);
            Assert.Equal(CR203.BatteryState.Good, logger.Battery);
            Assert.Equal(CR203.LoggerState.DelayStart, logger.State);
            Assert.Equal(DateTime.MinValue, logger.StartTime);
        }
    }
}
