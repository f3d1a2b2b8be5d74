/*
 * Offers one case-insensitively de-duplicated list of device names to both combo boxes. It accepts
 * only a pair of different devices and exposes them through the two name properties after a true
 * dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System;

namespace ReworkPro
{
    // Lets the user map a community profile's top and bottom heaters onto two
    // different devices.
    public partial class CommunityProfileDeviceMappingWindow : Window
    {
        /// <summary>
        /// Null until OK succeeds; read these only after ShowDialog returns true.
        /// </summary>
        public string TopHeaterDeviceName { get; private set; }
        public string BottomHeaterDeviceName { get; private set; }

        public CommunityProfileDeviceMappingWindow(IEnumerable<string> deviceNames)
        {
            InitializeComponent();
            var names = deviceNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            TopHeaterCombo.ItemsSource = names;
            BottomHeaterCombo.ItemsSource = names;
            if (names.Count > 0)
            {
                TopHeaterCombo.SelectedIndex = 0;
                // Preselects the second name so the default pair differs; with a single device
                // both combos start on it, and OK rejects that pair.
                BottomHeaterCombo.SelectedIndex = Math.Min(1, names.Count - 1);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (TopHeaterCombo.SelectedItem == null || BottomHeaterCombo.SelectedItem == null)
            {
                MessageBox.Show("Please choose both a top heater and a bottom heater.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var top = TopHeaterCombo.SelectedItem.ToString()!;
            var bottom = BottomHeaterCombo.SelectedItem.ToString()!;
            // Compared without case, matching the Distinct above, so "Top" and "top" count as the
            // same device.
            if (string.Equals(top, bottom, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("The top heater and bottom heater must be different devices.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TopHeaterDeviceName = top;
            BottomHeaterDeviceName = bottom;
            DialogResult = true;
            Close();
        }
    }
}
