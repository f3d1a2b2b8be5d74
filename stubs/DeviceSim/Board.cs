// Stand-in for the thermocouple bed controller board (ReworkTC): an ESP32 that answers STATUS
// with its live state and does the work of each command on a simple thermal model. Commands
// other than STATUS get no reply, as on the board.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace DeviceSim
{
    public class Board
    {
        private const double Ambient = 25;
        /// <summary>
        /// How long an auto-tune runs before the new gains are set.
        /// </summary>
        private const double TuneSeconds = 3;

        private readonly string _portName;
        private readonly string _version;
        private readonly object _lock = new object();

        private double _temperature = Ambient;
        private int _setPoint;
        private int _power;
        private int _maxPower = 100;
        private bool _enabled;
        private int? _heldPower;
        private bool _bridged;
        private int _bridgeTemperature;
        private decimal _kp = 2.0m;
        private decimal _ki = 0.05m;
        private decimal _kd = 1.0m;
        private bool _tuning;
        private double _tuneElapsed;
        private double _tunePeak;

        public Board(string portName, string version)
        {
            _portName = portName;
            _version = version;
        }

        public void Run(CancellationToken token)
        {
            using var port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                NewLine = "\n",
                ReadTimeout = SerialPort.InfiniteTimeout
            };
            port.Open();
            Console.WriteLine($"board on {_portName}");

            Program.StartSimulation(_lock, Advance, token);

            while (!token.IsCancellationRequested)
            {
                string command = port.ReadLine().Trim();
                string? reply;
                lock (_lock)
                    reply = Execute(command);
                if (reply != null)
                    port.WriteLine(reply);
            }
        }

        private static bool TryInt(string text, int min, int max, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        private static bool TryGain(string text, out decimal value)
        {
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        /// <summary>
        /// Answers STATUS; every other command changes the state and is not answered.
        /// </summary>
        private string? Execute(string command)
        {
            string[] parts = command.Split(':', 2);
            string argument = parts.Length > 1 ? parts[1] : "";
            switch (parts[0].ToUpperInvariant())
            {
                case "STATUS":
                    return string.Format(CultureInfo.InvariantCulture,
                        "TEMP:{0:0.0} SETPOINT:{1} POWER:{2} MAX_POWER:{3} ENABLED:{4} KP:{5} KI:{6} KD:{7} AT:{8} VERSION:{9}",
                        _temperature, _setPoint, _power, _maxPower, _enabled ? 1 : 0, _kp, _ki, _kd, _tuning ? "ACTIVE" : "IDLE", _version);
                case "ON":
                    _enabled = true;
                    break;
                case "OFF":
                    // Off ends an auto-tune and a held power too: no power until told again.
                    _enabled = false;
                    _tuning = false;
                    _heldPower = null;
                    break;
                case "SET":
                    if (TryInt(argument, 0, 400, out int setPoint))
                        _setPoint = setPoint;
                    break;
                case "POWER":
                    if (TryInt(argument, 0, 100, out int power))
                        _heldPower = power;
                    break;
                case "MAXPOWER":
                    if (TryInt(argument, 0, 100, out int maxPower))
                        _maxPower = maxPower;
                    break;
                case "RELEASE":
                    _heldPower = null;
                    break;
                case "TBRDG":
                    if (argument == "ON" || argument == "OFF")
                        _bridged = argument == "ON";
                    break;
                case "BRT":
                    if (TryInt(argument, 0, 400, out int bridgeTemperature))
                        _bridgeTemperature = bridgeTemperature;
                    break;
                case "TUNE":
                    _tuning = true;
                    _enabled = true;
                    _tuneElapsed = 0;
                    _tunePeak = _temperature;
                    break;
                case "CANCEL":
                    _tuning = false;
                    break;
                case "KP":
                    if (TryGain(argument, out decimal kp))
                        _kp = kp;
                    break;
                case "KI":
                    if (TryGain(argument, out decimal ki))
                        _ki = ki;
                    break;
                case "KD":
                    if (TryGain(argument, out decimal kd))
                        _kd = kd;
                    break;
            }
            return null;
        }

        private void Advance(double seconds)
        {
            // The regulator works on the bridged temperature while the bridge is on.
            double regulated = _bridged ? _bridgeTemperature : _temperature;
            // Only KP enters the power in this stub: KI and KD are stored, reported by STATUS and
            // set by auto-tune, but never applied, whereas a regulator with these three gains also
            // uses the integral and derivative terms.
            if (_heldPower != null)
                _power = _heldPower.Value;
            else if (_enabled)
                _power = (int)Math.Clamp((double)_kp * (_setPoint - regulated), 0, _maxPower);
            else
                _power = 0;

            _temperature += seconds * (_power * 0.1 - (_temperature - Ambient) * 0.02);

            if (_tuning)
            {
                // The new gains come from how fast the heater rose over the tuning run.
                _tuneElapsed += seconds;
                _tunePeak = Math.Max(_tunePeak, _temperature);
                if (_tuneElapsed >= TuneSeconds)
                {
                    double rise = Math.Max(0.1, (_tunePeak - Ambient) / _tuneElapsed);
                    _kp = Math.Round((decimal)(20 / rise), 2);
                    _ki = Math.Round(_kp / 40, 3);
                    _kd = Math.Round(_kp * 4, 2);
                    _tuning = false;
                    _enabled = false;
                }
            }
        }
    }
}
