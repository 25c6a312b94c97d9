/*
 * Shows a caller-supplied collection in a grid under an optional date and prints the PrintArea
 * element in landscape; the caller must set both properties before the window loads, because
 * Loaded reads them only once.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace TenkoNote
{
    public partial class TenkoboPreviewWindow : Window
    {
        public IEnumerable? PreviewDataSource { get; set; }
        public string? PreviewDateText { get; set; }

        public TenkoboPreviewWindow()
        {
            InitializeComponent();
        }

        private void TenkoboPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PreviewDataGrid.ItemsSource = PreviewDataSource;

            // A null or empty date leaves txtDate with the text it already has.
            if (!string.IsNullOrEmpty(PreviewDateText))
            {
                txtDate.Text = PreviewDateText;
            }
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;

            if (printDialog.ShowDialog() == true)
            {
                printDialog.PrintVisual(PrintArea, "点呼簿");
            }
            // Runs whether or not printing was confirmed, bringing this window back to the front
            // after the dialog closes.
            this.Activate();
        }
    }
}
