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
            string simulator = Path.Combine(AppContext.BaseDirectory, "DeviceSim.dll");
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            start.ArgumentList.Add(simulator);
            start.ArgumentList.Add(mode);
            start.ArgumentList.Add(DeviceEnd);
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            _device = Process.Start(start)!;
            // The stand-in says one line once its end is open.
            var ready = _device.StandardOutput.ReadLineAsync();
            if (!ready.Wait(10000) || ready.Result == null)
                throw new InvalidOperationException("DeviceSim did not start.");
        }

        /// <summary>
        /// The device goes away as if unplugged: the stand-in and the pty pair both end.
        /// </summary>
        public void Unplug()
        {
            Stop(ref _device);
            Stop(ref _socat);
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
