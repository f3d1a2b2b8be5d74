/*
 * Checks that LocalSettings writes its values to Settings.ini in the ReworkPro config folder and
 * reads them back, using only what a fresh instance loads from disk. Each test deletes that file
 * first. The last test checks that BhrCommon.IniSettings writes to the file name it is given and
 * leaves Settings.ini alone.
 */
using System.IO;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// Every test here shares one Settings.ini, so they go in one xUnit collection, which keeps
    /// them from running in parallel.
    /// </summary>
    [Collection("Settings file")]
    public class SettingsTests
    {
        private static string SettingsFile => Path.Combine(TestEnvironment.ReworkProFolder, "Settings.ini");

        /// <summary>
        /// xUnit makes a new instance for each test, so this deletion runs before every test.
        /// </summary>
        public SettingsTests()
        {
            // Each test starts from no settings file at all.
            if (File.Exists(SettingsFile))
                File.Delete(SettingsFile);
        }

        [Fact]
        public void DefaultsWhenNothingIsStored()
        {
            var settings = new LocalSettings();

            // The constructor alone creates the file, before any Save.
            Assert.True(File.Exists(SettingsFile));
            Assert.Equal(50, settings.GetHourlyRate());
            Assert.Equal("20", settings.LoadLongPreheatValue());
            Assert.False(settings.LoadGraphTemperature());
            Assert.False(settings.LoadGraphSetPoint());
            Assert.False(settings.LoadGraphEvents());
            Assert.False(settings.LicenseAgreed());
            Assert.Equal("", settings.LoadComPort());
            Assert.Null(settings.LoadAuthToken());
        }

        [Fact]
        public void SavedValuesReadBackInANewInstance()
        {
            var settings = new LocalSettings();
            settings.SetGraphTemperature(true);
            settings.SetGraphPower(false);
            settings.SetHourlyRate(75);
            settings.SetLongPreheatValue("35");
            settings.SetComPort("/dev/ttyUSB1");
            // The second call replaces the first, so /dev/ttyUSB2 is expected back.
            settings.SetComPort("/dev/ttyUSB2");
            settings.SetMainWindowState(true);
            settings.SetReworkTCPort("/dev/ttyACM0");
            settings.SetLicenseAgreed();
            settings.Save();

            // A second instance can only see values that Save has written to the file.
            var reread = new LocalSettings();
            Assert.True(reread.LoadGraphTemperature());
            Assert.False(reread.LoadGraphPower());
            Assert.Equal(75, reread.GetHourlyRate());
            Assert.Equal("35", reread.LoadLongPreheatValue());
            Assert.Equal("/dev/ttyUSB2", reread.LoadComPort());
            Assert.True(reread.LoadMainWindowState());
            Assert.Equal("/dev/ttyACM0", reread.GetReworkTCPort());
            Assert.True(reread.LicenseAgreed());
        }

        [Fact]
        public void AuthTokenIsStoredAndCleared()
        {
            var settings = new LocalSettings();
            settings.SetAuthToken("signed-token");
            settings.Save();
            Assert.Equal("signed-token", new LocalSettings().LoadAuthToken());

            settings.ClearAuthToken();
            // Clearing again when no token is stored must not throw.
            settings.ClearAuthToken();
            settings.Save();
            Assert.Null(new LocalSettings().LoadAuthToken());
        }

        [Fact]
        public void IniSettingsKeepsItsOwnFile()
        {
            var workspace = new BhrCommon.IniSettings("ReworkPro", "Workspace.ini");
            workspace.Set("last path", "/tmp/bench.rmw", "workspace");
            workspace.Save();

            Assert.Contains("/tmp/bench.rmw", File.ReadAllText(Path.Combine(TestEnvironment.ReworkProFolder, "Workspace.ini")));
            // IniSettings must not create Settings.ini as a side effect.
            Assert.False(File.Exists(SettingsFile));
            Assert.Equal("/tmp/bench.rmw", new BhrCommon.IniSettings("ReworkPro", "Workspace.ini").Load("last path", "workspace"));
        }
    }
}
