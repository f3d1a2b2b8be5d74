/*
 * Dialog for registering a new serial device. It lists the system's COM ports and checks the
 * entered name against names already in use. It then opens DetectingDeviceWindow as a child dialog
 * to confirm that a device answers on the chosen port, either at a chosen speed or at an
 * auto-detected one. DeviceName, PortName and DetectedBaudRate are set, and the dialog closes with
 * a true result, only when detection succeeds, so callers should read them only after ShowDialog
 * returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for AddDeviceWindow.xaml
    /// </summary>
    public partial class AddDeviceWindow : Window
    {
        // Names already used by existing devices; a new device may not reuse one.
        private readonly HashSet<string> _existingDeviceNames;

        public string DeviceName { get; private set; } = "";
        public string PortName { get; private set; } = "";

        /// <summary>
        /// Stays 0 until detection succeeds.
        /// </summary>
        public int DetectedBaudRate { get; private set; }

        /// <summary>
        /// Delegates with an empty name set, so no entered name counts as a duplicate.
        /// </summary>
        public AddDeviceWindow() : this(Enumerable.Empty<string>())
        {
        }

        /// <param name="existingDeviceNames">The device names already in use. A new device
        /// is rejected if it reuses one (case-insensitive).</param>
        public AddDeviceWindow(IEnumerable<string> existingDeviceNames)
        {
            InitializeComponent();
            // Duplicate names in the input collapse into one entry, which changes nothing for the
            // lookup.
            _existingDeviceNames = new HashSet<string>(existingDeviceNames,
                                                      System.StringComparer.OrdinalIgnoreCase);
            LoadAvailablePorts();
        }

        private void LoadAvailablePorts()
        {
            var ports = SerialPort.GetPortNames();
            foreach (var port in ports)
            {
                PortBox.Items.Add(port);
            }

            // With no ports found the combo stays unselected, and OK then stops at the port check
            // below.
            if (PortBox.Items.Count > 0)
            {
                PortBox.SelectedIndex = 0;
            }
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed before validation, so "  Hot Air " is checked and stored as "Hot Air", and
            // an all-space entry is rejected as empty.
            var deviceName = DeviceNameBox.Text?.Trim() ?? "";
            
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                MessageBox.Show("Please enter a device name", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Device names must be unique; check this before probing the hardware.
            if (_existingDeviceNames.Contains(deviceName))
            {
                MessageBox.Show(
                    $"A device named '{deviceName}' already exists. Please choose a different name to avoid confusing the profile.",
                    "Duplicate Device Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (PortBox.SelectedIndex < 0)
            {
                MessageBox.Show("Please select a COM port", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedPort = PortBox.SelectedItem?.ToString() ?? "";
            // A null speed tells the detection window to auto-detect instead of testing one rate.
            var requestedSpeed = GetSelectedBaudRateOrNull();

            // Both buttons are disabled while the modal detection dialog runs and are re-enabled
            // in finally on every path.
            OkButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            try
            {
                var detectionWindow = new DetectingDeviceWindow(selectedPort, requestedSpeed) { Owner = this };
                var result = detectionWindow.ShowDialog();

                // A dialog that returned false, or closed without a rate, counts as failure; this
                // window then stays open so the user can retry.
                if (result != true || detectionWindow.DetectedBaudRate == null)
                {
                    MessageBox.Show(
                        "Could not communicate with a device on this port. Please check the connection and try again, or select a different speed.",
                        "Device Not Detected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                DeviceName = deviceName;
                PortName = selectedPort;
                DetectedBaudRate = detectionWindow.DetectedBaudRate.Value;
                DialogResult = true;
                Close();
            }
            finally
            {
                OkButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }

        private int? GetSelectedBaudRateOrNull()
        {
            // The speed comes from the selected item's Tag, not its display text; a Tag of "9600"
            // gives 9600, while a missing, non-numeric, zero or negative Tag gives null.
            if (BaudRateBox.SelectedItem is ComboBoxItem selectedItem
                && selectedItem.Tag is string tagText
                && int.TryParse(tagText, out var baudRate)
                && baudRate > 0)
            {
                return baudRate;
            }

            return null;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
