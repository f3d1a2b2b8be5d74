using IR6500Com.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IR6500Com
{
    /// <summary>
    /// The link to the rework station: two program temperature controllers, the top heater and
    /// the bottom heater, on one serial line. They speak the ASCII poll/select protocol of
    /// AL808-type controllers. While the port is open a background task polls both once a
    /// second; every exchange on the wire goes through _lockObj, so polls and program writes
    /// never interleave.
    /// </summary>
    public class CommRail
    {
        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        /// <summary>
        /// Three polls in a row without a reply, about three seconds, start rebuilding the port of
        /// a station that has answered since Open; one that never answered is left to the caller's
        /// watchdog.
        /// </summary>
        private const int MAX_CONSECUTIVE_FAILURES = 3;
        private const int REPLY_TIMEOUT_MS = 300;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly object _lockObj = new object();
        private SerialPort? _serialPort;
        private string _portName = "";
        private int _baudRate;
        private bool _open;
        private CancellationTokenSource? _pollCancellation;
        private Task? _pollTask;

        public string TopHeaterAddress { get; set; } = "01";
        public string BottomHeaterAddress { get; set; } = "02";

        /// <summary>
        /// Added to both measured temperatures.
        /// </summary>
        public decimal ThermocoupleCalibration { get; set; }

        public decimal CurrentTemperature { get; private set; }
        public decimal CurrentSetPoint { get; private set; }
        public decimal CurrentOutputPower { get; private set; }
        public decimal CurrentPIDPValue { get; private set; }
        public decimal CurrentPIDIValue { get; private set; }
        public decimal CurrentPIDDValue { get; private set; }
        public decimal CurrentBedTemperature { get; private set; }

        /// <summary>
        /// True while the top heater runs a program segment, held or not.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// One sample per successful poll in each list. TemperatureHistory grows last, so a reader
        /// that indexes the others by its count always finds the sample.
        /// </summary>
        public List<decimal> TemperatureHistory { get; } = new List<decimal>();
        public List<decimal> SetPointHistory { get; } = new List<decimal>();
        public List<decimal> PowerHistory { get; } = new List<decimal>();
        public List<decimal> BedTemperatureHistory { get; } = new List<decimal>();

        /// <summary>
        /// Process events keyed by the length of TemperatureHistory when they were pushed.
        /// </summary>
        public Dictionary<int, ProcessEvent> Events { get; } = new Dictionary<int, ProcessEvent>();

        public int ReceivedPacketsSinceConnected { get; private set; }

        public bool IsReconnecting { get; private set; }

        /// <summary>
        /// Raised on the poll task when the station answers again after the port was rebuilt.
        /// </summary>
        public event Action? ConnectionRestored;

        public string[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Throws when the port cannot be opened.
        /// </summary>
        public void Open(string port, int baudRate)
        {
            if (_open)
                return;

            _portName = port;
            _baudRate = baudRate;
            lock (_lockObj)
            {
                _serialPort = CreatePort();
                _serialPort.Open();
            }

            ReceivedPacketsSinceConnected = 0;
            IsReconnecting = false;
            _open = true;
            StartPolling();
        }

        public void Close()
        {
            if (!_open)
                return;

            _open = false;
            _pollCancellation?.Cancel();
            try { _pollTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            _pollCancellation?.Dispose();
            _pollCancellation = null;
            _pollTask = null;

            lock (_lockObj)
            {
                ClosePort();
            }
            IsReconnecting = false;
            IsRunning = false;
        }

        public bool IsOpen()
        {
            return _open;
        }

        public void PushEvent(ProcessEvent processEvent)
        {
            Events[TemperatureHistory.Count] = processEvent;
        }

        public void LogError(string message)
        {
            Logger.Error(message);
        }

        public void UploadHbValue(string channel, string value)
        {
            if (SelectProgram(channel))
                Write(TopHeaterAddress, "Hb", value);
        }

        public void UploadRampValue(string channel, string segment, string value)
        {
            if (SelectProgram(channel))
                Write(TopHeaterAddress, "r" + segment, value);
        }

        public void UploadSetPoint(string channel, string segment, string value)
        {
            if (SelectProgram(channel))
                Write(TopHeaterAddress, "l" + segment, value);
        }

        public void UploadDwellTime(string channel, string segment, string value)
        {
            if (SelectProgram(channel))
                Write(TopHeaterAddress, "t" + segment, value);
        }

        public void Start(string channel)
        {
            if (SelectProgram(channel))
                Write(TopHeaterAddress, "OS", ">0002");
        }

        public void Pause()
        {
            Write(TopHeaterAddress, "OS", ">0003");
        }

        public void Unpause()
        {
            Write(TopHeaterAddress, "OS", ">0002");
        }

        public void Stop()
        {
            Write(TopHeaterAddress, "OS", ">0000");
        }

        private bool SelectProgram(string channel)
        {
            return Write(TopHeaterAddress, "ch", channel);
        }

        private SerialPort CreatePort()
        {
            return new SerialPort(_portName, _baudRate, Parity.Even, 7, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = REPLY_TIMEOUT_MS,
                WriteTimeout = 1000
            };
        }

        private void ClosePort()
        {
            // The stream is disposed first: closing the port flushes it, and a flush waits
            // forever for bytes that a station gone from the line never takes.
            try { _serialPort?.BaseStream.Dispose(); } catch { }
            try { _serialPort?.Close(); } catch { }
            try { _serialPort?.Dispose(); } catch { }
            _serialPort = null;
        }

        private void StartPolling()
        {
            _pollCancellation = new CancellationTokenSource();
            CancellationToken token = _pollCancellation.Token;
            _pollTask = Task.Run(async () =>
            {
                int consecutiveFailures = 0;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(1000, token);

                        if (Poll())
                        {
                            consecutiveFailures = 0;
                            continue;
                        }

                        consecutiveFailures++;
                        if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES && ReceivedPacketsSinceConnected > 0)
                        {
                            IsReconnecting = true;
                            await RebuildUntilAnsweredAsync(token);
                            consecutiveFailures = 0;
                            IsReconnecting = false;
                            ConnectionRestored?.Invoke();
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Station poll failed");
                    }
                }
            }, token);
        }

        /// <summary>
        /// A port whose device dropped out cannot be reused, so each attempt closes it and opens a
        /// new one, until the top heater answers or the link is closed.
        /// </summary>
        private async Task RebuildUntilAnsweredAsync(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                lock (_lockObj)
                {
                    ClosePort();
                    try
                    {
                        _serialPort = CreatePort();
                        _serialPort.Open();
                    }
                    catch
                    {
                        ClosePort();
                    }
                }

                if (Read(TopHeaterAddress, "PV") != null)
                    return;

                await Task.Delay(1000, token);
            }
        }

        /// <summary>
        /// Reads the live values. The poll fails, and adds no sample, when the top heater does not
        /// answer its measured temperature; the other values keep their last reading when a
        /// single read is lost.
        /// </summary>
        private bool Poll()
        {
            decimal? temperature = ReadNumber(TopHeaterAddress, "PV");
            if (temperature == null)
                return false;

            CurrentTemperature = temperature.Value + ThermocoupleCalibration;
            CurrentSetPoint = ReadNumber(TopHeaterAddress, "SP") ?? CurrentSetPoint;
            CurrentOutputPower = ReadNumber(TopHeaterAddress, "OP") ?? CurrentOutputPower;
            decimal? segment = ReadNumber(TopHeaterAddress, "SE");
            if (segment != null)
                IsRunning = segment.Value != 0;
            CurrentPIDPValue = ReadNumber(TopHeaterAddress, "XP") ?? CurrentPIDPValue;
            CurrentPIDIValue = ReadNumber(TopHeaterAddress, "TI") ?? CurrentPIDIValue;
            CurrentPIDDValue = ReadNumber(TopHeaterAddress, "TD") ?? CurrentPIDDValue;
            decimal? bedTemperature = ReadNumber(BottomHeaterAddress, "PV");
            if (bedTemperature != null)
                CurrentBedTemperature = bedTemperature.Value + ThermocoupleCalibration;

            SetPointHistory.Add(CurrentSetPoint);
            PowerHistory.Add(CurrentOutputPower);
            BedTemperatureHistory.Add(CurrentBedTemperature);
            TemperatureHistory.Add(CurrentTemperature);
            return true;
        }

        /// <summary>
        /// The display form of a value: "24.", "199.5" or "-5".
        /// </summary>
        private decimal? ReadNumber(string address, string mnemonic)
        {
            string? data = Read(address, mnemonic);
            if (data != null && decimal.TryParse(data.TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
                return value;
            return null;
        }

        /// <summary>
        /// The address goes on the wire with each digit twice: "01" is sent as "0011".
        /// </summary>
        private static string WireAddress(string address)
        {
            var builder = new StringBuilder();
            foreach (char digit in address.PadLeft(2, '0'))
                builder.Append(digit).Append(digit);
            return builder.ToString();
        }

        private static byte Bcc(byte[] bytes, int start, int end)
        {
            byte bcc = 0;
            for (int i = start; i <= end; i++)
                bcc ^= bytes[i];
            return bcc;
        }

        /// <summary>
        /// EOT, address, mnemonic, ENQ; the reply is STX, mnemonic, DATA, ETX, BCC. Answers the
        /// DATA, or null when no valid reply came.
        /// </summary>
        private string? Read(string address, string mnemonic)
        {
            byte[] request = Encoding.ASCII.GetBytes("\u0004" + WireAddress(address) + mnemonic + "\u0005");
            lock (_lockObj)
            {
                try
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        return null;

                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(request, 0, request.Length);

                    while (_serialPort.ReadByte() != STX) { }
                    var reply = new List<byte> { STX };
                    int b;
                    do
                    {
                        b = _serialPort.ReadByte();
                        reply.Add((byte)b);
                    } while (b != ETX);
                    byte[] frame = reply.ToArray();
                    byte bcc = (byte)_serialPort.ReadByte();

                    string body = Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
                    if (bcc != Bcc(frame, 1, frame.Length - 1) || !body.StartsWith(mnemonic, StringComparison.Ordinal))
                        return null;

                    ReceivedPacketsSinceConnected++;
                    return body.Substring(mnemonic.Length);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// EOT, address, STX, mnemonic, DATA, ETX, BCC; the station answers ACK or NAK. A refusal
        /// or a missing answer is logged and never thrown, since the process timer calls this.
        /// </summary>
        private bool Write(string address, string mnemonic, string data)
        {
            string head = "\u0004" + WireAddress(address);
            byte[] body = Encoding.ASCII.GetBytes(mnemonic + data + "\u0003");
            byte[] request = new byte[head.Length + 1 + body.Length + 1];
            Encoding.ASCII.GetBytes(head, 0, head.Length, request, 0);
            request[head.Length] = STX;
            body.CopyTo(request, head.Length + 1);
            request[request.Length - 1] = Bcc(body, 0, body.Length - 1);

            int answer = -1;
            lock (_lockObj)
            {
                try
                {
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.DiscardInBuffer();
                        _serialPort.Write(request, 0, request.Length);
                        answer = _serialPort.ReadByte();
                        if (answer == ACK || answer == NAK)
                            ReceivedPacketsSinceConnected++;
                    }
                }
                catch { }
            }

            if (answer == ACK)
                return true;

            LogError(answer == NAK
                ? $"The station refused {mnemonic}={data} at address {address}."
                : $"No answer from the station to {mnemonic}={data} at address {address}.");
            return false;
        }
    }
}
