/*
 * Tests FlashUtils along the firmware path. A zip archive with a .fw extension is built from
 * seeded random images, extracted to a temporary directory and flashed through a SerialLink's
 * program end, and CleanupTempFiles then removes the directory. The flashed result is read back
 * from a file named after the port plus ".flash", where each image must sit at its offset.
 * PYTHONPATH is set to the stubs directory beside the test binaries so that the esptool check and
 * the flash run find the module there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using BhrCommon;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// FlashUtils as ReworkTCFlashWindow calls it, with the esptool stand-in on PYTHONPATH.
    /// </summary>
    public class FlashUtilsTests
    {
        /// <summary>
        /// The stubs directory next to the test binaries, put on PYTHONPATH by the tests that need
        /// esptool to be found.
        /// </summary>
        private static readonly string StandInPath = Path.Combine(AppContext.BaseDirectory, "stubs");

        /// <summary>
        /// Flash offset and byte size of each image. The regions do not overlap: bootloader.bin
        /// ends at 0x1000 + 3000 = 7096, below 0x8000, and boot_app0.bin ends at 0xe000 + 8192 =
        /// 65536, exactly where firmware.bin begins at 0x10000.
        /// </summary>
        private static readonly Dictionary<string, (int Offset, int Size)> Images = new()
        {
            ["bootloader.bin"] = (0x1000, 3000),
            ["partitions.bin"] = (0x8000, 3072),
            ["boot_app0.bin"] = (0xe000, 8192),
            ["firmware.bin"] = (0x10000, 50000)
        };

        /// <summary>
        /// The seed is name.GetHashCode(). String hashes are randomized per process in .NET, so the
        /// bytes differ between runs but match between writing an archive and checking the flashed
        /// image within one run.
        /// </summary>
        private static byte[] ImageBytes(string name, int size)
        {
            var bytes = new byte[size];
            new Random(name.GetHashCode()).NextBytes(bytes);
            return bytes;
        }

        private static string MakeFirmware(params string[] names)
        {
            string path = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".fw");
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (string name in names)
            {
                // Each entry stream is disposed before the next entry is created, because a
                // ZipArchive in Create mode allows only one open entry at a time.
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(ImageBytes(name, Images[name].Size));
            }
            // The using declaration disposes the archive as the method returns, which finishes the
            // zip file before the caller opens it.
            return path;
        }

        [Fact]
        public async Task PythonIsFoundAndEsptoolOnlyWithTheStandIn()
        {
            var (installed, version) = await FlashUtils.CheckPythonInstallationAsync();
            Assert.True(installed);
            Assert.StartsWith("Python 3.", version);

            // The environment is shared by the whole process, so the old PYTHONPATH is saved here
            // and restored in the finally block.
            string? pythonPath = Environment.GetEnvironmentVariable("PYTHONPATH");
            try
            {
                // With PYTHONPATH cleared the esptool check must fail, and with the stubs
                // directory it must pass.
                Environment.SetEnvironmentVariable("PYTHONPATH", null);
                Assert.False(await FlashUtils.CheckEsptoolInstallationAsync());
                Environment.SetEnvironmentVariable("PYTHONPATH", StandInPath);
                Assert.True(await FlashUtils.CheckEsptoolInstallationAsync());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PYTHONPATH", pythonPath);
            }
        }

        [Fact]
        public async Task FirmwareIsExtractedFlashedAtItsOffsetsAndCleanedUp()
        {
            Environment.SetEnvironmentVariable("PYTHONPATH", StandInPath);
            string directory = FlashUtils.ExtractFirmwareFiles(MakeFirmware(Images.Keys.ToArray()));
            Assert.All(Images.Keys, name => Assert.True(File.Exists(Path.Combine(directory, name))));

            using var link = new SerialLink();
            var flash = new FlashUtils();
            var percentages = new List<int>();
            var logged = new List<string>();
            var seen = new List<string>();
            flash.PercentageUpdated += (s, p) => percentages.Add(p);
            flash.ProgressUpdated += (s, line) => logged.Add(line);

            // seen.Add receives each output line directly, alongside the ProgressUpdated event.
            Assert.True(await flash.FlashEsp32Async(link.ProgramEnd, directory, seen.Add));

            // The reported percentage must reach 100 at some point during the flash.
            Assert.Equal(100, percentages.Max());
            Assert.Contains("Hash of data verified.", seen);
            Assert.Contains("Hash of data verified.", logged);
            byte[] image = File.ReadAllBytes(link.ProgramEnd + ".flash");
            // Skip(offset).Take(size) cuts out each image's region. For example, partitions.bin
            // must occupy bytes 32768 through 35839.
            foreach (var (name, (offset, size)) in Images)
                Assert.Equal(ImageBytes(name, size), image.Skip(offset).Take(size));

            FlashUtils.CleanupTempFiles();
            Assert.False(Directory.Exists(directory));
            // The flashed image file lies next to the port path and is deleted here.
            File.Delete(link.ProgramEnd + ".flash");
        }

        [Fact]
        public async Task BadFirmwareFilesAndPortsAreRefused()
        {
            string notAnArchive = Path.Combine(TestEnvironment.Root, "plain.fw");
            File.WriteAllText(notAnArchive, "not a zip");
            // A plain text file is refused with InvalidDataException whose message names the
            // problem.
            var notZip = Assert.Throws<InvalidDataException>(() => FlashUtils.ExtractFirmwareFiles(notAnArchive));
            Assert.Contains("not a firmware archive", notZip.Message);

            // An archive without firmware.bin is refused even when other images are present.
            var noFirmware = Assert.Throws<InvalidDataException>(() => FlashUtils.ExtractFirmwareFiles(MakeFirmware("bootloader.bin")));
            Assert.Contains("no firmware.bin", noFirmware.Message);

            Environment.SetEnvironmentVariable("PYTHONPATH", StandInPath);
            string directory = FlashUtils.ExtractFirmwareFiles(MakeFirmware("firmware.bin"));
            var flash = new FlashUtils();
            var logged = new List<string>();
            flash.ProgressUpdated += (s, line) => logged.Add(line);
            // An unknown port makes the flash return false instead of throwing, and the failure
            // shows up as a logged "fatal error" line.
            Assert.False(await flash.FlashEsp32Async("/nonexistent/tty-board", directory));
            Assert.Contains(logged, line => line.Contains("fatal error"));
            FlashUtils.CleanupTempFiles();
        }
    }
}
