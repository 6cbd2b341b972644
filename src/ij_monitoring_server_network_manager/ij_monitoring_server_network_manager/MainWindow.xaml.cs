/*
 * Drives a settings and control window for a Windows service that a separate server executable
 * installs, starts and stops when launched elevated with /install, /start or /stop. The
 * constructor loads the .env settings into the controls through EnvFile, then a one-second
 * DispatcherTimer polls the service state, showing it and enabling Apply only while the service is
 * stopped. Start validates the inputs, offers to save unsaved edits, and for postgres test-opens a
 * database connection before launching the executable; Stop launches it directly. IsServiceRunning
 * attempts installation once when the service is missing, and it runs both at startup and on each
 * tick.
 */
using System;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Npgsql;

namespace ij_monitoring_server_network_manager
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only after the settings load succeeds; StartServer stops it while it works and
        /// restarts it on each exit path after the initial running check.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Shared by LoadEnvFile and SaveEnvFile, so a save overwrites the instance the window
        /// loaded from.
        /// </summary>
        private EnvFile _envFile;
        /// <summary>
        /// Set just after InitializeComponent so engine selection changes raised while the XAML is
        /// still building the controls are ignored.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Limits the automatic install attempt to once per window, even though IsServiceRunning is
        /// called every second.
        /// </summary>
        private bool _isInstallTried;
        private string _serverFileName = "ij_monitoring_server_network.exe";
        /// <summary>
        /// Compared exactly with each installed service's ServiceName, so it has to match the name
        /// the server executable registers.
        /// </summary>
        private string _serviceName = "ij_monitoring_network_server";

        public MainWindow()
        {
            InitializeComponent();

            _isInitialized = true;

            // 設定ファイルを読み込めずに閉じた場合は、状態確認とタイマーを始めない
            if (!LoadEnvFile()) { return; }

            // This first status check may trigger the one-time service install, which can show an
            // elevation prompt before the window appears.
            if (IsServiceRunning())
            {
                ServerStatus.Content = "実行中";
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ApplyButton.IsEnabled = false;
            }
            else
            {
                ServerStatus.Content = "停止中";
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ApplyButton.IsEnabled = true;
            }

            // 1秒ごとにサーバーの状態を確認するタイマーを設定する
            _timer = new System.Windows.Threading.DispatcherTimer();
            // Ticks run on the UI thread, so each status query briefly holds up the window.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            StartServer();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            StopServer();
        }

        /// <summary>
        /// Apply is only enabled while the service is stopped (see Timer_Tick), so settings are
        /// saved only then; invalid input shows its own warning and saves nothing.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckInput()) { return; }

            if (!SaveEnvFile())
            {
                MessageBox.Show("設定の保存に失敗しました。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Index 0 is treated as SQLite, which needs none of the connection fields, so they are
        /// disabled; any other index enables them for postgres.
        /// </summary>
        private void DatabaseEngineComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored until the constructor has finished InitializeComponent, so only selection
            // changes after loading, including the one LoadEnvFile makes, toggle the fields.
            if(!_isInitialized) { return; }

            if (DatabaseEngineComboBox.SelectedIndex == 0)
            {
                HostNameLabel.IsEnabled = false;
                HostNameTextBox.IsEnabled = false;
                DatabasePortNumberLabel.IsEnabled = false;
                DatabasePortNumberTextBox.IsEnabled = false;
                DatabaseNameLabel.IsEnabled = false;
                DatabaseNameTextBox.IsEnabled = false;
                DatabaseUserNameLabel.IsEnabled = false;
                DatabaseUserNameTextBox.IsEnabled = false;
                DatabasePasswordLabel.IsEnabled = false;
                DatabasePasswordPasswordBox.IsEnabled = false;
            }
            else
            {
                HostNameLabel.IsEnabled = true;
                HostNameTextBox.IsEnabled = true;
                DatabasePortNumberLabel.IsEnabled = true;
                DatabasePortNumberTextBox.IsEnabled = true;
                DatabaseNameLabel.IsEnabled = true;
                DatabaseNameTextBox.IsEnabled = true;
                DatabaseUserNameLabel.IsEnabled = true;
                DatabaseUserNameTextBox.IsEnabled = true;
                DatabasePasswordLabel.IsEnabled = true;
                DatabasePasswordPasswordBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Leaves Start, Stop and Close alone; it only keeps the status label and Apply in step
        /// with the service, disabling Apply whenever the service runs.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (IsServiceRunning())
            {
                ServerStatus.Content = "実行中";
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ApplyButton.IsEnabled = false;
            }
            else
            {
                ServerStatus.Content = "停止中";
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns false when validation, saving, the database test or the launch fails, and true
        /// both after a launch and when the service was already running. All four buttons are
        /// disabled for the duration and re-enabled on every return path.
        /// </summary>
        private bool StartServer()
        {
            //--------------------------------------------------
            // サーバーの開始
            //--------------------------------------------------

            ApplyButton.IsEnabled = false;
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            CloseButton.IsEnabled = false;

            // すでにサーバーが実行中かどうかを確認する
            if (IsServiceRunning())
            {
                MessageBox.Show("既にIJモニタリングサーバー（ネットワーク）は実行中です。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                ApplyButton.IsEnabled = true;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
                // Returns before the timer is stopped, so no restart is needed here.
                return true;
            }

            try
            {
                // タイマーを停止する
                _timer.Stop();
                // The timer was stopped first because MessageBox.Show pumps messages, and a tick
                // during one of the dialogs below would overwrite this checking status and
                // re-enable Apply.
                ServerStatus.Foreground = System.Windows.Media.Brushes.Red;
                ServerStatus.Content = "確認中";


                // 入力値チェック
                if (!CheckInput())
                {
                    ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                    ServerStatus.Content = "停止中";
                    _timer.Start();
                    ApplyButton.IsEnabled = true;
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = true;
                    CloseButton.IsEnabled = true;
                    return false;
                }

                // 設定ファイルを読み込み、画面の値と比較する
                EnvFile envFile = new EnvFile();
                // The result is ignored: if the file can't be read every field stays empty, so any
                // filled-in control counts as an unsaved change.
                envFile.ReadFile();

                bool isChanged = false;
                if (PortNumberTextBox.Text != envFile.PortNumber)
                {
                    isChanged = true;
                }
                // Engine mapping matches LoadEnvFile: a file value of postgres expects index 1 and
                // anything else expects index 0.
                if (envFile.DatabaseEngine == "postgres")
                {
                    if (DatabaseEngineComboBox.SelectedIndex != 1) { isChanged = true; }
                }
                else
                {
                    if (DatabaseEngineComboBox.SelectedIndex != 0) { isChanged = true; }
                }
                // Database fields are compared even when SQLite is selected, so edits in the
                // disabled fields still count as changes.
                if (HostNameTextBox.Text != envFile.HostName)
                {
                    isChanged = true;
                }
                if (DatabasePortNumberTextBox.Text != envFile.DatabasePortNumber)
                {
                    isChanged = true;
                }
                if (DatabaseNameTextBox.Text != envFile.DatabaseName)
                {
                    isChanged = true;
                }
                if (DatabaseUserNameTextBox.Text != envFile.DatabaseUserName)
                {
                    isChanged = true;
                }
                if (DatabasePasswordPasswordBox.Password != envFile.DatabasePassword)
                {
                    isChanged = true;
                }
                if (isChanged)
                {
                    MessageBoxResult result = MessageBox.Show("設定の変更が保存されていません。\n保存して起動しますか？", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.OK)
                    {
                        if (!SaveEnvFile())
                        {
                            MessageBox.Show("設定の保存に失敗しました。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                            ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                            ServerStatus.Content = "停止中";
                            _timer.Start();
                            ApplyButton.IsEnabled = true;
                            StartButton.IsEnabled = true;
                            StopButton.IsEnabled = true;
                            CloseButton.IsEnabled = true;
                            return false;
                        }

                        // Re-read so the postgres check below uses the values just written rather
                        // than the earlier file contents.
                        envFile.ReadFile();
                    }
                    else
                    {
                        ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                        ServerStatus.Content = "停止中";
                        _timer.Start();
                        // ユーザーが「キャンセル」をクリックした場合、何もしない
                        ApplyButton.IsEnabled = true;
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = true;
                        CloseButton.IsEnabled = true;
                        return false;
                    }
                }

                // Only postgres gets a connection test; SQLite launches without one. The
                // connection is opened and immediately disposed just to confirm the host, port,
                // database and credentials work, and any failure's message is shown to the user.
                if (envFile.DatabaseEngine == "postgres")
                {
                    try
                    {
                        // The generic builder quotes values that contain separators such as ';'
                        // when composing ConnectionString.
                        var builder = new System.Data.Common.DbConnectionStringBuilder();
                        builder["Server"] = envFile.HostName;
                        builder["Port"] = envFile.DatabasePortNumber;
                        builder["User ID"] = envFile.DatabaseUserName;
                        builder["Database"] = envFile.DatabaseName;
                        builder["Password"] = envFile.DatabasePassword;
                        builder["Enlist"] = "true";
                        string connStr = builder.ConnectionString;
                        using (var conn = new NpgsqlConnection(connStr))
                        {
                            conn.Open();
                        }
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show("起動できません。設定を確認してください。\n" + ex.Message, "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                        ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                        ServerStatus.Content = "停止中";
                        _timer.Start();
                        ApplyButton.IsEnabled = true;
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = true;
                        CloseButton.IsEnabled = true;
                        return false;
                    }
                }

                // サーバープロセスを開始する
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = _serverFileName;
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.StartInfo.Verb = "runas"; // 管理者権限で実行
                process.StartInfo.Arguments = "/start"; // サーバーを開始
                // If the elevation prompt is declined, Start throws and the outer catch reports
                // the failure with the status reset to stopped.
                process.Start();

                // プロセスが終了するまで待つ
                process.WaitForExit();

                // The status is set without querying the service; WaitForExit has held the UI
                // thread until the helper exited, and the next tick replaces this with the real
                // state within about a second.
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ServerStatus.Content = "実行中";

                // タイマーを開始する
                _timer.Start();
                ApplyButton.IsEnabled = true;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                CloseButton.IsEnabled = true;

            }
            catch (Exception ex)
            {
                MessageBox.Show("モニタリングサーバーの開始に失敗しました。\n" + ex.Message, "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                ServerStatus.Foreground = System.Windows.Media.Brushes.Black;
                ServerStatus.Content = "停止中";
                _timer.Start();
                ApplyButton.IsEnabled = true;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike StartServer it neither validates nor stops the timer, and leaves the status label
        /// to the next tick. The UI thread is blocked in WaitForExit until the helper exits; a
        /// declined elevation prompt or a missing executable ends in the catch.
        /// </summary>
        private bool StopServer()
        {
            try
            {
                ApplyButton.IsEnabled = false;
                StartButton.IsEnabled = false;
                StopButton.IsEnabled = false;
                CloseButton.IsEnabled = false;

                // サーバープロセスを停止する
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = _serverFileName;
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.StartInfo.Verb = "runas"; // 管理者権限で実行
                process.StartInfo.Arguments = "/stop"; // サーバーを停止
                process.Start();
                // プロセスが終了するまで待つ
                process.WaitForExit();

                ApplyButton.IsEnabled = true;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("モニタリングサーバーの停止に失敗しました。\n" + ex.Message, "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                ApplyButton.IsEnabled = true;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
                return false;
            }

            return true;

        }

        /// <summary>
        /// Called from IsServiceRunning at most once per window; the helper's exit code is not
        /// checked, so the caller confirms success by looking the service up again.
        /// </summary>
        public bool InstallService()
        {
            try
            {
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = _serverFileName;
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.StartInfo.Verb = "runas"; // 管理者権限で実行
                process.StartInfo.Arguments = "/install"; // サービスをインストール
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("サービスのインストールに失敗しました。\n" + ex.Message, "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans every installed service on each call; the comparison is exact and case-sensitive.
        /// </summary>
        public bool IsServiceInstalled()
        {
            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController service in services)
            {
                if (service.ServiceName == _serviceName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When the service is missing, the first call tries an install and proceeds only if the
        /// service then exists; every later call while it stays missing returns false without
        /// another install attempt.
        /// </summary>
        public bool IsServiceRunning()
        {
            if (!IsServiceInstalled())
            {
                // インストールは一度だけ試みる（失敗してもタイマーから繰り返さない）
                if (_isInstallTried) { return false; }
                _isInstallTried = true;
                if (!InstallService() || !IsServiceInstalled())
                {
                    return false;
                }
            }

            var svc = new System.ServiceProcess.ServiceController(_serviceName);
            // Only Running counts; StartPending, StopPending, Paused and other states all show as
            // stopped.
            return svc.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// On success copies every field into its control and returns true; on failure it shows an
        /// error and closes the window, and the constructor then skips the status check and timer.
        /// </summary>
        private bool LoadEnvFile()
        {
            _envFile = new EnvFile();
            if (_envFile.ReadFile())
            {
                PortNumberTextBox.Text = _envFile.PortNumber;
                // ReadFile has already narrowed the engine to postgres or sqlite, so index 0
                // stands for sqlite here.
                if (_envFile.DatabaseEngine == "postgres")
                {
                    DatabaseEngineComboBox.SelectedIndex = 1;
                }
                else
                {
                    DatabaseEngineComboBox.SelectedIndex = 0;
                }
                HostNameTextBox.Text = _envFile.HostName;
                DatabasePortNumberTextBox.Text = _envFile.DatabasePortNumber;
                DatabaseNameTextBox.Text = _envFile.DatabaseName;
                DatabaseUserNameTextBox.Text = _envFile.DatabaseUserName;
                DatabasePasswordPasswordBox.Password = _envFile.DatabasePassword;
                return true;
            }
            else
            {
                // 設定ファイルの読み込みに失敗した場合の処理
                MessageBox.Show("設定ファイルの読み込みに失敗しました。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
                return false;
            }
        }
        /// <summary>
        /// Copies the controls into the shared _envFile and writes it. The engine comes from the
        /// Tag of the selected ComboBoxItem, so SelectedItem must be a ComboBoxItem with a string
        /// Tag or the cast throws; a Tag other than postgres reads back as sqlite.
        /// </summary>
        private bool SaveEnvFile()
        {
            // 画面からenvFileに値を設定する
            _envFile.PortNumber = PortNumberTextBox.Text;
            _envFile.DatabaseEngine = (string)((ComboBoxItem)DatabaseEngineComboBox.SelectedItem).Tag;
            _envFile.HostName = HostNameTextBox.Text;
            _envFile.DatabasePortNumber = DatabasePortNumberTextBox.Text;
            _envFile.DatabaseName = DatabaseNameTextBox.Text;
            _envFile.DatabaseUserName = DatabaseUserNameTextBox.Text;
            _envFile.DatabasePassword = DatabasePasswordPasswordBox.Password;
            return _envFile.WriteFile();
        }

        /// <summary>
        /// Checks only that fields are non-empty, in screen order, and stops at the first missing
        /// one with its own warning, so one call reports at most one problem; port values are not
        /// checked for being numeric.
        /// </summary>
        public bool CheckInput()
        {
            // 入力値チェック
            if (string.IsNullOrEmpty(PortNumberTextBox.Text))
            {
                MessageBox.Show("使用ポート番号を入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // SQLite の場合、DB の入力欄は使わないので確認しない
            if (DatabaseEngineComboBox.SelectedIndex == 0) { return true; }
            if (string.IsNullOrEmpty(HostNameTextBox.Text))
            {
                MessageBox.Show("DBホスト名を入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrEmpty(DatabasePortNumberTextBox.Text))
            {
                MessageBox.Show("DBポート番号を入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrEmpty(DatabaseNameTextBox.Text))
            {
                MessageBox.Show("DB名を入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrEmpty(DatabaseUserNameTextBox.Text))
            {
                MessageBox.Show("DBユーザー名を入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // With postgres selected an empty password is rejected, so passwordless database
            // accounts can't be configured here.
            if (string.IsNullOrEmpty(DatabasePasswordPasswordBox.Password))
            {
                MessageBox.Show("DBパスワードを入力してください。", "IJモニタリングサーバー（ネットワーク）", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;

        }

    }
}
