/*
 * Dialog that collects an order number and a password; the button sets DialogResult to true so
 * ShowDialog returns true, and the caller then reads both values with surrounding whitespace
 * trimmed.
 */
using System.Windows;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
        }

        public string OrderNumberText
        {
            get { return OrderNumber.Text.Trim(); }
        }

        public string PasswordText
        {
            get { return PasswordEntry.Password.Trim(); }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
