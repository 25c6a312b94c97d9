/*
 * Shows roll-call rows in a grid under a date label and prints the print area on a landscape page.
 */
using System;
using System.Data;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps;


namespace TenkoNote
{
	public partial class TenkoResultPreviewWindow : Window
	{
		public string? TenkoResultStartDate { get; set; }
		public string? TenkoResultEndDate { get; set; }

		public TenkoResultPreviewWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Binds the grid to the table's default view when one is given; the label shows one date
		/// when both ends format the same, otherwise "start ～ end", and a missing date shows as
		/// empty.
		/// </summary>
		public TenkoResultPreviewWindow(DataTable? table, DateTime? startDate, DateTime? endDate) : this()
		{
			if (table != null)
			{
				PreviewDataGrid.ItemsSource = table.DefaultView;
			}

			string start = startDate?.ToString("yyyy/MM/dd") ?? "";
			string end = endDate?.ToString("yyyy/MM/dd") ?? "";

			if (start == end)
			{
				txtDate.Text = $"{start}";
			}
			else
			{
				txtDate.Text = $"{start} ～ {end}";
			}
		}

		private void PrintButton_Click(object sender, RoutedEventArgs e)
		{
			PrintDialog pd = new PrintDialog();
			if (pd.PrintTicket != null)
			{
				pd.PrintTicket.PageOrientation = PageOrientation.Landscape;
			}

			// ダイアログを表示し、ユーザーが「印刷」を選択した場合のみ実行
			if (pd.ShowDialog() == true)
			{
				// PrintAreaを指定して印刷実行
				pd.PrintVisual(PrintArea, "点呼簿_印刷");
			}
			// Brings this window back to the front once the dialog closes, whether or not printing
			// ran.
			this.Activate();
		}
	}
}
