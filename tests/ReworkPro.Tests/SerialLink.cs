using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ReworkPro.Tests
{
    /// <summary>
    /// A socat pty pair: the code under test opens ProgramEnd, a device stand-in runs on DeviceEnd.
    /// </summary>
    internal sealed class SerialLink : IDisposable
    {
        private Process? _socat;
        private Process? _device;

        public string ProgramEnd { get; }
        public string DeviceEnd { get; }

        public SerialLink()
        {
            string name = Path.Combine(Path.GetTempPath(), "rp-" + Guid.NewGuid().ToString("N")[..8]);
            ProgramEnd = name + "-0";
            DeviceEnd = name + "-1";
            StartSocat();
        }

        private void StartSocat()
        {
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={ProgramEnd} pty,raw,echo=0,link={DeviceEnd}")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            })!;
            Wait.Until(() => File.Exists(ProgramEnd) && File.Exists(DeviceEnd), 5000);
        }

        /// <summary>
        /// Runs the DeviceSim stand-in with these arguments after the device end's path.
        /// </summary>
        public void StartDevice(string mode, params string[] arguments)
        {
            var all = new string[arguments.Length + 2];
            all[0] = mode;
            all[1] = DeviceEnd;
            arguments.CopyTo(all, 2);
            _device = StandIn.Start("DeviceSim.dll", all);
        }

        /// <summary>
        /// The device goes away as if unplugged: the stand-in and the pty pair both end.
        /// </summary>
        public void Unplug()
        {
            Stop(ref _device);
            Stop(ref _socat);
            // A killed socat leaves its links behind, and a later pty may take the number they
            // point to.
            File.Delete(ProgramEnd);
            File.Delete(DeviceEnd);
        }

        public void PlugIn(string mode, params string[] arguments)
        {
            StartSocat();
            StartDevice(mode, arguments);
        }

        private static void Stop(ref Process? process)
        {
            if (process == null)
                return;
            try
            {
                process.Kill(true);
                process.WaitForExit(3000);
            }
            catch { }
            process.Dispose();
            process = null;
        }

        public void Dispose()
        {
            Unplug();
        }
    }

    internal static class StandIn
    {
        /// <summary>
        /// Runs a stand-in from the test output folder and waits for the one line it says once
        /// it is ready.
        /// </summary>
        public static Process Start(string assembly, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            var process = Process.Start(start)!;
            var ready = process.StandardOutput.ReadLineAsync();
            if (!ready.Wait(10000) || ready.Result == null)
            {
                process.Kill(true);
                throw new InvalidOperationException(assembly + " did not start.");
            }
            return process;
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Polls the condition every 50 ms until it holds or the time is up.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
