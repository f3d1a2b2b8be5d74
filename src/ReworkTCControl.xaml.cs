/*
 * A WPF user control shows the state of a heater controller, its PID gains and a chart of recent
 * temperatures, and lets the user set a target, turn heating off, change the gains or open a
 * firmware flash window. A two-second DispatcherTimer calls RefreshUI, which enables the gain
 * boxes, fills them from the controller, updates the status text and queues a chart redraw.
 * DrawTemperatureHistory clears the canvas each time and rebuilds the grid, border, setpoint line,
 * temperature polyline and labels from the controller's TemperatureHistory. SetController swaps
 * the controller and resets the gain-box flag, so the boxes are filled from the new controller.
 */
using Community;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Threading;

namespace ReworkPro
{
    public partial class ReworkTCControl : UserControl
    {
        /// <summary>
        /// A null value is the no-device state that RefreshUI draws; the setpoint, off and update
        /// handlers test for it before touching the controller.
        /// </summary>
        public ReworkTC? BedController { get; set; }

        /// <summary>
        /// Keeps the gain boxes from being overwritten on every tick once filled, so the user's
        /// edits stay until Update is clicked; SetController clears it.
        /// </summary>
        private bool _pidValuesInitialized = false;
        /// <summary>
        /// The two-second interval matches the spacing that DrawTemperatureHistory assumes between
        /// history samples.
        /// </summary>
        private DispatcherTimer _uiTimer = new DispatcherTimer  //Updates temperature and the graph 
        {
            Interval = TimeSpan.FromSeconds(2)
        };

        public ReworkTCControl()
        {
            InitializeComponent();

            // DispatcherTimer raises Tick on the UI thread that created it, so RefreshUI can touch
            // controls directly.
            _uiTimer.Tick += (s, e) => RefreshUI();
            _uiTimer.Start();

            // Force initial draw. The timer stops while the control is out of its window and
            // runs again when it is back.
            Loaded += (s, e) => { _uiTimer.Start(); RefreshUI(); };
            Unloaded += (s, e) => _uiTimer.Stop();

        

            // Plot coordinates come from the canvas size, so a resize needs a full redraw; 600
            // seconds shows up to 300 samples.
            TempHistoryCanvas.SizeChanged += (s, e) =>
            {
                DrawTemperatureHistory(600);
            };

        }

        /// <summary>
        /// Call this to attach a device; resetting the flag lets the next refresh load that
        /// device's gains into the boxes.
        /// </summary>
        public void SetController(ReworkTC controller)
        {
            BedController = controller;
            DataContext = BedController;
            _pidValuesInitialized = false;
            RefreshUI();
        }

        /// <summary>
        /// Runs on each tick, on load and after each button action, so every step here must
        /// tolerate being repeated every two seconds.
        /// </summary>
        private void RefreshUI()
        {
            if (BedController == null)
            {
                TempHistoryCanvas.Children.Clear();
                StatusText.Text = "NO DEVICE";
                StatusText.Foreground = Brushes.Gray;
                KpBox.IsEnabled = false;
                KiBox.IsEnabled = false;
                KdBox.IsEnabled = false;
                return;
            }

            KpBox.IsEnabled = true;
            KiBox.IsEnabled = true;
            KdBox.IsEnabled = true;

            // The boxes are filled only once Kp is above zero, so a controller that still reports
            // Kp 0 leaves them to be filled on a later tick.
            if (!_pidValuesInitialized && BedController.Kp > 0)
            {
                KpBox.Text = BedController.Kp.ToString("F2");
                KiBox.Text = BedController.Ki.ToString("F2");
                KdBox.Text = BedController.Kd.ToString("F2");
                _pidValuesInitialized = true;
            }

            UpdateStatusDisplay();

            // The redraw is queued on the dispatcher at Render priority instead of being run
            // inline.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                DrawTemperatureHistory(600);
            }));
        }

        /// <summary>
        /// Auto-tune wins over heating: a controller that is both tuning and enabled shows TUNING.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            if (BedController == null)
                return;

            if (BedController.IsAutoTuneActive)
            {
                StatusText.Text = "TUNING";
                StatusText.Foreground = Brushes.Orange;
            }
            else if (BedController.IsEnabled)
            {
                StatusText.Text = "HEATING";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(211, 47, 47));
            }
            else
            {
                StatusText.Text = "READY";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(69, 90, 100));
            }
        }

        private void DrawTemperatureHistory(int seconds = 600)
        {
            // A line needs at least two samples, so with fewer the old drawing is removed and
            // nothing is drawn.
            if (BedController == null || BedController.TemperatureHistory.Count < 2)
            {
                TempHistoryCanvas.Children.Clear();
                return;
            }

            // Get actual canvas dimensions
            double canvasWidth = TempHistoryCanvas.RenderSize.Width;
            double canvasHeight = TempHistoryCanvas.RenderSize.Height;

            // Fallback for each dimension that RenderSize does not provide yet
            if (canvasWidth <= 0)
                canvasWidth = TempHistoryCanvas.ActualWidth;
            if (canvasHeight <= 0)
                canvasHeight = TempHistoryCanvas.ActualHeight;

            // Skip if no valid size available yet
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;

            // Every redraw rebuilds all shapes from scratch, so nothing from the last frame
            // survives.
            TempHistoryCanvas.Children.Clear();

            // Increased margins for better label space
            double margin = 40;
            double topMargin = 20;
            double bottomMargin = 25;
            double rightMargin = 10;

            // Example: a 400×200 canvas leaves a plot area of 400−40−10 = 350 wide and 200−20−25 =
            // 155 high.
            double width = canvasWidth - margin - rightMargin;
            double height = canvasHeight - topMargin - bottomMargin;

            if (width <= 0 || height <= 0)
                return;

            // Get data points
            int pointCount = Math.Max(2, seconds / 2);  // Assuming 2 second samples
            var allData = BedController.TemperatureHistory;
            int totalPoints = allData.Count;
            // Keeps only the newest samples: with 450 stored it skips 150 and keeps 300; with 100
            // stored it skips none.
            var dataList = allData.Skip(Math.Max(0, totalPoints - pointCount)).ToList();

            if (dataList.Count < 2)
                return;

            // Get temperature range
            decimal maxTemp = dataList.Max();
            decimal minTemp = dataList.Min();
            decimal setpoint = BedController.SetPoint;

            // Include setpoint in range calculation
            if (setpoint > 0)
            {
                // The target is folded into the range so its line stays inside the plot; a
                // setpoint of zero or less counts as no target.
                minTemp = Math.Min(minTemp, setpoint);
                maxTemp = Math.Max(maxTemp, setpoint);
            }

            // Example: samples 150–190 and a setpoint of 200 give a range of 50, padding 5, bounds
            // 145–205 and a final range of 60. For a flat history with no target the floor gives
            // padding 0.5 on each side, so tempRange is 1, not 0, before the divisions below.
            decimal tempRange = maxTemp - minTemp;
            if (tempRange < 5)
                tempRange = 5;  // Minimum range

            decimal padding = tempRange * 0.1m;
            minTemp -= padding;
            maxTemp += padding;
            tempRange = maxTemp - minTemp;

            // Draw grid and axes
            DrawGrid(margin, topMargin, width, height, minTemp, maxTemp);

            // Draw setpoint line
            if (setpoint > 0)
            {
                // Maps a temperature to canvas Y with minTemp at the bottom and maxTemp at the
                // top: with bounds 145–205 and height 155, a target of 200 gives 20 + 155 −
                // (55/60)·155 ≈ 32.9.
                double setpointY = topMargin + height - (double)((setpoint - minTemp) / tempRange) * height;
                var setpointLine = new Line
                {
                    X1 = margin,
                    Y1 = setpointY,
                    X2 = margin + width,
                    Y2 = setpointY,
                    Stroke = new SolidColorBrush(Color.FromRgb(25, 118, 210)),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection(new double[] { 5, 3 })
                };
                TempHistoryCanvas.Children.Add(setpointLine);

                // Setpoint label
                var setpointLabel = new TextBlock
                {
                    Text = $"Target: {setpoint}°C",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(25, 118, 210)),
                    Background = Brushes.White
                };
                Canvas.SetLeft(setpointLabel, margin + 5);
                // Sits the label 15 pixels above the dashed line.
                Canvas.SetTop(setpointLabel, setpointY - 15);
                TempHistoryCanvas.Children.Add(setpointLabel);
            }

            // Draw temperature line
            int displayCount = dataList.Count;
            // Spreads the samples evenly across the plot width: 300 samples over 350 pixels gives
            // 350/299 ≈ 1.17 pixels apart.
            double stepX = width / Math.Max(1, displayCount - 1);

            var polyline = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(211, 47, 47)),
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round
            };

            for (int i = 0; i < displayCount; i++)
            {
                double x = margin + i * stepX;
                // Same mapping as the setpoint line, so the trace and target share one scale.
                double y = topMargin + height - (double)((dataList[i] - minTemp) / tempRange) * height;
                polyline.Points.Add(new Point(x, y));
            }
            TempHistoryCanvas.Children.Add(polyline);

            // Draw axis labels
            DrawYAxisLabels(margin, topMargin, height, minTemp, maxTemp);


            // Time label - positioned below the plot area
            var timeLabel = new TextBlock
            {
                Text = $"Last {(displayCount * 2) / 60} minutes ({displayCount} samples)",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102))
            };
            Canvas.SetLeft(timeLabel, margin);     // Left edge of the plot
            // Puts the label 5 pixels into the bottom margin, below the plot border. Its minute
            // count uses integer division: 300 samples give 10 minutes, 45 samples give 1.
            Canvas.SetTop(timeLabel, canvasHeight - bottomMargin + 5);  // BOTTOM edge
            TempHistoryCanvas.Children.Add(timeLabel);

        }

        /// <summary>
        /// Draws six horizontal lines, from top to bottom edge, splitting the plot into five bands,
        /// then the border rectangle over them.
        /// </summary>
        private void DrawGrid(double left, double top, double width, double height, decimal minTemp, decimal maxTemp)
        {
            int horizontalLines = 5;

            // Horizontal gridlines
            for (int i = 0; i <= horizontalLines; i++)
            {
                double y = top + (height / horizontalLines) * i;
                var line = new Line
                {
                    X1 = left,
                    Y1 = y,
                    X2 = left + width,
                    Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                    StrokeThickness = 1
                };
                TempHistoryCanvas.Children.Add(line);
            }

            // Plot border
            var plotBorder = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = new SolidColorBrush(Color.FromRgb(189, 189, 189)),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(plotBorder, left);
            Canvas.SetTop(plotBorder, top);
            TempHistoryCanvas.Children.Add(plotBorder);
        }

        /// <summary>
        /// Draws seven labels from maxTemp at the top to minTemp at the bottom; with bounds 145–205
        /// they read 205, 195 and so on down to 145. Each is 35 wide and right-aligned within the
        /// 40-pixel left margin, and raised 7 pixels to sit roughly centered on its height.
        /// </summary>
        private void DrawYAxisLabels(double left, double top, double height, decimal minTemp, decimal maxTemp)
        {
            int lines = 6;
            decimal tempRange = maxTemp - minTemp;

            for (int i = 0; i <= lines; i++)
            {
                decimal value = minTemp + (tempRange / lines) * (lines - i);
                double y = top + (height / lines) * i;

                var label = new TextBlock
                {
                    Text = $"{value:F0}°C",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                    TextAlignment = TextAlignment.Right,
                    Width = 35
                };
                Canvas.SetLeft(label, 0);
                Canvas.SetTop(label, y - 7);
                TempHistoryCanvas.Children.Add(label);
            }
        }

        private void OnButton_Click(object sender, RoutedEventArgs e)
        {
            if (BedController == null)
                return;

            // InputBox returns an empty string when the user cancels, which the next check treats
            // as no change.
            string? input = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter new setpoint (°C):",
                "Set Setpoint",
                BedController.SetPoint.ToString());

            if (string.IsNullOrWhiteSpace(input))
                return;

            // Only whole numbers pass, so an entry such as 180.5 is rejected with a warning.
            if (int.TryParse(input, out int newSetpoint))
            {
                try
                {
                    // The target is set before heating is turned on; anything the controller
                    // throws for either call is reported instead of crashing the handler.
                    BedController.SetTargetTemperature(newSetpoint);
                    BedController.TurnOn();
                    RefreshUI();  // Immediate UI update after click
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Invalid setpoint: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Please enter a valid integer value.", "Invalid Input",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OffButton_Click(object sender, RoutedEventArgs e)
        {
            // With no controller this only refreshes, which shows the NO DEVICE state.
            BedController?.TurnOff();
            RefreshUI();  // Immediate UI update after click
        }

        /// <summary>
        /// Gains are checked and applied one at a time in the order Kp, Ki, Kd, so a bad Ki stops
        /// the handler after Kp has already been sent. Zero is accepted for each gain.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (BedController == null)
                return;

            try
            {
                // Validate and update Kp
                if (decimal.TryParse(KpBox.Text, out decimal kp) && kp >= 0)
                {
                    BedController.SetKp(kp);
                }
                else
                {
                    MessageBox.Show("Kp must be a valid positive number.", "Invalid Input",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate and update Ki
                if (decimal.TryParse(KiBox.Text, out decimal ki) && ki >= 0)
                {
                    BedController.SetKi(ki);
                }
                else
                {
                    MessageBox.Show("Ki must be a valid positive number.", "Invalid Input",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate and update Kd
                if (decimal.TryParse(KdBox.Text, out decimal kd) && kd >= 0)
                {
                    BedController.SetKd(kd);
                }
                else
                {
                    MessageBox.Show("Kd must be a valid positive number.", "Invalid Input",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("PID parameters updated successfully.", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The refresh leaves the boxes as typed, because the filled flag is still set.
                RefreshUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating PID parameters: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void FlashFirmwareButton_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                var parentWindow = Window.GetWindow(this);
                // Setting Owner ties the modal flash dialog to the window hosting this control.
                var flashWindow = new ReworkTCFlashWindow(BedController)
                {
                    Owner = parentWindow
                };

                flashWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Shows the stack trace as well as the message, to help trace failures while
                // building the flash window.
                MessageBox.Show("Error opening flash window: " + ex.Message + "\n\n" + ex.StackTrace, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
