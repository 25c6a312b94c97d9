/*
 * Maintains staff records in the SQLite table stafftable, each with a Name, an expiry date and
 * Driver and Inspector flags, using Name as the only key. The window moves between three modes:
 * idle (ResetState), viewing a selected name with Edit and Delete shown, and editing either a new
 * or an existing record. staffeditingname decides the mode of Save: null means insert, and a name
 * means update the row with that name. Each database action opens its own connection, and each
 * successful save or delete reloads the list and returns to idle.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace TenkoNote
{
    public partial class StaffWindow : Window
    {
        /// <summary>
        /// Built once, when the class is first used, from Global.GetPath(); every method opens a
        /// fresh connection with it rather than keeping one open.
        /// </summary>
        private static string ConnectionString = "Data Source=" + Global.GetPath();

        /// <summary>
        /// Name of the record under edit as it was when Edit was pressed; the UPDATE uses it as the
        /// WHERE key, so a renamed record still finds its old row.
        /// </summary>
        private string? staffeditingname = null;

        public StaffWindow()
        {
            InitializeComponent();
        }

        private void StaffWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadStaffNamesList();
            ResetState();
        }

        /// <summary>
        /// Clearing Items also drops the selection, which raises SelectionChanged with no item;
        /// that handler returns early on null. Rows appear in whatever order SQLite returns them.
        /// </summary>
        private void LoadStaffNamesList()
        {
            StaffNameListListBox.Items.Clear();

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Name FROM stafftable";

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    StaffNameListListBox.Items.Add(name);
                }
            }
        }

        /// <summary>
        /// Idle state: all inputs are emptied and disabled, only the New button is visible, and any
        /// pending edit is forgotten so that nothing is marked for update.
        /// </summary>
        private void ResetState()
        {
            staffeditingname = null;
            StaffNameTextBox.Clear();
            ExpiryDateTextBox.Clear();

            DriverCheckBox.IsChecked = false;
            InspectorCheckBox.IsChecked = false;

            DriverCheckBox.IsEnabled = false;
            InspectorCheckBox.IsEnabled = false;

            StaffNameTextBox.IsEnabled = false;
            ExpiryDateTextBox.IsEnabled = false;

            StaffSaveButton.Visibility = Visibility.Collapsed;
            StaffSaveCancelButton.Visibility = Visibility.Collapsed;
            StaffEditButton.Visibility = Visibility.Collapsed;
            StaffDeleteButton.Visibility = Visibility.Collapsed;
            StaffNewRecordButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears staffeditingname so that the following Save takes the INSERT branch.
        /// </summary>
        private void StaffNewRecordButton_Click(object sender, RoutedEventArgs e)
        {
            staffeditingname = null;
            StaffNameTextBox.Clear();
            ExpiryDateTextBox.Clear();

            StaffNameTextBox.IsEnabled = true;
            ExpiryDateTextBox.IsEnabled = true;

            DriverCheckBox.IsChecked = false;
            InspectorCheckBox.IsChecked = false;

            DriverCheckBox.IsEnabled = true;
            InspectorCheckBox.IsEnabled = true;

            StaffEditButton.Visibility = Visibility.Collapsed;
            StaffNewRecordButton.Visibility = Visibility.Collapsed;
            StaffDeleteButton.Visibility = Visibility.Collapsed;
            StaffSaveButton.Visibility = Visibility.Visible;
            StaffSaveCancelButton.Visibility = Visibility.Visible;
        }

        private void StaffSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only empty or whitespace-only names are rejected; surrounding spaces are kept and
            // saved as typed.
            if (string.IsNullOrWhiteSpace(StaffNameTextBox.Text))
            {
                MessageBox.Show("名前を入力してください。");
                return;
            }

            if (string.IsNullOrWhiteSpace(ExpiryDateTextBox.Text))
            {
                MessageBox.Show("有効期限を入力してください。");
                ExpiryDateTextBox.Focus();
                return;
            }

            DateTime expiryDate;
            string expiryDateText = ExpiryDateTextBox.Text.Trim();

            // Exact parse under the invariant culture, so the separator must be a literal slash:
            // "2026/01/01" passes while "2026-01-01" fails. The parse only validates; the trimmed
            // text, not expiryDate, is what gets stored.
            bool isValidDate = DateTime.TryParseExact(
                expiryDateText,
                "yyyy/MM/dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out expiryDate);

            if (!isValidDate)
            {
                MessageBox.Show("有効期限は「YYYY/MM/DD」（例: 2026/01/01）の形式で入力してください。");
                ExpiryDateTextBox.Focus();
                return;
            }

            // A record must carry at least one role; IsChecked is a nullable bool, so comparing it
            // with true also treats an indeterminate box as unchecked.
            if (DriverCheckBox.IsChecked != true && InspectorCheckBox.IsChecked != true)
            {
                MessageBox.Show("運転者または点呼者のいずれかにチェックを入れてください。");
                return;
            }

            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();

            int isDriver = (DriverCheckBox.IsChecked == true) ? 1 : 0;
            int isInspector = (InspectorCheckBox.IsChecked == true) ? 1 : 0;

            // A remembered name means the user came through Edit, so the record is updated;
            // otherwise a new one is inserted.
            if (!string.IsNullOrEmpty(staffeditingname))
            {
                // Every row whose Name equals the old name is updated, because Name is the only
                // key used here.
                cmd.CommandText = @"
                    UPDATE stafftable 
                    SET Name = @NewName,
                    ExpiryDate = @ExpiryDate,
                    Driver = @IsDriver,          
                    Inspector = @IsInspector     
                    WHERE Name = @OldName";

                cmd.Parameters.AddWithValue("@NewName", StaffNameTextBox.Text);
                cmd.Parameters.AddWithValue("@ExpiryDate", expiryDateText);
                cmd.Parameters.AddWithValue("@IsDriver", isDriver);
                cmd.Parameters.AddWithValue("@IsInspector", isInspector);
                cmd.Parameters.AddWithValue("@OldName", staffeditingname);
            }
            else
            {
                cmd.CommandText = @"
                    INSERT INTO stafftable (Name, ExpiryDate, Driver, Inspector) 
                    VALUES (@NewName, @ExpiryDate, @Driver, @Inspector)";

                cmd.Parameters.AddWithValue("@NewName", StaffNameTextBox.Text);
                cmd.Parameters.AddWithValue("@ExpiryDate", expiryDateText);
                cmd.Parameters.AddWithValue("@Driver", isDriver);
                cmd.Parameters.AddWithValue("@Inspector", isInspector);
            }

            cmd.ExecuteNonQuery();

            // Must run before ResetState, which nulls staffeditingname and would make every save
            // report as a new registration.
            MessageBox.Show(string.IsNullOrEmpty(staffeditingname) ? "登録しました。" : "更新しました。");

            LoadStaffNamesList();
            ResetState();
        }

        private void StaffNameListListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also fires when the list is cleared or unselected; those cases have no item and
            // return here.
            if (StaffNameListListBox.SelectedItem == null)
            {
                return;
            }

            // 編集・新規の途中で別の氏名を選んだ場合は、その編集を取り消して表示のみに戻す
            ResetState();
            DriverCheckBox.IsEnabled = false;
            InspectorCheckBox.IsEnabled = false;

            StaffEditButton.Visibility = Visibility.Visible;
            StaffDeleteButton.Visibility = Visibility.Visible;

            // The list holds the plain strings added by LoadStaffNamesList, so ToString gives the
            // name back unchanged.
            string selectedName = StaffNameListListBox.SelectedItem?.ToString() ?? "";

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT Name, ExpiryDate, Driver, Inspector 
                        FROM stafftable 
                        WHERE Name = @Name;";

                    cmd.Parameters.AddWithValue("@Name", selectedName);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is shown; if the name is no longer in the
                        // table, the boxes stay empty from ResetState.
                        if (reader.Read())
                        {
                            StaffNameTextBox.Text = reader["Name"].ToString();
                            ExpiryDateTextBox.Text = reader["ExpiryDate"].ToString();

                            // NULL flags are read as 0, and only a stored 1 ticks a box; any other
                            // number leaves it unchecked.
                            int driverFlag = reader["Driver"] != DBNull.Value ? Convert.ToInt32(reader["Driver"]) : 0;
                            int inspectorFlag = reader["Inspector"] != DBNull.Value ? Convert.ToInt32(reader["Inspector"]) : 0;

                            DriverCheckBox.IsChecked = (driverFlag == 1);
                            InspectorCheckBox.IsChecked = (inspectorFlag == 1);
                        }
                    }
                }
            }

            StaffEditButton.Visibility = Visibility.Visible;
            StaffDeleteButton.Visibility = Visibility.Visible;
            DriverCheckBox.IsEnabled = false;
            InspectorCheckBox.IsEnabled = false;
        }

        private void StaffDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (StaffNameListListBox.SelectedItem == null)
            {
                MessageBox.Show("削除する氏名を選択してください。");
                return;
            }

            string selectedName = StaffNameListListBox.SelectedItem?.ToString() ?? "";

            var result = MessageBox.Show(
                $"「{selectedName}」を削除しますか？",
                "確認",
                MessageBoxButton.YesNo
            );

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // Removes every row with this name, not just one.
                    cmd.CommandText = "DELETE FROM stafftable WHERE Name = @Name";
                    cmd.Parameters.AddWithValue("@Name", selectedName);
                    cmd.ExecuteNonQuery();
                }
            }

            MessageBox.Show("削除しました。");

            StaffNameTextBox.Clear();
            ExpiryDateTextBox.Clear();

            LoadStaffNamesList();
            ResetState();
        }

        /// <summary>
        /// Works on the values already loaded by SelectionChanged; it only unlocks the inputs and
        /// records the original name.
        /// </summary>
        private void StaffEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (StaffNameListListBox.SelectedItem == null)
            {
                MessageBox.Show("編集する氏名を選択してください。");
                return;
            }

            // Taken from the list, not the text box, so it stays the old key even after the user
            // changes the name.
            staffeditingname = StaffNameListListBox.SelectedItem.ToString();

            StaffNameTextBox.IsEnabled = true;
            ExpiryDateTextBox.IsEnabled = true;

            DriverCheckBox.IsEnabled = true;
            InspectorCheckBox.IsEnabled = true;

            StaffSaveButton.Visibility = Visibility.Visible;
            StaffSaveCancelButton.Visibility = Visibility.Visible;

            StaffEditButton.Visibility = Visibility.Collapsed;
            StaffNewRecordButton.Visibility = Visibility.Collapsed;
            StaffDeleteButton.Visibility = Visibility.Collapsed;
        }

        private void StaffSaveCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Unselecting raises SelectionChanged with no item, which returns early, so ResetState
            // alone sets the final idle layout.
            StaffNameListListBox.UnselectAll();
            ResetState();
        }
    }
}
