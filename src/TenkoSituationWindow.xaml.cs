/*
 * Builds a one-day summary that pairs each driver's pre-duty check with a later post-duty check.
 * On load the date and driver filters are cleared and the driver list is filled. The search reads
 * that day's check rows, optionally for one driver, and groups them by driver. Within each group
 * every pre-duty row takes the earliest unused post-duty row with a later time. Post-duty rows
 * left without a partner get their own rows. The result is shown as one grid row per pair or per
 * unpaired post-duty check.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace TenkoNote
{
    //--- 乗務前後点呼の検索結果ページクラス ----
    public partial class TenkoSituationWindow : Window
    {
        private static string ConnectionString = "Data Source=" + Global.GetPath();

        public TenkoSituationWindow()
        {
            InitializeComponent();
        }
        //--- 乗務前後点呼の検索結果ページロード時処理 ---
        private void TenkoSituationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TenkoStuationItemReset();
            LoaddataToComboBox();

        }
        //--- 検索結果エリアのリセット処理 ---
        private void TenkoStuationItemReset()
        {
            TenkoStuationDateDatePicker.SelectedDate = null;
            TenkoSituationDriverComboBox.SelectedItem = null;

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
                        // The blank first item gives an empty Text, which means no driver filter.
                        TenkoSituationDriverComboBox.Items.Add("");
                        while (reader.Read())
                        {
                            string driverName = reader["Name"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(driverName))
                            {
                                TenkoSituationDriverComboBox.Items.Add(driverName);
                            }
                        }
                    }
                }
            }
        }

        private void TenkoSituationSeachButton_Click(object sender, RoutedEventArgs e)
        {

            // Cleared first, so a missing date or an empty summary leaves the grid empty.
            TenkoSummaryDataGrid.ItemsSource = null;

            // 検索日が未入力の場合
            if (!TenkoStuationDateDatePicker.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show(
                    "日付を選択してください",
                    "警告",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            DateTime searchDate = TenkoStuationDateDatePicker.SelectedDate.Value;
            // The date is matched by equality as yyyy-MM-dd text, so only rows whose TenkoDate is
            // exactly that text are read.
            string SqlsearchDate = searchDate.ToString("yyyy-MM-dd");
            string operatorValue = TenkoSituationDriverComboBox.Text;



            // -------------------------
            // まとめ用テーブル（運転者単位）
            DataTable summaryTable = new DataTable();
            // Every column is a string, so missing sides can be filled with "" instead of null.
            summaryTable.Columns.Add("DriverName", typeof(string));
            summaryTable.Columns.Add("BeforeDate", typeof(string));
            summaryTable.Columns.Add("BeforeTime", typeof(string));
            summaryTable.Columns.Add("BeforeCarNumber", typeof(string));
            summaryTable.Columns.Add("BeforeInspector", typeof(string));
            summaryTable.Columns.Add("AfterDate", typeof(string));
            summaryTable.Columns.Add("AfterTime", typeof(string));
            summaryTable.Columns.Add("AfterCarNumber", typeof(string));
            summaryTable.Columns.Add("AfterInspector", typeof(string));

            // -------------------------
            // DB取得
            DataTable tenkoTable = new DataTable();

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT * FROM tenkoInputtable WHERE TenkoDate = @searchDate");

                bool hasOperatorFilter = !string.IsNullOrWhiteSpace(operatorValue);
                if (hasOperatorFilter)
                {
                    sql.Append(" AND DriverName = @DriverName");
                }

                // GroupBy keeps the source order, so sorting by TenkoTime here puts each driver's
                // pre- and post-duty lists in time order, and the pairing below takes the earliest
                // later post-duty row.
                sql.Append(" ORDER BY DriverName ASC, TenkoTime ASC");

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql.ToString();
                    cmd.Parameters.AddWithValue("@searchDate", SqlsearchDate);

                    if (hasOperatorFilter)
                    {
                        cmd.Parameters.AddWithValue("@DriverName", operatorValue);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        tenkoTable.Load(reader);
                    }
                }
            }

            // -------------------------
            // 集計処理
            foreach (var driverGroup in tenkoTable.AsEnumerable()
              .GroupBy(r => r["DriverName"]?.ToString() ?? string.Empty))
            {
                string driverName = driverGroup.Key;
                // Rows with a null or empty DriverName are left out of the summary.
                if (string.IsNullOrEmpty(driverName)) continue;

                var driverRows = driverGroup.ToList();
                // Only the exact values "乗務前" and "乗務後" are counted; rows with any other Kubun are
                // ignored.
                var beforeRows = driverRows.Where(r => r["Kubun"]?.ToString() == "乗務前").ToList();
                var afterRows = driverRows.Where(r => r["Kubun"]?.ToString() == "乗務後").ToList();

                foreach (var before in beforeRows)
                {
                    //行生成
                    TimeSpan beforeTime;
                    string beforeTimeString = before["TenkoTime"]?.ToString() ?? "";
                    // If the time does not parse, beforeTime stays zero, so any post-duty row with
                    // a positive time counts as later.
                    TimeSpan.TryParse(beforeTimeString, out beforeTime);

                    // The time must be strictly later; a post-duty time that fails to parse is
                    // zero and is never later than any pre-duty time, so such a row always ends up
                    // unpaired.
                    var afterRow = afterRows.FirstOrDefault(ar =>
                    {
                        TimeSpan afterTime;
                        TimeSpan.TryParse(ar["TenkoTime"]?.ToString() ?? "", out afterTime);
                        return afterTime > beforeTime;
                    });

                    DataRow newRow = summaryTable.NewRow();
                    newRow["DriverName"] = driverName;

                    //出務前は、出務前の情報をそのまま反映。
                    newRow["BeforeDate"] = before["TenkoDate"]?.ToString() ?? "";
                    newRow["BeforeTime"] = beforeTimeString;
                    newRow["BeforeCarNumber"] = before["CarNumber"]?.ToString() ?? "";
                    newRow["BeforeInspector"] = before["InspectorName"]?.ToString() ?? "";

                    if (afterRow != null)
                    {
                        //退務後が記録されてる場合は、記録されている情報をそのまま反映
                        newRow["AfterDate"] = afterRow["TenkoDate"]?.ToString() ?? "";
                        newRow["AfterTime"] = afterRow["TenkoTime"]?.ToString() ?? "";
                        newRow["AfterCarNumber"] = afterRow["CarNumber"]?.ToString() ?? "";
                        newRow["AfterInspector"] = afterRow["InspectorName"]?.ToString() ?? "";
                        // Removing the row means each post-duty check pairs at most once; for
                        // example, pre-duty 08:00 and 13:00 with post-duty 12:00 and 18:00 give
                        // the pairs 08:00–12:00 and 13:00–18:00.
                        afterRows.Remove(afterRow);
                    }
                    else
                    {
                        //退務後の記録がない場合は、空白
                        newRow["AfterDate"] = "";
                        newRow["AfterTime"] = "";
                        newRow["AfterCarNumber"] = "";
                        newRow["AfterInspector"] = "";
                    }

                    summaryTable.Rows.Add(newRow);
                }

                //　どの乗務前とも対にならなかった乗務後（乗務前の記録がない場合を含む）への対応
                if (afterRows.Count > 0)
                {
                    // The rows left here are ones earlier than or equal to every pre-duty time
                    // still looking for a partner, ones that failed to parse, or ones for a driver
                    // with no pre-duty row. For example, pre-duty 08:00 with post-duty 07:00 gives
                    // two rows: 08:00 with a blank after side, then 07:00 with a blank before
                    // side.
                    foreach (var after in afterRows)
                    {
                        //行生成
                        DataRow outputRow = summaryTable.NewRow();
                        outputRow["DriverName"] = driverName;
                        //乗務前は空欄
                        outputRow["BeforeDate"] = "";
                        outputRow["BeforeTime"] = "";
                        outputRow["BeforeCarNumber"] = "";
                        outputRow["BeforeInspector"] = "";
                        //点呼後に記録されているものを入力する
                        outputRow["AfterDate"] = after["TenkoDate"]?.ToString() ?? "";
                        outputRow["AfterTime"] = after["TenkoTime"]?.ToString() ?? "";
                        outputRow["AfterCarNumber"] = after["CarNumber"]?.ToString() ?? "";
                        outputRow["AfterInspector"] = after["InspectorName"]?.ToString() ?? "";

                        summaryTable.Rows.Add(outputRow);
                    }
                }
            }
            // -------------------------
            // 結果表示
            if (summaryTable.Rows.Count == 0)
            {
                // Nothing is bound in this case, so the grid keeps the null set at the start.
                MessageBox.Show("該当するデータはありません", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TenkoSummaryDataGrid.ItemsSource = summaryTable.DefaultView;

        }
    }
}
