/*
 * Shows and edits the settings of one device: its name, serial port and baud rate, PID gains,
 * power limit, set point, auto-tune and its bridge links to other devices. The constructor fills
 * the controls from the device and its controller, then starts a one-second timer that keeps the
 * status line and auto-tune buttons current while the window is open. Bridge edits work on the
 * shared DeviceInfo objects passed in as the device list, so applying a role rewrites the link
 * fields on this device and on its partners in one step. The PID, power and set point buttons send
 * single values to the controller from GetController, which is null while the device is offline.
 * Removal and renames are reported to the owner through the two events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using BhrCommon;
using ReworkPro.DBProfiles;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for ReworkMasterPidSettingsWindow.xaml
    /// </summary>
    public partial class ReworkMasterPidSettingsWindow : Window
    {
        /// <summary>
        /// The device this window edits; the bridge, reconnect and rename handlers change its
        /// fields in place.
        /// </summary>
        private readonly DeviceInfo _device;
        /// <summary>
        /// Every known device, used to list bridge partners, check name clashes and rewrite partner
        /// links. It can include _device itself, so each lookup skips it by reference.
        /// </summary>
        private readonly IReadOnlyList<DeviceInfo> _allDevices;
        /// <summary>
        /// Created in SetupStatusUpdates and stopped on remove, close and OnClosed so ticks stop
        /// once the window is gone.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _statusUpdateTimer;

        /// <summary>
        /// Raised with this window's device after the user confirms removal; this window only stops
        /// its timer and closes after raising it.
        /// </summary>
        public event Action<DeviceInfo> DeviceRemoved;
        /// <summary>
        /// Raised after a rename passes validation and Name has already been changed, with the old
        /// name second and the new name third.
        /// </summary>
        public event Action<DeviceInfo, string, string> DeviceRenamed;

        /// <summary>
        /// allDevices may be null or contain nulls; it becomes an empty or filtered list copied
        /// once by ToList, so later changes to the caller's collection are not seen here.
        /// </summary>
        public ReworkMasterPidSettingsWindow(DeviceInfo device, IEnumerable<DeviceInfo> allDevices = null)
        {
            // InitializeComponent must come first, since LoadSettings writes to the controls it
            // creates.
            InitializeComponent();
            _device = device;
            _allDevices = (allDevices ?? Enumerable.Empty<DeviceInfo>()).Where(d => d != null).ToList();
            // Settings are loaded before the timer starts so the first tick finds the controls
            // already filled.
            LoadSettings();
            SetupStatusUpdates();
        }

        private void LoadSettings()
        {
            DeviceNameBox.Text = _device.Name;
            // UpdateStatus also sets the auto-tune buttons from the controller state, so the
            // window opens with them already correct.
            UpdateStatus();
            LoadAvailablePorts();
            LoadAvailableBaudRates();

            // With no controller the PID, power and set point boxes keep whatever text they
            // started with.
            var controller = _device.GetController();
            if (controller != null)
            {
                // Unrounded and in the invariant form the Set buttons parse.
                KpBox.Text = controller.Kp.ToString(CultureInfo.InvariantCulture);
                KiBox.Text = controller.Ki.ToString(CultureInfo.InvariantCulture);
                KdBox.Text = controller.Kd.ToString(CultureInfo.InvariantCulture);
                MaxPowerBox.Text = controller.MaxPower.ToString();
                SetPointBox.Text = controller.SetPoint.ToString();
            }

            // These labels must match the string literals compared in UpdateBridgeUi,
            // GetBridgeRoleForDevice, GetBridgeModeDisplayText and ParseBridgeMode, since
            // selections are stored and read back as these strings.
            BridgeRoleCombo.ItemsSource = new[] { "None", "Master", "Slave" };
            BridgeModeCombo.ItemsSource = new[] { "None", "Power Bridge", "Temperature Bridge" };

            string currentRole = GetBridgeRoleForDevice(_device);
            // The stored links decide the initial role; UpdateBridgeUi is called after both
            // selections are set so the target controls match the stored links.
            BridgeRoleCombo.SelectedItem = currentRole;
            BridgeModeCombo.SelectedItem = GetBridgeModeDisplayText(_device.BridgeMode);
            UpdateBridgeUi();
        }
        /// <summary>
        /// Fills the port list from the port names the system reports now and selects the device's
        /// current port, or the first listed port when the current one is absent; for example a
        /// stored COM3 with only COM4 and COM5 found selects COM4. An empty result leaves nothing
        /// selected.
        /// </summary>
        private void LoadAvailablePorts()
        {
            PortBox.Items.Clear();
            foreach (var port in System.IO.Ports.SerialPort.GetPortNames())
            {
                PortBox.Items.Add(port);
            }

            if (PortBox.Items.Contains(_device.PortName))
            {
                PortBox.SelectedItem = _device.PortName;
            }
            else if (PortBox.Items.Count > 0)
            {
                PortBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Lists ReworkTC.CandidateBaudRates with each rate as an int Tag and selects the device's
        /// rate, falling back to 115200 when the device's rate is zero or negative.
        /// </summary>
        private void LoadAvailableBaudRates()
        {
            BaudRateBox.Items.Clear();
            foreach (int rate in ReworkTC.CandidateBaudRates)
            {
                BaudRateBox.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = rate.ToString(CultureInfo.InvariantCulture),
                    Tag = rate
                });
            }

            int currentRate = _device.BaudRate > 0 ? _device.BaudRate : 115200;
            foreach (System.Windows.Controls.ComboBoxItem item in BaudRateBox.Items)
            {
                if (item.Tag is int tagInt && tagInt == currentRate)
                {
                    BaudRateBox.SelectedItem = item;
                    break;
                }
                // Accepts a Tag stored as text, parsed with the invariant culture; the items built
                // above carry int tags, so they match the first test.
                if (item.Tag is string tagString && int.TryParse(tagString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed == currentRate)
                {
                    BaudRateBox.SelectedItem = item;
                    break;
                }
            }

            // Reached with nothing selected when the current rate is not among the candidates, in
            // which case the first candidate is shown; with no candidates nothing is selected.
            if (BaudRateBox.Items.Count > 0 && BaudRateBox.SelectedItem == null)
            {
                BaudRateBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Reads the rate from the selected item by trying, in order, an int Tag, a string Tag,
        /// then the displayed text. If none parse or nothing is selected it returns the device's
        /// rate, or 115200 when that is not positive.
        /// </summary>
        private int GetSelectedBaudRate()
        {
            if (BaudRateBox.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                if (item.Tag is int tagInt)
                {
                    return tagInt;
                }
                if (item.Tag is string tagString && int.TryParse(tagString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                {
                    return parsed;
                }
                if (int.TryParse(item.Content?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int contentParsed))
                {
                    return contentParsed;
                }
            }

            return _device.BaudRate > 0 ? _device.BaudRate : 115200;
        }

        /// <summary>
        /// Tries the selected port at the selected rate through the device; success and failure
        /// both refresh the status line, while an exception only shows its message.
        /// </summary>
        private void ReconnectPortButton_Click(object sender, RoutedEventArgs e)
        {
            string selectedPort = PortBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selectedPort))
            {
                MessageBox.Show("Please select a COM port to reconnect to.", "Port Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int selectedBaudRate = GetSelectedBaudRate();

            try
            {
                bool success = _device.TryReconnectToPort(selectedPort, selectedBaudRate);
                // The rate is stored on the device whether or not the reconnect succeeded, so the
                // status line shows the rate just tried.
                _device.BaudRate = selectedBaudRate;

                if (success)
                {
                    MessageBox.Show($"Device '{_device.Name}' reconnected on {selectedPort} at {selectedBaudRate} baud.", "Reconnected", MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateStatus();
                }
                else
                {
                    MessageBox.Show($"Device '{_device.Name}' did not respond on {selectedPort} at {selectedBaudRate} baud. It is still offline.", "Reconnect Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Reconnect failed: " + ex.Message, "Reconnect Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every second the timer reruns UpdateStatus, which rereads the device and controller.
        /// DispatcherTimer ticks on the dispatcher thread, so the handler can touch controls
        /// directly.
        /// </summary>
        private void SetupStatusUpdates()
        {
            _statusUpdateTimer = new System.Windows.Threading.DispatcherTimer();
            _statusUpdateTimer.Interval = TimeSpan.FromSeconds(1);
            _statusUpdateTimer.Tick += (s, e) => UpdateStatus();
            _statusUpdateTimer.Start();
        }

        /// <summary>
        /// Rebuilds the status line from the device's current values and puts the auto-tune
        /// controls in one of three states: tuning (only Stop enabled), idle (Start and the tune
        /// temperature box enabled) or offline when GetController returns null (all three
        /// disabled).
        /// </summary>
        private void UpdateStatus()
        {
            StatusText.Text = $"Temp: {_device.CurrentTemperature:F1}C | SetPoint: {_device.SetPoint}C | Power: {_device.Power}% | Port: {_device.PortName} | Baud: {_device.BaudRate}";

            var controller = _device.GetController();
            if (controller != null)
            {
                if (controller.IsAutoTuneActive)
                {
                    AutoTuneStatusText.Text = "⚙ TUNING IN PROGRESS...";
                    AutoTuneStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                    AutoTuneButton.IsEnabled = false;
                    StopAutoTuneButton.IsEnabled = true;
                    TuneTemperatureBox.IsEnabled = false;
                }
                else
                {
                    AutoTuneStatusText.Text = "Idle";
                    AutoTuneStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                    AutoTuneButton.IsEnabled = true;
                    StopAutoTuneButton.IsEnabled = false;
                    TuneTemperatureBox.IsEnabled = true;
                }
            }
            else
            {
                AutoTuneStatusText.Text = "Offline";
                AutoTuneStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
                AutoTuneButton.IsEnabled = false;
                StopAutoTuneButton.IsEnabled = false;
                TuneTemperatureBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows the control that fits the selected role: a single-choice master combo for a slave,
        /// a multi-select slave list for a master, and neither for None, in which case both are
        /// emptied. A null selection counts as None, and the mode combo is enabled only for Master
        /// or Slave.
        /// </summary>
        private void UpdateBridgeUi()
        {
            string role = BridgeRoleCombo.SelectedItem as string ?? "None";
            bool isMaster = string.Equals(role, "Master", StringComparison.OrdinalIgnoreCase);
            bool isSlave = string.Equals(role, "Slave", StringComparison.OrdinalIgnoreCase);

            BridgeModeCombo.IsEnabled = !string.Equals(role, "None", StringComparison.OrdinalIgnoreCase);
            BridgeTargetCombo.Visibility = isSlave ? Visibility.Visible : Visibility.Collapsed;
            BridgeTargetList.Visibility = isMaster ? Visibility.Visible : Visibility.Collapsed;
            BridgeTargetLabel.Visibility = isMaster || isSlave ? Visibility.Visible : Visibility.Collapsed;
            BridgeTargetLabel.Content = isMaster ? "Slave Devices:" : (isSlave ? "Master Device:" : "");

            if (isSlave)
            {
                // For a slave the stored master name is reselected when it is still offered,
                // matched ignoring case; otherwise the first offered name is picked, so a stored
                // 'Heater B' missing from ['Heater A', 'Heater C'] selects 'Heater A'.
                List<string> availableMasters = GetAvailableMasterDevices().ToList();
                BridgeTargetCombo.ItemsSource = availableMasters;
                if (availableMasters.Count == 0)
                {
                    BridgeTargetCombo.SelectedIndex = -1;
                }
                else
                {
                    string preferredMaster = _device.BridgeMasterDeviceName;
                    if (!string.IsNullOrWhiteSpace(preferredMaster) && availableMasters.Contains(preferredMaster, StringComparer.OrdinalIgnoreCase))
                    {
                        BridgeTargetCombo.SelectedItem = preferredMaster;
                    }
                    else if (availableMasters.Count > 0)
                    {
                        BridgeTargetCombo.SelectedIndex = 0;
                    }
                }
            }
            else if (isMaster)
            {
                List<string> availableSlaves = GetAvailableSlaveDevices().ToList();
                BridgeTargetList.ItemsSource = availableSlaves;
                // Clearing first means a switch back to Master shows only the slaves stored on the
                // device, not selections from an earlier pass.
                BridgeTargetList.SelectedItems.Clear();

                // Stored slaves that are no longer offered, for example because another master now
                // lists them, stay unselected.
                foreach (string slaveName in _device.BridgeSlaveDeviceNames)
                {
                    if (availableSlaves.Contains(slaveName, StringComparer.OrdinalIgnoreCase))
                    {
                        BridgeTargetList.SelectedItems.Add(slaveName);
                    }
                }
            }
            else
            {
                BridgeTargetCombo.ItemsSource = null;
                BridgeTargetList.ItemsSource = null;
                BridgeTargetCombo.SelectedIndex = -1;
                BridgeTargetList.SelectedItems.Clear();
            }
        }

        /// <summary>
        /// A device counts as Master when it lists any slaves in either the list or the single-name
        /// field. That test runs before the Slave test, so a device holding both kinds of link
        /// shows as Master.
        /// </summary>
        private string GetBridgeRoleForDevice(DeviceInfo device)
        {
            if (device.BridgeSlaveDeviceNames.Count > 0 || !string.IsNullOrWhiteSpace(device.BridgeSlaveDeviceName))
            {
                return "Master";
            }

            if (!string.IsNullOrWhiteSpace(device.BridgeMasterDeviceName))
            {
                return "Slave";
            }

            return "None";
        }

        /// <summary>
        /// Maps a mode to the exact label used in BridgeModeCombo; any other value shows as None.
        /// </summary>
        private static string GetBridgeModeDisplayText(DeviceBridgeMode mode)
        {
            switch (mode)
            {
                case DeviceBridgeMode.PowerBridge:
                    return "Power Bridge";
                case DeviceBridgeMode.TemperatureBridge:
                    return "Temperature Bridge";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Inverse of GetBridgeModeDisplayText; a null or unknown label, such as no selection,
        /// gives None, which ApplyBridgeButton_Click then rejects for the Master and Slave roles.
        /// </summary>
        private static DeviceBridgeMode ParseBridgeMode(string label)
        {
            return label switch
            {
                "Power Bridge" => DeviceBridgeMode.PowerBridge,
                "Temperature Bridge" => DeviceBridgeMode.TemperatureBridge,
                _ => DeviceBridgeMode.None
            };
        }

        /// <summary>
        /// Offers every other device by name except those some third device already lists as a
        /// slave, merged ignoring case and sorted alphabetically. The query is deferred and runs
        /// when the caller enumerates it.
        /// </summary>
        private IEnumerable<string> GetAvailableMasterDevices()
        {
            var usedSlaves = GetUsedSlaveDevices();
            return _allDevices
                .Where(d => d != _device)
                .Select(d => d.Name)
                .Where(name => !usedSlaves.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same filter as GetAvailableMasterDevices. GetUsedSlaveDevices skips this
        /// device's own slave list, so its current slaves stay on offer and can remain selected.
        /// </summary>
        private IEnumerable<string> GetAvailableSlaveDevices()
        {
            var usedSlaves = GetUsedSlaveDevices();
            return _allDevices
                .Where(d => d != _device)
                .Select(d => d.Name)
                .Where(name => !usedSlaves.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects, ignoring case, every name that a device other than this one lists as a slave,
        /// from both the list and the single-name field, skipping blank names. For example, if A
        /// lists [B, C] and this window edits D, the result is {B, C}.
        /// </summary>
        private HashSet<string> GetUsedSlaveDevices()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DeviceInfo device in _allDevices)
            {
                if (device == _device)
                {
                    continue;
                }

                foreach (string name in device.BridgeSlaveDeviceNames)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        result.Add(name);
                    }
                }

                if (!string.IsNullOrWhiteSpace(device.BridgeSlaveDeviceName))
                {
                    result.Add(device.BridgeSlaveDeviceName);
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the target controls whenever the role changes, so a Master to Slave switch
        /// swaps the list for the combo.
        /// </summary>
        private void BridgeRoleCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateBridgeUi();
        }

        private void BridgeModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // no-op; the apply button reads the combo box values
        }

        /// <summary>
        /// Applies the selected role and mode by rewriting the link fields on this device and on
        /// each affected partner, and switches their controllers to match. None removes every link
        /// touching this device; Slave and Master run their checks first and return on the first
        /// failed check, before anything changes.
        /// </summary>
        private void ApplyBridgeButton_Click(object sender, RoutedEventArgs e)
        {
            string role = BridgeRoleCombo.SelectedItem as string ?? "None";
            DeviceBridgeMode mode = ParseBridgeMode(BridgeModeCombo.SelectedItem as string);

            if (string.Equals(role, "None", StringComparison.OrdinalIgnoreCase))
            {
                // This device is cleared first. Then each master that lists it drops it from its
                // slave list, and a master left with no slaves is cleared too; master M with
                // [this, X] keeps [X], and X becomes its single-name slave.
                ClearBridgeForDevice(_device);
                foreach (DeviceInfo other in _allDevices.Where(d => d != _device && (d.BridgeSlaveDeviceNames.Contains(_device.Name, StringComparer.OrdinalIgnoreCase) || string.Equals(d.BridgeSlaveDeviceName, _device.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    List<string> remainingSlaves = other.BridgeSlaveDeviceNames.Where(name => !string.Equals(name, _device.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    other.BridgeSlaveDeviceNames = remainingSlaves;
                    other.BridgeSlaveDeviceName = remainingSlaves.FirstOrDefault() ?? "";
                    if (remainingSlaves.Count == 0)
                    {
                        ClearBridgeForDevice(other);
                    }
                }
                // Devices that name this one as their master are unlinked as well, so no slave
                // keeps following a device that is no longer a master.
                foreach (DeviceInfo masterLink in _allDevices.Where(d => d != _device && d.BridgeMasterDeviceName == _device.Name))
                {
                    ClearBridgeForDevice(masterLink);
                }

                MessageBox.Show("Bridge settings cleared.", "Bridge Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The mode is checked only after the None branch, since clearing needs no mode.
            if (mode == DeviceBridgeMode.None)
            {
                MessageBox.Show("Select a bridge mode before applying the settings.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.Equals(role, "Slave", StringComparison.OrdinalIgnoreCase))
            {
                string selectedMaster = BridgeTargetCombo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selectedMaster))
                {
                    MessageBox.Show("Select a master device for this slave.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The selected name is matched back to a device ignoring case; the first match
                // wins.
                DeviceInfo masterDevice = _allDevices.FirstOrDefault(d => string.Equals(d.Name, selectedMaster, StringComparison.OrdinalIgnoreCase));
                if (masterDevice == null)
                {
                    MessageBox.Show("The selected master device is not available.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.Equals(masterDevice.Name, _device.Name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("A device cannot be its own master.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The used set includes the chosen master's current slave list, since only this
                // device is skipped when it is built. A device already linked to that master
                // finds its own link there, which is no conflict.
                var usedSlaves = GetUsedSlaveDevices();
                if (usedSlaves.Contains(_device.Name) && !string.Equals(_device.BridgeMasterDeviceName, masterDevice.Name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show($"Device '{_device.Name}' is already being used as a slave and cannot be selected again.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any device other than the chosen master that names this one as its master is
                // unlinked, because this device is becoming a slave and can no longer lead.
                foreach (DeviceInfo other in _allDevices.Where(d => d != _device && d != masterDevice))
                {
                    if (string.Equals(other.BridgeMasterDeviceName, _device.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ClearBridgeForDevice(other);
                    }
                }

                // This device drops its own slave links and keeps only the master name.
                _device.BridgeMode = mode;
                _device.BridgeMasterDeviceName = masterDevice.Name;
                _device.BridgeSlaveDeviceNames = new List<string>();
                _device.BridgeSlaveDeviceName = "";

                // The master's slave list is copied and this device is added once, ignoring case.
                // The master's mode is overwritten with this one, and its single-name slave field
                // is set to the first entry in the list.
                List<string> slaveList = masterDevice.BridgeSlaveDeviceNames.ToList();
                if (!slaveList.Contains(_device.Name, StringComparer.OrdinalIgnoreCase))
                {
                    slaveList.Add(_device.Name);
                }

                masterDevice.BridgeMode = mode;
                masterDevice.BridgeMasterDeviceName = "";
                masterDevice.BridgeSlaveDeviceNames = slaveList;
                masterDevice.BridgeSlaveDeviceName = slaveList.FirstOrDefault() ?? "";

                // Only this slave's controller is switched: temperature bridging follows the mode,
                // and for a power bridge it gets the master's current power clamped to 0..100, so
                // 120 becomes 100 and -5 becomes 0.
                ReworkTC deviceController = _device.GetController();
                if (deviceController != null)
                {
                    deviceController.SetTemperatureBridgeEnabled(mode == DeviceBridgeMode.TemperatureBridge);
                    if (mode == DeviceBridgeMode.PowerBridge)
                    {
                        deviceController.SetPower(Math.Max(0, Math.Min(100, masterDevice.Power)));
                    }
                }

                MessageBox.Show($"Device '{_device.Name}' is now assigned as a slave to '{masterDevice.Name}' ({mode}).", "Bridge Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.Equals(role, "Master", StringComparison.OrdinalIgnoreCase))
            {
                // Duplicate selections are merged ignoring case before counting.
                var selectedSlaves = BridgeTargetList.SelectedItems.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (selectedSlaves.Count == 0)
                {
                    MessageBox.Show("Select at least one slave device for this master.", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A selected name is refused when another device already lists it as a slave, and
                // this device's own name is exempt. Names this device already lists are not in the
                // used set, because the set skips this device, so reapplying the same slaves
                // passes.
                List<string> usedSlaves = selectedSlaves.Where(name => GetUsedSlaveDevices().Contains(name) && !string.Equals(name, _device.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (usedSlaves.Count > 0)
                {
                    MessageBox.Show($"These devices are already being used as slaves and cannot be selected: {string.Join(", ", usedSlaves)}", "Bridge Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Former slaves that are not selected again are unlinked first; ToList fixes the
                // set before any of them is changed.
                foreach (DeviceInfo existingLink in _allDevices.Where(d => d != _device && d.BridgeMasterDeviceName == _device.Name && !selectedSlaves.Contains(d.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    ClearBridgeForDevice(existingLink);
                }

                // This device becomes a pure master: its master name is blanked, and the
                // single-name slave field mirrors the first selected slave.
                _device.BridgeMode = mode;
                _device.BridgeMasterDeviceName = "";
                _device.BridgeSlaveDeviceNames = selectedSlaves;
                _device.BridgeSlaveDeviceName = selectedSlaves.FirstOrDefault() ?? "";

                // Each selected slave's controller is switched to the mode and, for a power
                // bridge, takes this master's current power clamped to 0..100. Its fields are then
                // set to point at this master, with no slaves of its own.
                foreach (DeviceInfo slave in _allDevices.Where(d => d != _device && selectedSlaves.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
                {
                    ReworkTC controller = slave.GetController();
                    if (controller != null)
                    {
                        controller.SetTemperatureBridgeEnabled(mode == DeviceBridgeMode.TemperatureBridge);
                        if (mode == DeviceBridgeMode.PowerBridge)
                        {
                            controller.SetPower(Math.Max(0, Math.Min(100, _device.Power)));
                        }
                    }

                    slave.BridgeMode = mode;
                    slave.BridgeMasterDeviceName = _device.Name;
                    slave.BridgeSlaveDeviceNames = new List<string>();
                    slave.BridgeSlaveDeviceName = "";
                }

                MessageBox.Show($"Device '{_device.Name}' is now assigned as a master with {selectedSlaves.Count} slave(s).", "Bridge Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Resets one device to no bridge. When it is online, its controller turns temperature
        /// bridging off and takes power control back through ReleasePowerToPid. The four link
        /// fields are reset online or not, and only this device changes.
        /// </summary>
        private static void ClearBridgeForDevice(DeviceInfo device)
        {
            ReworkTC controller = device.GetController();
            if (controller != null)
            {
                controller.SetTemperatureBridgeEnabled(false);
                controller.ReleasePowerToPid();
            }

            device.BridgeMode = DeviceBridgeMode.None;
            device.BridgeMasterDeviceName = "";
            device.BridgeSlaveDeviceName = "";
            device.BridgeSlaveDeviceNames = new List<string>();
        }

        /// <summary>
        /// Parses with the invariant culture, so a value such as 1.5 is read the way LoadSettings
        /// wrote it in any locale; text such as 1,5 fails because NumberStyles.Float allows no
        /// group separators.
        /// </summary>
        private void SetKpButton_Click(object sender, RoutedEventArgs e)
        {
            if (decimal.TryParse(KpBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal kp))
            {
                try
                {
                    _device.GetController()?.SetKp(kp);
                    MessageBox.Show("Kp value set successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to set Kp: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid Kp value. Please enter a valid decimal number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same parsing and error handling as SetKpButton_Click, applied to Ki.
        /// </summary>
        private void SetKiButton_Click(object sender, RoutedEventArgs e)
        {
            if (decimal.TryParse(KiBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal ki))
            {
                try
                {
                    _device.GetController()?.SetKi(ki);
                    MessageBox.Show("Ki value set successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to set Ki: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid Ki value. Please enter a valid decimal number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same parsing and error handling as SetKpButton_Click, applied to Kd.
        /// </summary>
        private void SetKdButton_Click(object sender, RoutedEventArgs e)
        {
            if (decimal.TryParse(KdBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal kd))
            {
                try
                {
                    _device.GetController()?.SetKd(kd);
                    MessageBox.Show("Kd value set successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to set Kd: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid Kd value. Please enter a valid decimal number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Parses with the current culture and accepts only 0 to 100 inclusive, so 100 passes and
        /// 101 is refused before the controller is called. No message is shown on success.
        /// </summary>
        private void SetMaxPowerButton_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(MaxPowerBox.Text, out int maxPower))
            {
                if (maxPower < 0 || maxPower > 100)
                {
                    MessageBox.Show("Max power must be between 0 and 100%.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                try
                {
                    _device.GetController()?.SetMaxPower(maxPower);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to set max power: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid max power value. Please enter a valid integer between 0 and 100.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Accepts whole degrees from 0 to 400 inclusive; out-of-range or non-integer text such as
        /// 250.5 is rejected before the controller is called.
        /// </summary>
        private void SetSetPointButton_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(SetPointBox.Text, out int target))
            {
                if (target < 0 || target > 400)
                {
                    MessageBox.Show("Set point must be between 0 and 400°C.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                try
                {
                    _device.GetController()?.SetTargetTemperature(target);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to set set point: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid set point value. Please enter a valid integer between 0 and 400.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The buttons swap only after the TurnOn call returns without throwing.
        /// </summary>
        private void StartDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _device.GetController()?.TurnOn();
                StartDeviceButton.IsEnabled = false;
                StopDeviceButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to start device: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StopDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _device.GetController()?.TurnOff();
                StartDeviceButton.IsEnabled = true;
                StopDeviceButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to stop device: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the tune temperature against the same 0 to 400 range as the set point, asks for
        /// confirmation, then starts tuning on the controller. The timer's next UpdateStatus reads
        /// IsAutoTuneActive and sets the tune controls to match.
        /// </summary>
        private void AutoTuneButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(TuneTemperatureBox.Text, out int tuneTemp))
            {
                MessageBox.Show("Invalid temperature value. Please enter a valid integer between 0 and 400.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (tuneTemp < 0 || tuneTemp > 400)
            {
                MessageBox.Show("Tune temperature must be between 0 and 400°C.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Auto-tune will start the PID tuning process at {tuneTemp}°C. This may take 5-10 minutes.\n\nWARNING: Monitor temperature! Stop if unstable.\n\nContinue?",
                "Auto-Tune Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _device.GetController()?.StartAutoTune(tuneTemp);
                    MessageBox.Show($"Auto-tune started at {tuneTemp}°C.\n\nPlease wait 5-10 minutes for completion.\n\nMonitor the device during this process.", "Auto-Tune Started", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to start auto-tune: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// After confirmation, the tune is stopped by turning the controller off; the next status
        /// tick reflects whatever IsAutoTuneActive then reports.
        /// </summary>
        private void StopAutoTuneButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Stop the auto-tune process?\n\nCurrent PID values may not be optimal if stopped early.",
                "Stop Auto-Tune Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _device.GetController()?.TurnOff();
                    MessageBox.Show("Auto-tune stopped.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to stop auto-tune: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// After confirmation, a running auto-tune is turned off first. The timer is then stopped
        /// before DeviceRemoved is raised, so no tick reads the device while the owner handles it.
        /// If any step throws, the window stays open and shows the error.
        /// </summary>
        private void RemoveDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                $"Remove device '{_device.Name}'?\n\nThis will disconnect the device and remove it from the profile.",
                "Remove Device Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                ReworkTC controller = _device.GetController();
                if (controller != null && controller.IsAutoTuneActive)
                {
                    controller.TurnOff();
                }

                _statusUpdateTimer?.Stop();
                DeviceRemoved?.Invoke(_device);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to remove device: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The timer is stopped here and again in OnClosed; stopping a DispatcherTimer that is
        /// already stopped has no effect.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _statusUpdateTimer?.Stop();
            Close();
        }

        /// <summary>
        /// Runs however the window closes, including the title-bar button, so the timer does not
        /// keep ticking after the window is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _statusUpdateTimer?.Stop();
        }

        /// <summary>
        /// Trims the entered name and rejects blank text. A change in letter case only, such as
        /// 'heater a' for 'Heater A', counts as the same name: the box is reset to the stored name
        /// and nothing is renamed. Any other name must not match another device, ignoring case.
        /// </summary>
        private void ApplyDeviceNameButton_Click(object sender, RoutedEventArgs e)
        {
            string proposedName = DeviceNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(proposedName))
            {
                MessageBox.Show("Device name cannot be empty.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.Equals(proposedName, _device.Name, StringComparison.OrdinalIgnoreCase))
            {
                DeviceNameBox.Text = _device.Name;
                return;
            }

            bool duplicateFound = _allDevices.Any(d => d != _device && string.Equals(d.Name, proposedName, StringComparison.OrdinalIgnoreCase));
            if (duplicateFound)
            {
                MessageBox.Show($"A device named '{proposedName}' already exists.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The old name is captured before Name is overwritten so that DeviceRenamed can pass
            // both names.
            string previousName = _device.Name;
            _device.Name = proposedName;
            DeviceNameBox.Text = _device.Name;
            DeviceRenamed?.Invoke(_device, previousName, proposedName);
            UpdateStatus();
        }
    }
}
