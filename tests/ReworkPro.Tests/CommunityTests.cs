/*
 * Runs PelberenCommunity against a local server process. For each test the constructor picks a
 * free loopback port, starts CommunityServer.dll on it and saves the server URL into LocalSettings
 * under the community section. Dispose kills the process. Because the URL goes through the saved
 * settings file, the class joins the "Settings file" collection, so xUnit does not run it in
 * parallel with other classes of that collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Community;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// Classes tagged with this collection name run one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Settings file")]
    public class SettingsFileCollection
    {
    }

    /// <summary>
    /// PelberenCommunity as the Community tab calls it, against the community server stand-in.
    /// </summary>
    [Collection("Settings file")]
    public class CommunityTests : IDisposable
    {
        private readonly System.Diagnostics.Process _server;
        private readonly int _port;

        public CommunityTests()
        {
            _port = FreePort();
            _server = StandIn.Start("CommunityServer.dll", _port.ToString());
            PointSettingsAt($"http://127.0.0.1:{_port}/");
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port, which is read back
        /// and then released for the server to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A PelberenCommunity picks up the URL from these saved settings, so this must run before
        /// the instance is created, as the unreachable case below relies on.
        /// </summary>
        private static void PointSettingsAt(string url)
        {
            var settings = new LocalSettings();
            settings.Set("url", url, "community");
            settings.Save();
        }

        public void Dispose()
        {
            // Kill(true) also ends the process's child processes, and the wait allows up to 3 s
            // for it to exit before the handle is disposed.
            _server.Kill(true);
            _server.WaitForExit(3000);
            _server.Dispose();
        }

        [Fact]
        public void LogInAndPageThroughProfiles()
        {
            var community = new PelberenCommunity();
            community.LogIn("signed-token");
            Assert.True(community.LoggedIn);

            // Pages are numbered from 0 with three profiles a page. Three total pages with a
            // single profile on page 2 mean the server holds 7 profiles.
            var first = community.GetProfiles(0);
            Assert.Equal(3, first.Count);
            Assert.Equal(3, community.GetTotalPages());

            var second = community.GetProfiles(1);
            Assert.Equal(3, second.Count);
            // Consecutive pages must not repeat a profile name.
            Assert.Empty(first.Select(p => p.Name).Intersect(second.Select(p => p.Name)));
            Assert.Single(community.GetProfiles(2));
        }

        [Fact]
        public void SearchFindsProfilesByPartOfTheName()
        {
            var community = new PelberenCommunity();
            community.LogIn("signed-token");

            // The query's letter case differs from the stored names, so the search must ignore
            // case; ToString is expected to give each profile's name.
            var found = community.Search("LEAD-free");
            Assert.Equal(new[] { "Lead-free reball", "SAC305 lead-free BGA", "SAC305 lead-free QFN" }, found.Select(p => p.ToString()).OrderBy(n => n));

            var bga = found.Single(p => p.Name == "SAC305 lead-free BGA");
            Assert.Equal(new[] { "Preheat", "Soak", "Reflow" }, bga.Steps.Select(s => s.Step));
            // Step values come back as strings, such as "245" for the reflow temperature.
            Assert.Equal("245", bga.Steps[2].Temperature);
            Assert.Equal("1.2", bga.Steps[2].Ramp);
            Assert.Equal("180", bga.Steps[2].BedTemperature);
            Assert.True(bga.Steps.All(s => s.IsValid()));
        }

        [Fact]
        public void ErrorsComeOutAsExceptionsWithAMessage()
        {
            var community = new PelberenCommunity();
            // Before LogIn, each of these calls throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => community.GetProfiles(0));
            Assert.Throws<InvalidOperationException>(() => community.GetTotalPages());
            Assert.Throws<InvalidOperationException>(() => community.Search("SAC305"));

            // A null token fails with a message about activation and leaves LoggedIn false.
            var noToken = Assert.Throws<InvalidOperationException>(() => community.LogIn(null));
            Assert.Contains("activated", noToken.Message);
            Assert.False(community.LoggedIn);

            community.LogIn("signed-token");
            // After login, a query of only spaces is refused as an argument error.
            Assert.Throws<ArgumentException>(() => community.Search("  "));

            // A freshly released port has no listener, so a new instance pointed at it cannot
            // connect. The next test's constructor points the settings back at a running server.
            PointSettingsAt($"http://127.0.0.1:{FreePort()}/");
            var unreachable = Assert.Throws<InvalidOperationException>(() => new PelberenCommunity().LogIn("signed-token"));
            Assert.Contains("could not be reached", unreachable.Message);
        }
    }
}
