/*
 * A modal dialog that shows a controller's three PID gains for editing and, on Apply, checks them,
 * asks for confirmation, pushes them to the controller and closes with a true result. Each box is
 * parsed with the invariant culture, and out-of-range or unparsable entries keep the dialog open.
 * The Kp, Ki and Kd properties hold the accepted values for the caller once ShowDialog returns.
 * Cancel closes with a false result and leaves the controller untouched.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ReworkPro
{
    /// <summary>
    /// Modal window for adjusting PID control parameters
    /// </summary>
    public partial class PidSettingsWindow : Window
    {
        /// <summary>
        /// Read once in the constructor to fill the boxes, and written only at the end of a
        /// confirmed Apply.
        /// </summary>
        private readonly ReworkTC _controller;

        // Properties to return the values
        public decimal Kp { get; private set; }
        /// <summary>
        /// These stay at 0 unless Apply succeeds, so a caller should read them only when ShowDialog
        /// returns true.
        /// </summary>
        public decimal Ki { get; private set; }
        public decimal Kd { get; private set; }

        public PidSettingsWindow(ReworkTC controller)
        {
            InitializeComponent();
            
            _controller = controller;

            // Load current values
            // Unrounded, because Apply writes all three boxes back, edited or not.
            KpTextBox.Text = controller.Kp.ToString(System.Globalization.CultureInfo.InvariantCulture);
            KiTextBox.Text = controller.Ki.ToString(System.Globalization.CultureInfo.InvariantCulture);
            KdTextBox.Text = controller.Kd.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The summary line rounds to two places, so a gain of 1.2345 shows here as 1.23 while
            // its box keeps 1.2345.
            CurrentValuesText.Text = $"Kp: {controller.Kp:F2}  Ki: {controller.Ki:F2}  Kd: {controller.Kd:F2}";

            // Focus on Kp textbox when dialog opens
            Loaded += (s, e) => 
            {
                // Focus is requested in Loaded, once the window is on screen, rather than directly
                // in the constructor.
                KpTextBox.Focus();
            };
            KpTextBox.SelectAll();
        }

        /// <summary>
        /// The three parses run first and then the three range checks, each returning early, so
        /// only the first bad field is reported and focused per click.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate Kp
            if (!decimal.TryParse(KpTextBox.Text, System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out decimal kpValue))
            {
                // NumberStyles.Float allows surrounding spaces, a sign, a decimal point and an
                // exponent but no group separators, so "1e-2" parses as 0.01 while "1,000" lands
                // here.
                MessageBox.Show(this, "Please enter a valid Kp value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                KpTextBox.Focus();
                KpTextBox.SelectAll();
                return;
            }

            // Validate Ki
            if (!decimal.TryParse(KiTextBox.Text, System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out decimal kiValue))
            {
                MessageBox.Show(this, "Please enter a valid Ki value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                KiTextBox.Focus();
                KiTextBox.SelectAll();
                return;
            }

            // Validate Kd
            if (!decimal.TryParse(KdTextBox.Text, System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out decimal kdValue))
            {
                MessageBox.Show(this, "Please enter a valid Kd value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                KdTextBox.Focus();
                KdTextBox.SelectAll();
                return;
            }

            // Validate ranges
            if (kpValue < 0 || kpValue > 100)
            {
                MessageBox.Show(this, "Kp value must be between 0 and 100.",
                    "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                KpTextBox.Focus();
                KpTextBox.SelectAll();
                return;
            }

            // The bounds are inclusive, so 0 and 100 pass while -0.01 or 100.5 are rejected.
            if (kiValue < 0 || kiValue > 100)
            {
                MessageBox.Show(this, "Ki value must be between 0 and 100.",
                    "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                KiTextBox.Focus();
                KiTextBox.SelectAll();
                return;
            }

            if (kdValue < 0 || kdValue > 100)
            {
                MessageBox.Show(this, "Kd value must be between 0 and 100.",
                    "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                KdTextBox.Focus();
                KdTextBox.SelectAll();
                return;
            }

            // Confirm with user
            var result = MessageBox.Show(
                this,
                $"Apply these PID settings?\n\n" +
                $"Kp: {kpValue:F2}\n" +
                $"Ki: {kiValue:F2}\n" +
                $"Kd: {kdValue:F2}\n\n" +
                $"The controller will use these values immediately.",
                "Confirm PID Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Answering No keeps the dialog open with the edited text, so the user can change it
            // or cancel.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Set properties with validated values
            Kp = kpValue;
            Ki = kiValue;
            Kd = kdValue;

            // Close the dialog successfully
            this.DialogResult = true;
            
            // Apply to controller immediately
            _controller.SetKp(Kp);
            // The controller setters are reached only after all three values pass both checks and
            // the user confirms.
            _controller.SetKi(Ki);
            _controller.SetKd(Kd);
            
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller of ShowDialog that nothing was applied and the
            // properties still hold 0.
            this.DialogResult = false;
            Close();
        }
    }
}
