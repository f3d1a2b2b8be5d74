/*
 * Exercises CommRail end to end over a SerialLink. Each test starts the station process on the
 * link, opens the rail on the program end and polls with Wait.Until until the expected samples
 * arrive. Each test closes the rail in a finally block inside the using scope, so the rail is
 * closed before the link is disposed. The four tests cover reading live values, uploading and
 * driving one profile step, polling an address nobody answers, and recovering after the link is
 * unplugged and plugged back in.
 */
using System;
using System.Diagnostics;
using IR6500Com;
using IR6500Com.Entities;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// CommRail as MainWindow drives it, against the station stand-in on a pty pair.
    /// </summary>
    public class CommRailTests
    {
        [Fact]
        public void OpenReadsLiveValuesIntoHistoriesOfOneLength()
        {
            using var link = new SerialLink();
            link.StartDevice("station");
            // With the station at 25 °C, as the step test below assumes, the 26.5 expected for
            // both temperatures is 25 plus this calibration of 1.5.
            var rail = new CommRail { ThermocoupleCalibration = 1.5m };
            rail.Open(link.ProgramEnd, 9600);
            try
            {
                // Two samples are awaited first, so the event pushed next does not land on an
                // empty history.
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count >= 2, 5000));
                rail.PushEvent(new ProcessEvent { EventType = EventType.EVENT_PROCESS_STARTED });
                // This is the history length at the moment of the push. One more sample past it is
                // awaited so that the event's key, checked below to be less than the final count,
                // points inside the history.
                int eventIndex = rail.TemperatureHistory.Count;
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count > eventIndex, 3000));
            }
            finally
            {
                rail.Close();
            }

            // The checks run after Close, when the histories are expected to have stopped growing,
            // so the four counts can be compared with each other.
            Assert.False(rail.IsOpen());
            Assert.Equal(26.5m, rail.CurrentTemperature);
            Assert.Equal(26.5m, rail.CurrentBedTemperature);
            Assert.Equal(8.5m, rail.CurrentPIDPValue);
            Assert.Equal(120m, rail.CurrentPIDIValue);
            Assert.Equal(30m, rail.CurrentPIDDValue);
            Assert.False(rail.IsRunning);
            int samples = rail.TemperatureHistory.Count;
            Assert.Equal(samples, rail.SetPointHistory.Count);
            Assert.Equal(samples, rail.PowerHistory.Count);
            Assert.Equal(samples, rail.BedTemperatureHistory.Count);
            // At least eight packets are counted per sample. For example, 5 samples require 40 or
            // more received packets.
            Assert.True(rail.ReceivedPacketsSinceConnected >= samples * 8);
            // Only one event was pushed, so Events must hold exactly one pair, keyed by a history
            // index.
            var processEvent = Assert.Single(rail.Events);
            Assert.True(processEvent.Key < samples);
            Assert.Equal(EventType.EVENT_PROCESS_STARTED, processEvent.Value.EventType);
        }

        [Fact]
        public void UploadedStepRampsPausesResumesAndStops()
        {
            using var link = new SerialLink();
            link.StartDevice("station");
            var rail = new CommRail();
            rail.Open(link.ProgramEnd, 9600);
            try
            {
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count >= 1, 5000));

                // The calls of MainWindow.SendCurrentStep for a step to 100 °C at 5 °C/s.
                rail.Stop();
                rail.UploadHbValue("0", "5");
                rail.UploadRampValue("0", "1", "5");
                rail.UploadSetPoint("0", "1", "100");
                rail.UploadDwellTime("0", "1", "65");
                rail.UploadRampValue("0", "2", "-0.01");
                // The stopwatch starts just before Start so the elapsed time covers the whole ramp
                // from 25 to 45 °C.
                var started = Stopwatch.StartNew();
                rail.Start("0");

                Assert.True(Wait.Until(() => rail.IsRunning, 3000));
                Assert.True(Wait.Until(() => rail.CurrentSetPoint >= 45, 8000));
                // From 25 °C at 5 °C/s, 45 °C is reached after 4 s; the poll adds up to a second.
                Assert.InRange(started.Elapsed.TotalSeconds, 3.5, 6.5);

                // The first sample after Pause may have read the set point before it; the two
                // after that are both held.
                rail.Pause();
                // The wait below watches TemperatureHistory while this index comes from
                // SetPointHistory. The first test shows the histories keep one length, so count +
                // 3 temperature samples guarantee that set-point indices count + 1 and count + 2
                // exist.
                int count = rail.SetPointHistory.Count;
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count >= count + 3, 6000));
                Assert.Equal(rail.SetPointHistory[count + 1], rail.SetPointHistory[count + 2]);
                // Pause holds the set point without ending the run, so IsRunning stays true.
                Assert.True(rail.IsRunning);

                decimal held = rail.CurrentSetPoint;
                rail.Unpause();
                // Ramping goes on from the held value, so any set point above it shows that
                // Unpause took effect.
                Assert.True(Wait.Until(() => rail.CurrentSetPoint > held, 3000));

                rail.Stop();
                // Stop ends the run, which the next polls report by clearing IsRunning.
                Assert.True(Wait.Until(() => !rail.IsRunning, 3000));
            }
            finally
            {
                rail.Close();
            }
        }

        [Fact]
        public void WrongTopAddressGetsNoPackets()
        {
            // Opening a port path that does not exist must throw; any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => new CommRail().Open("/nonexistent/tty-rework", 9600));

            using var link = new SerialLink();
            link.StartDevice("station");
            // The station does not answer to this top address, so every poll goes unanswered.
            var rail = new CommRail { TopHeaterAddress = "05" };
            rail.Open(link.ProgramEnd, 9600);
            try
            {
                // The program writes are not answered either, and none of them throws.
                rail.Start("0");
                // Past three failed polls no rebuild starts: the watchdog reports the silent station.
                Assert.False(Wait.Until(() => rail.ReceivedPacketsSinceConnected > 0 || rail.IsReconnecting, 5000));
                // With no packet received no sample is recorded, so the history stays empty.
                Assert.Empty(rail.TemperatureHistory);
            }
            finally
            {
                rail.Close();
            }
        }

        [Fact]
        public void StationThatStopsAnsweringIsReconnected()
        {
            using var link = new SerialLink();
            link.StartDevice("station");
            var rail = new CommRail();
            bool restored = false;
            // Records whether ConnectionRestored fired. The flag must still be false during the
            // outage and turn true after PlugIn.
            rail.ConnectionRestored += () => restored = true;
            rail.Open(link.ProgramEnd, 9600);
            try
            {
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count >= 1, 5000));

                // Unplug silences the device end, so polls fail until the rail switches to
                // reconnecting.
                link.Unplug();
                Assert.True(Wait.Until(() => rail.IsReconnecting, 8000));
                // While reconnecting, the rail still counts as open, unlike after Close.
                Assert.True(rail.IsOpen());
                Assert.False(restored);

                link.PlugIn("station");
                Assert.True(Wait.Until(() => restored, 8000));
                Assert.False(rail.IsReconnecting);
                // New samples after the restore show that polling resumed, not only that the event
                // was raised.
                int count = rail.TemperatureHistory.Count;
                Assert.True(Wait.Until(() => rail.TemperatureHistory.Count > count, 3000));
            }
            finally
            {
                rail.Close();
            }
        }
    }
}
