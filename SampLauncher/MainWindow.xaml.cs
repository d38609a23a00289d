/*
 * Drives the launcher's main window. The constructor restores the saved nickname and the server
 * highlight. On Loaded, the window starts a 15-second poll of both servers, offers a launcher
 * update, and then either looks for gta_sa.exe or runs the manifest check. StartGameCheckAsync is
 * the hub: it gathers the files that need downloading from every active manifest and, when asked,
 * downloads them one Downloader at a time. _currentDownloadState and _currentDownloader let the
 * pause button reach the running download. ShowOnly keeps at most one action button visible, and
 * Play builds the game's command line from the selected server's host:port.
 */
using Microsoft.Win32;
using SettingsLauncher;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using static SettingsLauncher.Settings;

namespace SampLauncher
{
    /// <summary>
    /// The launcher's start: both servers' online, the nickname, the game files and Play, and the
    /// windows and pages that the header opens.
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum DownloadState { Idle, Downloading, Paused }

        /// <summary>
        /// One client serves the whole process: the update check, the manifest fetches and every
        /// Downloader this window creates.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// This is Idle whenever no download runs, because StartGameCheckAsync resets it in its
        /// finally block. BtnPause_Click ignores clicks while it is Idle.
        /// </summary>
        internal DownloadState _currentDownloadState = DownloadState.Idle;
        /// <summary>
        /// This holds the download in progress so the pause button can act on it; it is null
        /// outside a download.
        /// </summary>
        private Downloader? _currentDownloader;
        /// <summary>
        /// The timer ticks on the UI thread, where the labels live. It is only started in
        /// MainWindow_Loaded, after the first poll.
        /// </summary>
        private readonly DispatcherTimer _onlineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };

        public MainWindow()
        {
            InitializeComponent();
            string nickname = Settings.GetLastUsedNickname();
            // An empty saved nickname shows a prompt label on the button instead.
            BtnNickname.Content = nickname.Length > 0 ? nickname : "Выбрать ник";
            ShowSelectedServer();
            _onlineTimer.Tick += (_, _) => UpdateServersOnline();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The update check is awaited before the game check, so files are checked only after
            // any update dialog and UpdateWindow have closed.
            UpdateServersOnline();
            _onlineTimer.Start();
            await CheckForUpdateAsync();

            // None skips the manifests and only looks for gta_sa.exe. Any other setting runs the
            // manifest check without downloading, and Full selects full checks.
            if (Settings.CheckGameType == GameCheckType.None)
                ShowOnly(File.Exists(Path.Combine(Settings.GameFolder, "gta_sa.exe")) ? BtnPlay : BtnInstall);
            else
                await StartGameCheckAsync(Settings.CheckGameType == GameCheckType.Full, false);
        }

        private static string AddressOf(ServerType server)
        {
            // NewEra reads api2, and any other ServerType reads api1. Callers split the result on
            // ':' into host and port.
            return (server == ServerType.NewEra ? Settings.api2 : Settings.api1).ToString()!;
        }

        /// <summary>
        /// The service shows failures in the labels and never throws, so its tasks are not awaited.
        /// </summary>
        private void UpdateServersOnline()
        {
            _ = ServerOnlineService.UpdateServerOnlineAsync(AddressOf(ServerType.Classic), ClassicOnlineText, ClassicOnlineBar, ClassicPingText, Dispatcher);
            _ = ServerOnlineService.UpdateServerOnlineAsync(AddressOf(ServerType.NewEra), NewEraOnlineText, NewEraOnlineBar, NewEraPingText, Dispatcher);
        }

        private void ServerCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any sender other than NewEraCard counts as Classic.
            Settings.SetLastSelectedServer(sender == NewEraCard ? ServerType.NewEra : ServerType.Classic);
            ShowSelectedServer();
        }

        private void ShowSelectedServer()
        {
            bool newEra = Settings.GetLastSelectedServer() == ServerType.NewEra;
            ClassicCard.BorderBrush = newEra ? Brushes.Transparent : Brushes.White;
            NewEraCard.BorderBrush = newEra ? Brushes.White : Brushes.Transparent;
        }

        private void PlayersButton_Click(object sender, RoutedEventArgs e)
        {
            var server = sender == NewEraPlayersButton ? ServerType.NewEra : ServerType.Classic;
            // Replaces the page shown in the frame with the player list of the server whose button
            // was pressed.
            PageFrame.Content = new UsersOnlinePage(PageFrame, AddressOf(server));
        }

        private void BtnNickname_Click(object sender, RoutedEventArgs e)
        {
            PageFrame.Content = new UsersNickNamesPage(PageFrame, BtnNickname);
        }

        /// <summary>
        /// No answer, an error or a version that is not newer leaves the launcher as it is.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                // A missing version field, a bad version string or a network error throws, and the
                // empty catch below absorbs it.
                var info = JsonSerializer.Deserialize<VersionInfo>(await Http.GetStringAsync($"{Settings.url}/version.json"));
                if (info == null || Version.Parse(info.version) <= Assembly.GetExecutingAssembly().GetName().Version)
                    return;

                var dialog = new CustomDialog
                {
                    Owner = this,
                    DialogText = $"Доступна новая версия лаунчера ({info.version}). Обновить сейчас?",
                    YesText = "Обновить",
                    NoText = "Позже"
                };
                dialog.ShowDialog();
                if (dialog.Result != CustomDialog.DialogChoice.Yes)
                    return;

                string appFolder = AppDomain.CurrentDomain.BaseDirectory;
                // The archive path and the folder passed along are both the launcher's own folder.
                // ShowDialog blocks this method until UpdateWindow closes.
                new UpdateWindow(info.downloadUrl, Path.Combine(appFolder, "update.zip"), appFolder) { Owner = this }.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares the game folder with every active manifest. Without downloadMissing it only
        /// offers BtnInstall for what is missing; with it, it downloads each file that needs it.
        /// </summary>
        public async Task StartGameCheckAsync(bool fullCheck, bool downloadMissing)
        {
            // Hides every action button while checking, so Play or Install cannot be pressed
            // mid-check.
            ShowOnly(null);
            LoadSpinner.Visibility = Visibility.Visible;
            progressLoadGame.Value = 0;
            textLoaderPrint.Text = "Проверка файлов...";
            ((Storyboard)FindResource("ShowProgressBarStoryboard")).Begin();
            try
            {
                string gameFolder = Settings.GameFolder;
                var toDownload = await FindFilesToDownloadAsync(gameFolder, fullCheck);
                // Without downloadMissing, the progress bar stays up showing the count and Install
                // is offered. The finally block still runs on this return.
                if (toDownload.Count > 0 && !downloadMissing)
                {
                    textLoaderPrint.Text = $"Нужно загрузить файлов: {toDownload.Count}";
                    ShowOnly(BtnInstall);
                    return;
                }

                // An empty list still passes through DownloadFilesAsync. In that case the pause
                // button only flashes before Play appears.
                await DownloadFilesAsync(gameFolder, toDownload);
                ShowOnly(BtnPlay);
                ((Storyboard)FindResource("HideProgressBarStoryboard")).Begin();
            }
            catch (Exception ex)
            {
                // Any failure shows its message and offers Reload, which reruns the check with
                // downloads on. Failures include a manifest fetch, a mod file deletion or a
                // download.
                textLoaderPrint.Text = ex.Message;
                ShowOnly(BtnReload);
            }
            finally
            {
                // This runs on every exit, including the early return, so a later pause click
                // finds no download.
                _currentDownloader = null;
                _currentDownloadState = DownloadState.Idle;
                LoadSpinner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Files of mods switched off in settings are not downloaded and are deleted from the game
        /// folder; the rest follow GameFile.NeedsDownload.
        /// </summary>
        private static async Task<List<GameFile>> FindFilesToDownloadAsync(string gameFolder, bool fullCheck)
        {
            // Both sides are turned into full paths and compared without case, so mods/x.asi from
            // the mod list and mods\X.ASI from a manifest match.
            var disabledModFiles = new HashSet<string>(
                Settings.GetMods().Where(m => !m.IsEnabled).Select(m => Path.GetFullPath(Path.Combine(gameFolder, m.FilePath))),
                StringComparer.OrdinalIgnoreCase);
            var toDownload = new List<GameFile>();
            foreach (string manifestUrl in Settings.GetActiveManifests())
            {
                // Manifests are fetched one after another. A manifest that deserializes to null,
                // or one without Files, adds nothing.
                var manifest = JsonSerializer.Deserialize<GameManifest>(await Http.GetStringAsync(manifestUrl));
                foreach (var file in manifest?.Files ?? new List<GameFile>())
                {
                    string fullPath = Path.GetFullPath(Path.Combine(gameFolder, file.Path));
                    // A disabled mod's file is never queued. Other files go through NeedsDownload
                    // on the thread pool, since a full check reads and hashes the file.
                    if (disabledModFiles.Contains(fullPath))
                    {
                        if (File.Exists(fullPath))
                            File.Delete(fullPath);
                    }
                    else if (await Task.Run(() => file.NeedsDownload(gameFolder, fullCheck)))
                    {
                        toDownload.Add(file);
                    }
                }
            }
            return toDownload;
        }

        private async Task DownloadFilesAsync(string gameFolder, List<GameFile> files)
        {
            // The manifest sizes make up the 100% mark across all files. The downloaded variable
            // is the summed size of the files already finished.
            long totalSize = files.Sum(f => f.Size);
            long downloaded = 0;
            // Progress captures the UI thread's context here, so the callback may touch controls.
            // For example, 15728640 of 31457280 bytes reads as 15.0 of 30.0 MB, since 1048576
            // bytes make one MB.
            var progress = new Progress<FileDownloadProgress>(p =>
            {
                progressLoadGame.Value = p.TotalPercentage;
                textLoaderPrint.Text = $"{p.CurrentFile} — файл {p.DownloadedFiles} из {p.TotalFiles}, " +
                                       $"{p.DownloadedBytes / 1048576.0:0.0} из {p.TotalBytes / 1048576.0:0.0} МБ";
            });

            // The state is set before the loop so that a pause click during the first file takes
            // effect.
            _currentDownloadState = DownloadState.Downloading;
            BtnPause.Content = "Пауза";
            ShowOnly(BtnPause);
            for (int i = 0; i < files.Count; i++)
            {
                string fullPath = Path.Combine(gameFolder, files[i].Path);
                // A wrong file is deleted; a shorter one is kept, since the Downloader resumes
                // from what is on disk.
                if (File.Exists(fullPath) && new FileInfo(fullPath).Length >= files[i].Size)
                    File.Delete(fullPath);

                _currentDownloader = new Downloader(Http, files[i].Url, fullPath);
                // A pause made during the previous file carries into this one, because the state
                // outlives each Downloader.
                if (_currentDownloadState == DownloadState.Paused)
                    _currentDownloader.Pause();
                // With sizes of 10 and 20 MB, the second call runs as file 2 of 2, with 10 of 30
                // MB already counted.
                await _currentDownloader.RunWithProgressTrackingAsync(null, progress, i + 1, files.Count, downloaded, totalSize);
                // The manifest size is added, not the bytes actually received.
                downloaded += files[i].Size;
            }
        }

        /// <summary>
        /// Collapses the four action buttons and shows the one given, if any.
        /// </summary>
        private void ShowOnly(Button? shown)
        {
            // Passing null hides all four buttons.
            foreach (var button in new[] { BtnPlay, BtnPause, BtnInstall, BtnReload })
                button.Visibility = button == shown ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // While Idle neither branch runs, so a click outside a download does nothing.
            if (_currentDownloadState == DownloadState.Paused)
            {
                _currentDownloader?.Resume();
                _currentDownloadState = DownloadState.Downloading;
                BtnPause.Content = "Пауза";
            }
            else if (_currentDownloadState == DownloadState.Downloading)
            {
                _currentDownloader?.Pause();
                _currentDownloadState = DownloadState.Paused;
                BtnPause.Content = "Продолжить";
            }
        }

        private async void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            await StartGameCheckAsync(Settings.CheckGameType == GameCheckType.Full, true);
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CustomDialog
            {
                Owner = this,
                DialogText = $"Игра будет установлена в папку:\n{Settings.GameFolder}",
                YesText = "Установить",
                BrowseText = "Другая папка",
                NoText = "Отмена"
            };
            dialog.ShowDialog();
            // Only No stops here; Yes and Browse both go on to install.
            if (dialog.Result == CustomDialog.DialogChoice.No)
                return;

            if (dialog.Result == CustomDialog.DialogChoice.Browse)
            {
                var picker = new OpenFolderDialog { InitialDirectory = Settings.GameFolder };
                // Cancelling the picker abandons the install and leaves the saved folder
                // unchanged.
                if (picker.ShowDialog(this) != true)
                    return;
                Settings.SetGameFolder(picker.FolderName);
            }
            await StartGameCheckAsync(Settings.CheckGameType == GameCheckType.Full, true);
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            string nickname = Settings.GetLastUsedNickname();
            // The nickname is read from settings, not from the button, so the prompt label never
            // reaches the game.
            if (string.IsNullOrEmpty(nickname))
            {
                ErrorDialog.Show(this, "Ник не выбран. Выберите его на странице ников.");
                return;
            }

            string exePath = Path.Combine(Settings.GameFolder, "gta_sa.exe");
            if (!File.Exists(exePath))
            {
                ErrorDialog.Show(this, "В папке игры нет gta_sa.exe. Установите игру.");
                ShowOnly(BtnInstall);
                return;
            }

            string[] address = AddressOf(Settings.GetLastSelectedServer()).Split(':');
            string arguments = $"-c -h {address[0]} -p {address[1]} -n {nickname}";
            // The name must match exactly, including case. The password is added only when
            // auto-pass is on and a password is stored.
            var saved = Settings.GetNicknames().FirstOrDefault(n => n.Name == nickname);
            if (saved != null && saved.EnableAutoPass && saved.HasPassword)
                arguments += $" -z {saved.GetPassword()}";

            // Process.Start returns without waiting for the game to exit.
            Process.Start(new ProcessStartInfo(exePath, arguments) { WorkingDirectory = Settings.GameFolder });
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(this) { Owner = this }.ShowDialog();
        }

        private void MobileButton_Click(object sender, RoutedEventArgs e)
        {
            MobileInfoWindow.Show(this);
        }

        private void AuthButton_Click(object sender, RoutedEventArgs e)
        {
            new AuthWindow { Owner = this }.ShowDialog();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the button state is checked
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
