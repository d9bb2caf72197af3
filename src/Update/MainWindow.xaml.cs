/*
 * Runs the updater window: once it loads, a background task downloads each file listed in
 * Settings.Info, then runs the install, registration, shortcut and Office runtime steps in order.
 * It reports progress on a 0–100 bar and a status label. Download failures are collected in
 * MessageLog and stop the sequence before installing, and any later exception is caught and shown
 * as a summary. The background task touches the UI only through SetProgress and SetStatus, which
 * marshal onto the dispatcher thread. Buttons launch Settings.CurrentCMD, open the backup folder,
 * or toggle a panel that saves a working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Update
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tracks whether the settings panel is expanded; BtnSettings_Click and CloseSettings keep
        /// it in step with the matching +50/-50 height change, so the window returns to its
        /// original height.
        /// </summary>
        private bool _isSettingsOpen = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Update window is loaded");
            // The marker file is looked up by relative path, so it lives in the process's current
            // directory; its presence means the news panel stays hidden.
            if (File.Exists("_DoNotShowNews_"))
            {
                cbNotShow.IsChecked = true;
                borderNews.Visibility = Visibility.Collapsed;
            }
            // Runs on a thread-pool thread and is not awaited, so the window stays responsive
            // while the update proceeds.
            Task.Run(() => DownloadAndInstallAsync());
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void RollbackButton_Click(object sender, RoutedEventArgs e) {
            // An empty CurrentVersion is treated as having nothing to roll back.
            if (string.IsNullOrEmpty(Settings.CurrentVersion))
            {
                WinMessageBox.Show("Нет доступных обновлений", "Внимание");
                return;
            }

            var result = MessageBox.Show("Откатить обновление?", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.OK)
            {
                // After confirmation, the Backup folder under CurrentVersion is opened in
                // Explorer.
                var backupPath = Path.Combine(Settings.CurrentVersion, "Backup");
                Process.Start("explorer.exe", backupPath);
            }
        }

        private void BtnSetPath_Click(object sender, RoutedEventArgs e)
        {
            Settings.SaveWorkingDirectory(txtFolderName.Text);
            CloseSettings();
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stores the checkbox state as the presence of the marker file that Window_Loaded
                // reads; deleting a missing file does not throw.
                if (cbNotShow.IsChecked == true)
                    System.IO.File.Create("_DoNotShowNews_").Dispose();
                else
                    System.IO.File.Delete("_DoNotShowNews_");

                WindowState = WindowState.Minimized;
                System.Diagnostics.Process.Start(Settings.CurrentCMD);
                this.Close();
            }
            catch (Exception ex)
            {
                // If writing the marker or starting the command fails, the message is shown and
                // the process exits.
                WinMessageBox.Show(ex.Message, "Ошибка");
                Environment.Exit(0);
            }
        }

        private void SetProgress(int value)
        {
            // Invoke blocks the calling background thread until the UI thread has applied the
            // value.
            this.Dispatcher.Invoke(() =>
              {
                  PbProgress.Value = value;
              });
        }


        private void SetStatus(string status)
        {
            // An empty status shows a random news item instead, so NewsList must hold at least one
            // entry.
            if (string.IsNullOrEmpty(status))
            {
                var random = new Random();
                status = Settings.NewsList[random.Next(Settings.NewsList.Count)];
            }
            this.Dispatcher.Invoke(() =>
            {
                LStatusBar.Content = status;
            });
        }

        private void Click_Link(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", "https://updates.example/help/novosti-i-obnovleniya/#filelist");
        }
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (this._isSettingsOpen)
            {
                CloseSettings();
            }
            else
            {
                // Adds 50 to the height to make room for the folder box and its button;
                // CloseSettings subtracts the same amount.
                this._isSettingsOpen = true;
                this.Height = this.Height + 50;
                btnSettings.Content = "Вернуться";
                txtFolderName.Visibility = Visibility.Visible;
                btnSetPath.Visibility = Visibility.Visible;
            }
        }

        private void CloseSettings()
        {
            this._isSettingsOpen = false;
            this.Height = this.Height - 50;
            btnSettings.Content = "Настройки";
            txtFolderName.Visibility = Visibility.Collapsed;
            btnSetPath.Visibility = Visibility.Collapsed;
        }

        private async Task DownloadAndInstallAsync()
        {
            try
            {
                float downloaded = 0f;
                foreach (FileItem file in Settings.Info.Files)
                {
                    try
                    {
                        // The count includes only successful downloads, so a news item is shown
                        // before the first file and again each time the count reaches 20, 40 and
                        // so on. After a failure, the same count is checked again on the next
                        // file.
                        if (downloaded % 20f == 0f)
                        {
                            SetStatus(string.Empty);
                        }
                        await Downloader.DownloadFileAsync(file.Url, file.Path, file.Hash);
                        downloaded++;
                        // Downloads fill the first 70 percent of the bar: with 10 files, after 3
                        // succeed this gives 3 / 10 * 70 = 21.
                        SetProgress((int)(downloaded / Settings.Info.Files.Count * 70f));
                    }
                    catch (Exception ex)
                    {
                        // A failed file is logged and the loop continues, so each file gets
                        // exactly one attempt.
                        MessageLog.AddError("Ошибка загрузки файла: " + ex.Message);
                    }
                }

                // Any download error stops the update before installation, and the bar stays where
                // the downloads left it.
                if (MessageLog.GetErrors().Count > 0)
                {
                    WinMessageBox.Show(MessageLog.BuildSummary(), "Ошибка");
                    return;
                }

                WinMessageBox.FinishDownload();
                SetProgress(75);
                Installer.Prepare();
                SetProgress(80);
                Installer.Install();
                Console.WriteLine("Stage 1 finished");
                Registration.Apply();
                Console.WriteLine("Stage 2 finished");
                WinMessageBox.FinishRegistration();
                Console.WriteLine("Stage 3 finished");
                SetProgress(85);
                if (!Shortcuts.Exist())
                {
                    Shortcuts.Create();
                }
                Console.WriteLine("Stage 4 finished");
                WinMessageBox.FinishInstall();
                Console.WriteLine("Stage 5 finished");
                // The Office runtime installer is fetched only when it is missing. It runs
                // elevated through the shell with the runas verb and is waited on, so the later
                // steps follow its completion.
                if (!OfficeRuntime.IsInstalled())
                {
                    Console.WriteLine(Settings.Info.VSTO);
                    await Downloader.DownloadFileAsync(Settings.Info.VSTO, "vsto_setup.exe", Settings.Info.VSTOHash);
                    using (var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(Settings.workingDirectory, "vsto_setup.exe"),
                        UseShellExecute = true,
                        Verb = "runas"
                    }))
                    {
                        process?.WaitForExit();
                    }
                }

                Console.WriteLine("Command: " + Settings.Info.Cmd);
                if (!string.IsNullOrEmpty(Settings.Info.Cmd))
                {
                    Process.Start("explorer.exe", Path.Combine(Settings.workingDirectory, Settings.Info.Cmd));
                }

                SetProgress(100);
                SetStatus("Обновление завершено");
                // Errors logged by the stages after downloading still surface here, and the Readme
                // opens only when the summary is empty.
                if (!string.IsNullOrEmpty(MessageLog.BuildSummary()))
                {
                    WinMessageBox.Show(MessageLog.BuildSummary(), "Ошибки обновления");
                }
                else
                {
                    WinMessageBox.Show("Обновление успешно установлено", "Обновление");
                    Process.Start("explorer.exe", Path.Combine(Settings.workingDirectory, "Readme.txt"));
                }
            }
            catch (Exception ex)
            {
                // An exception from any stage ends the sequence; adding it to the log makes the
                // summary show it alongside the earlier entries.
                MessageLog.AddError("Ошибка обновления: " + ex.Message);
                WinMessageBox.Show(MessageLog.BuildSummary(), "Ошибка");
            }
        }
    }
}
