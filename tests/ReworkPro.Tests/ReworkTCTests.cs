/*
 * Drives ReworkTC over a SerialLink, mostly with the board process on the device end. Commands are
 * checked through the status values the board later reports, so most checks wait with Wait.Until
 * instead of reading right after the call. The static version helpers are tested directly. In the
 * last test the test itself answers on the device end, lets a status read hang, and then checks
 * that Disconnect ends the poll loop without an unobserved task exception.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// ReworkTC and BluetoothSerialFinder as the program calls them, against the board stand-in.
    /// </summary>
    public class ReworkTCTests
    {
        [Fact]
        public void ConnectReadsStatusAndHeatsWhenTurnedOn()
        {
            using var link = new SerialLink();
            link.StartDevice("board");
            // The constructor opens the port and connects; with a silent device it throws
            // IOException, as the discovery test shows.
            using var board = new ReworkTC(link.ProgramEnd);

            Assert.True(board.IsOpen);
            Assert.Equal("1.3.2", board.DeviceVersion);
            // Version 1.3.2 counts as at least 1.3 but not as at least 1.4.
            Assert.True(board.IsVersionAtLeast("1.3"));
            Assert.False(board.IsVersionAtLeast("1.4"));
            Assert.Equal(25m, board.CurrentTemperature);
            Assert.Equal(2.0m, board.Kp);
            Assert.False(board.IsEnabled);

            // The set point is sent before TurnOn, so heating aims at 120 from the start.
            board.SetTargetTemperature(120);
            board.TurnOn();
            // A reading above 30 after starting at 25, together with power above 0, shows the
            // board is heating.
            Assert.True(Wait.Until(() => board.CurrentTemperature > 30 && board.Power > 0, 4000));
            Assert.True(board.IsEnabled);
            Assert.Equal(120, board.SetPoint);
            Assert.NotEmpty(board.TemperatureHistory);

            board.TurnOff();
            Assert.True(Wait.Until(() => board.Power == 0, 3000));
            Assert.False(board.IsEnabled);
        }

        [Fact]
        public void GainsPowerAndBridgeCommandsReachTheBoard()
        {
            using var link = new SerialLink();
            link.StartDevice("board");
            using var board = new ReworkTC(link.ProgramEnd);

            board.SetKp(3.5m);
            board.SetKi(0.25m);
            board.SetKd(7.125m);
            // The gains must come back exactly, including three decimal places in 7.125.
            Assert.True(Wait.Until(() => board.Kp == 3.5m && board.Ki == 0.25m && board.Kd == 7.125m, 3000));

            board.SetMaxPower(40);
            // The maximum is set first so the manual power of 30 stays below the cap of 40.
            board.SetPower(30);
            Assert.True(Wait.Until(() => board.MaxPower == 40 && board.Power == 30, 3000));
            // Handing power back to the PID drops the output to 0 while the heater is still off.
            board.ReleasePowerToPid();
            Assert.True(Wait.Until(() => board.Power == 0, 3000));

            // Bridged to a hotter reading than its set point, the board does not heat.
            board.SetTemperatureBridgeEnabled(true);
            board.SetBridgeTemperature(200);
            board.SetTargetTemperature(150);
            board.TurnOn();
            // This wait must time out: with the bridged reading at 200 and a set point of 150, no
            // power is applied within 2.5 s.
            Assert.False(Wait.Until(() => board.Power > 0, 2500));
            board.SetTemperatureBridgeEnabled(false);
            // With the bridge off, the board heats toward 150 and power is expected to sit at the
            // MaxPower cap of 40.
            Assert.True(Wait.Until(() => board.Power == 40, 3000));

            // Set points below 0 or above 400, power above 100, a negative maximum power and a
            // bridge temperature above 400 are refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => board.SetTargetTemperature(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => board.SetTargetTemperature(401));
            Assert.Throws<ArgumentOutOfRangeException>(() => board.SetPower(101));
            Assert.Throws<ArgumentOutOfRangeException>(() => board.SetMaxPower(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => board.SetBridgeTemperature(401));
            // The refused calls leave the set point at its last accepted value of 150.
            Assert.Equal(150, board.SetPoint);
        }

        [Fact]
        public void AutoTuneRunsUntilTheBoardFinishesOrIsStopped()
        {
            using var link = new SerialLink();
            link.StartDevice("board");
            using var board = new ReworkTC(link.ProgramEnd);

            board.StartAutoTune(150);
            Assert.True(Wait.Until(() => board.IsAutoTuneActive, 3000));
            // The first run ends by itself within 6 s and leaves a Kp different from the starting
            // 2.0.
            Assert.True(Wait.Until(() => !board.IsAutoTuneActive, 6000));
            Assert.NotEqual(2.0m, board.Kp);

            board.StartAutoTune(150);
            Assert.True(Wait.Until(() => board.IsAutoTuneActive, 3000));
            // StopAutoTune ends the run and also turns the heater off.
            board.StopAutoTune();
            Assert.True(Wait.Until(() => !board.IsAutoTuneActive && !board.IsEnabled, 2500));
        }

        [Fact]
        public async Task BoardIsFoundOnlyWhereItAnswers()
        {
            using var link = new SerialLink();
            link.StartDevice("board");
            // The board answers at 115200, so both the connection test and baud-rate detection
            // succeed there.
            Assert.True(await ReworkTC.TestConnectionAsync(link.ProgramEnd, 115200));
            Assert.Equal(115200, await ReworkTC.DetectBaudRateAsync(link.ProgramEnd));
            Assert.True(BluetoothSerialFinder.IsEsp32OnPort(link.ProgramEnd, 115200));

            // No device process is started on this link, so nothing answers on its program end.
            using var silent = new SerialLink();
            Assert.False(await ReworkTC.TestConnectionAsync(silent.ProgramEnd, 115200));
            Assert.Null(await ReworkTC.DetectBaudRateAsync(silent.ProgramEnd));
            Assert.False(BluetoothSerialFinder.IsEsp32OnPort(silent.ProgramEnd, 115200));
            // Connecting to a silent port throws IOException from the constructor.
            Assert.Throws<IOException>(() => new ReworkTC(silent.ProgramEnd));
        }

        [Fact]
        public void VersionRules()
        {
            // Surrounding spaces and a leading "v" are stripped before parsing; text that is not a
            // version gives null.
            Assert.Equal(new Version(1, 3, 2), ReworkTC.ParseVersion(" v1.3.2 "));
            Assert.Null(ReworkTC.ParseVersion("latest"));
            Assert.Null(ReworkTC.ParseVersion(null));

            // Because 1.3.1 is below the default minimum and 1.3.2 is not, that minimum lies above
            // 1.3.1 and at or below 1.3.2.
            Assert.True(ReworkTC.IsVersionBelowMinimum("1.3.1"));
            Assert.False(ReworkTC.IsVersionBelowMinimum("1.3.2"));
            // An unparsable version is not reported as below the minimum.
            Assert.False(ReworkTC.IsVersionBelowMinimum("garbled"));
            // Parts are compared as numbers, not text: 1.4 is below 1.10 because 4 < 10.
            Assert.True(ReworkTC.IsVersionBelowMinimum("1.4", "1.10"));

            // A capital "V" is accepted, and 1.3.10 is newer than 1.3.2 because 10 > 2.
            Assert.True(ReworkTC.IsVersionNewerThan("1.3.2", "V1.3.10"));
            Assert.False(ReworkTC.IsVersionNewerThan("1.3.2", "1.3.2"));
            // A missing or unparsable version on either side never counts as newer.
            Assert.False(ReworkTC.IsVersionNewerThan("1.3.2", null));
            Assert.False(ReworkTC.IsVersionNewerThan("garbled", "2.0"));
        }

        [Fact]
        public void BoardThatStopsAnsweringIsReconnected()
        {
            using var link = new SerialLink();
            link.StartDevice("board");
            using var board = new ReworkTC(link.ProgramEnd);
            bool lost = false;
            bool restored = false;
            board.ConnectionLost += (s, e) => lost = true;
            board.ConnectionRestored += (s, e) => restored = true;

            link.Unplug();
            // Recovery goes through several attempts, hence waits of 15 and 20 s.
            Assert.True(Wait.Until(() => board.IsReconnecting, 15000));
            // The loss is reported once the first recovery attempts have failed.
            Assert.True(Wait.Until(() => lost, 20000));

            link.PlugIn("board");
            Assert.True(Wait.Until(() => restored, 15000));
            Assert.False(board.IsReconnecting);
            Assert.True(board.IsOpen);
        }

        [Fact]
        public void DisconnectDuringAStatusReadThatHangsEndsThePollLoopCleanly()
        {
            using var link = new SerialLink();
            // The test opens the device end itself, with a 10 s read timeout so its reads can wait
            // for the board's polls.
            using var device = new SerialPort(link.DeviceEnd) { NewLine = "\n", ReadTimeout = 10000 };
            device.Open();
            Exception? pollLoopFault = null;
            // Keeps the inner exception of the first faulted task nobody observed. Such faults are
            // reported only when the task is finalized, which is why the test forces a collection
            // below.
            EventHandler<UnobservedTaskExceptionEventArgs> onFault = (s, e) => pollLoopFault ??= e.Exception.InnerException;
            TaskScheduler.UnobservedTaskException += onFault;
            try
            {
                // The test is the board here: it answers the connect and the first poll, then
                // falls silent, so the next poll waits out its 2 s read.
                var answering = Task.Run(() =>
                {
                    // Two answers cover the connect and the first poll.
                    for (int i = 0; i < 2; i++)
                    {
                        while (device.ReadLine().Trim() != "STATUS") { }
                        // A status line with temperature 25, set point 0 and the heater off.
                        device.WriteLine("TEMP:25.0 SETPOINT:0 ENABLED:0");
                    }
                });
                using var board = new ReworkTC(link.ProgramEnd);
                // Both answers must have been sent before the board is disconnected.
                Assert.True(answering.Wait(5000));
                // The third STATUS request is read and left unanswered, so the poll is now blocked
                // in its read.
                while (device.ReadLine().Trim() != "STATUS") { }

                board.Disconnect();
                Assert.False(board.IsOpen);
                // Half a second gives the poll loop time to end after Disconnect. The forced
                // collection and the finalizer wait then make any unobserved fault raise the event
                // before the check.
                Thread.Sleep(500);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Null(pollLoopFault);
            }
            finally
            {
                // UnobservedTaskException is a static event, so the handler is removed to keep it
                // from catching faults of later tests.
                TaskScheduler.UnobservedTaskException -= onFault;
            }
        }
    }
}
