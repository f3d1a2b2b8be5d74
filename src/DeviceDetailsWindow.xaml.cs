/*
 * Displays the given DeviceInfo by making it the window's DataContext for bindings; OK only closes
 * the window.
 */
using System.Windows;

namespace ReworkPro
{
    public partial class DeviceDetailsWindow : Window
    {
        public DeviceDetailsWindow(DeviceInfo device)
        {
            InitializeComponent();
            DataContext = device;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
