/*
 * Provides a form for entering or editing one roll-call record in the SQLite table
 * tenkoInputtable. On load, the form is reset to today's date and the current time, the driver,
 * inspector and car-number lists are filled from stafftable and cartable, and, if the caller set
 * SelectedRow, that row's values are copied into the controls. Each pair of choice buttons
 * highlights the chosen one and stores a fixed Japanese string in one of four status fields, which
 * save reads. Save validates every field, then runs an UPDATE keyed on the row's ID when
 * SelectedRow is set, otherwise an INSERT; delete removes that ID.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using static System.Net.Mime.MediaTypeNames;

namespace TenkoNote
{
	public partial class TenkoInputWindow : Window
	{
		/// <summary>
		/// Row being edited; null means the form creates a new record. It decides UPDATE or INSERT
		/// on save, whether the delete button is shown, and whether the window closes after saving.
		/// </summary>
		public DataRowView? SelectedRow { get; set; }

		/// <summary>
		/// Chosen values of the four button pairs; an empty string means nothing has been picked,
		/// and save stops while any of them is empty.
		/// </summary>
		private string selectedHealthStatus = "";
		private string selectedKubunStatus = "";
		private string selectedLicenseStatus = "";
		private string selectedMedicineStatus = "";
	
		public TenkoInputWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The reset runs first so that row values can overwrite its defaults, and the lists are
		/// filled before SetSelectedData sets the combo boxes' text.
		/// </summary>
		private void TenkoInputWindow_Loaded(object sender, RoutedEventArgs e)
		{
			TenkoItemReset();
			LoaddataToComboBox();
			SetSelectedData();
		}

		/// <summary>
		/// Returns the form to a blank new-record state: statuses emptied, highlights removed,
		/// alcohol set to the only value save accepts, delete hidden, date and time set to now. It
		/// also runs after a new record is saved, so the next one can be entered.
		/// </summary>
		private void TenkoItemReset()
		{
			selectedHealthStatus = "";
			selectedLicenseStatus = "";
			selectedKubunStatus = "";
			selectedMedicineStatus = "";
			TenkoTimeTextBox.Clear();
			TenkoDriverComboBox.SelectedItem = null;
			TenkoCarNumberComboBox.SelectedItem = null;
			TenkoBeforeboardingButton.ClearValue(Button.BackgroundProperty);
			TenkoAfterboardingButton.ClearValue(Button.BackgroundProperty);
			TenkoAlcoholTextBox.Text = "0.00";
			TenkoLicenseYesButton.ClearValue(Button.BackgroundProperty);
			TenkoLicenseNoButton.ClearValue(Button.BackgroundProperty);
			TenkoHealthYesButton.ClearValue(Button.BackgroundProperty);
			TenkoHealthNoButton.ClearValue(Button.BackgroundProperty);
			TenkoMedicineNoButton.ClearValue(Button.BackgroundProperty);
			TenkoMedicineYesButton.ClearValue(Button.BackgroundProperty);
			TenkoInspectorComboBox.SelectedItem = null;

			// 削除ボタンを隠す
			TenkoDeleteButton.Visibility = Visibility.Hidden;

			// The time is written as HH:mm, the same format the save check requires.
			TenkoDateDatePicker.SelectedDate = DateTime.Today;
			TenkoTimeTextBox.Text = DateTime.Now.ToString("HH:mm");
		}

		/// <summary>
		/// Fills the three combo boxes with one query each on its own connection: names flagged
		/// Driver = 1, names flagged Inspector = 1, and every car number. Items are appended to
		/// what the lists already hold.
		/// </summary>
		private void LoaddataToComboBox()
		{		
			using (var connection = new SqliteConnection("Data Source=" + Global.GetPath()))
			{
				connection.Open(); // SQLiteに接続

				using (var command = connection.CreateCommand())
				{
					command.CommandText = @"
                    SELECT Name 
                    FROM stafftable 
                    WHERE Driver = 1;";

					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							// A null or DBNull value becomes an empty string and is skipped by the
							// check below.
							string name = reader["Name"]?.ToString() ?? "";
							if (!string.IsNullOrEmpty(name))
							{
								TenkoDriverComboBox.Items.Add(name);
							}
						}
					}
				}
			}

			using (var connection = new SqliteConnection("Data Source=" + Global.GetPath()))
			{
				connection.Open(); // SQLiteに接続

				using (var command = connection.CreateCommand())
				{
					command.CommandText = @"
                    SELECT Name 
                    FROM stafftable 
                    WHERE Inspector = 1;";

					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string name = reader["Name"]?.ToString() ?? "";
							if (!string.IsNullOrEmpty(name))
							{
								TenkoInspectorComboBox.Items.Add(name);
							}
						}
					}
				}
			}

			using (var connection = new SqliteConnection("Data Source=" + Global.GetPath()))
			{
				connection.Open(); // SQLiteに接続

				using (var command = connection.CreateCommand())
				{
					command.CommandText = @"SELECT CarNumber FROM cartable;";

					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string carNumber = reader["CarNumber"]?.ToString() ?? "";
							if (!string.IsNullOrEmpty(carNumber))
							{
								TenkoCarNumberComboBox.Items.Add(carNumber);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing for a new record. For an existing one it copies each column into its
		/// control; the date is applied only if it parses, so an unparsable date keeps today's date
		/// from the reset.
		/// </summary>
		private void SetSelectedData()
		{
			if (SelectedRow == null)
			{
				return;
			}
			
			// 日付
			if (DateTime.TryParse(SelectedRow["TenkoDate"]?.ToString(), out DateTime date))
			{
				TenkoDateDatePicker.SelectedDate = date;
			}

			// 時間
			TenkoTimeTextBox.Text = SelectedRow["TenkoTime"]?.ToString() ?? "";


			// Text is set rather than SelectedItem; save checks SelectedItem, so a stored name
			// needs to match an entry loaded by LoaddataToComboBox before the record can be saved
			// again.
			TenkoDriverComboBox.Text = SelectedRow["DriverName"]?.ToString() ?? "";
			TenkoCarNumberComboBox.Text = SelectedRow["CarNumber"]?.ToString() ?? "";
			TenkoInspectorComboBox.Text = SelectedRow["InspectorName"]?.ToString() ?? "";

			// アルコール（Decimal → 小数点2桁固定）
			if (decimal.TryParse(SelectedRow["AlcoholValue"]?.ToString(), out decimal alcohol))
			{
				TenkoAlcoholTextBox.Text = alcohol.ToString("0.00");
			}
			else
			{
				TenkoAlcoholTextBox.Text = "0.00";
			}
				
			// Each of the four checks compares against one exact string; any other value,
			// including an empty one, selects the opposite button, e.g. a blank Kubun loads as
			// 乗務後.
			if (SelectedRow["Kubun"].ToString() == "乗務前")
			{
				TenkoBeforeboardingButton.Background = Brushes.LightBlue;
				TenkoAfterboardingButton.ClearValue(Button.BackgroundProperty);
				selectedKubunStatus = "乗務前";
			}
			else
			{
				TenkoAfterboardingButton.Background = Brushes.LightBlue;
				TenkoBeforeboardingButton.ClearValue(Button.BackgroundProperty);
				selectedKubunStatus = "乗務後";
			}

			// 免許
			if (SelectedRow["LicenseCheck"].ToString() == "確認済")
			{
				TenkoLicenseYesButton.Background = Brushes.LightBlue;
				TenkoLicenseNoButton.ClearValue(Button.BackgroundProperty);
				selectedLicenseStatus = "確認済";
			}
			else
			{
				TenkoLicenseNoButton.Background = Brushes.LightBlue;
				TenkoLicenseYesButton.ClearValue(Button.BackgroundProperty);
				selectedLicenseStatus = "未確認";
			}

			// 健康
			if (SelectedRow["HealthStatus"].ToString() == "良好")
			{
				TenkoHealthYesButton.Background = Brushes.LightBlue;
				TenkoHealthNoButton.ClearValue(Button.BackgroundProperty);
				selectedHealthStatus = "良好";
			}
			else
			{
				TenkoHealthNoButton.Background = Brushes.LightBlue;
				TenkoHealthYesButton.ClearValue(Button.BackgroundProperty);
				selectedHealthStatus = "不良";
			}

			// 医薬品
			if (SelectedRow["MedicineStatus"].ToString() == "服用なし")
			{
				TenkoMedicineNoButton.Background = Brushes.LightBlue;
				TenkoMedicineYesButton.ClearValue(Button.BackgroundProperty);
				selectedMedicineStatus = "服用なし";
			}
			else
			{
				TenkoMedicineYesButton.Background = Brushes.LightBlue;
				TenkoMedicineNoButton.ClearValue(Button.BackgroundProperty);
				selectedMedicineStatus = "服用あり";
			}

			// 削除ボタンを表示
			TenkoDeleteButton.Visibility = Visibility.Visible;

		}

		/// <summary>
		/// Checks the fields in a fixed order and stops at the first failure with a message, then
		/// writes the record.
		/// </summary>
		private void TenkoInputSaveButton_Click(object sender, RoutedEventArgs e)
		{
			// 日付チェック
			if (TenkoDateDatePicker.SelectedDate == null)
			{
				MessageBox.Show("日付を選択してください。");
				TenkoDateDatePicker.Focus();
				return;
			}


			// 時間チェック（例: 08:15）
			if (!Regex.IsMatch(TenkoTimeTextBox.Text, @"^(?:[01]\d|2[0-3]):[0-5]\d$"))
			{
				MessageBox.Show("時間は HH:mm 形式（例: 08:15）で入力してください。");
				TenkoTimeTextBox.Focus();
				return;
			}

			if (TenkoDriverComboBox.SelectedItem == null)
			{
				MessageBox.Show("運転者を選択してください。");
				return;
			}

			if (TenkoCarNumberComboBox.SelectedItem == null)
			{
				MessageBox.Show("車両ナンバーを選択してください。");
				return;
			}

			if (string.IsNullOrEmpty(selectedKubunStatus))
			{
				MessageBox.Show("「乗務前」または「乗務後」を選択してください。");
				return;
			}

			// アルコール数値チェック
			if (!Regex.IsMatch(TenkoAlcoholTextBox.Text, @"^0\.00$"))
			{
				MessageBox.Show("アルコール数値は「0.00」で入力してください。");
				TenkoAlcoholTextBox.Focus();
				return;
			}

			if (string.IsNullOrEmpty(selectedLicenseStatus))
			{
				MessageBox.Show("免許の確認をしてください");
				return;
			}

			if (string.IsNullOrEmpty(selectedHealthStatus))
			{
				MessageBox.Show("健康状態の確認をしてください");
				return;
			}

			if (string.IsNullOrEmpty(selectedMedicineStatus))
			{
				MessageBox.Show("医薬品の確認をしてください");
				return;
			}

			if (TenkoInspectorComboBox.SelectedItem == null)
			{
				MessageBox.Show("点呼者を選択してください");
				return;
			}

		
			using (var connection = new SqliteConnection("Data Source=" + Global.GetPath()))
			{
				connection.Open(); // SQLiteに接続

				using (var command = connection.CreateCommand())
				{
					// 情報の更新
					if (SelectedRow != null)
					{
						command.CommandText = @"
                        UPDATE tenkoInputtable SET
                        TenkoDate = @TenkoDate,
                        TenkoTime = @TenkoTime,
                        DriverName = @DriverName,
                        CarNumber = @CarNumber,
                        Kubun = @Kubun,
                        AlcoholValue = @AlcoholValue,
                        LicenseCheck = @LicenseCheck,
                        HealthStatus = @HealthStatus,
                        MedicineStatus = @MedicineStatus,
                        InspectorName = @InspectorName
                        WHERE ID = @ID;";
						// 更新対象のID
						command.Parameters.AddWithValue("@ID", SelectedRow["ID"]);
					}
					// 新規登録
					else
					{
						// Insert文
						command.CommandText = @"
                        INSERT INTO tenkoInputtable (
                        TenkoDate, TenkoTime, DriverName, CarNumber, Kubun,
                        AlcoholValue, LicenseCheck, HealthStatus, MedicineStatus,
                        InspectorName
                         ) VALUES (
                        @TenkoDate, @TenkoTime, @DriverName, @CarNumber, @Kubun,
                        @AlcoholValue, @LicenseCheck, @HealthStatus, @MedicineStatus,
                        @InspectorName
                        );";
					}

					// パラメータをセット
					command.Parameters.AddWithValue("@TenkoDate", TenkoDateDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
					// Values are stored as displayed text: the date as yyyy-MM-dd, the time as
					// typed, the alcohol value as the string "0.00", and names and car number from
					// the combo boxes' Text.
					command.Parameters.AddWithValue("@TenkoTime", TenkoTimeTextBox.Text);
					command.Parameters.AddWithValue("@DriverName", TenkoDriverComboBox.Text);
					command.Parameters.AddWithValue("@CarNumber", TenkoCarNumberComboBox.Text);
					command.Parameters.AddWithValue("@Kubun", selectedKubunStatus);
					command.Parameters.AddWithValue("@AlcoholValue", TenkoAlcoholTextBox.Text);
					command.Parameters.AddWithValue("@LicenseCheck", selectedLicenseStatus);
					command.Parameters.AddWithValue("@HealthStatus", selectedHealthStatus);
					command.Parameters.AddWithValue("@MedicineStatus", selectedMedicineStatus);
					command.Parameters.AddWithValue("@InspectorName", TenkoInspectorComboBox.Text);

					// 実行
					command.ExecuteNonQuery();
				}
			}

			// A new record resets the form for the next entry; an edited record clears SelectedRow
			// and closes the window.
			MessageBox.Show("登録しました");
			if(SelectedRow == null)
			{
				TenkoItemReset();
			}
			else
			{
				SelectedRow = null;
				Close();
			}	
		}

		/// <summary>
		/// Nothing is written; SelectedRow is cleared before the window closes.
		/// </summary>
		private void TenkoInputSaveCancelButton_Click(object sender, RoutedEventArgs e)
		{
			SelectedRow = null;
			Close();
		}

		/// <summary>
		/// Every button-pair handler follows one pattern: highlight the clicked button light blue,
		/// return the partner's background to its default, and store the value save writes for that
		/// column.
		/// </summary>
		private void TenkoBeforeboardingButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoBeforeboardingButton.Background = Brushes.LightBlue;
			TenkoAfterboardingButton.ClearValue(Button.BackgroundProperty);
			selectedKubunStatus = "乗務前";
		}

		private void TenkoAfterboardingButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoAfterboardingButton.Background = Brushes.LightBlue;
			TenkoBeforeboardingButton.ClearValue(Button.BackgroundProperty);
			selectedKubunStatus = "乗務後";
		}

		private void TenkoLicenseYesButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoLicenseYesButton.Background = Brushes.LightBlue;
			TenkoLicenseNoButton.ClearValue(Button.BackgroundProperty);
			selectedLicenseStatus = "確認済";
		}

		private void TenkoLicenseNoButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoLicenseNoButton.Background = Brushes.LightBlue;
			TenkoLicenseYesButton.ClearValue(Button.BackgroundProperty);
			selectedLicenseStatus = "未確認";
		}

		private void TenkoHealthYesButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoHealthYesButton.Background = Brushes.LightBlue;
			TenkoHealthNoButton.ClearValue(Button.BackgroundProperty);
			selectedHealthStatus = "良好";
		}

		private void TenkoHealthNoButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoHealthNoButton.Background = Brushes.LightBlue;
			TenkoHealthYesButton.ClearValue(Button.BackgroundProperty);
			selectedHealthStatus = "不良";
		}

		private void TenkoMedicineNoButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoMedicineNoButton.Background = Brushes.LightBlue;
			TenkoMedicineYesButton.ClearValue(Button.BackgroundProperty);
			selectedMedicineStatus = "服用なし";
		}

		private void TenkoMedicineYesButton_Click(object sender, RoutedEventArgs e)
		{
			TenkoMedicineYesButton.Background = Brushes.LightBlue;
			TenkoMedicineNoButton.ClearValue(Button.BackgroundProperty);
			selectedMedicineStatus = "服用あり";
		}

		/// <summary>
		/// Asks for confirmation; on Yes it deletes the row with the edited record's ID, clears
		/// SelectedRow and closes, and on No nothing changes. The button is made visible only by
		/// SetSelectedData.
		/// </summary>
		private void TenkoDeleteButton_Click(object sender, RoutedEventArgs e)
		{
			var result = MessageBox.Show("選択したデータを削除しますか？", "確認", MessageBoxButton.YesNo);
			if (result == MessageBoxResult.Yes)
			{
				using (var connection = new SqliteConnection("Data Source=" + Global.GetPath()))
				{
					connection.Open();
					using (var command = connection.CreateCommand())
					{
						command.CommandText = @"DELETE FROM tenkoInputtable WHERE ID = @ID;";
						command.Parameters.AddWithValue("@ID", SelectedRow["ID"]);
						command.ExecuteNonQuery();
					}
				}
				MessageBox.Show("削除しました。");
				SelectedRow = null;
				Close();
			}
		}
	}
}
