/*
 * Runs the main menu. On load it creates the three tables if they are absent, awaits
 * LicenseManager.CheckLicenseAsync, and then reads CurrentUserPlan. For any plan other than free
 * it loads the backup setting and lists staff whose expiry dates fall within the next 30 days; for
 * the free plan it disables the restricted buttons and the backup menu. Other buttons open modal
 * child windows owned by this one. The backupPath field ties the settings file, the backup menu
 * and the closing handler together: when it is non-blank at close, the database file is copied
 * into that folder.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TenkoNote
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays empty until RefreshBackup or the backup menu fills it. On the free plan
        /// RefreshBackup does not run at load, so the closing handler skips the copy.
        /// </summary>
        private string backupPath = "";
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)

        {
            string dbPath = Global.GetPath();
            // The tables are created before the await, so they exist when this handler later
            // queries stafftable. CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so
            // column changes here do not reach databases that were already created.
            using (var conn = new SqliteConnection("Data Source=" + dbPath))
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS stafftable (
                    StaffId INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT,
                    ExpiryDate TEXT,
                    Driver INTEGER DEFAULT 0,    
                    Inspector INTEGER DEFAULT 0  
                    );";
                    command.ExecuteNonQuery();
                }

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS cartable (
                    CarId INTEGER PRIMARY KEY AUTOINCREMENT,
                    CarNumber TEXT,
                    CarName TEXT
                    );";
                    command.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS tenkoInputtable (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TenkoDate TEXT,          -- 点呼日 (YYYY-MM-DD)
                    TenkoTime TEXT,          -- 点呼時間 (HH:mm)
                    DriverName TEXT,         -- 運転者
                    CarNumber TEXT,          -- 車両ナンバー
                    Kubun TEXT,              -- 区分 (乗務前 / 乗務後)
                    AlcoholValue REAL,       -- アルコール数値 (例: 0.00)
                    LicenseCheck TEXT,       -- 免許確認 (文字列: OK/NG など)
                    HealthStatus TEXT,       -- 健康状態 (文字列: 良好/不調 など)
                    MedicineStatus TEXT,     -- 医薬品 (文字列: なし/あり など)
                    InspectorName TEXT       -- 点呼者
                    );";
                    cmd.ExecuteNonQuery();
                }

            }

            // The plan value read next depends on this check having finished.
            await LicenseManager.CheckLicenseAsync();

            // リストボックスをクリアしてデフォルトメッセージを表示
            ExpiryWarningListBox.Items.Clear();
            // The test is inequality with free, so any other value, including one not recognised,
            // gets the full feature set.
            if (LicenseManager.CurrentUserPlan != "free")
            {
                // pro / freepro: ボタンとメニューはXAMLのまま有効、有効期限が30日以内の乗務員を表示
                RefreshBackup();
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // ExpiryDate is TEXT, so <= compares strings. Rows compare correctly only
                        // when they are stored in the same zero-padded yyyy/MM/dd form as the
                        // limit. Dates already past also match, so expired staff are listed too,
                        // earliest first.
                        cmd.CommandText = "SELECT Name, ExpiryDate FROM stafftable WHERE ExpiryDate <= @Limit ORDER BY ExpiryDate";
                        cmd.Parameters.AddWithValue("@Limit", DateTime.Today.AddDays(30).ToString("yyyy/MM/dd"));
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ExpiryWarningListBox.Items.Add($"{reader["Name"]} 有効期限 {reader["ExpiryDate"]}");
                            }
                        }
                    }
                }
                // Returning here skips the free-plan restrictions below.
                return;
            }

            if (LicenseManager.ShowTrialExpiredMessage)
            {
                MessageBox.Show("体験期間が終了しました。機能が制限されています。", "お知らせ", MessageBoxButton.OK, MessageBoxImage.Information);
                // The flag is reset after the message is shown, so the notice appears once rather
                // than on every later load.
                LicenseManager.ShowTrialExpiredMessage = false;
            }
            // The free plan opens in this limited state.
            ExpiryWarningListBox.Items.Add("機能が制限されています");

            // ボタンを無効化
            MainTenkoSituationBotton.IsEnabled = false;
            MainTenkoboBotton.IsEnabled = false;

            // バックアップ機能を無効化
            BackupMenu.IsEnabled = false;
            BackupMenu.Foreground = System.Windows.Media.Brushes.Gray;

            // バックアップ先表示クリア
            MainInfoText.Text = "バックアップ先未設定";
            // Gray here marks the backup as disabled, unlike the red that RefreshBackup uses for a
            // backup that is enabled but not yet set.
            MainInfoText.Foreground = System.Windows.Media.Brushes.Gray;
        }


        /// <summary>
        /// Reads BackupPath from settings.json next to the database, creating the folder and a file
        /// with an empty path if either is missing. JSON that fails to deserialize into a string
        /// dictionary, including a non-string BackupPath value, falls back to an empty path rather
        /// than throwing.
        /// </summary>
        private void RefreshBackup()
        {
            string tenkoNoteFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TenkoNote"
            );
            if (!Directory.Exists(tenkoNoteFolder))
            {
                Directory.CreateDirectory(tenkoNoteFolder);
            }

            string settingsFile = Path.Combine(tenkoNoteFolder, "settings.json");
            if (!File.Exists(settingsFile))
            {
                File.WriteAllText(settingsFile, "{ \"BackupPath\": \"\" }");
            }

            string json = File.ReadAllText(settingsFile);
            Dictionary<string, string> settings;
            try
            {
                settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
            catch
            {
                settings = new Dictionary<string, string> { { "BackupPath", "" } };
            }

            // A JSON null, a missing key or a file that parses to null all give an unset path,
            // which every blank check here and in the other handlers treats as not configured.
            backupPath = settings != null && settings.ContainsKey("BackupPath") ? settings["BackupPath"] : "";

            if (string.IsNullOrWhiteSpace(backupPath))
            {
                MainInfoText.Text = "バックアップ先未設定";
                MainInfoText.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                // A non-blank path clears the text, which removes any earlier red notice.
                MainInfoText.Text = "";
            }
        }
        //以下ボタン処理
        private void MainStaffButton_Click(object sender, RoutedEventArgs e)
        
        {
            var staffWindow = new StaffWindow();
            // Setting Owner before ShowDialog keeps the child above this window, and ShowDialog
            // blocks until the child closes. The other menu buttons follow the same pattern.
            staffWindow.Owner = this; 
            staffWindow.ShowDialog();
        }

        private void MainCarButton_Click(object sender, RoutedEventArgs e)

        {
            var carWindow = new CarWindow();
            carWindow.Owner = this;
            carWindow.ShowDialog();
        }
        private void MainTenkoinputButton_Click(object sender, RoutedEventArgs e)

        {
            var tenkoInputWindow = new TenkoInputWindow();
            tenkoInputWindow.Owner = this;
            tenkoInputWindow.ShowDialog();
        }

        private void MainTenkoResultBotton_Click(object sender, RoutedEventArgs e)

        {
            var tenkoHistoryWindow = new TenkoHistoryWindow();
            tenkoHistoryWindow.Owner = this;
            tenkoHistoryWindow.ShowDialog();
        }


        private void MainTenkoSituationBotton_Click(object sender, RoutedEventArgs e)

        {
            var tenkoSituationWindow = new TenkoSituationWindow();
            tenkoSituationWindow.Owner = this;
            tenkoSituationWindow.ShowDialog();
        }

        private void MainTenkoboBotton_Click(object sender, RoutedEventArgs e)

        {
            var tenkoboWindow = new TenkoboWindow();
            tenkoboWindow.Owner = this;
            tenkoboWindow.ShowDialog();
        }

        

        private void MainExitButton_Click(object sender, RoutedEventArgs e)

        {
            Close();
        }

        //以下バックアップ処理
        private void BackupMenu_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string currentPath = string.IsNullOrWhiteSpace(backupPath) ? "未設定" : backupPath;
            // This is captured before any dialog runs, so it still reflects the state at the start
            // even if the user cancels the picker.
            bool isFirstTime = string.IsNullOrWhiteSpace(backupPath);

            // 設定確認メッセージ
            var result = MessageBox.Show(
                $"現在のバックアップ先：\n{currentPath}\n\n変更しますか？",
                "バックアップ設定",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information
            );

            if (result == MessageBoxResult.No)
                return;

            // フォルダ選択ダイアログ
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "フォルダを選択してください"
            };

            if (dialog.ShowDialog() == true)
            {
                // GetDirectoryName drops the last segment, so D:\Backup\placeholder gives
                // D:\Backup. The ?? covers a null result, such as for a root path.
                string selectedFolder = Path.GetDirectoryName(dialog.FileName) ?? "";

                backupPath = selectedFolder;

                // 設定保存
                string tenkoNoteFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TenkoNote"
                );
                string settingsFile = Path.Combine(tenkoNoteFolder, "settings.json");
                // The JSON is written by hand, doubling each backslash so that RefreshBackup can
                // read the path back. D:\Backup is stored as D:\\Backup.
                File.WriteAllText(settingsFile, $"{{ \"BackupPath\": \"{selectedFolder.Replace("\\", "\\\\")}\" }}");

                MessageBox.Show(
                    $"バックアップ先を更新しました：\n{selectedFolder}",
                    "完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }

            // 初回登録だった場合のみ画面更新
            if (isFirstTime)
            {
                // RefreshBackup rereads the file, which replaces the red unset notice once a
                // folder has been saved.
                this.RefreshBackup(); 
            }
        }
        // 終了時にデータベースをバックアップ先へコピー
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(backupPath))
                return;

            try
            {
                File.Copy(Global.GetPath(), Path.Combine(backupPath, "tenko.db"), true);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"バックアップに失敗しました：\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        //以下ヘルプ
        private void HelpMenu_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The same menu click opens or closes the popup.
            HelpPopup.IsOpen = !HelpPopup.IsOpen;
        }

        private void HowTouse_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HelpPopup.IsOpen = false;
            // UseShellExecute lets the system's default handler open the address.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://manual.example/tenkonote-howtouse/",
                UseShellExecute = true
            });
        }

        private void VerInfo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HelpPopup.IsOpen = false;
            // A manual start location with offsets from this window's Left and Top places the
            // version window relative to the main window rather than at the default position.
            var verInfoWindow = new TenkoVerInfoWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = this.Left + 120,
                Top = this.Top + 20   // メニュー行からちょっと下に
            };
            verInfoWindow.ShowDialog();
        }
    }
}
