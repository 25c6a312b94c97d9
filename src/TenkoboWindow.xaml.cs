/*
 * Loads one day's records from a SQLite table, pairs each driver's pre-duty record with the
 * earliest later post-duty record, and shows one grid row per pair or unpaired record. The search
 * handler is the only code that fills the grid. The preview and CSV handlers read back the grid's
 * ItemsSource, so they show or export whatever the last search produced. CSV output is written in
 * Shift_JIS, with a fixed column order that matches its header line.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Printing;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Windows.Xps.Packaging;


namespace TenkoNote
{

    /// <summary>
    /// TenkoboWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TenkoboWindow : Window
    {

        /// <summary>
        /// Built once, when the class is first used, from the path that Global.GetPath() returns at
        /// that moment.
        /// </summary>
        private static string ConnectionString = $"Data Source={Global.GetPath()}";

        public TenkoboWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing ItemsSource first means a search that stops on a missing date or finds nothing
        /// leaves no old rows for preview or CSV export.
        /// </summary>
        private void TenkoboSeachButton_Click(object sender, RoutedEventArgs e)
        {
            // データクリア
            TenkoboDataGrid.ItemsSource = null;

            // 検索対象日取得（形式：yyyy-MM-dd）
            if (!TenkoboSeachDate.SelectedDate.HasValue)
            {
                MessageBox.Show("日付を選択してください", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DateTime selectedDate = TenkoboSeachDate.SelectedDate.Value;
            // The query compares TenkoDate to this string by equality, so stored dates must use
            // the same text form to be found.
            string seachDate =selectedDate.ToString("yyyy-MM-dd");

            // One output row holds a pre-duty record and its matching post-duty record side by
            // side. The alcohol columns are typed double so a missing value can stay DBNull
            // instead of becoming text.
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add("DriverName", typeof(string));
            resultTable.Columns.Add("PreDate", typeof(string));
            resultTable.Columns.Add("PreTime", typeof(string));
            resultTable.Columns.Add("PreCarNumber", typeof(string));
            resultTable.Columns.Add("PreAlcohol", typeof(double));
            resultTable.Columns.Add("PreLicense", typeof(string));
            resultTable.Columns.Add("PreHealth", typeof(string));
            resultTable.Columns.Add("PreMedicine", typeof(string));
            resultTable.Columns.Add("PreInspector", typeof(string));
            resultTable.Columns.Add("PreRemarks", typeof(string));
            resultTable.Columns.Add("PostDate", typeof(string));
            resultTable.Columns.Add("PostTime", typeof(string));
            resultTable.Columns.Add("PostCarNumber", typeof(string));
            resultTable.Columns.Add("PostAlcohol", typeof(double));
            resultTable.Columns.Add("PostLicense", typeof(string));
            resultTable.Columns.Add("PostHealth", typeof(string));
            resultTable.Columns.Add("PostMedicine", typeof(string));
            resultTable.Columns.Add("PostInspector", typeof(string));

            // 検索処理
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                DataTable dt = new DataTable();

                System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();
                // Ordering by TenkoTime puts each driver's post-duty records in ascending order,
                // so the FirstOrDefault search below returns the earliest qualifying one, as long
                // as the stored time text sorts in time order.
                sqlBuilder.Append("SELECT * FROM tenkoInputtable WHERE TenkoDate = @searchDate");
                sqlBuilder.Append(" ORDER BY DriverName ASC, TenkoTime ASC");

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sqlBuilder.ToString();

                    // データ抽出するデータを指定
                    cmd.Parameters.AddWithValue("@searchDate", seachDate);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Load takes column names from the reader, so the lookups below rely on
                        // the table having columns named Kubun, TenkoTime, AlcoholValue and the
                        // rest.
                        dt.Load(reader);
                    }
                }

                // A NULL name reads as DBNull, whose ToString gives an empty string. Such rows and
                // rows with an empty name fall into one group, which the next check skips.
                foreach (var group in dt.AsEnumerable().GroupBy(r => r["DriverName"]?.ToString() ?? string.Empty))
                {
                    string driverName = group.Key;
                    if (string.IsNullOrEmpty(driverName)) continue;

                    var all = group.ToList();
                    // Records whose Kubun is neither value are in no list and never appear in the
                    // result.
                    var preList = all.Where(r => r["Kubun"]?.ToString() == "乗務前").ToList();
                    var postList = all.Where(r => r["Kubun"]?.ToString() == "乗務後").ToList();

                    // 乗務前ごとの処理
                    foreach (var pre in preList)
                    {
                        TimeSpan beforeTime;
                        string preTime = pre["TenkoTime"]?.ToString() ?? "";
                        // If parsing fails, beforeTime stays TimeSpan.Zero. The match below takes
                        // the first post-duty record whose parsed time is strictly later. For
                        // example, pre 08:00 with posts 07:30, 12:00 and 18:00 pairs with 12:00. A
                        // post at exactly 08:00 would not match.
                        TimeSpan.TryParse(preTime, out beforeTime);

                        // 乗務前の後に直近の乗務後を検索
                        DataRow match = postList.FirstOrDefault(ar => { TimeSpan postTime; TimeSpan.TryParse(ar["TenkoTime"]?.ToString() ?? "", out postTime); return postTime > beforeTime; });
                        DataRow row = resultTable.NewRow();
                        row["DriverName"] = driverName;
                        row["PreDate"] = pre["TenkoDate"]?.ToString() ?? "";
                        row["PreTime"] = preTime;
                        row["PreCarNumber"] = pre["CarNumber"]?.ToString() ?? "";
                        row["PreAlcohol"] = pre["AlcoholValue"] != DBNull.Value ? Convert.ToDouble(pre["AlcoholValue"]) : (object)DBNull.Value;
                        row["PreLicense"] = pre["LicenseCheck"]?.ToString() ?? "";
                        row["PreHealth"] = pre["HealthStatus"]?.ToString() ?? "";
                        row["PreMedicine"] = pre["MedicineStatus"]?.ToString() ?? "";
                        row["PreInspector"] = pre["InspectorName"]?.ToString() ?? "";

                        // 乗務前と乗務後があるとき
                        if (match != null)
                        {
                            row["PostDate"] = match["TenkoDate"]?.ToString() ?? "";
                            row["PostTime"] = match["TenkoTime"]?.ToString() ?? "";
                            row["PostCarNumber"] = match["CarNumber"]?.ToString() ?? "";
                            row["PostAlcohol"] = match["AlcoholValue"] != DBNull.Value ? Convert.ToDouble(match["AlcoholValue"]) : (object)DBNull.Value;
                            row["PostLicense"] = match["LicenseCheck"]?.ToString() ?? "";
                            row["PostHealth"] = match["HealthStatus"]?.ToString() ?? "";
                            row["PostMedicine"] = match["MedicineStatus"]?.ToString() ?? "";
                            row["PostInspector"] = match["InspectorName"]?.ToString() ?? "";
                            // Removing the matched record keeps it from pairing with a later
                            // pre-duty record. For example, pre 08:00 and 13:00 with posts 12:00
                            // and 18:00 give the pairs 08:00–12:00 and 13:00–18:00.
                            postList.Remove(match);
                        }
                        // 乗務前のみの場合
                        else
                        {
                            // The post-duty side is filled with empty strings and DBNull so the
                            // grid and CSV show blanks rather than missing values.
                            row["PostDate"] = "";
                            row["PostTime"] = "";
                            row["PostCarNumber"] = "";
                            row["PostAlcohol"] = DBNull.Value;
                            row["PostLicense"] = "";
                            row["PostHealth"] = "";
                            row["PostMedicine"] = "";
                            row["PostInspector"] = "";
                        }
                        resultTable.Rows.Add(row);
                    }

                    // どの乗務前とも対にならなかった乗務後（乗務前が無い場合を含む）
                    if (postList.Count > 0)
                    {
                        // Any post-duty record still in the list had no earlier pre-duty record
                        // left to pair with. Each one gets its own row with an empty pre-duty
                        // side. These rows follow all of that driver's paired rows.
                        foreach (var post in postList)
                        {
                            DataRow row = resultTable.NewRow();
                            row["DriverName"] = driverName;
                            row["PreDate"] = "";
                            row["PreTime"] = "";
                            row["PreCarNumber"] = "";
                            row["PreAlcohol"] = DBNull.Value;
                            row["PreLicense"] = "";
                            row["PreHealth"] = "";
                            row["PreMedicine"] = "";
                            row["PreInspector"] = "";
                            row["PostDate"] = post["TenkoDate"]?.ToString() ?? "";
                            row["PostTime"] = post["TenkoTime"]?.ToString() ?? "";
                            row["PostCarNumber"] = post["CarNumber"]?.ToString() ?? "";
                            row["PostAlcohol"] = post["AlcoholValue"] != DBNull.Value ? Convert.ToDouble(post["AlcoholValue"]) : (object)DBNull.Value;
                            row["PostLicense"] = post["LicenseCheck"]?.ToString() ?? "";
                            row["PostHealth"] = post["HealthStatus"]?.ToString() ?? "";
                            row["PostMedicine"] = post["MedicineStatus"]?.ToString() ?? "";
                            row["PostInspector"] = post["InspectorName"]?.ToString() ?? "";
                            resultTable.Rows.Add(row);
                        }
                    }
                }
            }

            // 結果の表示
            txtPreviewDate.Text = $"点呼日：{TenkoboSeachDate.SelectedDate.Value:yyyy-MM-dd}";
            // Both labels are set even when nothing is found. The date label is later passed to
            // the preview.
            txtPreviewCount.Text = $"検索結果：{resultTable.Rows.Count} 件";

            if (resultTable.Rows.Count == 0)
            {

                MessageBox.Show("該当するデータはありません", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The preview and CSV handlers both read this DataView.
            TenkoboDataGrid.ItemsSource = resultTable.DefaultView;
        }

        private void TenkoboPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            // More than 20 rows is rejected because the preview holds one page. With no search,
            // Items is empty and the preview opens with a null data source.
            if (TenkoboDataGrid.Items.Count > 20)
            {
                MessageBox.Show("20件以上のため1ページに収まりません", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The preview receives the same view the grid shows, plus the date label text, and
            // blocks this window until it closes.
            var preview = new TenkoboPreviewWindow
            {
                PreviewDataSource = TenkoboDataGrid.ItemsSource,
                PreviewDateText = txtPreviewDate.Text
            };
            preview.ShowDialog();
        }

        private void TenkoboCSVButton_Click(object sender, RoutedEventArgs e)
        {

            // データがない場合は処理を抜ける
            if (TenkoboDataGrid.ItemsSource == null)
            {
                // ItemsSource is null after a search that was cancelled or found nothing, because
                // the search handler clears it first.
                MessageBox.Show("出力するデータがありません。");
                return;
            }

            // SaveFileDialog によるファイル名・保存場所の取得
            SaveFileDialog frm = new SaveFileDialog();
            frm.Filter = "CSVファイル (*.csv)|*.csv";        // ファイルフィルタの設定
            // The timestamp in the default name keeps repeated exports from proposing the same
            // file name.
            frm.FileName = $"点呼簿_{DateTime.Now:yyyyMMdd_HHmmss}.csv";    // 保存「ファイル名」のデフォルトを（日時）に設定

            if (frm.ShowDialog() == true)
            {   //＜保存＞ボタンが押されたら…
                // On .NET Core-based runtimes Shift_JIS is available only through the code-page
                // provider, so it is registered before GetEncoding is called.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                Encoding enc = Encoding.GetEncoding("Shift_JIS");

                // 保存ファイル
                using (var sw = new StreamWriter(frm.FileName, false, enc))
                {

                    // ヘッダー行
                    sw.WriteLine($"運転者,前)点呼日,時間,車両ナンバー,アルコール,免許,健康,医薬品,点呼者,後)点呼日,時間,車両ナンバー,アルコール,免許,健康,医薬品,点呼者");

                    // 点呼簿データ
                    foreach (DataRowView row in TenkoboDataGrid.ItemsSource)
                    {
                        // The fields follow the header's 17-column order. Only the driver, car
                        // number and inspector fields are wrapped in quotes. A DBNull alcohol
                        // value formats as an empty field, and a double uses the current culture's
                        // number format.
                        string line =
                        $"\"{row["DriverName"]}\"," +
                        $"{row["PreDate"]}," +
                        $"{row["PreTime"]}," +
                        $"\"{row["PreCarNumber"]}\"," +
                        $"{row["PreAlcohol"]}," +
                        $"{row["PreLicense"]}," +
                        $"{row["PreHealth"]}," +
                        $"{row["PreMedicine"]}," +
                        $"\"{row["PreInspector"]}\"," +
                        $"{row["PostDate"]}," +
                        $"{row["PostTime"]}," +
                        $"\"{row["PostCarNumber"]}\"," +
                        $"{row["PostAlcohol"]}," +
                        $"{row["PostLicense"]}," +
                        $"{row["PostHealth"]}," +
                        $"{row["PostMedicine"]}," +
                        $"\"{row["PostInspector"]}\"";
                        sw.WriteLine(line);
                    }
                }
                // Shown after the using block has disposed the writer, so the file has been
                // flushed and closed by this point.
                MessageBox.Show("CSVファイルの保存が完了しました。");
            }
        }
    }
}
