// Stand-in for the rework station: two AL808-type program temperature controllers (top and
// bottom heater) on one serial line. It answers reads and writes of the ASCII poll/select
// protocol for its two addresses and runs the uploaded program on a simple thermal model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DeviceSim
{
    public class Station
    {
        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private readonly string _portName;
        private readonly Dictionary<string, Controller> _controllers = new Dictionary<string, Controller>();
        private readonly object _lock = new object();

        public Station(string portName, string topAddress, string bottomAddress)
        {
            _portName = portName;
            _controllers[topAddress] = new Controller();
            _controllers[bottomAddress] = new Controller();
        }

        public void Run(CancellationToken token)
        {
            using var port = new SerialPort(_portName, 9600, Parity.Even, 7, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = SerialPort.InfiniteTimeout
            };
            port.Open();
            Console.WriteLine($"station on {_portName}");

            Program.StartSimulation(_lock, seconds =>
            {
                foreach (var controller in _controllers.Values)
                    controller.Advance((decimal)seconds);
            }, token);

            var frame = new List<byte>();
            bool inFrame = false;
            while (!token.IsCancellationRequested)
            {
                int b = port.ReadByte();
                if (b < 0)
                    break;

                // Every request starts with EOT, which also drops whatever came before it; only
                // the BCC after a write's ETX may take any value.
                bool awaitingBcc = inFrame && frame.Count > 5 && frame[4] == STX && frame[^1] == ETX;
                if (b == EOT && !awaitingBcc)
                {
                    frame.Clear();
                    inFrame = true;
                    continue;
                }
                if (!inFrame)
                    continue;

                frame.Add((byte)b);
                byte[]? reply = null;
                if (frame.Count == 7 && frame[4] != STX)
                {
                    inFrame = false;
                    if (frame[6] == ENQ)
                        reply = AnswerRead(Encoding.ASCII.GetString(frame.ToArray(), 0, 4), Encoding.ASCII.GetString(frame.ToArray(), 4, 2));
                }
                else if (awaitingBcc)
                {
                    inFrame = false;
                    reply = AnswerWrite(frame.ToArray());
                }

                if (reply != null)
                    port.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// "0011" is address 01; a digit not sent twice is no address.
        /// </summary>
        private Controller? Addressed(string wireAddress)
        {
            if (wireAddress[0] != wireAddress[1] || wireAddress[2] != wireAddress[3])
                return null;
            _controllers.TryGetValue($"{wireAddress[0]}{wireAddress[2]}", out var controller);
            return controller;
        }

        private byte[]? AnswerRead(string wireAddress, string mnemonic)
        {
            string? data;
            lock (_lock)
            {
                data = Addressed(wireAddress)?.Read(mnemonic);
            }
            if (data == null)
                return null;

            byte[] body = Encoding.ASCII.GetBytes(mnemonic + data + "\u0003");
            byte[] reply = new byte[body.Length + 2];
            reply[0] = STX;
            body.CopyTo(reply, 1);
            reply[reply.Length - 1] = Bcc(body);
            return reply;
        }

        /// <summary>
        /// The frame after EOT: address, STX, mnemonic, DATA, ETX, BCC.
        /// </summary>
        private byte[]? AnswerWrite(byte[] frame)
        {
            byte[] body = frame[5..^1];
            if (body.Length < 3 || Bcc(body) != frame[^1])
                return null;

            string text = Encoding.ASCII.GetString(body, 0, body.Length - 1);
            lock (_lock)
            {
                var controller = Addressed(Encoding.ASCII.GetString(frame, 0, 4));
                if (controller == null)
                    return null;
                return new[] { controller.Write(text[..2], text[2..]) ? ACK : NAK };
            }
        }

        private static byte Bcc(byte[] bytes)
        {
            byte bcc = 0;
            foreach (byte b in bytes)
                bcc ^= b;
            return bcc;
        }

        private class Segment
        {
            public decimal Ramp;
            public decimal? Level;
            public int Dwell;
        }

        private class ProgramBank
        {
            public decimal Holdback;
            public Segment[] Segments = new Segment[10];

            public ProgramBank()
            {
                for (int i = 0; i < Segments.Length; i++)
                    Segments[i] = new Segment();
            }
        }

        /// <summary>
        /// One controller: ten program banks of nine segments, a working set point that follows
        /// the running program, and a heater whose temperature lags the set point.
        /// </summary>
        private class Controller
        {
            private const decimal Ambient = 25m;

            private readonly ProgramBank[] _programs = new ProgramBank[10];
            private int _channel;
            private int _runningProgram;
            private int _segment;
            private bool _held;
            private bool _dwelling;
            private decimal _dwellElapsed;
            private decimal _pv = Ambient;
            private decimal _sp = Ambient;
            private decimal _op;

            public Controller()
            {
                for (int i = 0; i < _programs.Length; i++)
                    _programs[i] = new ProgramBank();
            }

            private static string Display(decimal value)
            {
                value = Math.Round(value, 1);
                return value == Math.Truncate(value)
                    ? value.ToString("0", CultureInfo.InvariantCulture) + "."
                    : value.ToString("0.0", CultureInfo.InvariantCulture);
            }

            private string OperatingStatus => _segment == 0 ? ">0000" : _held ? ">0003" : ">0002";

            public string? Read(string mnemonic)
            {
                var bank = _programs[_channel];
                switch (mnemonic)
                {
                    case "PV": return Display(_pv);
                    case "SP": return Display(_sp);
                    case "OP": return Display(_op);
                    // XP, TI and TD read fixed values in this stub, and a write of them fails as
                    // an unknown mnemonic; on a controller these are its own tuning parameters,
                    // which are set on it and can differ.
                    case "XP": return Display(8.5m);
                    case "TI": return Display(120m);
                    case "TD": return Display(30m);
                    case "SE": return _segment.ToString(CultureInfo.InvariantCulture);
                    case "OS": return OperatingStatus;
                    case "ch": return _channel.ToString(CultureInfo.InvariantCulture);
                    case "Hb": return Display(bank.Holdback);
                }

                int n = SegmentNumber(mnemonic);
                if (n == 0)
                    return null;
                return mnemonic[0] switch
                {
                    'r' => Display(bank.Segments[n].Ramp),
                    'l' => bank.Segments[n].Level is decimal level ? Display(level) : "",
                    _ => bank.Segments[n].Dwell.ToString(CultureInfo.InvariantCulture)
                };
            }

            private static int SegmentNumber(string mnemonic)
            {
                if ("rlt".IndexOf(mnemonic[0]) < 0 || mnemonic[1] < '1' || mnemonic[1] > '9')
                    return 0;
                return mnemonic[1] - '0';
            }

            private static bool TryNumber(string data, out decimal value)
            {
                return decimal.TryParse(data.TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            /// <summary>
            /// False is a NAK: a value out of range, text that is not a number, or a mnemonic
            /// that can't be written.
            /// </summary>
            public bool Write(string mnemonic, string data)
            {
                var bank = _programs[_channel];
                switch (mnemonic)
                {
                    case "OS":
                        return Control(data);
                    case "ch":
                        if (!int.TryParse(data, NumberStyles.None, CultureInfo.InvariantCulture, out int channel) || channel > 9)
                            return false;
                        _channel = channel;
                        return true;
                    case "Hb":
                        if (!TryNumber(data, out decimal holdback) || holdback < 0 || holdback > 999)
                            return false;
                        bank.Holdback = holdback;
                        return true;
                }

                int n = SegmentNumber(mnemonic);
                if (n == 0 || !TryNumber(data, out decimal value))
                    return false;
                var segment = bank.Segments[n];
                switch (mnemonic[0])
                {
                    case 'r':
                        if (value < -99.99m || value > 99.99m)
                            return false;
                        segment.Ramp = value;
                        return true;
                    case 'l':
                        if (value < -50 || value > 999)
                            return false;
                        segment.Level = value;
                        return true;
                    default:
                        if (value < 0 || value > 99999 || value != Math.Truncate(value))
                            return false;
                        segment.Dwell = (int)value;
                        return true;
                }
            }

            private bool Control(string status)
            {
                switch (status)
                {
                    case ">0000":
                        _segment = 0;
                        _held = false;
                        return true;
                    case ">0002":
                        if (_segment == 0)
                        {
                            // A program starts from the measured temperature.
                            _runningProgram = _channel;
                            _sp = _pv;
                            BeginSegment(1);
                        }
                        _held = false;
                        return true;
                    case ">0003":
                        if (_segment == 0)
                            return false;
                        _held = true;
                        return true;
                }
                return false;
            }

            /// <summary>
            /// A segment with no level ends the program.
            /// </summary>
            private void BeginSegment(int n)
            {
                if (n > 9 || _programs[_runningProgram].Segments[n].Level == null)
                {
                    _segment = 0;
                    _held = false;
                    return;
                }
                _segment = n;
                _dwelling = false;
                _dwellElapsed = 0;
            }

            public void Advance(decimal seconds)
            {
                if (_segment != 0 && !_held)
                {
                    var segment = _programs[_runningProgram].Segments[_segment];
                    decimal level = segment.Level ?? _sp;
                    if (!_dwelling)
                    {
                        // A ramp of 0 steps straight to the level.
                        decimal step = segment.Ramp == 0 ? Math.Abs(level - _sp) : Math.Abs(segment.Ramp) * seconds;
                        _sp = Math.Abs(level - _sp) <= step ? level : _sp + Math.Sign(level - _sp) * step;
                        _dwelling = _sp == level;
                    }
                    else
                    {
                        _dwellElapsed += seconds;
                        if (_dwellElapsed >= segment.Dwell)
                            BeginSegment(_segment + 1);
                    }
                }

                // The heater only heats, while a program runs or holds; otherwise it cools down
                // slowly, never below the ambient temperature.
                decimal target = _segment != 0 ? Math.Max(_sp, Ambient) : Ambient;
                _op = _segment != 0 ? Math.Clamp((_sp - _pv) * 10, 0, 100) : 0;
                decimal lag = _segment != 0 && target > _pv ? 2m : 30m;
                _pv += (target - _pv) * Math.Min(1m, seconds / lag);
            }
        }
    }
}
