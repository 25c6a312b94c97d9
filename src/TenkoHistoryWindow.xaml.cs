/*
 * Shows the pre-duty and post-duty check history as a searchable grid and lets the user preview,
 * export or edit the results. On load the filters are cleared, the driver list is filled from
 * staff marked as drivers, and on the free plan preview and CSV export are switched off. The
 * search button checks the filter values, builds a parameterized query and binds the result to the
 * grid. Preview and CSV export both read the rows from the grid's DataView. Double-clicking a row
 * opens the input window for that row and then runs the search again.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace TenkoNote
{
    //--- 乗務前後点呼の検索結果ページクラス ----
    public partial class TenkoHistoryWindow : Window
    {
        /// <summary>
        /// Set on each search run and read by the preview, so the preview gets the dates of the
        /// last search and not what the pickers show now; both are null when that search had no
        /// date range.
        /// </summary>
        private DateTime? searchStartDate;
        private DateTime? searchEndDate;
        /// <summary>
        /// Built once for the type; each method opens its own connection and disposes it when the
        /// query finishes.
        /// </summary>
        private static string ConnectionString = "Data Source=" + Global.GetPath();
        public TenkoHistoryWindow()
        {
            InitializeComponent();
        }
        //--- 乗務前後点呼の検索結果ページロード時処理 ---
        private void TenkoResultWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TenkoResultItemReset();
            LoaddataToComboBox();
            // Only the exact value "free" disables the two buttons; any other plan value leaves
            // them enabled.
            if (LicenseManager.CurrentUserPlan == "free")
            {
                TenkoPreviewButton.IsEnabled = false;
                TenkoCsvExportButton.IsEnabled = false;
            }
        }
        //--- 検索結果エリアのリセット処理 ---
        private void TenkoResultItemReset()
        {
            TenkoResultStartDate.SelectedDate = null;
            TenkoResultEndDate.SelectedDate = null;
            TenkoHistoryDriverComboBox.SelectedItem = null;
            TenkoHistoryKubunComboBox.SelectedItem = null;
        }
        //--- ドライバー名コンボボックスにドライバー名をセットする処理 ---
        private void LoaddataToComboBox()
        {

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT Name 
                    FROM stafftable 
                    WHERE Driver = 1;";
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The blank first item lets the user go back to no driver filter, because
                        // the search treats empty Text as no condition; names that are null or
                        // empty are not added.
                        TenkoHistoryDriverComboBox.Items.Add("");
                        while (reader.Read())
                        {
                            string driverName = reader["Name"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(driverName))
                            {
                                TenkoHistoryDriverComboBox.Items.Add(driverName);
                            }
                        }
                    }
                }
            }
        }
        //--- 検索開始日選択時イベント ---
        private void TenkoResultStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TenkoResultStartDate.SelectedDate.HasValue)
            {
                // Copying the start into the end gives a one-day range by default, so the pair
                // check passes unless the user then picks an earlier end date.
                TenkoResultEndDate.SelectedDate = TenkoResultStartDate.SelectedDate;
            }
        }
        //--- データ検索ボタンクリック時イベント ---
        private void TenkoResultSeachButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that a search stopped by a failed check leaves no old results on
            // screen.
            TenkoResultDataGrid.ItemsSource = null;

            searchStartDate = TenkoResultStartDate.SelectedDate;
            searchEndDate = TenkoResultEndDate.SelectedDate;
            // Text is read instead of SelectedItem so that the blank item and no selection both
            // come out as an empty string.
            string driver = TenkoHistoryDriverComboBox.Text;
            string kubun = TenkoHistoryKubunComboBox.Text;

            // 検索条件チェック

            // 日付が片方だけ入力されている場合
            if ((searchStartDate.HasValue && !searchEndDate.HasValue) ||
                (!searchStartDate.HasValue && searchEndDate.HasValue))
            {
                MessageBox.Show("日付で検索する場合は、開始日と終了日の両方を指定してください。");
                return;
            }

            // 開始日 > 終了日チェック
            if (searchStartDate.HasValue && searchEndDate.HasValue &&
                searchStartDate.Value > searchEndDate.Value)
            {
                MessageBox.Show("開始日は終了日より前の日付を指定してください。");
                return;
            }

            // 全部空なら警告
            if (!searchStartDate.HasValue &&
                !searchEndDate.HasValue &&
                string.IsNullOrWhiteSpace(driver) &&
                string.IsNullOrWhiteSpace(kubun))
            {
                MessageBox.Show("検索条件を指定してください。");
                return;
            }

            var sb = new StringBuilder();
            // With "WHERE 1=1" each condition can be added as " AND ..." whichever others are
            // present; with only a driver set, the query ends as "WHERE 1=1 AND DriverName =
            // @DriverName ORDER BY ...".
            sb.Append("SELECT * FROM tenkoInputtable WHERE 1=1 "); // 条件を柔軟に追加

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // 日付条件
                    if (searchStartDate.HasValue && searchEndDate.HasValue)
                    {
                        sb.Append(" AND TenkoDate BETWEEN @StartDate AND @EndDate ");
                        // Dates go in as yyyy-MM-dd text and BETWEEN includes both ends, so start
                        // and end on the same day select that day's rows, as long as TenkoDate
                        // holds text in the same form.
                        cmd.Parameters.AddWithValue("@StartDate", searchStartDate.Value.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@EndDate", searchEndDate.Value.ToString("yyyy-MM-dd"));
                    }

                    // ドライバー条件
                    if (!string.IsNullOrWhiteSpace(driver))
                    {
                        sb.Append(" AND DriverName = @DriverName ");
                        cmd.Parameters.AddWithValue("@DriverName", driver);
                    }

                    // 区分条件
                    if (!string.IsNullOrWhiteSpace(kubun))
                    {
                        sb.Append(" AND Kubun = @Kubun ");
                        cmd.Parameters.AddWithValue("@Kubun", kubun);
                    }
                    //時刻で昇順
                    sb.Append(" ORDER BY TenkoDate ASC, TenkoTime ASC ");
                    // SQLをセット
                    cmd.CommandText = sb.ToString();

                    using (var reader = cmd.ExecuteReader())
                    {
                        DataTable dataTable = new DataTable();
                        dataTable.Load(reader);

                        // An empty result is still bound, so the grid shows no rows and the label
                        // reads "0 件".
                        if (dataTable.Rows.Count == 0)
                        {
                            MessageBox.Show("条件に一致するデータが見つかりませんでした");
                        }

                        TenkoResultDataGrid.ItemsSource = dataTable.DefaultView;
                        TenkoSeachResultLabel.Content = $"{dataTable.Rows.Count} 件";
                    }
                }
            }
        }
        // プレビューボタンが押された時の処理
        private void TenkoPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            
            //データが１ページに収まらない場合、警告
            if (TenkoResultDataGrid.Items.Count > 25)
            {
                // More than 25 rows is refused before anything else, so the preview only opens for
                // 1 to 25 rows.
                MessageBox.Show(
                    "1ページに収まりません",
                    "警告",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            //　もしデータが存在すれば
            if (TenkoResultDataGrid.ItemsSource is DataView dataView)
            {
                // The preview gets the table and the dates stored by the last search; these are
                // null if that search used only the driver or kubun filter.
                var dataTable = dataView.Table;
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // プレビューウィンドウを表示
                    var preview = new TenkoResultPreviewWindow(dataTable,searchStartDate,searchEndDate)
                    {
                        Owner = this
                    };
                    preview.ShowDialog();
                    return;
                }
            }

            // データがない場合
            MessageBox.Show("プレビューするデータがありません");
        }

        // 行ダブルクリック時の処理
        private void TenkoResultDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TenkoResultDataGrid.SelectedItem is DataRowView row)
            {
                var inputWindow = new TenkoInputWindow()
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    SelectedRow = row
                };

                // ShowDialog blocks until the input window closes; the search then runs again with
                // the current picker values so edits show up, and if those values fail a check the
                // message appears and the grid stays empty.
                inputWindow.ShowDialog();
                // 入力ウィンドウを閉じたら再検索
                TenkoResultSeachButton_Click(sender, new RoutedEventArgs());
            }
        }
        //  CSV出力ボタンが押された時の処理
        private void TenkoCsvExportButton_Click(object sender, RoutedEventArgs e)
        {
            // 出力するデータがない場合
            if (TenkoResultDataGrid.ItemsSource == null)
            {
                // Only a null ItemsSource is refused; a search with zero rows binds an empty view,
                // so the file then holds only the header line.
                MessageBox.Show("出力するデータがありません。");
                return;
            }

            // 保存先ファイル名を指定
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSVファイル (*.csv)|*.csv",
                FileName = $"点呼履歴_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // 保存ダイアログを表示
            if (saveFileDialog.ShowDialog() == true)
            {
                // Excel向けに必須。UTF-8だと文字化けする。
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // The provider has to be registered before GetEncoding, because on .NET Core
                // Shift_JIS is not available otherwise and GetEncoding throws.
                Encoding sjis = Encoding.GetEncoding("Shift_JIS");

                using (var writer = new StreamWriter(saveFileDialog.FileName, false, sjis))
                {
                    // ヘッダを書き込む（DataGridのヘッダ名順）
                    writer.WriteLine("運転者,点呼日,時間,区分,車両ナンバー,アルコール,免許,健康,医薬品,点呼者");

                    // Each line writes the fields in the same order as the header. Only
                    // DriverName, CarNumber and InspectorName are wrapped in quotes; the other
                    // values are written as they are.
                    foreach (DataRowView row in TenkoResultDataGrid.ItemsSource)
                    {
                        string line =
                            //ダブルクォーテーションでCSVコードを挟んでやらないと文字列として認識されないみたい。
                            $"\"{row["DriverName"]}\",{row["TenkoDate"]},{row["TenkoTime"]},{row["Kubun"]}," +
                            $"\"{row["CarNumber"]}\",{row["AlcoholValue"]},{row["LicenseCheck"]},{row["HealthStatus"]},{row["MedicineStatus"]}," +
                            $"\"{row["InspectorName"]}\"";
                        writer.WriteLine(line);
                    }
                }

                MessageBox.Show("CSVファイルの保存が完了しました。");

            }
        }


    }
}
