/*
 * Shows the license state as a label on load and opens the vendor's pages in the default browser
 * when the links are clicked.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace TenkoNote
{
    public partial class TenkoVerInfoWindow : Window
    {
        public TenkoVerInfoWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only "pro" and "freepro" get a label text; any other plan value, including free,
            // leaves the label blank.
            if (LicenseManager.CurrentUserPlan == "pro")
            { 
                TenkoInfoVerLabel.Content = "購入済";
            }
            else if (LicenseManager.CurrentUserPlan == "freepro")
            {
                TenkoInfoVerLabel.Content = "お試し期間中";
            }
            else
            {
                TenkoInfoVerLabel.Content = "";
            }
        }

        private void MyHPLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // UseShellExecute is needed so the address is opened by the shell's default handler
            // and not started as a program file.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example",
                UseShellExecute = true
            });
        }
        private void MyHPContactLink_Click(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/contact/",
                UseShellExecute = true
            });
        }
    }
}
