/*
 * A modal window whose button handler sets DialogResult to true and then closes it.
 */
using System.Windows;

namespace ReworkPro
{
    public partial class LongPreheatWindow : Window
    {
        public LongPreheatWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
