/*
 * A WPF control that runs a multi-heater rework process. It keeps a list of serial-connected
 * devices and an editable grid of profile steps, each with a ramp rate, a dwell time, a holdback
 * and a target temperature per device. It steps the process on a timer, draws temperature and
 * power graphs, and saves or loads the whole setup as a JSON workspace. Initialize must run once
 * after construction: it binds the collections, starts a 500 ms refresh timer and reopens the last
 * workspace path kept in an INI file. StartProcess estimates the run's duration, then a 250 ms
 * timer replays each whole stopwatch second through AdvanceProcessOneSecond. Per-device state
 * lives in dictionaries keyed by DeviceInfo, which are rebuilt on each start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Ports;
using System.Windows.Media;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace ReworkPro
{
    public partial class ReworkMaster : UserControl
    {
        /// <summary>
        /// Idle means no run is active. Ramping means set points are moving toward the current
        /// step's targets. Dwelling means the step's dwell seconds are being counted down before
        /// the next step.
        /// </summary>
        private enum ProcessPhase { Idle, Ramping, Dwelling }

        /// <summary>
        /// The order of this list matters. Each grid column binds by index into every step's
        /// DeviceTemperatures list, and each power history sample stores one value per device at
        /// the same index. The list is also the ItemsSource of three display panels.
        /// </summary>
        private ObservableCollection<DeviceInfo> _devices = new ObservableCollection<DeviceInfo>();
        /// <summary>
        /// Bound to the profile grid. A running process reads it through _currentStepIndex, so any
        /// insert, delete or move during a run must leave that index on the running step.
        /// </summary>
        private ObservableCollection<ReworkMasterProfileStep> _profileSteps = new ObservableCollection<ReworkMasterProfileStep>();
        private bool _isRunning;
        /// <summary>
        /// Ticks every 500 ms from Initialize onward, whether or not a process runs. It polls
        /// device status and redraws the graphs. _processTimer below runs only between StartProcess
        /// and StopProcess.
        /// </summary>
        private DispatcherTimer _uiRefreshTimer = new DispatcherTimer();
        private DispatcherTimer _processTimer = new DispatcherTimer();
        private DateTime _startTime = DateTime.UtcNow;
        /// <summary>
        /// Guards Initialize so its timer hookup and workspace load happen only once, even if
        /// Initialize is called again.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Stores only the path of the last workspace saved or loaded, under key lastWorkspacePath
        /// in section workspace. TryLoadLastWorkspaceOnStartup reads it back on the next
        /// Initialize.
        /// </summary>
        private static readonly BhrCommon.IniSettings _workspaceSettings = new BhrCommon.IniSettings("ReworkPro", "Workspace.ini");
        private const string WorkspaceIniSection = "workspace";
        private const string LastWorkspacePathKey = "lastWorkspacePath";
        /// <summary>
        /// Shared by serialize and deserialize. WriteIndented only changes how saved files are laid
        /// out.
        /// </summary>
        private static readonly JsonSerializerOptions WorkspaceJsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Null until a save or load succeeds, and set back to null by a reset or a community
        /// profile load. When it is set, the save dialog opens in its folder.
        /// </summary>
        private string? _currentWorkspacePath;
        private string? _currentWorkspaceName;
        /// <summary>
        /// Set through MarkDirty. Cleared by a successful save, by ApplyWorkspaceData and by a
        /// reset. PromptToSaveIfDirty reads it after a save attempt to tell whether the save
        /// happened.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Holds at most 60 samples. Each sample lists one power value per device, in _devices
        /// order as it was when the sample was taken.
        /// </summary>
        private List<PowerHistoryPoint> _powerHistory = new List<PowerHistoryPoint>();

        // Rework process state
        private int _currentStepIndex = -1;
        /// <summary>
        /// Set to Ramping at start and on each step change, to Dwelling once every participant
        /// reaches its target, and to Idle by StopProcess.
        /// </summary>
        private ProcessPhase _phase = ProcessPhase.Idle;
        /// <summary>
        /// Counts down from the step's Dwell, and the step advances once it reaches zero or below.
        /// Because the decrement comes before the check, a Dwell of 0 still spends one second in
        /// Dwelling, and a Dwell of 60 spends 60.
        /// </summary>
        private int _dwellRemainingSeconds;

        // Ramp accumulation: running sum of `ramp` per tick for each device, used to compute set point steps.
        private List<DeviceInfo> _activeDevices = new List<DeviceInfo>();
        /// <summary>
        /// Devices with a non-zero target in the current step, always drawn from _activeDevices.
        /// ActivateDevicesForStep compares this list with the next step's participants to decide
        /// which devices to start and which to stop.
        /// </summary>
        private List<DeviceInfo> _currentStepActiveDevices = new List<DeviceInfo>();
        /// <summary>
        /// Fractional degrees carried from one second to the next while ramping. Each participant's
        /// entry is reset to zero when a step activates.
        /// </summary>
        private Dictionary<DeviceInfo, decimal> _rampAccumulators = new Dictionary<DeviceInfo, decimal>();
        /// <summary>
        /// Per-device flag saying the device reached the step target, or has no controller. The
        /// ramp phase ends when every current participant is flagged.
        /// </summary>
        private Dictionary<DeviceInfo, bool> _deviceRampComplete = new Dictionary<DeviceInfo, bool>();

        // Tracks what set point each device has been driven to (used to compute estimates and progress)
        private Dictionary<DeviceInfo, int> _currentSetPoints = new Dictionary<DeviceInfo, int>();

        // Step progress tracking (for progress bars)
        private int _rampTotalTicks;
        /// <summary>
        /// Seconds spent ramping in the current step. It can pass _rampTotalTicks when holdback or
        /// whole-degree accumulation slows the ramp, which is why the percent properties cap at
        /// 100.
        /// </summary>
        private int _rampTicksElapsed;
        /// <summary>
        /// Dwell length of the current step and the seconds of it counted so far. Both are read by
        /// StepProgressPercent and EstimateRemainingSeconds.
        /// </summary>
        private int _dwellTotalSeconds;
        private int _dwellElapsedSeconds;

        // Full process estimated duration tracking
        private List<int> _stepTotalTicks = new List<int>();
        /// <summary>
        /// _totalProcessTicks is the sum of _stepTotalTicks from PrecomputeProcessProgress.
        /// _elapsedProcessTicks grows by one for each processed second in either phase, and by the
        /// skipped remainder when a step is skipped.
        /// </summary>
        private int _totalProcessTicks;
        private int _elapsedProcessTicks;

        // Real-time process clock
        private readonly System.Diagnostics.Stopwatch _processStopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Highest whole stopwatch second already processed by the tick loop. A value of -1 means
        /// none, so second 0 is processed next.
        /// </summary>
        private int _lastProcessedSecond = -1;

        /// <summary>
        /// Reports the share of the current phase that is done. For example, 30 of 40 ramp ticks
        /// gives 75, and 45 of 60 dwell seconds also gives 75. In Idle, or when the phase total is
        /// zero, it reports 0.
        /// </summary>
        public double StepProgressPercent
        {
            get
            {
                if (_phase == ProcessPhase.Ramping && _rampTotalTicks > 0)
                    return Math.Min(100.0, 100.0 * _rampTicksElapsed / _rampTotalTicks);
                if (_phase == ProcessPhase.Dwelling && _dwellTotalSeconds > 0)
                    return Math.Min(100.0, 100.0 * _dwellElapsedSeconds / _dwellTotalSeconds);
                return 0;
            }
        }

        /// <summary>
        /// For example, 90 elapsed ticks of a 360 tick estimate gives 25. Math.Min holds the value
        /// at 100 when the run outlasts the estimate.
        /// </summary>
        public double ProcessProgressPercent
        {
            get
            {
                if (_totalProcessTicks <= 0) return 0;
                return Math.Min(100.0, 100.0 * _elapsedProcessTicks / _totalProcessTicks);
            }
        }

        /// <summary>
        /// Only loads the XAML. Bindings, timers and the workspace reload wait for Initialize.
        /// </summary>
        public ReworkMaster()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            
            InitializeUI();
            TryLoadLastWorkspaceOnStartup();
        }

        /// <summary>
        /// Named elements are null-checked before use because this can run before the template
        /// supplies them. The panels and grid bind to the live collections, so later adds and
        /// removes show up without rebinding.
        /// </summary>
        private void InitializeUI()
        {
            if (DeviceBoxesPanel != null)
                DeviceBoxesPanel.ItemsSource = _devices;

            if (DeviceCheckboxesPanel != null)
                DeviceCheckboxesPanel.ItemsSource = _devices;

            if (PowerBarsPanel != null)
                PowerBarsPanel.ItemsSource = _devices;

            if (ProfileDataGrid != null)
                ProfileDataGrid.ItemsSource = _profileSteps;

            // The refresh tick first polls devices, which may restart reconnected ones and record
            // power, and then draws from the updated histories.
            _uiRefreshTimer.Interval = TimeSpan.FromMilliseconds(500);
            _uiRefreshTimer.Tick += (s, e) =>
            {
                RefreshUI();
                DrawGraphs();
            };
            _uiRefreshTimer.Start();

            // Only lists the serial port names in the status line. No devices are created here.
            LoadAvailableDevices();
            UpdateWorkspaceTitle();
        }

        private void LoadAvailableDevices()
        {
            var ports = SerialPort.GetPortNames();
            if (StatusText != null)
                StatusText.Text = $"Available ports: {string.Join(", ", ports)}";
        }

        /// <summary>
        /// The dialog receives the existing names. Initialize, using the baud rate the dialog
        /// detected, and the awaited firmware query both run before the device joins the list. If
        /// either throws, nothing is added and the error is shown.
        /// </summary>
        private async void AddDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddDeviceWindow(_devices.Select(d => d.Name));
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var device = new DeviceInfo
                    {
                        Name = dialog.DeviceName,
                        PortName = dialog.PortName
                    };
                    device.Initialize(dialog.DetectedBaudRate);
                    await device.RefreshFirmwareVersionAsync();

                    var colors = new[] { Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, Colors.Purple };
                    // Colors cycle by the current device count. For example, with five devices
                    // already present the sixth gets Red again (5 % 5 = 0).
                    device.DisplayColor = colors[_devices.Count % colors.Length];

                    _devices.Add(device);
                    // The column is added after _devices.Add, so DeviceTemperatureBinding finds
                    // the device's new index.
                    AddDeviceColumnToGrid(device);
                    MarkDirty();

                    if (StatusText != null)
                        StatusText.Text = $"Device '{device.Name}' added on {device.PortName} ({device.FirmwareVersion})";
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to add device: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    if (StatusText != null)
                        StatusText.Text = "Error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// The header text is the device name. Rename and remove look columns up by header, so
        /// header and name must stay in step. Every existing step also gets a 0 temperature for the
        /// new device, so the new column has a value in each row.
        /// </summary>
        private void AddDeviceColumnToGrid(DeviceInfo device)
        {
            if (ProfileDataGrid == null) return;

            var column = new DataGridTextColumn
            {
                Header = device.Name,
                Binding = DeviceTemperatureBinding(device),
                Width = 80
            };
            ProfileDataGrid.Columns.Add(column);

            foreach (var step in _profileSteps)
            {
                step.SetTemperature(device.Name, 0);
            }
        }

        // A device's column shows the entry at the device's position in each step's list.
        private System.Windows.Data.Binding DeviceTemperatureBinding(DeviceInfo device)
        {
            // The index is read when the binding is built. For example, the third device binds to
            // DeviceTemperatures[2].Temperature. Any later change of position needs a new binding,
            // as RemoveDevice does.
            return new System.Windows.Data.Binding($"DeviceTemperatures[{_devices.IndexOf(device)}].Temperature");
        }

        /// <summary>
        /// Opens the settings window as a modal dialog for the clicked device box. Removal and
        /// rename requests come back through the two events wired here.
        /// </summary>
        private void DeviceBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Border border && border.DataContext is DeviceInfo device)
            {
                var dialog = new ReworkMasterPidSettingsWindow(device, _devices);
                dialog.DeviceRemoved += Dialog_DeviceRemoved;
                dialog.DeviceRenamed += Dialog_DeviceRenamed;
                dialog.ShowDialog();
            }
        }

        private void Dialog_DeviceRemoved(DeviceInfo device)
        {
            RemoveDevice(device);
        }

        private void Dialog_DeviceRenamed(DeviceInfo device, string previousName, string newName)
        {
            // Bridge names and headers match case-insensitively, step entries case-sensitively, so
            // a rename that only changes case still renames them all.
            if (string.IsNullOrWhiteSpace(previousName) || previousName == newName)
                return;

            foreach (var step in _profileSteps)
            {
                // Step entries keep their position, so each column's index binding still points at
                // the renamed entry.
                var existingTemp = step.DeviceTemperatures.FirstOrDefault(dt => dt.DeviceName == previousName);
                if (existingTemp != null)
                {
                    existingTemp.DeviceName = newName;
                }
            }

            foreach (var d in _devices)
            {
                // The renamed device's own bridge fields are left as they are. Only other devices
                // that name it as master or slave are updated.
                if (d == device) continue;
                if (string.Equals(d.BridgeMasterDeviceName, previousName, StringComparison.OrdinalIgnoreCase))
                    d.BridgeMasterDeviceName = newName;
                
                // Refresh slave names too; the renamed list keeps every other slave
                d.BridgeSlaveDeviceNames = d.BridgeSlaveDeviceNames
                    .Select(name => string.Equals(name, previousName, StringComparison.OrdinalIgnoreCase) ? newName : name)
                    .ToList();
            }

            // Update grid columns
            if (ProfileDataGrid != null)
            {
                // The column is found by its old header, so its index binding stays the same and
                // only the header text changes.
                var column = ProfileDataGrid.Columns.FirstOrDefault(c => c.Header is string name &&
                    string.Equals(name, previousName, StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    column.Header = newName;
                }
            }

            MarkDirty();
        }

        /// <summary>
        /// Works in this order: remove the column found by header, drop the device's entry from
        /// every step, dispose the device, remove it from the list, then rebind the remaining
        /// columns. For example, with A, B, C, removing B rebinds C's column from index 2 to index
        /// 1, matching the shortened step lists.
        /// </summary>
        private void RemoveDevice(DeviceInfo device)
        {
            if (ProfileDataGrid != null)
            {
                var column = ProfileDataGrid.Columns.FirstOrDefault(c => c.Header as string == device.Name);
                if (column != null)
                {
                    ProfileDataGrid.Columns.Remove(column);
                }
            }

            foreach (var step in _profileSteps)
            {
                var tempToRemove = step.DeviceTemperatures.FirstOrDefault(dt => dt.DeviceName == device.Name);
                if (tempToRemove != null)
                {
                    step.DeviceTemperatures.Remove(tempToRemove);
                }
            }

            try
            {
                // Dispose errors are ignored, so the device still leaves the list and the grid.
                device.Dispose();
            }
            catch { }

            _devices.Remove(device);
            // Columns bind by position in each step's list, so the ones after the removed device
            // move down with their entries.
            foreach (var d in _devices)
            {
                if (ProfileDataGrid?.Columns.FirstOrDefault(c => c.Header as string == d.Name) is DataGridTextColumn column)
                    column.Binding = DeviceTemperatureBinding(d);
            }
            MarkDirty();

            if (StatusText != null)
                StatusText.Text = $"Device '{device.Name}' removed";
        }

        /// <summary>
        /// New steps get Ramp 5, Dwell 60, Holdback 0, and a 0 temperature for each device in
        /// _devices order, so the index bindings line up. The name comes from the step count, for
        /// example "Step 4" when three steps exist.
        /// </summary>
        private void AddStepButton_Click(object sender, RoutedEventArgs e)
        {
            var newStep = new ReworkMasterProfileStep
            {
                Name = $"Step {_profileSteps.Count + 1}",
                Ramp = 5.0m,
                Dwell = 60,
                Holdback = 0,
                DeviceTemperatures = _devices.Select(d => new DeviceTemperature
                {
                    DeviceName = d.Name,
                    Temperature = 0
                }).ToList()
            };
            _profileSteps.Add(newStep);
            MarkDirty();

            if (StatusText != null)
                StatusText.Text = "Step added";
        }

        /// <summary>
        /// With no row selected, the step goes in at the top. Its name uses its position and other
        /// steps are not renumbered, so names can repeat.
        /// </summary>
        private void InsertStepButton_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = ProfileDataGrid?.SelectedIndex ?? -1;
            if (selectedIndex < 0) selectedIndex = 0;

            var newStep = new ReworkMasterProfileStep
            {
                Name = $"Step {selectedIndex + 1}",
                Ramp = 5.0m,
                Dwell = 60,
                Holdback = 0,
                DeviceTemperatures = _devices.Select(d => new DeviceTemperature
                {
                    DeviceName = d.Name,
                    Temperature = 0
                }).ToList()
            };
            // For example, with step 2 running, an insert at index 1 puts the running step at
            // index 3.
            _profileSteps.Insert(selectedIndex, newStep);
            // A step inserted at or before the running one moves the running one down.
            if (_isRunning && selectedIndex <= _currentStepIndex)
                _currentStepIndex++;
            MarkDirty();
            if (StatusText != null)
                StatusText.Text = "Step inserted";
        }

        /// <summary>
        /// Removal is refused for a step whose IsEditable is false, with a message instead of a
        /// silent no-op. With no selection, nothing happens.
        /// </summary>
        private void DeleteStepButton_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = ProfileDataGrid?.SelectedIndex ?? -1;
            if (selectedIndex >= 0)
            {
                if (!_profileSteps[selectedIndex].IsEditable)
                {
                    MessageBox.Show(
                        "This step is currently running or has already been executed and cannot be modified.",
                        "Step locked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                _profileSteps.RemoveAt(selectedIndex);
                MarkDirty();
                if (StatusText != null)
                    StatusText.Text = "Step deleted";
            }
        }

        /// <summary>
        /// Both steps being swapped must be editable. The moved row stays selected, so repeated
        /// clicks keep moving the same step.
        /// </summary>
        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = ProfileDataGrid?.SelectedIndex ?? -1;
            if (selectedIndex > 0)
            {
                if (!_profileSteps[selectedIndex].IsEditable || !_profileSteps[selectedIndex - 1].IsEditable)
                {
                    MessageBox.Show(
                        "This step is currently running or has already been executed and cannot be reordered.",
                        "Step locked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var step = _profileSteps[selectedIndex];
                _profileSteps.RemoveAt(selectedIndex);
                _profileSteps.Insert(selectedIndex - 1, step);
                MarkDirty();
                if (ProfileDataGrid != null)
                    ProfileDataGrid.SelectedIndex = selectedIndex - 1;
            }
        }

        /// <summary>
        /// Mirrors MoveUpButton_Click. The index range check keeps the last row from moving past
        /// the end.
        /// </summary>
        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = ProfileDataGrid?.SelectedIndex ?? -1;
            if (selectedIndex >= 0 && selectedIndex < _profileSteps.Count - 1)
            {
                if (!_profileSteps[selectedIndex].IsEditable || !_profileSteps[selectedIndex + 1].IsEditable)
                {
                    MessageBox.Show(
                        "This step is currently running or has already been executed and cannot be reordered.",
                        "Step locked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var step = _profileSteps[selectedIndex];
                _profileSteps.RemoveAt(selectedIndex);
                _profileSteps.Insert(selectedIndex + 1, step);
                MarkDirty();
                if (ProfileDataGrid != null)
                    ProfileDataGrid.SelectedIndex = selectedIndex + 1;
            }
        }

        private void ProfileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Cancelling here stops the grid from opening any cell editor on a step whose IsEditable
        /// is false.
        /// </summary>
        private void ProfileDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Row?.Item is ReworkMasterProfileStep step && !step.IsEditable)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only committed edits mark the workspace dirty, so a cancelled edit leaves the flag as it
        /// was.
        /// </summary>
        private void ProfileDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Redraws at once instead of waiting up to 500 ms for the next refresh tick.
        /// </summary>
        private void DeviceCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            DrawGraphs();
        }

        /// <summary>
        /// Both checks run before StartProcess, which indexes step 0 without checking.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (_devices.Count == 0)
            {
                MessageBox.Show("No devices connected", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_profileSteps.Count == 0)
            {
                MessageBox.Show("No profile steps defined", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            StartProcess();
        }

        /// <summary>
        /// The sound plays before StopProcess, and every device is turned off, not just the
        /// participants.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            PlayProcessEndSound();
            StopProcess(turnOffDevices: true, statusMessage: "Process stopped");
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRunning)
                return;

            // Paused, the process clock stands still and the boards hold their set points while
            // the timer keeps bridged slaves in step; a second press lets the clock run on from
            // where it stopped.
            if (!_processStopwatch.IsRunning)
            {
                // Resume only restarts the clock. No device call is made, and ProcessTimer_Tick
                // picks up from the next whole second.
                _processStopwatch.Start();
                if (StatusText != null)
                    StatusText.Text = "Process resumed";
                return;
            }

            // Stopping the stopwatch is what freezes the process, because ProcessTimer_Tick only
            // advances while it runs. Every device, not just participants, gets Pause.
            _processStopwatch.Stop();
            foreach (var device in _devices)
            {
                device.Pause();
            }
            if (StatusText != null)
                StatusText.Text = "Process paused";
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Skipping adds the part of the current step's estimate that has not yet been counted
            // to the elapsed process ticks.
            if (!_isRunning || _currentStepIndex < 0 || _currentStepIndex >= _profileSteps.Count)
                return;

            var currentStep = _profileSteps[_currentStepIndex];
            currentStep.IsCurrent = false;
            currentStep.IsCompleted = true;
            // For example, with a 100 tick step estimate of which 30 ramp ticks and 10 dwell
            // seconds were already counted, 60 ticks are added so the process bar jumps to the
            // step's end.
            if (_currentStepIndex < _stepTotalTicks.Count)
                _elapsedProcessTicks += Math.Max(0, _stepTotalTicks[_currentStepIndex] - _rampTicksElapsed - _dwellElapsedSeconds);

            _currentStepIndex++;
            if (_currentStepIndex >= _profileSteps.Count)
            {
                // Skipping past the last step stops only the devices that took part in the run,
                // then finishes like a normal end.
                foreach (var device in _activeDevices)
                    device.Stop();
                PlayProcessEndSound();
                StopProcess(turnOffDevices: false, statusMessage: "Process finished after skipping remaining steps");
                return;
            }

            // The next step always starts in Ramping, even when skipping from Dwelling. Activation
            // runs before BeginStepProgress, because BeginStepProgress reads the participant list
            // and set points that activation writes.
            _phase = ProcessPhase.Ramping;
            var nextStep = _profileSteps[_currentStepIndex];
            nextStep.IsCurrent = true;
            ActivateDevicesForStep(_currentStepIndex);
            BeginStepProgress(_currentStepIndex);
            _rampTicksElapsed = 0;
            _dwellElapsedSeconds = 0;
            UpdateProgressBars();

            // The skip plays the step-complete tone, the same one a step that ends normally plays.
            PlayStepCompleteSound();

            if (StatusText != null)
                StatusText.Text = $"Skipped ahead to {nextStep.Name}";
        }

        private void StartProcess()
        {
            // Reset status flags
            foreach (var step in _profileSteps)
            {
                // Clears the marks left by an earlier run, so the grid shows no step as current or
                // done before step 0 starts.
                step.IsCurrent = false;
                step.IsCompleted = false;
            }

            // Devices participating: any device that has a non-zero temperature in at least one step
            _activeDevices = _devices
                .Where(d => _profileSteps.Any(s => s.GetTemperature(d.Name) != 0))
                .ToList();

            if (_activeDevices.Count == 0)
            {
                MessageBox.Show("No devices are configured to run in this profile (all setpoints are zero in every step).",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Fresh maps for each run. Emptying _currentStepActiveDevices makes step 0 treat every
            // participant as newly activated, so each one starts from its measured temperature.
            _rampAccumulators = _activeDevices.ToDictionary(d => d, d => 0m);
            _deviceRampComplete = _activeDevices.ToDictionary(d => d, d => false);
            _currentSetPoints = new Dictionary<DeviceInfo, int>();
            _currentStepActiveDevices = new List<DeviceInfo>();

            // Estimate total process duration
            PrecomputeProcessProgress();

            // Sends updateState true, so temperature-bridged slaves are switched into bridge mode
            // once, with 50 ms pauses, on this thread.
            SyncBridgedDevices(updateState: true);

            _isRunning = true;
            _startTime = DateTime.UtcNow;
            _powerHistory.Clear();
            _currentStepIndex = 0;
            _phase = ProcessPhase.Ramping;
            // Only step 0 is marked current here. Later steps are marked as AdvanceToNextStep or a
            // skip reaches them.
            _profileSteps[0].IsCurrent = true;
            _elapsedProcessTicks = 0;
            // The clock runs on from the last run, so the first tick processes only the
            // clock's current second.
            _lastProcessedSecond = (int)_processStopwatch.Elapsed.TotalSeconds - 1;

            // The stopwatch is not reset here. A second run continues the same clock unless the
            // timer text was clicked to reset it.
            if (!_processStopwatch.IsRunning)
                _processStopwatch.Start();

            // For example, a device at 25 °C with a first-step target of 150 and Ramp 2 starts at
            // set point 25, and BeginStepProgress expects ceil(125 / 2) = 63 ramp ticks.
            ActivateDevicesForStep(0);
            BeginStepProgress(0);
            UpdateProcessStatusText();

            _processTimer.Interval = TimeSpan.FromMilliseconds(250);
            // Detaching first keeps the handler from being attached twice across repeated runs,
            // which would process each second twice.
            _processTimer.Tick -= ProcessTimer_Tick;
            _processTimer.Tick += ProcessTimer_Tick;
            _processTimer.Start();

            PlayProcessStartSound();

            if (StartButton != null)
                StartButton.IsEnabled = false;
            if (StopButton != null)
                StopButton.IsEnabled = true;

            if (StatusText != null)
                StatusText.Text = $"Process started - {_profileSteps[0].Name}";
        }

        /// <summary>
        /// Makes two passes. First, each master (bridge mode set and no master name of its own)
        /// pushes to the slaves it lists. Then each device that names a master copies from that
        /// master, using the master's mode. A slave reached both ways is written twice in one call.
        /// Errors are swallowed per slave, so one failing controller does not stop the others.
        /// </summary>
        private void SyncBridgedDevices(bool updateState = false)
        {
            // Side A: Sync Master -> Slaves
            foreach (var master in _devices.Where(d => d.BridgeMode != DeviceBridgeMode.None && string.IsNullOrWhiteSpace(d.BridgeMasterDeviceName)))
            {
                // Names are matched case-insensitively. Blank names and names with no matching
                // device are dropped.
                var slaves = master.BridgeSlaveDeviceNames
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => _devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                    .Where(d => d != null)
                    .ToList();

                foreach (var slave in slaves)
                {
                    if (slave == null) continue;
                    try
                    {
                        var controller = slave.GetController();
                        if (controller == null) continue;

                        switch (master.BridgeMode)
                        {
                            case DeviceBridgeMode.PowerBridge:
                                // Power is clamped to 0–100 before sending. For example, 120 sends
                                // 100 and -5 sends 0.
                                int powerValue = Math.Max(0, Math.Min(100, master.Power));
                                controller.SetPower(powerValue);
                                slave.Power = powerValue;
                                break;
                            case DeviceBridgeMode.TemperatureBridge:
                                // The master's measured temperature is rounded to whole degrees,
                                // for example 183.6 becomes 184. With updateState, the slave first
                                // switches bridge mode on and the thread sleeps 50 ms before the
                                // value is sent.
                                int tempValue = (int)Math.Round(master.CurrentTemperature);
                                if (updateState)
                                {
                                    controller.SetTemperatureBridgeEnabled(true);
                                    System.Threading.Thread.Sleep(50);
                                }
                                controller.SetBridgeTemperature(tempValue);
                                slave.SetPoint = tempValue;
                                break;
                        }
                    }
                    catch { }
                }
            }

            // Side B: Sync Slave -> Master
            foreach (var slave in _devices.Where(d => !string.IsNullOrWhiteSpace(d.BridgeMasterDeviceName)))
            {
                // The master is looked up by name, case-insensitively. If it is missing, the slave
                // is skipped. If the master's mode is neither bridge case, the switch writes
                // nothing.
                var master = _devices.FirstOrDefault(d => string.Equals(d.Name, slave.BridgeMasterDeviceName, StringComparison.OrdinalIgnoreCase));
                if (master != null)
                {
                    try
                    {
                        var controller = slave.GetController();
                        if (controller == null) continue;

                        switch (master.BridgeMode)
                        {
                            case DeviceBridgeMode.PowerBridge:
                                int powerValue = Math.Max(0, Math.Min(100, master.Power));
                                controller.SetPower(powerValue);
                                slave.Power = powerValue;
                                break;
                            case DeviceBridgeMode.TemperatureBridge:
                                int tempValue = (int)Math.Round(master.CurrentTemperature);
                                if (updateState)
                                {
                                    controller.SetTemperatureBridgeEnabled(true);
                                    System.Threading.Thread.Sleep(50);
                                }
                                controller.SetBridgeTemperature(tempValue);
                                slave.SetPoint = tempValue;
                                break;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Determine which devices participate in the given step (non-zero SP). Only those get reprogrammed
        /// and started/stopped. Devices that were added to a previous step and are not needed now are turned off.
        /// </summary>
        private void ActivateDevicesForStep(int stepIndex)
        {
            var step = _profileSteps[stepIndex];
            var currentParticipants = _activeDevices
                .Where(d => step.GetTemperature(d.Name) != 0)
                .ToList();

            var previousParticipants = _currentStepActiveDevices;

            foreach (var device in currentParticipants)
            {
                if (!previousParticipants.Contains(device))
                {
                    // Newly activated device: start from its current temperature as the set point
                    var controller = device.GetController();
                    // A newly activated device starts from its measured temperature, rounded,
                    // instead of 0 or an old set point, so its ramp begins where the heater
                    // already is. The value is written to the controller (if any), to the device
                    // and to the tracker.
                    int targetTemp = (int)System.Math.Round(device.CurrentTemperature);
                    
                    if (controller != null)
                        controller.SetTargetTemperature(targetTemp);
                    device.SetPoint = targetTemp;
                    _currentSetPoints[device] = targetTemp;

                    device.Start();
                }

                // Reset ramp accumulator for the new step.
                _rampAccumulators[device] = 0m;
                // Also runs for devices continuing from the previous step, so every participant
                // re-ramps from its tracked set point toward the new target.
                _deviceRampComplete[device] = false;
            }

            // Devices active last step but at 0 in this one are stopped. They keep their
            // _currentSetPoints entry, but if they return in a later step they count as new again
            // and restart from their measured temperature.
            foreach (var device in previousParticipants.Except(currentParticipants))
            {
                device.Stop();
            }

            _currentStepActiveDevices = currentParticipants;
        }

        /// <summary>Simulate the process once up-front to estimate total duration and per-step boundaries.</summary>
        private void PrecomputeProcessProgress()
        {
            _stepTotalTicks = new List<int>();
            // A null entry means no set point is known yet for that device.
            var lastSp = _activeDevices.ToDictionary(d => d, d => (int?)null);
            var previousParticipants = new HashSet<DeviceInfo>();

            foreach (var step in _profileSteps)
            {
                int maxRampTicks = 0;
                var currentParticipants = _activeDevices.Where(d => step.GetTemperature(d.Name) != 0).ToList();

                foreach (var device in currentParticipants)
                {
                    int target = step.GetTemperature(device.Name);
                    // Only a device that also took part in the previous step adds ramp ticks. A
                    // device joining now starts at its measured temperature, which is unknown
                    // ahead of time, so its ramp counts as zero. Step 0's estimate is therefore
                    // its dwell alone.
                    if (previousParticipants.Contains(device))
                    {
                        if (lastSp[device].HasValue)
                        {
                            int currentSp = lastSp[device]!.Value;
                            int delta = Math.Abs(target - currentSp);
                            if (delta > 0 && step.Ramp > 0)
                            {
                                // For example, going from 150 to 200 at Ramp 1.5 takes ceil(50 /
                                // 1.5) = 34 ticks. A Ramp of 0 or less adds nothing.
                                int rampTicks = (int)Math.Ceiling((decimal)delta / step.Ramp);
                                maxRampTicks = Math.Max(maxRampTicks, rampTicks);
                            }
                        }
                    }
                    
                    // Update last SP for this device regardless
                    lastSp[device] = target;
                }

                previousParticipants = new HashSet<DeviceInfo>(currentParticipants);
                // A step's estimate is its slowest device's ramp plus its dwell, for example 34 +
                // 60 = 94 ticks.
                int ticks = maxRampTicks + step.Dwell;
                _stepTotalTicks.Add(ticks);
            }

            _totalProcessTicks = _stepTotalTicks.Sum();
        }

        // Per-step progress initialization
        private void BeginStepProgress(int stepIndex)
        {
            // Unlike the up-front estimate, this counts newly activated devices too, because
            // activation has just stored their measured temperature in _currentSetPoints. A device
            // with no tracked set point counts from 0.
            var step = _profileSteps[stepIndex];
            int maxRamp = 0;
            foreach (var device in _currentStepActiveDevices)
            {
                int target = step.GetTemperature(device.Name);
                int current = _currentSetPoints.TryGetValue(device, out var sp) ? sp : 0;
                int delta = Math.Abs(target - current);
                if (delta > 0 && step.Ramp > 0)
                {
                    int ticks = (int)Math.Ceiling((decimal)delta / step.Ramp);
                    maxRamp = Math.Max(maxRamp, ticks);
                }
            }

            _rampTotalTicks = maxRamp;
            _rampTicksElapsed = 0;
            _dwellTotalSeconds = step.Dwell;
            _dwellElapsedSeconds = 0;
        }

        /// <summary>
        /// Resets all run state. Completed marks are cleared as well, so the grid no longer shows
        /// finished steps. The stopwatch is stopped but not reset, so the next start continues the
        /// same clock. turnOffDevices decides whether every device gets Stop.
        /// </summary>
        private void StopProcess(bool turnOffDevices, string statusMessage)
        {
            _isRunning = false;
            _processTimer.Stop();
            _phase = ProcessPhase.Idle;
            _currentStepIndex = -1;
            _lastProcessedSecond = -1;

            _processStopwatch.Stop();

            foreach (var s in _profileSteps)
            {
                s.IsCurrent = false;
                s.IsCompleted = false;
            }

            if (turnOffDevices)
            {
                foreach (var device in _devices)
                    device.Stop();
            }

            _rampTotalTicks = 0;
            _rampTicksElapsed = 0;
            _dwellTotalSeconds = 0;
            _dwellElapsedSeconds = 0;
            _totalProcessTicks = 0;
            _elapsedProcessTicks = 0;

            UpdateProgressBars();

            UpdateProcessStatusText();

            if (StartButton != null)
                StartButton.IsEnabled = true;
            if (StopButton != null)
                StopButton.IsEnabled = false;

            if (StatusText != null)
                StatusText.Text = statusMessage;
        }

        /// <summary>Called when the process should tear down: stops all devices and timers.</summary>
        public void StopAllDevices()
        {
            // Unlike StopProcess, this also stops the UI refresh timer. Initialize will not
            // restart it, because _initialized stays true. Step flags and progress bars are left
            // untouched.
            _isRunning = false;
            _processTimer.Stop();
            _uiRefreshTimer.Stop();
            _phase = ProcessPhase.Idle;
            _currentStepIndex = -1;

            foreach (var device in _devices)
            {
                // Each Stop is wrapped so one failing device does not keep the rest from being
                // stopped.
                try { device.Stop(); } catch { }
            }
        }

        private void UpdateProgressBars()
        {
            if (StepProgressBar != null)
                StepProgressBar.Value = StepProgressPercent;
            if (ProcessProgressBar != null)
                ProcessProgressBar.Value = ProcessProgressPercent;
        }

        /// <summary>
        /// Runs every 250 ms while a process is active and turns wall-clock time into whole process
        /// seconds.
        /// </summary>
        private void ProcessTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isRunning || _currentStepIndex < 0 || _currentStepIndex >= _profileSteps.Count)
                return;

            // Paused, the clock stands still, but the bridged slaves still follow their masters.
            if (!_processStopwatch.IsRunning)
            {
                SyncBridgedDevices(false);
                return;
            }

            // Elapsed time is truncated to whole seconds. Several 250 ms ticks fall in the same
            // second, and only the first one that reaches a new second does any work.
            int currentSecond = (int)_processStopwatch.Elapsed.TotalSeconds;
            if (currentSecond <= _lastProcessedSecond)
            {
                UpdateProcessStatusText();
                return;
            }

            // The catch-up stops once a second has finished the process.
            for (int s = _lastProcessedSecond + 1; s <= currentSecond && _isRunning; s++)
            {
                // For example, if the last processed second was 10 and this tick reads 13, seconds
                // 11, 12 and 13 each get their own step, so a delayed timer still ramps and dwells
                // the right amount.
                AdvanceProcessOneSecond();
            }
            _lastProcessedSecond = currentSecond;

            UpdateProgressBars();
            UpdateProcessStatusText();
        }

        /// <summary>
        /// Advances the run by exactly one second of process time. All ramp, dwell and step-change
        /// decisions are made here.
        /// </summary>
        private void AdvanceProcessOneSecond()
        {
            var step = _profileSteps[_currentStepIndex];

            if (_phase == ProcessPhase.Ramping)
            {
                // Ramp: increment each device's setpoint by `ramp` per second toward the step target.
                AdvanceRamp(step);
                // Both counters move even in a second where no whole degree was added, so the ramp
                // shows progress while fractions accumulate.
                _rampTicksElapsed++;
                _elapsedProcessTicks++;
                SyncBridgedDevices(false);

                // Ramp considered complete when every participating device reached its step target.
                if (_currentStepActiveDevices.Count == 0 || _currentStepActiveDevices.All(d => _deviceRampComplete[d]))
                {
                    _phase = ProcessPhase.Dwelling;
                    // Dwell counters restart here, not in BeginStepProgress, so the dwell time
                    // shown counts from the moment the last device reached its target.
                    _dwellRemainingSeconds = step.Dwell;
                    _dwellElapsedSeconds = 0;
                    PlayDwellStartSound();
                    if (StatusText != null)
                        StatusText.Text = $"{step.Name}: dwelling for {step.Dwell}s";
                }
            }
            else if (_phase == ProcessPhase.Dwelling)
            {
                _dwellRemainingSeconds--;
                _dwellElapsedSeconds++;
                _elapsedProcessTicks++;
                SyncBridgedDevices(false);
                if (_dwellRemainingSeconds <= 0)
                {
                    // The step only changes inside a processed second, so the next step's ramp
                    // begins on the following second.
                    AdvanceToNextStep();
                }
            }

            UpdateProcessStatusText();
        }

        /// <summary>
        /// Moves each unfinished participant's set point by whole degrees toward its step target. A
        /// device with no controller is marked complete so it cannot hold up the dwell.
        /// </summary>
        private void AdvanceRamp(ReworkMasterProfileStep step)
        {
            foreach (var device in _currentStepActiveDevices)
            {
                if (_deviceRampComplete[device]) continue;

                var controller = device.GetController();
                if (controller == null)
                {
                    _deviceRampComplete[device] = true;
                    continue;
                }

                int targetSp = step.GetTemperature(device.Name);
                // Prefers the tracked set point and falls back to the controller's own value only
                // when none was tracked.
                int currentSp = _currentSetPoints.TryGetValue(device, out var sp) ? sp : controller.SetPoint;
                double actualTemp = (double)device.CurrentTemperature;

                // If we're already at target, mark complete.
                if (currentSp == targetSp)
                {
                    _deviceRampComplete[device] = true;
                    continue;
                }

                // Direction: +1 for rising, -1 for falling.
                int direction = targetSp > currentSp ? 1 : -1;

                // Fractional accumulation: add ramp delta per second.
                _rampAccumulators[device] += step.Ramp;
                // For example, at Ramp 0.4 the first two seconds accumulate 0.4 and 0.8 with no
                // change. The third reaches 1.2, moves 1 degree and keeps 0.2. At Ramp 5 the set
                // point moves 5 degrees every second.
                int wholeDegrees = (int)Math.Floor(_rampAccumulators[device]);

                if (wholeDegrees >= 1)
                {
                    _rampAccumulators[device] -= wholeDegrees; // carry forward remainder
                    int newSp = currentSp + direction * wholeDegrees;

                    // Holdback logic: clamp set point against actual temperature.
                    if (step.Holdback > 0)
                    {
                        // For example, rising to 200 with holdback 10: once the measured
                        // temperature reaches 190, the set point jumps to 200 and the device is
                        // done.
                        bool reachedClamp = direction > 0
                            ? actualTemp >= targetSp - step.Holdback
                            : actualTemp <= targetSp + step.Holdback;

                        if (reachedClamp)
                        {
                            // Instantly hold at target and mark complete.
                            newSp = targetSp;
                            _deviceRampComplete[device] = true;
                        }
                        else
                        {
                            // May rise ahead of actual up to +holdback; cannot extend further.
                            int maxTrackAllowance = direction > 0
                                ? (int)Math.Floor(actualTemp + step.Holdback)
                                : (int)Math.Ceiling(actualTemp - step.Holdback);
                            // Clamp against the allowance boundary.
                            if (direction > 0 && newSp > maxTrackAllowance) newSp = maxTrackAllowance;
                            if (direction < 0 && newSp < maxTrackAllowance) newSp = maxTrackAllowance;
                        }
                    }

                    // Clamp against final target too.
                    if ((direction > 0 && newSp >= targetSp) || (direction < 0 && newSp <= targetSp))
                    {
                        newSp = targetSp;
                        _deviceRampComplete[device] = true;
                    }

                    // Update the device's internal set point tracker first, then push to hardware.
                    _currentSetPoints[device] = newSp;
                    controller.SetTargetTemperature(newSp);
                    device.SetPoint = newSp;
                }
            }
        }

        /// <summary>
        /// Marks the finished step and plays its tone. The run ends after the last step; otherwise
        /// the next step is activated and its progress counters reset.
        /// </summary>
        private void AdvanceToNextStep()
        {
            var currentStep = _profileSteps[_currentStepIndex];
            currentStep.IsCurrent = false;
            currentStep.IsCompleted = true;
            PlayStepCompleteSound();

            _currentStepIndex++;
            if (_currentStepIndex >= _profileSteps.Count)
            {
                // Only devices that took part in the run are stopped, then StopProcess runs
                // without turning off the rest.
                foreach (var device in _activeDevices)
                    device.Stop();
                PlayProcessEndSound();
                StopProcess(turnOffDevices: false, statusMessage: "Process finished");
                return;
            }

            var nextStep = _profileSteps[_currentStepIndex];
            nextStep.IsCurrent = true;
            _phase = ProcessPhase.Ramping;
            ActivateDevicesForStep(_currentStepIndex);
            BeginStepProgress(_currentStepIndex);
            UpdateProcessStatusText();

            if (StatusText != null)
                StatusText.Text = $"Ramping to {nextStep.Name}";
        }

        /// <summary>
        /// Plays (frequency in Hz, duration in ms) pairs in order on a thread-pool task so the UI
        /// thread is not blocked. A Beep that throws is skipped.
        /// </summary>
        private static void PlayTones(params (int Freq, int DurMs)[] tones)
        {
            Task.Run(() =>
            {
                foreach (var (freq, dur) in tones)
                {
                    try { Console.Beep(freq, dur); }
                    catch { /* ignore on non-Windows/head-less */ }
                }
            });
        }

        /// <summary>
        /// Start rises through three tones and end falls through the same three. Dwell start is a
        /// double short beep, and a step change is a single tone.
        /// </summary>
        private static void PlayProcessStartSound() => PlayTones((1000, 100), (1500, 100), (2000, 150));
        private static void PlayDwellStartSound() => PlayTones((1800, 80), (1800, 80));
        private static void PlayStepCompleteSound() => PlayTones((1200, 120));
        private static void PlayProcessEndSound() => PlayTones((2000, 150), (1500, 150), (1000, 200));

        private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileNameBox == null) return;
            
            var profileName = ProfileNameBox.Text;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                MessageBox.Show("Please enter a profile name", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (StatusText != null)
                StatusText.Text = $"Profile '{profileName}' saved";
        }

        private void LoadProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (StatusText != null)
                StatusText.Text = "Load profile not implemented";
        }

        /// <summary>
        /// Runs every 500 ms. It polls each device, restarts participants that reconnected
        /// disabled, and samples power while a run is active.
        /// </summary>
        private void RefreshUI()
        {
            foreach (var device in _devices)
            {
                device.UpdateStatus();
            }

            RestoreActiveDevicesAfterReconnect();

            if (_isRunning)
            {
                // A sample is taken on every tick that falls in an even UTC second, so at 500 ms
                // an even second can give two samples and an odd second gives none.
                if (DateTime.UtcNow.Second % 2 == 0) // every 2 seconds
                {
                    var point = new PowerHistoryPoint
                    {
                        Timestamp = DateTime.UtcNow,
                        PowerValues = _devices.Select(d => d.Power).ToList()
                    };
                    _powerHistory.Add(point);

                    // The oldest sample is dropped once there are more than 60.
                    if (_powerHistory.Count > 60)
                        _powerHistory.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// For each current participant whose controller is open, not reconnecting and not enabled,
        /// it resends the last tracked set point (or the step target if none is tracked) and starts
        /// the device again.
        /// </summary>
        private void RestoreActiveDevicesAfterReconnect()
        {
            if (!_isRunning || _currentStepIndex < 0 || _currentStepIndex >= _profileSteps.Count)
                return;

            var step = _profileSteps[_currentStepIndex];
            foreach (var device in _currentStepActiveDevices)
            {
                var controller = device.GetController();
                if (controller == null || !controller.IsOpen || controller.IsReconnecting)
                    continue;

                if (step.GetTemperature(device.Name) != 0 && !controller.IsEnabled)
                {
                    int target = _currentSetPoints.TryGetValue(device, out var sp) ? sp : step.GetTemperature(device.Name);
                    controller.SetTargetTemperature(target);
                    device.SetPoint = target;
                    device.Start();
                }
            }
        }

        private void DrawGraphs()
        {
            DrawTemperatureGraph();
            DrawPowerHistoryGraph();
        }

        /// <summary>
        /// Returns before layout gives the canvas a size. The y scale is the highest visible
        /// history value, but never below 100. Only visible devices with at least two samples get a
        /// line.
        /// </summary>
        private void DrawTemperatureGraph()
        {
            if (TemperatureCanvas == null || TemperatureCanvas.ActualWidth <= 0 || TemperatureCanvas.ActualHeight <= 0)
                return;

            TemperatureCanvas.Children.Clear();

            if (_devices.Count == 0)
                return;

            double width = TemperatureCanvas.ActualWidth;
            double height = TemperatureCanvas.ActualHeight;
            double leftPadding = 45;
            double bottomPadding = 60;
            double rightPadding = 15;
            double topPadding = 10;
            double graphWidth = width - leftPadding - rightPadding;
            double graphHeight = height - bottomPadding - topPadding;

            decimal maxTemp = 0;
            foreach (var device in _devices.Where(d => d.IsVisible))
            {
                if (device.TemperatureHistory.Count > 0)
                    maxTemp = Math.Max(maxTemp, device.TemperatureHistory.Max());
            }

            // A 100 °C floor keeps cool histories from being stretched to fill the graph.
            if (maxTemp < 100)
                maxTemp = 100;

            DrawGridLines(leftPadding, topPadding, rightPadding, bottomPadding, height, graphHeight, maxTemp);

            foreach (var device in _devices.Where(d => d.IsVisible))
            {
                if (device.TemperatureHistory.Count >= 2)
                {
                    DrawTemperatureLine(device.TemperatureHistory, maxTemp, leftPadding, topPadding, bottomPadding, graphWidth, graphHeight, height, device.DisplayColor);
                }
            }
        }

        private void DrawGridLines(double leftPadding, double topPadding, double rightPadding, double bottomPadding, double height, double graphHeight, decimal maxTemp)
        {
            if (TemperatureCanvas == null) return;

            int tempStep = 20;
            // The label range is rounded up to pick the step. For example, 143 becomes 153 and the
            // step is 25. Labels stop at the lines' own scale, so 143 gives 0, 25, ... 125.
            decimal lineMaxTemp = maxTemp;
            if (maxTemp > 100)
            {
                maxTemp = (maxTemp / 10 + 1) * 10;
                if (maxTemp > 150)
                    tempStep = 25;
                if (maxTemp > 200)
                    tempStep = 50;
            }

            // For example, at a scale of 100 with step 20, (int)(100 / 20) + 1 = 6 lines are
            // drawn, labelled 0 to 100.
            int tempSteps = (int)(lineMaxTemp / tempStep) + 1;

            for (int i = 0; i < tempSteps; i++)
            {
                // Each grid line sits at its label's value on the scale the lines are drawn with,
                // which is at least 100.
                double temp = i * tempStep / (double)lineMaxTemp;
                // For example, label 60 on a scale of 100 with a 200 px graph sits 120 px above
                // the bottom edge.
                double tempY = topPadding + graphHeight - (graphHeight * temp);

                var gridLine = new Line
                {
                    X1 = leftPadding,
                    Y1 = tempY,
                    X2 = TemperatureCanvas.ActualWidth - rightPadding,
                    Y2 = tempY,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.5
                };
                TemperatureCanvas.Children.Add(gridLine);

                int tempValue = i * tempStep;
                var tempLabel = new TextBlock
                {
                    Text = $"{tempValue}°C",
                    FontSize = 10,
                    Foreground = Brushes.Gray,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                };

                Canvas.SetLeft(tempLabel, 5);
                // Shifting the label up 8 px centres the 10 pt text on its grid line.
                Canvas.SetTop(tempLabel, tempY - 8);
                TemperatureCanvas.Children.Add(tempLabel);
            }

            // The frame is drawn last, so it sits on top of the grid lines.
            var border = new Rectangle
            {
                Width = TemperatureCanvas.ActualWidth - leftPadding - rightPadding,
                Height = graphHeight,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(border, leftPadding);
            Canvas.SetTop(border, topPadding);
            TemperatureCanvas.Children.Add(border);
        }

        /// <summary>
        /// Uses only the newest 600 samples, spaced at a fixed graphWidth / 600, so a shorter
        /// history fills only the left part of the graph. The y value is the sample divided by
        /// maxTemp, measured up from the bottom padding.
        /// </summary>
        private void DrawTemperatureLine(List<decimal> history, decimal maxTemp, double leftPadding, double topPadding, double bottomPadding, double graphWidth, double graphHeight, double canvasHeight, Color lineColor)
        {
            if (history.Count < 2 || TemperatureCanvas == null)
                return;

            var polyline = new Polyline
            {
                Stroke = new SolidColorBrush(lineColor),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };

            int start = Math.Max(0, history.Count - 600);
            for (int i = start; i < history.Count; i++)
            {
                double x = leftPadding + (graphWidth / 600.0) * (i - start);
                double temp = (double)history[i] / (double)maxTemp;
                double y = canvasHeight - bottomPadding - graphHeight * temp;
                polyline.Points.Add(new System.Windows.Point(x, y));
            }

            TemperatureCanvas.Children.Add(polyline);
        }

        /// <summary>
        /// Spreads the samples evenly across the width with a 10 px margin, mapping 0–100 power to
        /// the full height. A sample with no value at a device's index is skipped for that device.
        /// </summary>
        private void DrawPowerHistoryGraph()
        {
            if (PowerHistoryCanvas == null || PowerHistoryCanvas.ActualWidth <= 0 || PowerHistoryCanvas.ActualHeight <= 0)
                return;

            PowerHistoryCanvas.Children.Clear();

            if (_powerHistory.Count == 0)
                return;

            double width = PowerHistoryCanvas.ActualWidth;
            double height = PowerHistoryCanvas.ActualHeight;
            double graphWidth = width - 20;
            double graphHeight = height - 20;

            for (int deviceIndex = 0; deviceIndex < _devices.Count; deviceIndex++)
            {
                if (_devices[deviceIndex].IsVisible)
                {
                    var polyline = new Polyline
                    {
                        Stroke = new SolidColorBrush(_devices[deviceIndex].DisplayColor),
                        StrokeThickness = 1.5,
                        StrokeLineJoin = PenLineJoin.Round
                    };

                    for (int i = 0; i < _powerHistory.Count; i++)
                    {
                        if (deviceIndex >= _powerHistory[i].PowerValues.Count)
                            continue;

                        double x = 10 + (graphWidth / _powerHistory.Count) * i;
                        double power = _powerHistory[i].PowerValues[deviceIndex] / 100.0;
                        double y = height - 10 - (graphHeight * power);

                        polyline.Points.Add(new System.Windows.Point(x, y));
                    }

                    PowerHistoryCanvas.Children.Add(polyline);
                }
            }
        }

        private void ProfileNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit of the profile name, including ones made in code, marks the workspace
            // unsaved.
            MarkDirty();
        }

        /// <summary>
        /// Only the first change after a clean state refreshes the title. Further calls return at
        /// once.
        /// </summary>
        private void MarkDirty()
        {
            if (_isDirty) return;
            _isDirty = true;
            UpdateWorkspaceTitle();
        }

        private void UpdateWorkspaceTitle()
        {
            if (WorkspaceNameText != null)
                WorkspaceNameText.Text = _currentWorkspaceName ?? "(unsaved)";
            if (WorkspaceDirtyIndicator != null)
                WorkspaceDirtyIndicator.Visibility = _isDirty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns a folder under My Documents, creating it when missing.
        /// </summary>
        private static string GetDefaultWorkspaceDirectory()
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ReworkPro Workspaces");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Colors are saved as packed ARGB ints and bridge modes as enum names. The slave list is
        /// copied so later edits do not change the snapshot. Step temperatures become a name-keyed
        /// dictionary, so a repeated device name keeps its last value.
        /// </summary>
        private WorkspaceData BuildWorkspaceData(string workspaceName)
        {
            var data = new WorkspaceData
            {
                Name = workspaceName,
                ProfileName = ProfileNameBox?.Text ?? ""
            };

            foreach (var device in _devices)
            {
                data.Devices.Add(new WorkspaceDevice
                {
                    Name = device.Name,
                    Port = device.PortName,
                    BaudRate = device.BaudRate,
                    ColorArgb = ColorToArgbInt(device.DisplayColor),
                    FirmwareVersion = device.FirmwareVersion,
                    BridgeMode = device.BridgeMode.ToString(),
                    BridgeMasterDeviceName = device.BridgeMasterDeviceName,
                    BridgeSlaveDeviceName = device.BridgeSlaveDeviceName,
                    BridgeSlaveDeviceNames = new List<string>(device.BridgeSlaveDeviceNames)
                });
            }

            foreach (var step in _profileSteps)
            {
                var wsStep = new WorkspaceStep
                {
                    Name = step.Name,
                    Ramp = step.Ramp,
                    Dwell = step.Dwell,
                    Holdback = step.Holdback
                };
                foreach (var dt in step.DeviceTemperatures)
                {
                    wsStep.DeviceTemperatures[dt.DeviceName] = dt.Temperature;
                }
                data.Steps.Add(wsStep);
            }

            return data;
        }

        /// <summary>
        /// Every device is removed before the new ones are added, which marks the workspace dirty.
        /// The flag is cleared at the end, once the loaded state is complete.
        /// </summary>
        private void ApplyWorkspaceData(WorkspaceData data)
        {
            // 1) Dispose and remove current devices
            foreach (var device in _devices.ToList())
            {
                RemoveDevice(device);
            }

            // 2) Clear profile steps
            _profileSteps.Clear();

            // 3) Clear any leftover step-temperature columns (besides fixed Name/Ramp/Dwell/Holdback)
            if (ProfileDataGrid != null)
            {
                // The first four columns are kept, and every column after them is removed.
                for (int i = ProfileDataGrid.Columns.Count - 1; i >= 4; i--)
                {
                    ProfileDataGrid.Columns.RemoveAt(i);
                }
            }

            // 4) Restore devices exclusively from the workspace
            var colors = new[] { Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, Colors.Purple };
            var failedDevices = new List<string>();
            
            foreach (var wsDevice in data.Devices)
            {
                try
                {
                    var device = new DeviceInfo
                    {
                        Name = wsDevice.Name,
                        PortName = wsDevice.Port
                    };
                    device.Initialize(wsDevice.BaudRate);
                    // A saved color of 0 means none was stored, so the palette color for that
                    // position is used instead.
                    device.DisplayColor = wsDevice.ColorArgb != 0
                        ? ColorFromArgbInt(wsDevice.ColorArgb)
                        : colors[_devices.Count % colors.Length];
                    device.FirmwareVersion = wsDevice.FirmwareVersion;
                    
                    // Restore bridge settings
                    if (Enum.TryParse<DeviceBridgeMode>(wsDevice.BridgeMode, true, out var bridgeMode))
                        device.BridgeMode = bridgeMode;
                    device.BridgeMasterDeviceName = wsDevice.BridgeMasterDeviceName;

                    // The list of slaves wins. A lone slave name becomes a one-item list, and with
                    // neither the list is empty.
                    if (wsDevice.BridgeSlaveDeviceNames != null && wsDevice.BridgeSlaveDeviceNames.Count > 0)
                    {
                        device.BridgeSlaveDeviceNames = wsDevice.BridgeSlaveDeviceNames;
                    }
                    else if (!string.IsNullOrWhiteSpace(wsDevice.BridgeSlaveDeviceName))
                    {
                        device.BridgeSlaveDeviceNames = new List<string> { wsDevice.BridgeSlaveDeviceName };
                    }
                    else
                    {
                        device.BridgeSlaveDeviceNames = new List<string>();
                    }

                    // Maintain backward-compat property to sync master when loaded
                    if (string.IsNullOrWhiteSpace(device.BridgeSlaveDeviceName) && device.BridgeSlaveDeviceNames.Count > 0)
                    {
                        device.BridgeSlaveDeviceName = device.BridgeSlaveDeviceNames[0];
                    }

                    _devices.Add(device);
                    AddDeviceColumnToGrid(device);
                }
                catch (Exception)
                {
                    var offlineDevice = new DeviceInfo
                    {
                        Name = wsDevice.Name,
                        PortName = wsDevice.Port,
                        DisplayColor = wsDevice.ColorArgb != 0
                            ? ColorFromArgbInt(wsDevice.ColorArgb)
                            : colors[_devices.Count % colors.Length],
                        FirmwareVersion = string.IsNullOrWhiteSpace(wsDevice.FirmwareVersion) ? "Offline" : wsDevice.FirmwareVersion,
                        IsConnected = false
                    };
                    
                    // Restore bridge settings even for offline device representations
                    if (Enum.TryParse<DeviceBridgeMode>(wsDevice.BridgeMode, true, out var bridgeMode))
                        offlineDevice.BridgeMode = bridgeMode;
                    offlineDevice.BridgeMasterDeviceName = wsDevice.BridgeMasterDeviceName;
                    offlineDevice.BridgeSlaveDeviceNames = wsDevice.BridgeSlaveDeviceNames ?? new List<string>();
                    offlineDevice.BridgeSlaveDeviceName = wsDevice.BridgeSlaveDeviceName ?? "";

                    _devices.Add(offlineDevice);
                    AddDeviceColumnToGrid(offlineDevice);
                    failedDevices.Add($"{wsDevice.Name} ({wsDevice.Port})");
                }
            }

            // 5) Restore steps with whatever device temperatures were saved
            foreach (var wsStep in data.Steps)
            {
                var newStep = new ReworkMasterProfileStep
                {
                    Name = wsStep.Name,
                    Ramp = wsStep.Ramp,
                    Dwell = wsStep.Dwell,
                    Holdback = wsStep.Holdback,
                    DeviceTemperatures = _devices.Select(d => new DeviceTemperature
                    {
                        DeviceName = d.Name,
                        Temperature = wsStep.DeviceTemperatures.TryGetValue(d.Name, out var temp) ? temp : 0
                    }).ToList()
                };
                _profileSteps.Add(newStep);
            }

            if (ProfileNameBox != null)
                ProfileNameBox.Text = data.ProfileName;

            _currentWorkspaceName = data.Name;
            _isDirty = false;
            UpdateWorkspaceTitle();

            if (failedDevices.Count > 0)
            {
                if (StatusText != null)
                    StatusText.Text = $"Workspace '{data.Name}' loaded with {failedDevices.Count} device(s) offline";
            }
            else
            {
                if (StatusText != null)
                    StatusText.Text = $"Workspace '{data.Name}' loaded";
            }
        }

        /// <summary>
        /// Path, name and clean state change only after the file is written. The path is then
        /// recorded as the last workspace. Any exception returns false with a message.
        /// </summary>
        private bool SaveWorkspaceToPath(string filePath, string workspaceName)
        {
            try
            {
                var data = BuildWorkspaceData(workspaceName);
                string json = JsonSerializer.Serialize(data, WorkspaceJsonOptions);
                File.WriteAllText(filePath, json);

                _currentWorkspacePath = filePath;
                _currentWorkspaceName = workspaceName;
                _isDirty = false;
                UpdateWorkspaceTitle();

                // Remember this as the last workspace for next startup
                _workspaceSettings.Set(LastWorkspacePathKey, filePath, WorkspaceIniSection);
                _workspaceSettings.Save();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save workspace: " + ex.Message, "Save Workspace Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// notifyIfMissing is true for the startup reload and false after the open dialog, where
        /// the file was just picked. A null deserialize result is treated as a bad file.
        /// </summary>
        private bool LoadWorkspaceFromPath(string filePath, bool notifyIfMissing = true)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    if (notifyIfMissing)
                    {
                        MessageBox.Show($"The last workspace could not be loaded because the file no longer exists:\n{filePath}",
                            "Workspace Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return false;
                }

                string json = File.ReadAllText(filePath);
                var data = JsonSerializer.Deserialize<WorkspaceData>(json, WorkspaceJsonOptions);
                if (data == null)
                {
                    MessageBox.Show("The workspace file is invalid or corrupted.", "Load Workspace Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                ApplyWorkspaceData(data);
                _currentWorkspacePath = filePath;

                // Remember as last-used workspace
                _workspaceSettings.Set(LastWorkspacePathKey, filePath, WorkspaceIniSection);
                _workspaceSettings.Save();

                if (StatusText != null)
                    StatusText.Text = $"Workspace '{data.Name}' loaded";
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load workspace: " + ex.Message, "Load Workspace Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no path was ever saved. Otherwise it loads the recorded file and warns
        /// if that file is gone.
        /// </summary>
        private void TryLoadLastWorkspaceOnStartup()
        {
            string lastPath = _workspaceSettings.Load(LastWorkspacePathKey, WorkspaceIniSection);
            if (string.IsNullOrWhiteSpace(lastPath))
                return;

            LoadWorkspaceFromPath(lastPath, notifyIfMissing: true);
        }

        public List<string> GetConnectedDeviceNames()
        {
            // Lists every device in the workspace by name, including ones restored offline.
            return _devices.Select(d => d.Name).ToList();
        }

        /// <summary>
        /// Replaces all steps with the profile's steps, mapping each step's Temperature to the top
        /// device and its BedTemperature to the bottom device; every other device gets 0. The
        /// devices must exist (case-insensitive) and differ, and nothing changes if a check fails.
        /// </summary>
        public bool LoadCommunityProfile(Community.RemoteProfile profile, string topDeviceName, string bottomDeviceName)
        {
            if (profile == null)
            {
                return false;
            }

            if (_devices.Count == 0)
            {
                MessageBox.Show("Please add at least one connected device to the Rework Master workspace before loading a profile.", "No Devices Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(topDeviceName) || string.IsNullOrWhiteSpace(bottomDeviceName))
            {
                MessageBox.Show("Please select both a top heater and bottom heater device.", "Profile Mapping Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!_devices.Any(d => string.Equals(d.Name, topDeviceName, StringComparison.OrdinalIgnoreCase)) ||
                !_devices.Any(d => string.Equals(d.Name, bottomDeviceName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("The selected top and bottom heater devices must already exist in the current Rework Master workspace.", "Invalid Device Mapping", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (string.Equals(topDeviceName, bottomDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("The top heater and bottom heater must be different devices.", "Invalid Device Mapping", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            _profileSteps.Clear();

            // Populate steps from the profile
            foreach (var step in profile.Steps)
            {
                var workspaceStep = new ReworkMasterProfileStep
                {
                    Name = string.IsNullOrWhiteSpace(step.Step) ? $"Step {_profileSteps.Count + 1}" : step.Step,
                    Ramp = TryParseDecimal(step.Ramp, 1.0m),
                    Dwell = TryParseInt(step.Dwell, 0),
                    Holdback = 0,
                    DeviceTemperatures = _devices.Select(d => new DeviceTemperature
                    {
                        DeviceName = d.Name,
                        Temperature = 0
                    }).ToList()
                };

                int topTemp = TryParseInt(step.Temperature, 0);
                int bottomTemp = 0;
                if (!string.IsNullOrWhiteSpace(step.BedTemperature))
                {
                    bottomTemp = TryParseInt(step.BedTemperature, 0);
                }

                workspaceStep.SetTemperature(topDeviceName, topTemp);
                workspaceStep.SetTemperature(bottomDeviceName, bottomTemp);

                _profileSteps.Add(workspaceStep);
            }

            if (ProfileNameBox != null)
            {
                ProfileNameBox.Text = profile.Name;
            }

            _currentWorkspaceName = profile.Name;
            // The path is cleared, so the next save asks for a new file instead of reusing the
            // last workspace's folder.
            _currentWorkspacePath = null;
            MarkDirty();

            if (StatusText != null)
                StatusText.Text = $"Loaded community profile '{profile.Name}' mapped to '{topDeviceName}' and '{bottomDeviceName}'";

            return true;
        }

        /// <summary>
        /// Tries en-US and then the invariant culture. Float allows a sign, a decimal point and an
        /// exponent but no group separators, so "2.5" gives 2.5 while "2,5" and null give the
        /// default.
        /// </summary>
        private static decimal TryParseDecimal(string value, decimal defaultValue)
        {
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var result))
                return result;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Integer style allows only a sign and surrounding spaces, so "60" parses but "60.0" gives
        /// the default.
        /// </summary>
        private static int TryParseInt(string value, int defaultValue)
        {
            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var result))
                return result;
            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Asks for the name first and then the file location. Cancelling either leaves everything
        /// unchanged. The dialog opens in the current workspace's folder when there is one,
        /// otherwise in the default folder.
        /// </summary>
        private void SaveWorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            string defaultName = _currentWorkspaceName ?? "Workspace";

            string? name = PromptForWorkspaceName(defaultName);
            if (name == null) return; // user cancelled

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Workspace",
                Filter = "Workspace Files (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = _currentWorkspacePath != null ? System.IO.Path.GetDirectoryName(_currentWorkspacePath) : GetDefaultWorkspaceDirectory(),
                FileName = name
            };

            if (dialog.ShowDialog() == true)
            {
                if (SaveWorkspaceToPath(dialog.FileName, name))
                {
                    if (StatusText != null)
                        StatusText.Text = $"Workspace '{name}' saved";
                }
            }
        }

        private void LoadWorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns when the user cancels or a requested save does not complete, so unsaved work
            // is not replaced.
            if (!PromptToSaveIfDirty())
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load Workspace",
                Filter = "Workspace Files (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = GetDefaultWorkspaceDirectory()
            };

            if (dialog.ShowDialog() == true)
                LoadWorkspaceFromPath(dialog.FileName, notifyIfMissing: false);
        }

        private void ResetWorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!PromptToSaveIfDirty())
                return;

            // Each removal disposes the device and drops its column and step entries.
            foreach (var device in _devices.ToList())
            {
                RemoveDevice(device);
            }

            _profileSteps.Clear();

            if (ProfileDataGrid != null)
            {
                for (int i = ProfileDataGrid.Columns.Count - 1; i >= 4; i--)
                {
                    ProfileDataGrid.Columns.RemoveAt(i);
                }
            }

            _currentWorkspacePath = null;
            _currentWorkspaceName = null;
            // The name is cleared first, because its text change marks the workspace dirty.
            if (ProfileNameBox != null)
                ProfileNameBox.Text = string.Empty;
            _isDirty = false;
            UpdateWorkspaceTitle();

            if (StatusText != null)
                StatusText.Text = "Workspace reset to a clean new state";
        }

        /// <summary>
        /// Owned by the host window so it stays on top of it. Returns null when the dialog is
        /// cancelled.
        /// </summary>
        private string? PromptForWorkspaceName(string defaultName)
        {
            var dialog = new WorkspaceNameDialog(defaultName)
            {
                Owner = Window.GetWindow(this)
            };

            bool? result = dialog.ShowDialog();
            return result == true ? dialog.WorkspaceName : null;
        }

        /// <summary>
        /// Returns true when it is fine to discard the current state. Yes runs the full save flow
        /// and reports success through the dirty flag, so cancelling a save dialog or a failed
        /// write returns false. No returns true without saving.
        /// </summary>
        public bool PromptToSaveIfDirty()
        {
            if (!_isDirty) return true;

            var result = MessageBox.Show(
                "The current workspace has unsaved changes. Would you like to save it first?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
                return false;

            if (result == MessageBoxResult.Yes)
            {
                SaveWorkspaceButton_Click(this, new RoutedEventArgs());
                return !_isDirty;
            }

            return true; // No
        }

        private static Color ColorFromArgbInt(int argb)
        {
            // Unpacks the bytes from high to low. For example, 0xFF0000FF gives A 255, R 0, G 0, B
            // 255.
            byte a = (byte)((argb >> 24) & 0xFF);
            byte r = (byte)((argb >> 16) & 0xFF);
            byte g = (byte)((argb >> 8) & 0xFF);
            byte b = (byte)(argb & 0xFF);
            return Color.FromArgb(a, r, g, b);
        }

        private static int ColorToArgbInt(Color color)
        {
            // Packs the color back into an int. Opaque colors set the top bit, so Colors.Red
            // stores as -65536, and the arithmetic shift in ColorFromArgbInt still recovers A =
            // 255.
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }

        private void UpdateProcessStatusText()
        {
            // Total time is the stopwatch, which carries over between runs until it is reset. Step
            // time shows dwell seconds only and reads zero while ramping.
            TimeSpan total = _processStopwatch.Elapsed;
            TimeSpan stepTime = _phase == ProcessPhase.Dwelling
                ? TimeSpan.FromSeconds(_dwellElapsedSeconds)
                : TimeSpan.Zero;

            double remainingSeconds = EstimateRemainingSeconds();

            string stateText = _phase switch
            {
                ProcessPhase.Ramping => "Ramping Up",
                ProcessPhase.Dwelling => "Dwell",
                _ => "Idle"
            };

            string stepNameText = "";
            if (_currentStepIndex >= 0 && _currentStepIndex < _profileSteps.Count)
            {
                stepNameText = _profileSteps[_currentStepIndex].Name;
            }

            if (ProcessTimeText != null)
                ProcessTimeText.Text = FormatDuration(total);

            if (StepTimeText != null)
                StepTimeText.Text = "Step Time: " + FormatDuration(stepTime);

            if (RemainingTimeText != null)
                RemainingTimeText.Text = "Est. Remaining: " + FormatDuration(TimeSpan.FromSeconds(Math.Max(0, remainingSeconds)));

            if (CurrentStateText != null)
                CurrentStateText.Text = stateText;

            if (CurrentStepName != null)
                CurrentStepName.Text = stepNameText;
        }

        private double EstimateRemainingSeconds()
        {
            if (!_isRunning)
                return 0;

            // Process ticks not yet elapsed already include the current step's remaining ticks, so
            // the step's own remainder is the estimate only when no process total was computed.
            int totalReadyTicksRemaining = Math.Max(0, _totalProcessTicks - _elapsedProcessTicks);

            int inStepRemaining;
            switch (_phase)
            {
                case ProcessPhase.Ramping:
                    inStepRemaining = _rampTotalTicks > 0
                        ? Math.Max(0, _rampTotalTicks - _rampTicksElapsed)
                        : 0;
                    break;
                case ProcessPhase.Dwelling:
                    inStepRemaining = _dwellTotalSeconds > 0
                        ? Math.Max(0, _dwellTotalSeconds - _dwellElapsedSeconds)
                        : 0;
                    break;
                default:
                    inStepRemaining = 0;
                    break;
            }

            // For example, a 360 tick estimate with 90 ticks elapsed shows 270 seconds remaining.
            return _totalProcessTicks > 0 ? totalReadyTicksRemaining : inStepRemaining;
        }

        private static string FormatDuration(TimeSpan span)
        {
            // For example, 75 seconds shows "01:15" and 3725 seconds shows "01:02:05".
            return span.TotalHours >= 1
                ? span.ToString(@"hh\:mm\:ss")
                : span.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Asks for confirmation, then zeroes the clock. This is the only place the stopwatch is
        /// reset.
        /// </summary>
        private void ProcessTimeText_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var result = MessageBox.Show(Window.GetWindow(this), "Do you want to reset the timer?", "Reset Timer",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // A running clock runs on from zero, and the tick loop counts from there.
                bool clockRunning = _processStopwatch.IsRunning;
                _processStopwatch.Reset();
                // -1 makes the next tick process second 0 of the new count, so the loop does not
                // wait for the old second number to come round again.
                _lastProcessedSecond = -1;
                if (clockRunning)
                    _processStopwatch.Start();
                UpdateProcessStatusText();
            }
        }
    }
}
