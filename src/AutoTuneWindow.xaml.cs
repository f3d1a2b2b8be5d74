using System;
using System.ComponentModel;
using System.Windows;

namespace ReworkPro
{
    public partial class AutoTuneWindow : Window
    {
        private ReworkTC? _controller;
        
        public int TargetTemperature { get; private set; }
        public bool IsAutoTuneRunning { get; private set; } = false;
        
        public AutoTuneWindow(ReworkTC? controller = null)
        {
            InitializeComponent();
            _controller = controller;
            
            // Set focus when window loads
            this.Loaded += (s, e) =>
            {
                AutoTuneTemperatureBox.Focus();
            };
            // Selection is set here, but focus waits for Loaded because the control cannot take
            // focus before the window is shown.
            AutoTuneTemperatureBox.SelectAll();
        }
        
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate temperature input
            if (!int.TryParse(AutoTuneTemperatureBox.Text, out int temp))
            {
                MessageBox.Show(this, "Please enter a valid temperature value.", "Invalid Input", 
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                AutoTuneTemperatureBox.Focus();
                AutoTuneTemperatureBox.SelectAll();
                return;
            }
            
            // The accepted range is 50 to 400 inclusive, so 50 passes and 49 or 401 are rejected.
            if (temp < 50 || temp > 400)
            {
                MessageBox.Show(this, "Temperature must be between 50°C and 400°C for safe autotuning.", 
                               "Invalid Temperature Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                AutoTuneTemperatureBox.Focus();
                AutoTuneTemperatureBox.SelectAll();
                return;
            }
            
            TargetTemperature = temp;
            IsAutoTuneRunning = true;
            
            // Disable input and start/cancel buttons, enable stop button
            AutoTuneTemperatureBox.IsEnabled = false;
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            
            // Set dialog result to true to indicate autotune should start
            DialogResult = true;
        }
        
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop the autotune if it's running
            if (_controller != null)
            {
                _controller.StopAutoTune();
            }
            
            // Cleared even when there is no controller, so Cancel and Closing do not try to stop
            // the run again.
            IsAutoTuneRunning = false;
            
            // Re-enable input and buttons
            AutoTuneTemperatureBox.IsEnabled = true;
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop autotune if running before closing
            if (IsAutoTuneRunning && _controller != null)
            {
                // Only stopped when a run was flagged, so cancelling before Start sends nothing to
                // the controller.
                _controller.StopAutoTune();
            }
            
            IsAutoTuneRunning = false;
            DialogResult = false;
            Close();
        }
        
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Stop autotune if window is being closed while autotune is running. Closing through
            // Start's dialog result hands the run to the caller, which starts it.
            if (IsAutoTuneRunning && DialogResult != true && _controller != null)
            {
                _controller.StopAutoTune();
            }
        }
    }
}
