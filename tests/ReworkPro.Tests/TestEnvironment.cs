using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ReworkPro.Tests
{
    /// <summary>
    /// Points ApplicationData and LocalApplicationData at a new temporary folder before any test
    /// makes a settings object or a profile database, so the user's own folders are never touched.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root { get; private set; } = "";

        [ModuleInitializer]
        internal static void Initialize()
        {
            Root = Path.Combine(Path.GetTempPath(), "ReworkProTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public static string ReworkProFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReworkPro");
    }
}
