using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace ReworkPro
{
    /// <summary>
    /// Provides ESP32 port discovery and validation helpers.
    /// </summary>
    public static class BluetoothSerialFinder
    {
        /// <summary>
        /// Baud rate of the last successful FindEsp32Port match. It keeps its previous value when
        /// no port is found.
        /// </summary>
        public static int SelectedSpeed = 0;

        /// <summary>
        /// Probes connected ports for an ESP32 running the expected protocol.
        /// </summary>
        /// <returns>The detected COM port name, or <c>null</c> if no ESP32 is found.</returns>
        public static string? FindEsp32Port()
        {
            // Sorted by name for a stable probing order. String order puts COM10 before COM2.
            var ports = SerialPort.GetPortNames().OrderBy(p => p);
            
            // Blocks the calling thread. A failed probe takes about 1.7 s, so each port costs
            // roughly 4 s and three empty ports take about 12 s.
            foreach (var port in ports)
            {
                // Try 115200 first, then 9600.
                if (IsEsp32OnPort(port, ProbeBaud))
                {
                    SelectedSpeed = ProbeBaud;
                    Thread.Sleep(100); // Give port time to fully close
                    return port;
                }
                // Wait before trying the next speed
                Thread.Sleep(300);
                
                if (IsEsp32OnPort(port, SecondaryProbeBaud))
                {
                    SelectedSpeed = SecondaryProbeBaud;
                    Thread.Sleep(100); // Give port time to fully close
                    return port;
                }
                // Wait before trying the next port
                Thread.Sleep(300);
            }

            return null;
        }

        private const int ProbeBaud = 115200;
        private const int SecondaryProbeBaud = 9600;
        private const int ProbeTimeoutMs = 1000;
        private const int PostOpenDelayMs = 300;
        
        /// <summary>
        /// Newline-terminated. A device counts as found if its reply contains the token anywhere.
        /// </summary>
        private const string ProbeCommand = "STATUS\n";
        private const string ExpectedResponseToken = "SETPOINT:";

        /// <summary>
        /// Determines whether the specified port is connected to an ESP32.
        /// </summary>
        /// <param name="portName">COM port name to validate.</param>
        /// <param name="baudRate">Baud rate to use when communicating with the ESP32.</param>
        public static bool IsEsp32OnPort(string portName, int baudRate)
        {
            SerialPort? serialPort = null;
            try
            {
                // 8N1 with no handshaking. DTR and RTS stay low because many ESP32 boards wire
                // these lines to reset.
                serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    Encoding = Encoding.ASCII,
                    ReadTimeout = ProbeTimeoutMs,
                    WriteTimeout = ProbeTimeoutMs,
                    DtrEnable = false,
                    RtsEnable = false,
                    ReceivedBytesThreshold = 1
                };

                serialPort.Open();

                // Give port time to stabilize and device to prepare
                Thread.Sleep(PostOpenDelayMs);

                // Send probe command and flush to ensure device receives it
                serialPort.Write(ProbeCommand);
                serialPort.BaseStream.Flush();

                // Brief delay to let device process the command
                Thread.Sleep(100);

                // The read window starts only after the write and the 100 ms settle time.
                var timeoutAt = DateTime.UtcNow.AddMilliseconds(ProbeTimeoutMs);
                var receiveBuilder = new StringBuilder();

                while (DateTime.UtcNow < timeoutAt)
                {
                    try
                    {
                        if (serialPort.IsOpen && serialPort.BytesToRead > 0)
                        {
                            var received = serialPort.ReadExisting();
                            if (!string.IsNullOrEmpty(received))
                            {
                                receiveBuilder.Append(received);
                                // Text is accumulated because the token may arrive split across
                                // several reads. The match ignores case.
                                if (receiveBuilder.ToString().Contains(ExpectedResponseToken, StringComparison.OrdinalIgnoreCase))
                                {
                                    Thread.Sleep(200); // Give port time to fully close/release
                                    // Returning here still runs the finally block, which closes
                                    // and disposes the port.
                                    return true;
                                }
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Device not responding - continue waiting
                    }
                    catch (InvalidOperationException)
                    {
                        // Port not open or other state issue
                        break;
                    }
                    catch (System.IO.IOException)
                    {
                        // I/O error - possibly device disconnected
                        break;
                    }

                    Thread.Sleep(100);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Port busy or permission issue; treat as ESP32 unavailable.
                return false;
            }
            catch (System.IO.IOException ioEx) when (ioEx.Message.Contains("device is not functioning"))
            {
                // Device error - skip silently during detection
                return false;
            }
            catch (Exception)
            {
                // Any other failure also counts as no device, so probing never throws to the
                // caller.
                return false;
            }
            finally
            {
                if (serialPort is not null)
                {
                    try
                    {
                        if (serialPort.IsOpen)
                        {
                            // Clear buffers multiple times for cleaner port release
                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    serialPort.DiscardInBuffer();
                                    serialPort.DiscardOutBuffer();
                                }
                                catch { }
                            }
                            
                            Thread.Sleep(100); // Extra delay before closing
                            serialPort.Close();
                        }

                        serialPort.Dispose();
                    }
                    catch
                    {
                        // Cleanup failure can be safely ignored. Port may already be released.
                    }
                }
                
                // Delay after finishing with the port to ensure full release
                Thread.Sleep(100);
            }

            // Reached when the read window expired or a state or I/O error ended the loop.
            return false;
        }
    }
}
