/*
 * Downloads an update archive as soon as the window is loaded, extracts its Updater.exe entry into
 * the application folder, then starts that updater with the archive and folder paths and shuts the
 * application down. The download is retried with growing pauses and fills the window's progress
 * bar when the server sends a length. Any failure left after the retries is shown in a message
 * box, and the window closes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;

namespace SampLauncher
{
    public partial class UpdateWindow
    {
        private readonly string _downloadUrl;
        private readonly string _zipPath;
        private readonly string _appFolder;

        public UpdateWindow(string downloadUrl, string zipPath, string appFolder)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            _zipPath = zipPath;
            _appFolder = appFolder;
            // The download starts only after the window is loaded, so the progress bar exists when
            // updates arrive.
            this.Loaded += (_, __) => StartDownloadAsync();
        }

        private async void StartDownloadAsync()
        {
            try
            {
                await DownloadFileWithRetriesAsync(_downloadUrl, _zipPath);

                // Surrounding quotes are stripped because both paths are wrapped in quotes again
                // when passed to the updater.
                string zipFullPath = _zipPath.Trim('\"');
                string extractFullPath = _appFolder.Trim('\"');

                string updaterPath = Path.Combine(extractFullPath, "Updater.exe");
                if (File.Exists(updaterPath))
                {
                    File.Delete(updaterPath);
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipFullPath))
                {
                    // Only the entry named Updater.exe at the archive root is extracted. Without
                    // it, the update is abandoned through the catch below.
                    var updaterEntry = archive.GetEntry("Updater.exe");
                    if (updaterEntry != null)
                    {
                        updaterEntry.ExtractToFile(updaterPath, true);
                    }
                    else
                    {
                        throw new FileNotFoundException("Файл Updater.exe не найден в архиве.");
                    }
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"\"{zipFullPath}\" \"{extractFullPath}\"",
                    UseShellExecute = true
                };
                // The application exits right after starting the updater and does not wait for it.
                Process.Start(startInfo);

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
           
                MessageBox.Show($"Ошибка загрузки обновления: {ex.Message}", "Обновление", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        /// <summary>
        /// Makes up to maxRetries attempts, each with a fresh HttpClient and a ten-minute timeout.
        /// After a failure it shows the error and waits 2 s times the attempt number. With the
        /// default of 3, the waits are 2 s and 4 s, and the third failure is rethrown.
        /// </summary>
        private async Task DownloadFileWithRetriesAsync(string url, string destinationPath, int maxRetries = 3)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            long totalRead = 0;
                            long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                            // Without a Content-Length header no percentage can be computed, and
                            // the bar is left untouched. Example: 32 MB read of 64 MB sets the bar
                            // to 50.
                            bool canReportProgress = totalBytes != -1;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fs.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                if (canReportProgress)
                                {
                                    double percent = (double)totalRead / totalBytes * 100;
                                    // Обновляем прогресс в ProgressBar
                                    this.Dispatcher.Invoke(() => Progress.Value = percent);
                                }
                            }
                        }
                    }
                    break;
                }
                catch (Exception ex)
                {
                    attempt++;
                    MessageBox.Show($"Попытка {attempt} не удалась: {ex.Message}");
                    if (attempt >= maxRetries)
                    {
                        throw;
                    }
                    await Task.Delay(2000 * attempt);
                }
            }
        }
    }
}
