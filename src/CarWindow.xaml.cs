/*
 * Keeps the cartable list of car numbers and car names in one dialog that switches between a
 * read-only view, a new-record form and an edit form. Each handler opens its own short-lived
 * SQLite connection to the database file that Global.GetPath names, and each successful save or
 * delete reloads the list box from the table. The field careditingname sets the mode: when it is
 * null or empty the next save inserts a row, and when it holds a value the save updates the rows
 * whose CarNumber equals it. ResetState returns the window to the idle state, in which both text
 * boxes are locked and only the new-record button shows.
 */
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace TenkoNote
{
    public partial class CarWindow : Window
    {
        /// <summary>
        /// Holds the car number that was selected when editing began. It is the key in the UPDATE's
        /// WHERE clause, so it stays fixed even if the user changes the number text box.
        /// </summary>
        private string careditingname = null;

        /// <summary>
        /// This initializer runs once, before the type is first used, so Global.GetPath creates the
        /// data folder before any connection opens here.
        /// </summary>
        private static string ConnectionString = "Data Source=" + Global.GetPath();



        public CarWindow()
        {
            InitializeComponent();
        }

        private void CarWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading first and then resetting leaves the window idle with no car being edited.
            LoadCarNumberList();
            ResetState();
        }
        /// <summary>
        /// Lists every car number in the order SQLite returns the rows. Duplicate numbers appear as
        /// separate entries because nothing in the schema enforces uniqueness.
        /// </summary>
        private void LoadCarNumberList()
        {
            // Clearing first stops a reload after a save or delete from adding a second copy of
            // every entry.
            CarNumberListListBox.Items.Clear();

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT CarNumber FROM cartable";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            string name = reader.GetString(0);
                            CarNumberListListBox.Items.Add(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the edit key so that a later save inserts, then empties and locks both fields and
        /// leaves only the new-record button visible. It does not touch the list selection, so
        /// callers that need the selection cleared must clear it themselves, as the cancel handler
        /// does.
        /// </summary>
        private void ResetState()

        {

            careditingname = null;
            CarNumberTextBox.Clear();
            CarNameTextBox.Clear();
            CarNumberTextBox.IsEnabled = false;
            CarNameTextBox.IsEnabled = false;
            CarSaveButton.Visibility = Visibility.Hidden;
            CarSaveCancelButton.Visibility = Visibility.Hidden;
            CarEditButton.Visibility = Visibility.Hidden;
            CarDeleteButton.Visibility = Visibility.Hidden;
            CarNewRecordButton.Visibility = Visibility.Visible;
        }





        private void CarNewRecordButton_Click(object sender, RoutedEventArgs e)

        {

            // Clearing careditingname makes the following save insert rather than update, whatever
            // state the window was in before.
            careditingname = null;


            CarNumberTextBox.Clear();
            CarNameTextBox.Clear();
            CarNumberTextBox.IsEnabled = true;
            CarNameTextBox.IsEnabled = true;
            CarEditButton.Visibility = Visibility.Hidden;
            CarNewRecordButton.Visibility = Visibility.Hidden;
            CarDeleteButton.Visibility = Visibility.Hidden;
            CarSaveButton.Visibility = Visibility.Visible;
            CarSaveCancelButton.Visibility = Visibility.Visible;
        }

        private void CarSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CarNumberTextBox.Text))
            {
                MessageBox.Show("車両ナンバーを入力してください。");
                return;
            }
            // 半角数字チェック
            if (Regex.IsMatch(CarNumberTextBox.Text, @"[０-９]"))
            {
                MessageBox.Show("車両ナンバーの数字は半角で入力してください。");
                return;
            }

            if (string.IsNullOrWhiteSpace(CarNameTextBox.Text))
            {
                MessageBox.Show("車名を入力してください。");
                CarNameTextBox.Focus();
                return;
            }

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // The WHERE clause matches on the old number so that the row is still found
                    // when the number itself is changed. Every row that shares that old number
                    // receives the new values.
                    if (!string.IsNullOrEmpty(careditingname))
                    {
                        // 更新モード
                        cmd.CommandText = @"
                            UPDATE cartable 
                            SET CarNumber = @CarNumber,
                            CarName = @CarName
                            WHERE CarNumber = @OldName";

                        cmd.Parameters.AddWithValue("@CarNumber", CarNumberTextBox.Text);
                        cmd.Parameters.AddWithValue("@CarName", CarNameTextBox.Text);
                        cmd.Parameters.AddWithValue("@OldName", careditingname);
                    }
                    else
                    {
                        // 新規登録モード
                        cmd.CommandText = @"
                            INSERT INTO cartable (CarNumber, CarName) 
                            VALUES (@CarNumber, @CarName)";

                        cmd.Parameters.AddWithValue("@CarNumber", CarNumberTextBox.Text);
                        cmd.Parameters.AddWithValue("@CarName", CarNameTextBox.Text);
                    }

                    cmd.ExecuteNonQuery();
                }
            }

            // careditingname is still set at this point, which lets the message choose between the
            // insert and update wording. ResetState clears it only on the next line.
            MessageBox.Show(string.IsNullOrEmpty(careditingname) ? "登録しました。" : "更新しました。");
            LoadCarNumberList();
            ResetState();
        }

        private void CarNumberListListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event also fires when the selection becomes empty, for example when the list is
            // cleared or unselected, and that case must not query or change the form.
            if (CarNumberListListBox.SelectedItem == null)
                return;
            CarNumberTextBox.IsEnabled = false;
            CarNameTextBox.IsEnabled = false;
            CarSaveButton.Visibility = Visibility.Hidden;
            CarSaveCancelButton.Visibility = Visibility.Hidden;
            string carnumber = CarNumberListListBox.SelectedItem?.ToString() ?? "";

            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (SqliteCommand command = conn.CreateCommand())
                {
                    command.CommandText = @"
                        SELECT CarNumber, CarName 
                        FROM cartable 
                        WHERE CarNumber = @CarNumber;";

                    command.Parameters.AddWithValue("@CarNumber", carnumber);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first matching row fills the fields. If several rows share the
                        // number, the first one SQLite returns is shown.
                        if (reader.Read())
                        {
                            CarNumberTextBox.Text = reader["CarNumber"].ToString();
                            CarNameTextBox.Text = reader["CarName"].ToString();

                        }

                    }
                }
            }
            // Edit and delete become available only once a car is selected. The new-record button
            // keeps whatever visibility it already had.
            CarEditButton.Visibility = Visibility.Visible;
            CarDeleteButton.Visibility = Visibility.Visible;
        }

        private void CarDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (CarNumberListListBox.SelectedItem == null)
            {
                MessageBox.Show("削除する氏名を選択してください。");
                return;
            }
            string carnumber = CarNumberListListBox.SelectedItem?.ToString() ?? "";


            var result = MessageBox.Show($"「{carnumber}」を削除しますか？", "確認", MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK) return;

            // The DELETE matches on car number, so every row with the selected number is removed,
            // not just one.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM cartable WHERE CarNumber = @CarNumber";
                    cmd.Parameters.AddWithValue("@CarNumber", carnumber);
                    cmd.ExecuteNonQuery();
                }
            }

            MessageBox.Show("削除しました。");
            CarNumberTextBox.Clear();
            CarNameTextBox.Clear();

            CarEditButton.Visibility = Visibility.Hidden;
            CarDeleteButton.Visibility = Visibility.Hidden;

            // Reloading rebuilds the list, which also drops the selection of the entry that was
            // just deleted.
            LoadCarNumberList();
        }

        private void CarEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (CarNumberListListBox.SelectedItem == null)
            {
                MessageBox.Show("編集する車両を選択してください。");
                return;
            }

            // 編集モード
            careditingname = CarNumberListListBox.SelectedItem.ToString(); // 編集対象の旧名
            // The fields already hold the selected car's values from the selection handler, so
            // enabling them is enough to start editing.
            CarNumberTextBox.IsEnabled = true;
            CarNameTextBox.IsEnabled = true;
            CarSaveButton.Visibility = Visibility.Visible;
            CarSaveCancelButton.Visibility = Visibility.Visible;
            CarEditButton.Visibility = Visibility.Hidden;
            CarNewRecordButton.Visibility = Visibility.Hidden;
            CarDeleteButton.Visibility = Visibility.Hidden;
        }




        private void CarSaveCancelButton_Click(object sender, RoutedEventArgs e)

        {
            // Unselecting first matters because ResetState leaves the selection alone. Without it,
            // clicking the same car again would raise no SelectionChanged event, and the emptied
            // fields would stay blank.
            CarNumberListListBox.UnselectAll();
            ResetState();
        }
    }
}
