/*
 * Drives a temperature controller over a serial line using a plain-text protocol: each command is
 * one newline-terminated ASCII line, and the device answers STATUS with space-separated KEY:VALUE
 * tokens. The constructor opens and validates the port, and a background loop then polls STATUS
 * about once a second. Each reply is parsed into change-notifying properties, StatusUpdated is
 * raised and a bounded temperature history is kept. After three failed polls the loop rebuilds the
 * port until a poll succeeds, raising ConnectionLost once after five failed rebuilds and
 * ConnectionRestored when polling recovers. One lock object serializes every use of the shared
 * port between that loop and the command methods, and static helpers probe ports, detect the baud
 * rate and compare firmware version strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.ComponentModel;

namespace ReworkPro
{
    public class ReworkTC : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound on TemperatureHistory. One sample is added per successful poll, and polls
        /// are spaced just over a second apart, so a full list spans roughly the last half hour of
        /// good readings.
        /// </summary>
        private const int MAX_HISTORY = 1500;
        private SerialPort? _serialPort;
        /// <summary>
        /// Both belong to the current poll loop; StopStatusPolling cancels, waits on and then
        /// clears them.
        /// </summary>
        private CancellationTokenSource? _pollCancellation;
        private Task? _pollTask;
        /// <summary>
        /// Written directly by TurnOn, TurnOff and the ENABLED status token, bypassing any setter;
        /// only the status parse raises PropertyChanged for IsEnabled.
        /// </summary>
        private bool _isEnabled;
        private bool _disposed;
        private decimal _currentTemperature;
        private int _setPoint;
        private int _power;
        private int _maxPower;
        private bool _isAutoTuneActive;
        private decimal _kp;
        private decimal _ki;
        private decimal _kd;
        private readonly string _portName;
        private readonly int _baudRate;
        private bool _isReconnecting;
        /// <summary>
        /// Number of failed polls in a row that moves the poll loop into reconnect mode; a single
        /// success resets the count.
        /// </summary>
        private const int MAX_CONSECUTIVE_FAILURES = 3;
        /// <summary>
        /// Recovery attempt count after which the port is released, IsOpen is re-announced and the
        /// lost-connection callback runs; attempts continue afterwards.
        /// </summary>
        private const int MAX_RECONNECT_ATTEMPTS_BEFORE_NOTIFY = 5;

        /// <summary>
        /// Guards _serialPort. The poll loop, recovery, command sends, Connect and Disconnect all
        /// take it, and because a C# lock is reentrant on the same thread, Connect may call
        /// RequestStatus and Disconnect may call TurnOff while already holding it.
        /// </summary>
        private readonly object _lockObj = new object();
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// This and the similar properties below raise PropertyChanged only when the value actually
        /// changes, so repeated identical status replies produce no notifications for them.
        /// </summary>
        public decimal CurrentTemperature
        {
            get => _currentTemperature;
            private set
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
            private set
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
            private set
            {
                if (_power != value)
                {
                    _power = value;
                    OnPropertyChanged(nameof(Power));
                }
            }
        }
        public int MaxPower
        {
            get => _maxPower;
            private set
            {
                if (_maxPower != value)
                {
                    _maxPower = value;
                    OnPropertyChanged(nameof(MaxPower));
                }
            }
        }
        /// <summary>
        /// Changes arrive only through _isEnabled, so bindings learn of them only from the ENABLED
        /// token's notification in the status parse.
        /// </summary>
        public bool IsEnabled => _isEnabled;

        public bool IsAutoTuneActive
        {
            get => _isAutoTuneActive;
            private set
            {
                if (_isAutoTuneActive != value)
                {
                    _isAutoTuneActive = value;
                    OnPropertyChanged(nameof(IsAutoTuneActive));
                }
            }
        }

        /// <summary>
        /// Reads the port itself rather than a stored flag, so it reports false after a failed open
        /// or after recovery has released the port; code that replaces the port raises
        /// PropertyChanged for it by hand.
        /// </summary>
        public bool IsOpen => _serialPort?.IsOpen ?? false;
        public bool IsReconnecting
        {
            get => _isReconnecting;
            private set
            {
                if (_isReconnecting != value)
                {
                    _isReconnecting = value;
                    OnPropertyChanged(nameof(IsReconnecting));
                }
            }
        }

        public decimal Kp
        {
            get => _kp;
            private set
            {
                if (_kp != value)
                {
                    _kp = value;
                    OnPropertyChanged(nameof(Kp));
                }
            }
        }

        public decimal Ki
        {
            get => _ki;
            private set
            {
                if (_ki != value)
                {
                    _ki = value;
                    OnPropertyChanged(nameof(Ki));
                }
            }
        }

        public decimal Kd
        {
            get => _kd;
            private set
            {
                if (_kd != value)
                {
                    _kd = value;
                    OnPropertyChanged(nameof(Kd));
                }
            }
        }
        public string CurrentPort => _portName;

        /// <summary>
        /// Raised once per parsed status reply, carrying the full current state, including values
        /// the reply did not mention.
        /// </summary>
        public event EventHandler<StatusUpdateEventArgs>? StatusUpdated;
        /// <summary>
        /// ConnectionLost is raised at most once per outage, after five failed recovery attempts;
        /// ConnectionRestored is raised when a later recovery or poll succeeds after it.
        /// </summary>
        public event EventHandler? ConnectionLost;
        public event EventHandler? ConnectionRestored;

        /// <summary>
        /// Tried in this order by DetectBaudRateAsync, so the first rate that answers wins.
        /// </summary>
        public static readonly int[] CandidateBaudRates = { 115200, 9600 };
        public static readonly string MinimumRequiredVersion = "1.3.2";
        private const string LatestFirmwareUrl = "https://download.firmware-vendor.example/ReworkTC/latest.txt";

        /// <summary>
        /// False if either string fails to parse; no 'v' prefix is stripped here. Because
        /// DeviceVersion starts as "1.0", a check such as IsVersionAtLeast("1.3.2") stays false
        /// until a status reply has carried a VERSION token.
        /// </summary>
        public bool IsVersionAtLeast(string version)
        {
            return System.Version.TryParse(DeviceVersion, out Version deviceVer)
                && System.Version.TryParse(version, out Version required)
                && deviceVer >= required;
        }
        /// <summary>Firmware version reported by device (e.g. "1.3.2"). Defaults to "1.0" until first STATUS response.</summary>
        public string DeviceVersion { get; private set; } = "1.0";
        /// <summary>
        /// Appended only by the poll loop on successful reads and trimmed from the front, so index
        /// 0 is the oldest kept reading.
        /// </summary>
        public List<decimal> TemperatureHistory { get; } = new List<decimal>();

        /// <summary>
        /// The port is opened and validated during construction, so the constructor throws
        /// IOException when the port cannot be opened or the device gives no valid status.
        /// </summary>
        public ReworkTC(string portName, int baudRate = 115200)
        {
            _portName = portName;
            _baudRate = baudRate;
            Connect();
        }

        /// <summary>
        /// Non-invasive CH340 connection test: opens the port at the given baud rate (no DTR reset),
        /// sends STATUS, and reports whether the firmware responds with a valid response.
        /// </summary>
        public static Task<bool> TestConnectionAsync(string portName, int baudRate, CancellationToken cancellationToken = default)
        {
            // Runs on a pool thread because the SerialPort calls block. The probe uses its own
            // temporary port and never touches instance state.
            return Task.Run(() =>
            {
                SerialPort? port = null;
                try
                {
                    // NewLine "\n" makes WriteLine send and ReadLine stop at a bare line feed.
                    // ReadTimeout bounds ReadLine, so a silent device raises TimeoutException,
                    // which the catch turns into false.
                    port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                        Encoding = Encoding.ASCII,
                        ReadTimeout = 2000,
                        WriteTimeout = 2000,
                        DtrEnable = false,
                        RtsEnable = false,
                        NewLine = "\n",
                        ReceivedBytesThreshold = 1,
                    };
                    port.Open();
                    Thread.Sleep(500);
                    Thread.Sleep(300);

                    // A cancellation seen here is swallowed by the catch below and comes back as
                    // false, not as a cancelled task; only a token cancelled before Task.Run
                    // starts cancels the task itself.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Drops bytes left over from before the probe so ReadLine returns the reply to
                    // this STATUS.
                    port.DiscardInBuffer();
                    port.WriteLine("STATUS");
                    string response = port.ReadLine().Trim();
                    return IsValidStatusResponse(response);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Close and Dispose each sit in their own try, so a failure in one cannot skip
                    // the other or replace the returned result.
                    try { port?.Close(); } catch { }
                    try { port?.Dispose(); } catch { }
                }
            }, cancellationToken);
        }
        /// <summary>
        /// Attempts to auto-detect the correct baud rate for the device on <paramref name="portName"/>.
        /// </summary>
        public static async Task<int?> DetectBaudRateAsync(string portName, CancellationToken cancellationToken = default)
        {
            // Example: if 115200 gets no valid reply and 9600 does, this returns 9600 after one
            // 300 ms pause; if neither answers, it returns null after pausing once more.
            // Cancellation surfaces here as OperationCanceledException from the check or the
            // delay.
            foreach (int baudRate in CandidateBaudRates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (await TestConnectionAsync(portName, baudRate, cancellationToken))
                    return baudRate;
                await Task.Delay(300, cancellationToken);
            }
            return null;
        }

        /// <summary>
        /// A reply counts as status only if it contains both TEMP: and SETPOINT:, in any case and
        /// anywhere in the line; empty or whitespace lines fail.
        /// </summary>
        private static bool IsValidStatusResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
                return false;
            return response.IndexOf("TEMP:", StringComparison.OrdinalIgnoreCase) >= 0
                && response.IndexOf("SETPOINT:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Connect()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ReworkTC));
            // A port that is already open makes this a no-op; this check runs outside the lock.
            if (IsOpen)
                return;

            lock (_lockObj)
            {
                _serialPort = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 2000,
                    WriteTimeout = 2000,
                    DtrEnable = false,
                    RtsEnable = false,
                    NewLine = "\n",
                    ReceivedBytesThreshold = 1
                };

                // Only IOException is retried: three opens with one second between them, then the
                // last error is wrapped. Other exceptions, such as access denied, escape on the
                // first try.
                int retries = 3;
                while (retries > 0)
                {
                    try
                    {
                        _serialPort.Open();
                        Thread.Sleep(500);
                        Thread.Sleep(300);
                        break;
                    }
                    catch (IOException ex)
                    {
                        retries--;
                        if (retries > 0)
                            Thread.Sleep(1000);
                        else
                            throw new IOException($"Failed to open CH340 port {_portName} after multiple attempts", ex);
                    }
                }

                // Validate that a firmware responds at this port/baud combination before starting
                // background polling. If validation fails the caller can retry at a different baud rate.
                if (!RequestStatus())
                {
                    // The failed port is released and the field nulled, so IsOpen reads false and
                    // a later Connect builds a fresh port.
                    try { _serialPort.Close(); } catch { }
                    try { _serialPort.Dispose(); } catch { }
                    _serialPort = null;
                    throw new IOException($"Device on port {_portName} did not respond with a valid status at {_baudRate} baud.");
                }

                // Polling starts only after a validated reply.
                StartStatusPolling();
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        public void Disconnect()
        {
            if (_disposed)
                return;

            // Polling stops before the lock is taken. StopStatusPolling waits up to two seconds
            // for the loop, whose RequestStatus needs this lock, so holding it here would stall
            // that wait.
            StopStatusPolling();

            lock (_lockObj)
            {
                if (_serialPort is not null && _serialPort.IsOpen)
                {
                    // OFF is sent while the port is still open. Any failure is ignored so the
                    // close still runs.
                    try { TurnOff(); } catch { }
                    try { _serialPort.Close(); } catch { }
                    _serialPort.Dispose();
                    _serialPort = null;
                }

                OnPropertyChanged(nameof(IsOpen));
            }
        }

        /// <summary>
        /// Connect may throw, leaving the instance disconnected with polling stopped.
        /// </summary>
        public void Reconnect()
        {
            Disconnect();
            Thread.Sleep(500);
            Connect();
        }

        /// <summary>
        /// Cancels the loop, waits at most two seconds for it and ignores the exception Wait throws
        /// for a cancelled or faulted task. The fields are cleared even if the loop has not
        /// finished yet.
        /// </summary>
        private void StopStatusPolling()
        {
            _pollCancellation?.Cancel();
            try { _pollTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            _pollCancellation?.Dispose();
            _pollCancellation = null;
            _pollTask = null;
        }

        private void StartStatusPolling()
        {
            // Any previous loop is cancelled before a new source and task replace it.
            StopStatusPolling();
            _pollCancellation = new CancellationTokenSource();
            CancellationToken token = _pollCancellation.Token;
            _pollTask = Task.Run(async () =>
            {
                int consecutiveFailures = 0;
                bool connectionLostNotified = false;
                // The loop keeps its own token, so a loop that outlives StopStatusPolling's wait
                // still ends on its own cancellation and never picks up a later loop's source.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The delay sits at the top, so the first poll happens one second after
                        // start, and cancellation during the wait exits through the
                        // OperationCanceledException catch.
                        await Task.Delay(1000, token);

                        if (RequestStatus())
                        {
                            consecutiveFailures = 0;
                            // Restoration is announced only when an outage was flagged, so
                            // ordinary successful polls raise nothing.
                            if (IsReconnecting || connectionLostNotified)
                            {
                                IsReconnecting = false;
                                connectionLostNotified = false;
                                ConnectionRestored?.Invoke(this, EventArgs.Empty);
                            }
                            // Example: with 1500 entries, the 1501st add removes one element at
                            // index 0, keeping the newest 1500.
                            TemperatureHistory.Add(CurrentTemperature);
                            if (TemperatureHistory.Count > MAX_HISTORY)
                                TemperatureHistory.RemoveRange(0, TemperatureHistory.Count - MAX_HISTORY);
                        }
                        else
                        {
                            consecutiveFailures++;
                            if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
                            {
                                // TryRecoverConnectionAsync returns only on success or by throwing
                                // on cancellation, so the loop stays in recovery until the device
                                // answers or polling is stopped.
                                IsReconnecting = true;

                                // The callback sets the loop's own flag, so ConnectionLost is
                                // raised once per outage and the ConnectionRestored below can tell
                                // that an outage was announced.
                                if (await TryRecoverConnectionAsync(token, onAttemptsExhausted: () =>
                                {
                                    if (!connectionLostNotified)
                                    {
                                        connectionLostNotified = true;
                                        ConnectionLost?.Invoke(this, EventArgs.Empty);
                                    }
                                }))
                                {
                                    consecutiveFailures = 0;
                                    IsReconnecting = false;
                                    if (connectionLostNotified)
                                    {
                                        connectionLostNotified = false;
                                        ConnectionRestored?.Invoke(this, EventArgs.Empty);
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }, token);
        }

        /// <summary>
        /// Loops without limit: each attempt rebuilds the port from scratch under the lock, waits
        /// 500 ms and then validates with a STATUS request. Example backoff: attempt 0 waits 1500
        /// ms, attempt 1 waits 2000 ms, rising by 500 ms until attempt 7 and later reach the 5000
        /// ms cap.
        /// </summary>
        private async Task<bool> TryRecoverConnectionAsync(CancellationToken cancellationToken, Action? onAttemptsExhausted = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    lock (_lockObj)
                    {
                        // The stream goes first: Close flushes, and a flush waits forever for
                        // bytes that a board gone from the port never takes.
                        try { _serialPort?.BaseStream.Dispose(); } catch { }
                        try { _serialPort?.Close(); } catch { }
                        try { _serialPort?.Dispose(); } catch { }
                        _serialPort = null;
                        _serialPort = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
                        {
                            Handshake = Handshake.None,
                            Encoding = Encoding.ASCII,
                            ReadTimeout = 2000,
                            WriteTimeout = 2000,
                            DtrEnable = false,
                            RtsEnable = false,
                            NewLine = "\n",
                            ReceivedBytesThreshold = 1,
                        };
                        // If Open throws, the catch below counts a failed attempt; the unopened
                        // port stays in the field until the next attempt replaces it.
                        _serialPort.Open();
                    }
                    // This wait is outside the lock, so command senders are not held up during it.
                    await Task.Delay(500, cancellationToken);

                    if (RequestStatus())
                    {
                        OnPropertyChanged(nameof(IsOpen));
                        return true;
                    }
                }
                catch { }

                // Runs only on the fifth failed attempt (index 4). The port is dropped so IsOpen
                // reports false and SendCommand becomes a no-op, then the callback fires; later
                // attempts continue without repeating this.
                if (attempt == MAX_RECONNECT_ATTEMPTS_BEFORE_NOTIFY - 1)
                {
                    lock (_lockObj)
                    {
                        try { _serialPort?.Close(); } catch { }
                        try { _serialPort?.Dispose(); } catch { }
                        _serialPort = null;
                    }
                    OnPropertyChanged(nameof(IsOpen));
                    onAttemptsExhausted?.Invoke();
                }

                await Task.Delay(Math.Min(1000 + ((attempt + 1) * 500), 5000), cancellationToken);
            }
        }

        /// <summary>
        /// The flag is set even when SendCommand silently skipped a closed port, and no
        /// PropertyChanged is raised; the next status reply's ENABLED token overwrites it.
        /// </summary>
        public void TurnOn()
        {
            SendCommand("ON");
            _isEnabled = true;
        }

        /// <summary>
        /// As with TurnOn, the flag changes without a notification and is corrected by the next
        /// status reply.
        /// </summary>
        public void TurnOff()
        {
            SendCommand("OFF");
            _isEnabled = false;
        }

        /// <summary>
        /// Holds the lock for the whole exchange, so no command can interleave between STATUS and
        /// its reply. Any exception, including a ReadLine timeout, yields false, which the poll
        /// loop counts as a failure.
        /// </summary>
        private bool RequestStatus()
        {
            lock (_lockObj)
            {
                try
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        return false;

                    _serialPort.DiscardInBuffer();
                    _serialPort.WriteLine("STATUS");
                    // After this pause ReadLine can still block for up to its 2000 ms timeout.
                    Task.Delay(80).Wait();
                    string response = _serialPort.ReadLine().Trim();
                    if (!IsValidStatusResponse(response))
                        return false;

                    ParseStatusResponse(response);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Invoked on the calling thread; for polled values that is the pool thread running the
        /// poll loop.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Example: "TEMP:215.5 SETPOINT:220 POWER:40 ENABLED:1" sets CurrentTemperature 215.5,
        /// SetPoint 220, Power 40 and IsEnabled true. Keys missing from a reply keep their previous
        /// values.
        /// </summary>
        private void ParseStatusResponse(string response)
        {
            var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Splits at the first colon only, so "VERSION:1:2" gives key VERSION and value
                // "1:2"; tokens without a colon are skipped.
                var keyValue = part.Split(':', 2);
                if (keyValue.Length != 2)
                    continue;

                // Keys match case-insensitively. Unknown keys fall through the switch and are
                // ignored, and values that fail to parse leave the property unchanged.
                string key = keyValue[0].ToUpperInvariant();
                string value = keyValue[1];

                switch (key)
                {
                    case "SETPOINT":
                        if (!int.TryParse(value, out var setPoint))
                            break;
                        SetPoint = setPoint;
                        break;
                    case "ENABLED":
                        // Only the exact text "1" means enabled. PropertyChanged for IsEnabled is
                        // raised on every reply that contains ENABLED, whether or not the value
                        // changed.
                        _isEnabled = value == "1";
                        OnPropertyChanged(nameof(IsEnabled));
                        break;
                    case "TEMP":
                        // Decimal values use the invariant culture, so "215.5" parses the same on
                        // machines whose locale uses a comma separator; the integer keys use
                        // int.TryParse with the current culture.
                        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var temp))
                        {
                            CurrentTemperature = temp;
                        }
                        break;
                    case "POWER":
                        if (!int.TryParse(value, out var power))
                            break;
                        Power = power;
                        break;
                    case "MAX_POWER":
                        if (!int.TryParse(value, out var maxPower))
                            break;
                        MaxPower = maxPower;
                        break;
                    case "KP":
                        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var kp))
                            Kp = kp;
                        break;
                    case "KI":
                        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var ki))
                            Ki = ki;
                        break;
                    case "KD":
                        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var kd))
                            Kd = kd;
                        break;
                    case "AT":
                        // Any value other than ACTIVE, in any case, turns the flag off.
                        IsAutoTuneActive = value.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "VERSION":
                        // Stored as raw text; IsVersionAtLeast parses it later.
                        DeviceVersion = value;
                        break;
                }
            }

            // MaxPower and DeviceVersion are not carried in the event, so listeners read them from
            // the properties.
            StatusUpdated?.Invoke(this, new StatusUpdateEventArgs(
                CurrentTemperature,
                SetPoint,
                Power,
                _isEnabled,
                IsAutoTuneActive,
                Kp,
                Ki,
                Kd));
        }

        public void SetTemperatureBridgeEnabled(bool enabled)
        {
            SendCommand(enabled ? "TBRDG:ON" : "TBRDG:OFF");
        }

        public void SetBridgeTemperature(int temperature)
        {
            // Bounds are inclusive: 0 and 400 are accepted, while 401 throws before anything is
            // sent.
            if (temperature < 0 || temperature > 400)
                throw new ArgumentOutOfRangeException(nameof(temperature), "Temperature must be between 0 and 400°C");
            SendCommand($"BRT:{temperature}");
        }

        public void SetPower(int power)
        {
            if (power < 0 || power > 100)
                throw new ArgumentOutOfRangeException(nameof(power), "Power must be between 0 and 100%");
            SendCommand($"POWER:{power}");
        }

        public void SetTargetTemperature(int temperature)
        {
            if (temperature < 0 || temperature > 400)
                throw new ArgumentOutOfRangeException(nameof(temperature), "Temperature must be between 0 and 400°C");
            // SetPoint is updated locally right after sending, even if SendCommand skipped a
            // closed port; the next status reply's SETPOINT overrides it.
            SendCommand($"SET:{temperature}");
            SetPoint = temperature;
        }

        public void SetMaxPower(int maxPower)
        {
            // MaxPower is not updated locally here and changes only when a status reply carries
            // MAX_POWER.
            if (maxPower < 0 || maxPower > 100)
                throw new ArgumentOutOfRangeException(nameof(maxPower), "Max power must be between 0 and 100%");
            SendCommand($"MAXPOWER:{maxPower}");
        }

        /// <summary>
        /// Returns power management to the PID.
        /// </summary>
        public void ReleasePowerToPid()
        {
            SendCommand("RELEASE");
        }

        /// <summary>
        /// Commands are fire-and-forget: no reply is read, a closed or missing port is a silent
        /// no-op, and write errors are swallowed. The 50 ms pause runs while still holding the
        /// lock, spacing this line from the next command or STATUS request.
        /// </summary>
        private void SendCommand(string command)
        {
            try
            {
                lock (_lockObj)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        return;

                    _serialPort.WriteLine(command);
                    Task.Delay(50).Wait();
                }
            }
            catch { }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Disconnect runs before the flag is set, because it returns at once on a disposed
            // instance. After the flag Connect can no longer run.
            Disconnect();
            _disposed = true;
        }

        /// <summary>
        /// The target is sent and stored first, then TUNE, so the two commands reach the device in
        /// that order.
        /// </summary>
        internal void StartAutoTune(int targetTemperature)
        {
            SetTargetTemperature(targetTemperature);
            SendCommand("TUNE");
        }
        internal void StopAutoTune()
        {
            // OFF follows CANCEL and also clears the local enabled flag.
            SendCommand("CANCEL");
            TurnOff();
        }

        // Apply a single P gain to the device
        internal void SetKp(decimal kp)
        {
            // Invariant formatting keeps a dot as the decimal separator, so 2.5m is sent as KP:2.5
            // on any locale.
            SendCommand("KP:" + kp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Apply a single I gain to the device
        internal void SetKi(decimal ki)
        {
            SendCommand("KI:" + ki.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Apply a single D gain to the device
        internal void SetKd(decimal kd)
        {
            SendCommand("KD:" + kd.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Retrieves the latest available firmware version from the internet (network call).
        /// Returns null if the fetch fails or the response is empty.
        /// </summary>
        public static async Task<string?> GetLatestFirmwareVersionAsync()
        {
            try
            {
                // Each call creates and disposes its own HttpClient with a 10-second timeout.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                var response = await client.GetStringAsync(LatestFirmwareUrl);
                return string.IsNullOrWhiteSpace(response) ? null : response.Trim();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns true when the fetched version is at least the minimum and false when it is
        /// lower. It returns null when the request fails, the body does not parse, or the minimum
        /// text is invalid, because that constructor throws inside the try. The caller owns the
        /// HttpClient, and it is not disposed here.
        /// </summary>
        public static async Task<bool?> CheckLatestFirmwareVersionAsync(
            System.Net.Http.HttpClient httpClient,
            string minimumRequiredVersion,
            string firmwareVersionUrl,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await httpClient.GetStringAsync(firmwareVersionUrl, cancellationToken);
                if (System.Version.TryParse(response.Trim(), out var latestVersion))
                    return latestVersion >= new System.Version(minimumRequiredVersion);
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Parses a firmware version string (optionally prefixed with 'v'/'V') into a <see cref="Version"/>.
        /// Returns null if the string cannot be parsed.
        /// </summary>
        public static Version? ParseVersion(string? versionText)
        {
            if (string.IsNullOrWhiteSpace(versionText))
                return null;

            // Example: " v1.3.2 " trims to "v1.3.2", loses one leading prefix and parses as 1.3.2.
            // "1.3" parses with no build part, and .NET orders that below "1.3.0".
            string normalized = versionText.Trim();
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(1);

            if (Version.TryParse(normalized, out var version))
                return version;

            return null;
        }
        /// <summary>
        /// Returns true when <paramref name="candidateVersion"/> is strictly newer than
        /// <paramref name="currentVersion"/> using semantic version comparison.
        /// </summary>
        public static bool IsVersionNewerThan(string? currentVersion, string? candidateVersion)
        {
            // An unparseable side yields false rather than an error, so "1.3.2" against "v1.4"
            // gives true, but any version against "beta" gives false.
            if (string.IsNullOrWhiteSpace(candidateVersion))
                return false;

            var current = ParseVersion(currentVersion);
            var candidate = ParseVersion(candidateVersion);
            if (current is null || candidate is null)
                return false;

            return candidate > current;
        }

        /// <summary>
        /// A null minimum falls back to MinimumRequiredVersion. Unparseable current or minimum text
        /// yields false, so an unknown version is never reported as below the minimum.
        /// </summary>
        public static bool IsVersionBelowMinimum(string? currentVersion, string? minimumVersion = null)
        {
            var minimum = ParseVersion(minimumVersion ?? MinimumRequiredVersion);
            if (minimum is null)
                return false;

            var current = ParseVersion(currentVersion);
            if (current is null)
                return false;

            return current < minimum;
        }
    }
}
