/*
 * Drives a window that flashes firmware onto a ReworkTC device over a serial port, handing the
 * dependency checks, extraction and esptool run to FlashUtils. On load it checks Python and
 * esptool, fills the port list, preselects the port of an already open controller and offers to
 * download the newest published firmware into the temp folder. The Flash button is enabled only
 * when both status labels start with a check mark, a firmware path is set, a port is chosen and no
 * flash is running. Progress arrives through FlashUtils events and is appended, time-stamped, to
 * the log box, and the cancellation source lives for one flash only.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using BhrCommon;

namespace ReworkPro
{
    public partial class ReworkTCFlashWindow : Window
    {
        /// <summary>
        /// Its ProgressUpdated and PercentageUpdated events feed the log and the progress bar; the
        /// handlers are attached in the constructor and detached in OnClosed.
        /// </summary>
        private readonly FlashUtils _flashUtils;
        /// <summary>
        /// Optional and may be null, which counts as not connected; when it reports IsOpen, the
        /// window preselects its port, shows the warning panel and asks for confirmation before
        /// flashing.
        /// </summary>
        private readonly ReworkTC _existingBedController;
        /// <summary>
        /// Created at the start of each flash and disposed and set to null in that flash's finally
        /// block, so null means there is nothing to cancel; CloseButton_Click and OnClosed cancel
        /// through it.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stops a second flash from starting, keeps the Flash button disabled in
        /// UpdateFlashButtonState and decides in OnClosed whether the temp files are removed at
        /// once.
        /// </summary>
        private bool _isFlashing = false;
        /// <summary>
        /// Holds the directory returned by FlashUtils.ExtractFirmwareFiles for the current flash,
        /// which is passed to FlashEsp32Async as the firmware location.
        /// </summary>
        private string _extractedFirmwareDirectory;
        /// <summary>
        /// Static, so every instance of this window shares one client and its connections instead
        /// of creating one per request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Only IsOpen and CurrentPort are read from the optional controller.
        /// </summary>
        public ReworkTCFlashWindow(ReworkTC existingBedController = null)
        {
            InitializeComponent();
            _existingBedController = existingBedController;
            _flashUtils = new FlashUtils();
            
            // Subscribe to progress updates
            _flashUtils.ProgressUpdated += OnFlashProgressUpdated;
            _flashUtils.PercentageUpdated += OnFlashPercentageUpdated;

            // Initialize the window
            Loaded += ReworkTCFlashWindow_Loaded;
        }

        /// <summary>
        /// Fetches the version text, trims it and strips one leading v or V, so " v1.4.2\n" becomes
        /// "1.4.2". DownloadFirmware uses that bare number to build both the download URL and the
        /// temp file name. Any exception is logged and turned into null, which
        /// CheckForLatestFirmwareAsync treats as a failed check.
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetLatestVersion()
        {
            try
            {
                string versionUrl = "https://download.example/ReworkTC/latest.txt";
                string version = await _httpClient.GetStringAsync(versionUrl);
                // Remove 'v' prefix if present and trim whitespace
                version = version.Trim();
                // Only one leading character is removed, so "vv2" becomes "v2".
                if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                {
                    version = version.Substring(1);
                }
                return version;
            }
            catch (Exception ex)
            {
                AppendProgress($"Error checking for latest version: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Downloads the whole image into memory, writes it to ReworkTC_v{version}.fw in the user's
        /// temp folder and returns that path, overwriting any file of the same name. On any failure
        /// it logs the error and returns null instead of throwing, and the caller then points the
        /// user to manual selection.
        /// </summary>
        private async System.Threading.Tasks.Task<string> DownloadFirmware(string version)
        {
            try
            {
                string firmwareUrl = $"https://download.example/ReworkTC/ReworkTC_v{version}.fw";
                AppendProgress($"Downloading firmware version {version}...");
                
                byte[] firmwareData = await _httpClient.GetByteArrayAsync(firmwareUrl);
                
                // Create temp file
                string tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), 
                    $"ReworkTC_v{version}.fw");
                
                await System.IO.File.WriteAllBytesAsync(tempPath, firmwareData);
                AppendProgress($"Firmware downloaded successfully ({firmwareData.Length} bytes)");
                
                return tempPath;
            }
            catch (Exception ex)
            {
                AppendProgress($"Error downloading firmware: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The steps run in this order for a reason. The dependency checks set the status labels
        /// the button logic reads. The port list must be filled before the controller's port can be
        /// preselected. The firmware prompt comes last because it can set the path and re-evaluate
        /// the Flash button.
        /// </summary>
        private async void ReworkTCFlashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await CheckSystemDependenciesAsync();
            LoadComPorts();
            
            // If there's an existing bed controller connected, show a warning
            if (_existingBedController?.IsOpen == true)
            {
                string currentPort = _existingBedController.CurrentPort;
                // Matches on the item text. If the controller's port is not in the list,
                // FirstOrDefault yields null, the selection is cleared and the Flash button stays
                // disabled.
                ComPortComboBox.SelectedItem = ComPortComboBox.Items
                    .Cast<ComboBoxItem>()
                    .FirstOrDefault(item => item.Content.ToString() == currentPort);
                
                WarningPanel.Visibility = Visibility.Visible;
            }

            // Check for latest firmware version
            await CheckForLatestFirmwareAsync();
        }

        /// <summary>
        /// A null version means the check failed. FirmwarePathTextBox is filled only when the user
        /// answers Yes and the download succeeds, and the button state is then re-evaluated because
        /// the path is one of its conditions.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForLatestFirmwareAsync()
        {
            AppendProgress("Checking for latest firmware version...");
            
            string latestVersion = await GetLatestVersion();
            if (latestVersion != null)
            {
                AppendProgress($"Latest firmware version available: v{latestVersion}");
                
                var result = MessageBox.Show(
                    $"The latest firmware version v{latestVersion} is available.\n\n" +
                    "Would you like to download and flash it now?",
                    "Latest Firmware Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    string downloadedPath = await DownloadFirmware(latestVersion);
                    if (downloadedPath != null)
                    {
                        FirmwarePathTextBox.Text = downloadedPath;
                        AppendProgress($"Ready to flash firmware v{latestVersion}");
                        UpdateFlashButtonState();
                    }
                    else
                    {
                        MessageBox.Show(
                            "Failed to download firmware. Please select a firmware file manually.",
                            "Download Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    AppendProgress("You can manually select a firmware file using the Browse button.");
                }
            }
            else
            {
                AppendProgress("Could not check for latest firmware version. You can manually select a firmware file.");
            }
        }

        /// <summary>
        /// Writes the results into PythonStatusText and EsptoolStatusText. These label texts are
        /// the state that UpdateFlashButtonState reads later, since it tests whether each starts
        /// with the check mark. If the wording changes without keeping that leading character, the
        /// Flash button stays disabled.
        /// </summary>
        private async System.Threading.Tasks.Task CheckSystemDependenciesAsync()
        {
            AppendProgress("Checking system dependencies...");
            
            // Check Python
            var (pythonInstalled, pythonStatus) = await FlashUtils.CheckPythonInstallationAsync();
            if (pythonInstalled)
            {
                PythonStatusText.Text = $"✓ {pythonStatus}";
                PythonStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
            }
            else
            {
                PythonStatusText.Text = "✗ Not Installed";
                PythonStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red
                AppendProgress("Python is not installed.");
            }

            // Check esptool
            bool esptoolInstalled = await FlashUtils.CheckEsptoolInstallationAsync();
            if (esptoolInstalled)
            {
                EsptoolStatusText.Text = "✓ Installed";
                EsptoolStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                AppendProgress("All dependencies are installed.");
            }
            else
            {
                EsptoolStatusText.Text = "✗ Not Installed";
                EsptoolStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red
                AppendProgress("esptool is not installed.");
            }

            // Show appropriate button based on what needs installation
            if (!pythonInstalled || !esptoolInstalled)
            {
                // Shown when either tool is missing; the click handler checks Python again to
                // choose between the full setup and an esptool-only install.
                InstallEsptoolButton.Content = "Install Python";
                InstallEsptoolButton.Visibility = Visibility.Visible;
                AppendProgress("Click 'One-Click Setup' to automatically install Python and esptool.");
            }

            UpdateFlashButtonState();
        }

        /// <summary>
        /// Rebuilds the list from scratch, so a refresh drops the current choice and selects the
        /// first port again. Names are sorted as text, not by number: COM1, COM10, COM3. With no
        /// ports the list stays empty and nothing is selected, which keeps the Flash button
        /// disabled.
        /// </summary>
        private void LoadComPorts()
        {
            ComPortComboBox.Items.Clear();
            
            // Get available COM ports
            string[] ports = SerialPort.GetPortNames();
            if (ports.Length == 0)
            {
                AppendProgress("No COM ports detected. Please connect your ESP32 device.");
                return;
            }

            foreach (var port in ports.OrderBy(p => p))
            {
                ComPortComboBox.Items.Add(new ComboBoxItem { Content = port });
            }

            // Select first port if available
            if (ComPortComboBox.Items.Count > 0)
            {
                ComPortComboBox.SelectedIndex = 0;
            }

            AppendProgress($"Found {ports.Length} COM port(s).");
        }

        /// <summary>
        /// Every condition must hold. For example, a chosen file and port with EsptoolStatusText
        /// showing the cross mark still leave the button disabled. The method is called after each
        /// change to one of these inputs.
        /// </summary>
        private void UpdateFlashButtonState()
        {
            bool pythonOk = PythonStatusText.Text.StartsWith("✓");
            bool esptoolOk = EsptoolStatusText.Text.StartsWith("✓");
            bool firmwareSelected = !string.IsNullOrEmpty(FirmwarePathTextBox.Text);
            bool portSelected = ComPortComboBox.SelectedItem != null;

            FlashButton.IsEnabled = pythonOk && esptoolOk && firmwareSelected && portSelected && !_isFlashing;
        }

        /// <summary>
        /// The button is disabled first so a second click cannot start a parallel install; it is
        /// enabled again only on failure and collapsed on success. Python is checked again here
        /// instead of being read from the label. Missing Python leads to the full embedded setup,
        /// and otherwise only esptool is installed through pip.
        /// </summary>
        private async void InstallEsptoolButton_Click(object sender, RoutedEventArgs e)
        {
            InstallEsptoolButton.IsEnabled = false;
            
            var (pythonInstalled, _) = await FlashUtils.CheckPythonInstallationAsync();
            if (!pythonInstalled)
            {
                // Install both Python and dependencies
                AppendProgress("========================================");
                AppendProgress("Starting one-click setup...");
                AppendProgress("This will download and install:");
                AppendProgress("  • Python (embedded)");
                AppendProgress("  • pip (Python package manager)");
                AppendProgress("  • esptool (ESP32 flashing tool)");
                AppendProgress("========================================");
                
                bool success = await _flashUtils.InstallPythonAndDependenciesAsync();
                
                // On success both labels are written with the leading check mark, so the
                // UpdateFlashButtonState call at the end of the handler sees both tools as
                // present.
                if (success)
                {
                    // Update UI
                    PythonStatusText.Text = "✓ Python 3.11 (Embedded)";
                    PythonStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    EsptoolStatusText.Text = "✓ Installed";
                    EsptoolStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    InstallEsptoolButton.Visibility = Visibility.Collapsed;
                    
                    AppendProgress("========================================");
                    AppendProgress("✓ Setup completed successfully!");
                    AppendProgress("You can now flash your device.");
                    AppendProgress("========================================");
                    
                    MessageBox.Show("Setup completed successfully!\n\nPython and esptool have been installed.\nYou can now flash your ReworkTC device.", 
                        "Setup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    AppendProgress("Setup failed. Please check the messages above for details.");
                    MessageBox.Show("Setup failed. Please check the progress log for details.\n\nYou may need to install Python manually from python.org", 
                        "Setup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    InstallEsptoolButton.IsEnabled = true;
                }
            }
            else
            {
                // Only install esptool
                AppendProgress("Installing esptool via pip...");
                bool success = await _flashUtils.InstallEsptoolAsync();
                
                if (success)
                {
                    EsptoolStatusText.Text = "✓ Installed";
                    EsptoolStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    InstallEsptoolButton.Visibility = Visibility.Collapsed;
                    AppendProgress("esptool installed successfully!");
                }
                else
                {
                    AppendProgress("Failed to install esptool. Please install it manually using: pip install esptool");
                    InstallEsptoolButton.IsEnabled = true;
                }
            }

            // Runs on every path, including failures, so the Flash button matches the labels just
            // written.
            UpdateFlashButtonState();
        }

        /// <summary>
        /// Only stores the path; the file is neither opened nor checked here, and a cancelled
        /// dialog keeps the previous path.
        /// </summary>
        private void BrowseFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Firmware Files (*.fw)|*.fw|All Files (*.*)|*.*",
                Title = "Select Firmware File"
            };

            if (dialog.ShowDialog() == true)
            {
                FirmwarePathTextBox.Text = dialog.FileName;
                AppendProgress($"Selected firmware: {System.IO.Path.GetFileName(dialog.FileName)}");
                UpdateFlashButtonState();
            }
        }

        private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
        {
            LoadComPorts();
        }

        private void ComPortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFlashButtonState();
        }

        /// <summary>
        /// The _isFlashing check blocks re-entry while the awaited flash runs. All input controls
        /// are locked for the duration. The finally block restores them, clears _isFlashing before
        /// re-evaluating the button, removes the temp files and disposes the cancellation source,
        /// whether the flash succeeds, fails or throws.
        /// </summary>
        private async void FlashButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isFlashing) return;

            // Check if bed controller is connected
            if (_existingBedController?.IsOpen == true)
            {
                var result = MessageBox.Show(
                    "ReworkTC appears to be connected. Please disconnect it before flashing.\n\n" +
                    "Do you want to continue anyway?",
                    "Device Connected",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            // Get selected firmware and port
            string firmwarePath = FirmwarePathTextBox.Text;
            // Reads the port from the item text; a missing selection or empty text ends the
            // handler here, before any state changes.
            string portName = (ComPortComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();

            if (string.IsNullOrEmpty(portName))
            {
                MessageBox.Show("Please select a COM port.", "No Port Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                _isFlashing = true;
                FlashButton.IsEnabled = false;
                BrowseFirmwareButton.IsEnabled = false;
                RefreshPortsButton.IsEnabled = false;
                ComPortComboBox.IsEnabled = false;
                FlashButton.Content = "Flashing...";

                _cancellationTokenSource = new System.Threading.CancellationTokenSource();

                AppendProgress("Extracting firmware files...");
                // Extraction runs inside the try, so an exception it throws ends in the error
                // dialog and still passes through the finally cleanup.
                _extractedFirmwareDirectory = FlashUtils.ExtractFirmwareFiles(firmwarePath);
                AppendProgress($"Firmware extracted to: {_extractedFirmwareDirectory}");

                // Start flashing using the extracted directory path
                bool success = await _flashUtils.FlashEsp32Async(
                    portName,
                    _extractedFirmwareDirectory,
                    progressCallback: null,
                    cancellationToken: _cancellationTokenSource.Token
                );

                // The progress callback is passed as null, so progress reaches the window only
                // through the FlashUtils events; the returned flag picks the success or failure
                // message.
                if (success)
                {
                    AppendProgress("========================================");
                    AppendProgress("✓ FLASH COMPLETED SUCCESSFULLY!");
                    AppendProgress("========================================");
                    AppendProgress("You can now close this window and reconnect your device.");
                    MessageBox.Show(
                        "Firmware flashed successfully!\n\nPlease disconnect and reconnect your ReworkTC device.",
                        "Flash Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    AppendProgress("✗ Flash failed. Please check the messages above for details.");
                    MessageBox.Show(
                        "Flash operation failed. Please check the progress log for details.",
                        "Flash Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AppendProgress($"ERROR: {ex.Message}");
                MessageBox.Show(
                    $"An error occurred during flashing:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Must be cleared before UpdateFlashButtonState runs, or the button would stay
                // disabled.
                _isFlashing = false;
                FlashButton.Content = "Flash Device";
                BrowseFirmwareButton.IsEnabled = true;
                RefreshPortsButton.IsEnabled = true;
                ComPortComboBox.IsEnabled = true;
                UpdateFlashButtonState();
                FlashUtils.CleanupTempFiles();

                // Set to null so that CloseButton_Click and OnClosed find nothing to cancel once
                // the flash has ended.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// During a flash the user must confirm. Yes signals the token passed to FlashEsp32Async
        /// and closes the window, and OnClosed then leaves temp file removal to the flash's finally
        /// block. No keeps the window open and the flash running.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isFlashing)
            {
                var result = MessageBox.Show(
                    "Flashing is in progress. Are you sure you want to cancel?",
                    "Cancel Flash",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    _cancellationTokenSource?.Cancel();
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the append on the window's UI thread and waits for it to finish,
        /// so the handler works whichever thread raises the event.
        /// </summary>
        private void OnFlashProgressUpdated(object sender, string message)
        {
            Dispatcher.Invoke(() => AppendProgress(message));
        }

        /// <summary>
        /// Uses the same marshalling for the progress bar, and the value is assigned exactly as
        /// received.
        /// </summary>
        private void OnFlashPercentageUpdated(object sender, int percentage)
        {
            Dispatcher.Invoke(() => FlashProgressBar.Value = percentage);
        }

        /// <summary>
        /// Works on the text box directly, so it must run on the UI thread. Each line gets a
        /// 24-hour HH:mm:ss stamp, and the view scrolls to the newest entry.
        /// </summary>
        private void AppendProgress(string message)
        {
            ProgressTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
            ProgressTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Detaching the handlers keeps later FlashUtils events from reaching this window after it
        /// has closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe from events
            _flashUtils.ProgressUpdated -= OnFlashProgressUpdated;
            _flashUtils.PercentageUpdated -= OnFlashPercentageUpdated;
            
            // A running flash is cancelled. Its own finally removes the temporary files once
            // esptool is gone; removing them now would pull them from under the write.
            _cancellationTokenSource?.Cancel();
            if (!_isFlashing)
                FlashUtils.CleanupTempFiles();
            
            base.OnClosed(e);
        }
    }
}
