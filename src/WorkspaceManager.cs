/*
 * Defines the JSON shape of a saved workspace (devices and steps), a small dialog that asks for a
 * name, and two numbered enums. The System.Text.Json attributes fix each property's JSON key. A C#
 * property can therefore be renamed without changing the file format, but changing a key string
 * leaves values stored under the old key unread. Strings and collections start initialised, so a
 * new object has no null members.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ReworkPro
{
    /// <summary>
    /// Serializable workspace: multiple ReworkTC devices with presets.
    /// </summary>
    public class WorkspaceData
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("profileName")]
        public string ProfileName { get; set; } = "";

        [JsonPropertyName("devices")]
        public List<WorkspaceDevice> Devices { get; set; } = new();

        [JsonPropertyName("steps")]
        public List<WorkspaceStep> Steps { get; set; } = new();
    }

    public class WorkspaceDevice
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("port")]
        public string Port { get; set; } = "";

        /// <summary>
        /// The serializer sets only the properties present in the JSON, so this value stays in
        /// place when the key is missing.
        /// </summary>
        [JsonPropertyName("baudRate")]
        public int BaudRate { get; set; } = 115200;

        [JsonPropertyName("firmwareVersion")]
        public string FirmwareVersion { get; set; } = "";

        /// <summary>
        /// Has no initializer, so a missing key gives 0.
        /// </summary>
        [JsonPropertyName("colorArgb")]
        public int ColorArgb { get; set; }

        /// <summary>
        /// Stored as text; the default "None" matches the name of DeviceBridgeMode.None.
        /// </summary>
        [JsonPropertyName("bridgeMode")]
        public string BridgeMode { get; set; } = "None";

        [JsonPropertyName("bridgeMasterDeviceName")]
        public string BridgeMasterDeviceName { get; set; } = "";

        [JsonPropertyName("bridgeSlaveDeviceName")]
        public string BridgeSlaveDeviceName { get; set; } = "";

        /// <summary>
        /// List of slave device names for temperature bridge masters.
        /// Allows one master to control multiple slaves.
        /// </summary>
        [JsonPropertyName("bridgeSlaveDeviceNames")]
        public List<string> BridgeSlaveDeviceNames { get; set; } = new();
    }

    public class WorkspaceStep
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("ramp")]
        public decimal Ramp { get; set; }

        [JsonPropertyName("dwell")]
        public int Dwell { get; set; }

        [JsonPropertyName("holdback")]
        public int Holdback { get; set; }

        /// <summary>
        /// Maps a string key to one integer and starts empty.
        /// </summary>
        [JsonPropertyName("deviceTemperatures")]
        public Dictionary<string, int> DeviceTemperatures { get; set; } = new();
    }

    /// <summary>
    /// Simple dialog to get workspace name from user.
    /// </summary>
    public partial class WorkspaceNameDialog : Window
    {
        /// <summary>
        /// Stays empty unless OK is pressed with a name that is not blank.
        /// </summary>
        public string WorkspaceName { get; private set; } = "";

        public WorkspaceNameDialog(string defaultName)
        {
            InitializeComponent();
            NameBox.Text = defaultName;
            NameBox.SelectAll();
            Loaded += (s, e) => NameBox.Focus();
        }

        /// <summary>
        /// The text is trimmed before the check and stored trimmed, so "  Bench 1 " becomes "Bench
        /// 1". A name made only of spaces is rejected and the dialog stays open.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter a workspace name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            WorkspaceName = name;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Explicit numbers keep each member's integer value fixed if members are reordered or added.
    /// </summary>
    public enum DeviceBridgeMode
    {
        None = 0,
        PowerBridge = 1,
        TemperatureBridge = 2,
    }

    /// <summary>
    /// Each state has a fixed number, so inserting a member does not shift the values of the
    /// others.
    /// </summary>
    public enum ProcessState
    {
        STATE_NONE = 0,
        STATE_PREHEATING = 1,
        STATE_RAMPING_UP = 2,
        STATE_RAMPING_DOWN = 3,
        STATE_DWELL = 4,
        STATE_PAUSED = 5,
        STATE_LONG_PREHEAT = 6,
        STATE_WAITING_FOR_BED = 7,
    }
}
