/*
 * Runs one connection check when the window loads. With a requested speed it tests only that speed
 * through ReworkTC.TestConnectionAsync; otherwise ReworkTC.DetectBaudRateAsync looks for one. On
 * success DetectedBaudRate is set and the window closes with a true result, while a failure or an
 * exception closes it with false.
 */
using System;
using System.Threading;
using System.Windows;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for DetectingDeviceWindow.xaml
    /// </summary>
    public partial class DetectingDeviceWindow : Window
    {
        /// <summary>
        /// Shared between the async load handler and OnClosed; the cancel signal doubles as the
        /// marker that the window is already closed.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly string _portName;
        private readonly int? _requestedBaudRate;

        public int? DetectedBaudRate { get; private set; }
        public bool Success { get; private set; }

        public DetectingDeviceWindow(string portName, int? requestedBaudRate)
        {
            InitializeComponent();
            _portName = portName;
            _requestedBaudRate = requestedBaudRate;
            // Detection starts on Loaded, after the window is shown, rather than in the
            // constructor.
            Loaded += DetectingDeviceWindow_Loaded;
        }

        private async void DetectingDeviceWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_requestedBaudRate.HasValue)
                {
                    StatusMessageText.Text = $"Connecting at {_requestedBaudRate.Value} baud...";
                    var success = await ReworkTC.TestConnectionAsync(_portName, _requestedBaudRate.Value, _cts.Token);
                    if (success)
                    {
                        DetectedBaudRate = _requestedBaudRate.Value;
                        Success = true;
                    }
                }
                else
                {
                    StatusMessageText.Text = "Auto-detecting device speed...";
                    var autoBaud = await ReworkTC.DetectBaudRateAsync(_portName, _cts.Token);
                    if (autoBaud.HasValue)
                    {
                        DetectedBaudRate = autoBaud.Value;
                        Success = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Success = false;
            }
            catch
            {
                // Any other exception from either call is treated the same as no device found.
                Success = false;
            }
            finally
            {
                // A window the user already closed has cancelled the detection and takes no
                // dialog result.
                if (!_cts.IsCancellationRequested)
                {
                    DialogResult = Success;
                    Close();
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Cancel comes before Dispose so a still-running load handler sees
            // IsCancellationRequested in its finally block and leaves DialogResult alone.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
