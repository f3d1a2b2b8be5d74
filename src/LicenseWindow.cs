/*
 * A license dialog that only lets itself close once the user agrees or disagrees, and enables
 * agreeing only after the text is scrolled to the bottom. The Closing handler reads Agreed and
 * DialogResult, which the button handlers set before closing. Printing copies the shown license
 * text into a FlowDocument and sends it to the printer chosen in a print dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ReworkPro
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// True only after the agree button is clicked; it stays false if the dialog is closed by
        /// disagreeing.
        /// </summary>
        public bool Agreed { get; private set; }

        public LicenseWindow()
        {
            InitializeComponent();
            Closing += LicenseWindow_Closing;
        }

        private void LicenseWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing with the title-bar button leaves Agreed false and DialogResult null, so the
            // close is cancelled and a warning is shown; only an explicit false from disagreeing
            // or an agreement gets through.
            if (!Agreed && DialogResult != false)
            {
                e.Cancel = true;
                MessageBox.Show(this, "You must either agree or disagree to the license terms to continue.",
                    "License Agreement Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LicenseScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Within 10 units of the bottom counts as read; when the text fits, ScrollableHeight
            // is 0 and any ScrollChanged event passes. The button is never disabled again.
            if (sender is ScrollViewer scrollViewer && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 10)
            {
                AgreeButton.IsEnabled = true;
                ScrollInstructionText.Visibility = Visibility.Collapsed;
            }
        }

        private void AgreeButton_Click(object sender, RoutedEventArgs e)
        {
            // Agreed is set first because, for a window shown with ShowDialog, setting
            // DialogResult starts closing, and the Closing handler would otherwise cancel.
            Agreed = true;
            DialogResult = true;
            Close();
        }

        private void DisagreeButton_Click(object sender, RoutedEventArgs e)
        {
            Agreed = false;
            DialogResult = false;
            Close();
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create a PrintDialog
                PrintDialog printDialog = new PrintDialog();

                // Show the print dialog and check if user clicks "Print"
                if (printDialog.ShowDialog() == true)
                {
                    // Create a FlowDocument with the license content
                    FlowDocument printDocument = new FlowDocument();
                    // Plain text only: formatting in the text block is not carried over to the
                    // printout.
                    printDocument.PagePadding = new Thickness(50);
                    printDocument.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    printDocument.FontSize = 12;

                    // Add the license text to the document
                    Paragraph paragraph = new Paragraph();
                    paragraph.Inlines.Add(new Run(LicenseTextBlock.Text));
                    printDocument.Blocks.Add(paragraph);

                    // Print the document
                    IDocumentPaginatorSource paginatorSource = printDocument;
                    printDialog.PrintDocument(paginatorSource.DocumentPaginator, "Rework Pro License Agreement");
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating or printing the document is reported here instead of
                // propagating.
                MessageBox.Show(this, "Failed to print: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
