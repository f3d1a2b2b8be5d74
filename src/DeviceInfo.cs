/*
 * Bindable model of one controller device: it owns a ReworkTC built from PortName and BaudRate and
 * mirrors that controller's readings into properties that raise PropertyChanged. Initialize or
 * TryReconnectToPort must create the controller first; until then UpdateStatus, Start, Stop and
 * RefreshFirmwareVersionAsync do nothing. UpdateStatus is the polling step that copies readings
 * and grows a bounded temperature history. FirmwareStatusText and BridgeStatusText are computed on
 * each read, so setters of their inputs also announce them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ReworkPro
{
    public class DeviceInfo : INotifyPropertyChanged
    {
        private string _name = "";
        private string _portName = "";
        /// <summary>
        /// Null until Initialize or a successful TryReconnectToPort runs, and set back to null when
        /// reconnecting fails; every operation below checks it for null first.
        /// </summary>
        private ReworkTC? _controller;
        private decimal _currentTemperature = 0;
        private int _setPoint = 0;
        private int _power = 0;
        private bool _isVisible = true;
        private Color _displayColor = Colors.Gray;
        private bool _isConnected = true;
        private int _baudRate = 115200;
        private bool _isActive = false;
        private DeviceBridgeMode _bridgeMode;
        /// <summary>
        /// Appended to only by UpdateStatus, one reading per call, oldest first, and trimmed to the
        /// newest 3600 entries.
        /// </summary>
        public List<decimal> TemperatureHistory { get; } = new();

        private string _firmwareVersion = "";
        private string _bridgeMasterDeviceName = "";
        private string _bridgeSlaveDeviceName = "";
        /// <summary>
        /// Kept in step with _bridgeSlaveDeviceName: setting the single name replaces this list
        /// with that one name, and setting the list makes the single name its first entry.
        /// </summary>
        private List<string> _bridgeSlaveDeviceNames = new();
        private string _latestFirmwareVersion = "";
        private bool _hasFirmwareUpdateAvailable = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name
        {
            get => _name;
            set
            {
                // Each setter in this class compares first and notifies only on a real change, so
                // polling that repeats the same reading raises no events.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string PortName
        {
            get => _portName;
            set
            {
                if (_portName != value)
                {
                    _portName = value;
                    OnPropertyChanged(nameof(PortName));
                }
            }
        }

        public decimal CurrentTemperature
        {
            get => _currentTemperature;
            set
            {
                if (_currentTemperature != value)
                {
                    _currentTemperature = value;
                    OnPropertyChanged(nameof(CurrentTemperature));
                }
            }
        }

        public int SetPoint
        {
            get => _setPoint;
            set
            {
                if (_setPoint != value)
                {
                    _setPoint = value;
                    OnPropertyChanged(nameof(SetPoint));
                }
            }
        }

        public int Power
        {
            get => _power;
            set
            {
                if (_power != value)
                {
                    _power = value;
                    OnPropertyChanged(nameof(Power));
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        public Color DisplayColor
        {
            get => _displayColor;
            set
            {
                if (_displayColor != value)
                {
                    _displayColor = value;
                    OnPropertyChanged(nameof(DisplayColor));
                }
            }
        }

        public int BaudRate
        {
            get => _baudRate;
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                    OnPropertyChanged(nameof(BaudRate));
                }
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        public string FirmwareVersion
        {
            // Null, empty or whitespace reads back as the text Unknown, while the setter compares
            // against the raw field, so assigning Unknown over an empty value still counts as a
            // change and notifies.
            get => string.IsNullOrWhiteSpace(_firmwareVersion) ? "Unknown" : _firmwareVersion;
            set
            {
                if (_firmwareVersion != value)
                {
                    _firmwareVersion = value;
                    OnPropertyChanged(nameof(FirmwareVersion));
                    // FirmwareStatusText is computed from this value, so bindings to it must be
                    // told as well.
                    OnPropertyChanged(nameof(FirmwareStatusText));
                }
            }
        }

        public string LatestFirmwareVersion
        {
            get => _latestFirmwareVersion;
            set
            {
                if (_latestFirmwareVersion != value)
                {
                    _latestFirmwareVersion = value;
                    OnPropertyChanged(nameof(LatestFirmwareVersion));
                    OnPropertyChanged(nameof(FirmwareStatusText));
                    // The update flag itself is not recomputed here; RefreshFirmwareVersionAsync
                    // assigns it right after setting this value.
                    OnPropertyChanged(nameof(HasFirmwareUpdateAvailable));
                }
            }
        }

        public bool HasFirmwareUpdateAvailable
        {
            get => _hasFirmwareUpdateAvailable;
            set
            {
                if (_hasFirmwareUpdateAvailable != value)
                {
                    _hasFirmwareUpdateAvailable = value;
                    OnPropertyChanged(nameof(HasFirmwareUpdateAvailable));
                    OnPropertyChanged(nameof(FirmwareStatusText));
                }
            }
        }

        public string FirmwareStatusText
        {
            get
            {
                // The update notice takes priority over the minimum-version warning. E.g. version
                // 1.2 with the flag set and latest 1.4 yields "1.2 (update available: 1.4)"; with
                // the flag set but latest blank it falls through to the minimum check.
                if (HasFirmwareUpdateAvailable && !string.IsNullOrWhiteSpace(LatestFirmwareVersion))
                    return $"{FirmwareVersion} (update available: {LatestFirmwareVersion})";

                if (ReworkTC.IsVersionBelowMinimum(FirmwareVersion))
                    return $"{FirmwareVersion} (requires {ReworkTC.MinimumRequiredVersion}+)";

                return FirmwareVersion;
            }
        }

        public DeviceBridgeMode BridgeMode
        {
            get => _bridgeMode;
            set
            {
                if (_bridgeMode != value)
                {
                    _bridgeMode = value;
                    OnPropertyChanged(nameof(BridgeMode));
                    OnPropertyChanged(nameof(BridgeStatusText));
                }
            }
        }

        public string BridgeMasterDeviceName
        {
            get => _bridgeMasterDeviceName;
            set
            {
                if (_bridgeMasterDeviceName != value)
                {
                    _bridgeMasterDeviceName = value;
                    OnPropertyChanged(nameof(BridgeMasterDeviceName));
                    OnPropertyChanged(nameof(BridgeStatusText));
                }
            }
        }

        public string BridgeSlaveDeviceName
        {
            get => _bridgeSlaveDeviceName;
            set
            {
                if (_bridgeSlaveDeviceName != value)
                {
                    _bridgeSlaveDeviceName = value;
                    // A non-blank name replaces the whole list with just that name; a blank name
                    // leaves a non-empty list as it is, so BridgeStatusText can still show earlier
                    // slaves.
                    if (!string.IsNullOrWhiteSpace(value))
                        _bridgeSlaveDeviceNames = new List<string> { value };
                    else if (_bridgeSlaveDeviceNames.Count == 0)
                        _bridgeSlaveDeviceNames = new List<string>();

                    OnPropertyChanged(nameof(BridgeSlaveDeviceName));
                    OnPropertyChanged(nameof(BridgeSlaveDeviceNames));
                    OnPropertyChanged(nameof(BridgeStatusText));
                }
            }
        }

        public List<string> BridgeSlaveDeviceNames
        {
            get => _bridgeSlaveDeviceNames;
            set
            {
                // Null becomes empty, blank names are dropped and duplicates are removed
                // case-insensitively keeping the first spelling, e.g. ["A", " ", "a", "B"] becomes
                // ["A", "B"].
                var normalized = (value ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Compared case-insensitively, so a list differing only in letter case counts as
                // unchanged and raises no events.
                if (_bridgeSlaveDeviceNames.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
                    return;

                _bridgeSlaveDeviceNames = normalized;
                // An empty list clears the single name too.
                _bridgeSlaveDeviceName = normalized.FirstOrDefault() ?? string.Empty;
                OnPropertyChanged(nameof(BridgeSlaveDeviceNames));
                OnPropertyChanged(nameof(BridgeSlaveDeviceName));
                OnPropertyChanged(nameof(BridgeStatusText));
            }
        }

        public string BridgeStatusText
        {
            get
            {
                // The slave list wins over the master name: a device with targets shows an
                // outgoing arrow, one with only a master shows an incoming arrow, and any mode
                // other than PowerBridge is labelled Temp. E.g. PowerBridge with slaves B and C
                // gives "Power bridge -> B, C"; with no slaves but master A it gives "Power bridge
                // <- A".
                if (BridgeMode == DeviceBridgeMode.None)
                    return string.Empty;

                if (_bridgeSlaveDeviceNames.Count > 0)
                {
                    var targets = string.Join(", ", _bridgeSlaveDeviceNames);
                    return BridgeMode == DeviceBridgeMode.PowerBridge
                        ? $"Power bridge -> {targets}"
                        : $"Temp bridge -> {targets}";
                }
                if (!string.IsNullOrWhiteSpace(BridgeMasterDeviceName))
                {
                    return BridgeMode == DeviceBridgeMode.PowerBridge
                        ? $"Power bridge <- {BridgeMasterDeviceName}"
                        : $"Temp bridge <- {BridgeMasterDeviceName}";
                }

                return "Bridge";
            }
        }

        public void Initialize(int baudRate = 115200)
        {
            // Checked before any controller is built; unlike in TryReconnectToPort, exceptions
            // from the ReworkTC constructor reach the caller here.
            if (string.IsNullOrWhiteSpace(PortName))
                throw new ArgumentException("Port name is required");

            BaudRate = baudRate;
            _controller = new ReworkTC(PortName, baudRate);
            FirmwareVersion = _controller.DeviceVersion;
            // Counts as connected only while the port is open and the controller is not
            // reconnecting.
            IsConnected = _controller.IsOpen && !_controller.IsReconnecting;
        }

        public bool TryReconnectToPort(string portName, int baudRate = 115200)
        {
            // A blank port name returns false without touching the current controller or any
            // property.
            if (string.IsNullOrWhiteSpace(portName))
                return false;

            try
            {
                // The old controller is disconnected and disposed before the new one is
                // constructed; an exception anywhere in this block, teardown included, lands in
                // the catch.
                _controller?.Disconnect();
                _controller?.Dispose();
                _controller = null;

                PortName = portName;
                BaudRate = baudRate;
                _controller = new ReworkTC(portName, baudRate);

                FirmwareVersion = _controller.DeviceVersion;
                IsConnected = _controller.IsOpen && !_controller.IsReconnecting;
                return true;
            }
            catch
            {
                // Failure leaves no controller, keeps the requested port name, shows firmware as
                // Offline and zeroes the live readings; TemperatureHistory is left as it was.
                _controller = null;
                PortName = portName;
                FirmwareVersion = "Offline";
                IsConnected = false;
                CurrentTemperature = 0;
                SetPoint = 0;
                Power = 0;
                return false;
            }
        }

        /// <summary>
        /// Null before initialization or after a failed reconnect, so callers must check it.
        /// </summary>
        public ReworkTC? GetController() => _controller;

        public void UpdateStatus()
        {
            // With a controller present, every reading is copied in one pass and each setter
            // raises its event only if the value moved.
            if (_controller == null) return;

            CurrentTemperature = _controller.CurrentTemperature;
            SetPoint = _controller.SetPoint;
            Power = _controller.Power;
            IsConnected = _controller.IsOpen && !_controller.IsReconnecting;
            IsActive = _controller.IsEnabled;
            FirmwareVersion = _controller.DeviceVersion;
            
            // Track temperature history (keep last 3600 readings)
            TemperatureHistory.Add(CurrentTemperature);
            // After the 3601st call the list holds readings 2 through 3601, since the oldest is
            // dropped from the front.
            if (TemperatureHistory.Count > 3600)
                TemperatureHistory.RemoveAt(0);
        }

        public void Start()
        {
            // Like Stop, silently does nothing without a controller.
            _controller?.TurnOn();
        }

        public void Stop()
        {
            _controller?.TurnOff();
        }

        public void Pause()
        {
        }

        public void Dispose()
        {
            // The reference is kept after disposal, so GetController still returns the disposed
            // instance.
            _controller?.Disconnect();
            _controller?.Dispose();
        }

        public async Task RefreshFirmwareVersionAsync()
        {
            if (_controller == null)
                return;

            try
            {
                FirmwareVersion = _controller.DeviceVersion;
                var latestVersion = await ReworkTC.GetLatestFirmwareVersionAsync();
                LatestFirmwareVersion = latestVersion ?? string.Empty;
                // Order matters: the newer-than comparison runs first, and when no latest version
                // was obtained the flag is overwritten by the minimum-version check. E.g. a blank
                // latest version with a device below minimum sets the flag true.
                HasFirmwareUpdateAvailable = ReworkTC.IsVersionNewerThan(FirmwareVersion, LatestFirmwareVersion);
                if (string.IsNullOrWhiteSpace(LatestFirmwareVersion))
                    HasFirmwareUpdateAvailable = ReworkTC.IsVersionBelowMinimum(FirmwareVersion);
            }
            catch
            {
                // On any exception LatestFirmwareVersion keeps whatever was last assigned, and the
                // flag falls back to the minimum-version check.
                FirmwareVersion = _controller.DeviceVersion;
                HasFirmwareUpdateAvailable = ReworkTC.IsVersionBelowMinimum(FirmwareVersion);
            }
        }

        /// <summary>
        /// Callers here pass explicit names via nameof so one setter can announce dependent
        /// properties; CallerMemberName only fills in the name when none is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
