// Stand-in for the devices the program talks to over serial lines, which can't be had on a
// development machine. "station" plays the rework station: its two program temperature
// controllers on one line, answering their ASCII poll/select protocol and running the uploaded
// program. Join it to the program with a socat pty pair, for example
//   socat pty,raw,echo=0,link=/tmp/st0 pty,raw,echo=0,link=/tmp/st1
//   dotnet run --project stubs/DeviceSim -- station /tmp/st1
// and connect the program to /tmp/st0. "board" plays the thermocouple bed controller board
// (firmware version 1.3.2 unless given), answering STATUS on a newline protocol:
//   dotnet run --project stubs/DeviceSim -- board /tmp/st1 [version]
using System;
using System.Threading;

namespace DeviceSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "station")
            {
                var station = new Station(args[1],
                    args.Length > 2 ? args[2] : "01",
                    args.Length > 3 ? args[3] : "02");
                station.Run(CancellationToken.None);
                return 0;
            }

            if (args.Length >= 2 && args[0] == "board")
            {
                new Board(args[1], args.Length > 2 ? args[2] : "1.3.2").Run(CancellationToken.None);
                return 0;
            }

            Console.Error.WriteLine("usage: DeviceSim station PORT [topAddress] [bottomAddress]");
            Console.Error.WriteLine("       DeviceSim board PORT [version]");
            return 2;
        }

        /// <summary>
        /// Advances a device's model every 100 ms by the seconds that passed, under its lock, on a
        /// background thread.
        /// </summary>
        public static void StartSimulation(object gate, Action<double> advance, CancellationToken token)
        {
            new Thread(() =>
            {
                var last = DateTime.UtcNow;
                while (!token.IsCancellationRequested)
                {
                    Thread.Sleep(100);
                    var now = DateTime.UtcNow;
                    lock (gate)
                        advance((now - last).TotalSeconds);
                    last = now;
                }
            }) { IsBackground = true }.Start();
        }
    }
}
