/*
 * Downloads one URL to a file and supports resume, pause and cancel. DownloadAsync resumes from
 * the length of any file already at the destination by sending a Range header, streams 64 KB
 * chunks to disk and reports cumulative progress. Pause and Resume toggle an AsyncManualResetEvent
 * that the loop awaits after each read. Cancel trips one token shared by the request, the reads,
 * the writes and the pause wait. That token can't be reset, so a cancelled Downloader can't be
 * restarted. RunWithProgressTrackingAsync wraps DownloadAsync to also report progress across a
 * batch of files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SampLauncher
{
    public class Downloader
    {
        private readonly HttpClient _client;
        private readonly string _url;
        private readonly string _destinationPath;
        /// <summary>
        /// Counts bytes already on disk as well, so progress includes earlier partial runs.
        /// </summary>
        private long _bytesDownloaded = 0;
        /// <summary>
        /// -1 means the total size is unknown.
        /// </summary>
        private long _totalSize = -1;
        private readonly AsyncManualResetEvent _pauseEvent = new AsyncManualResetEvent();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Becomes true on success, on cancel and on failure, so it does not mean the download
        /// succeeded.
        /// </summary>
        private volatile bool _isFinished = false;

        public Downloader(HttpClient client, string url, string destinationPath)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _url = url ?? throw new ArgumentNullException(nameof(url));
            _destinationPath = destinationPath ?? throw new ArgumentNullException(nameof(destinationPath));
            _pauseEvent.Set(); // Изначально не на паузе
        }

        public long TotalSize => _totalSize;
        public long BytesDownloaded => _bytesDownloaded;
        public bool IsPaused => !_pauseEvent.IsSet;
        public bool IsFinished => _isFinished;

        /// <summary>
        /// Takes effect after the read in progress: that chunk is held in memory and not written
        /// until Resume. The connection stays open while paused.
        /// </summary>
        public void Pause() => _pauseEvent.Reset();
        public void Resume() => _pauseEvent.Set();
        public void Cancel() => _cancellationTokenSource.Cancel();

        /// <summary>
        /// The destination must include a directory part: for a bare file name GetDirectoryName
        /// gives an empty string, CreateDirectory throws, and the error arrives as a
        /// DownloadException.
        /// </summary>
        public async Task DownloadAsync(IProgress<DownloadProgress> progress = null)
        {
            try
            {
                // Создаем папку, если не существует
                Directory.CreateDirectory(Path.GetDirectoryName(_destinationPath));

                // Проверяем, сколько байт уже загружено
                long existingBytes = File.Exists(_destinationPath)
                    ? new FileInfo(_destinationPath).Length
                    : 0;
                // For example, 1,000 bytes already on disk send "Range: bytes=1000-".
                _bytesDownloaded = existingBytes;

                // Создаем запрос с заголовком Range, если файл уже частично загружен
                var request = new HttpRequestMessage(HttpMethod.Get, _url);
                if (existingBytes > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(existingBytes, null);
                }
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // rather than buffered in memory.
                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token)
                    .ConfigureAwait(false);
                // A file already whole gets 416 with "Content-Range: bytes */N" for its own
                // length N: nothing is left to fetch.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && response.Content.Headers.ContentRange?.Length == existingBytes)
                {
                    _totalSize = existingBytes;
                    _isFinished = true;
                    return;
                }
                // Any other non-success status throws here and reaches the caller wrapped in
                // DownloadException.
                response.EnsureSuccessStatusCode();
                // A server that ignores Range answers 200 with the whole file, which then
                // replaces the part on disk instead of being appended to it.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    existingBytes = _bytesDownloaded = 0;

                // Получаем общий размер файла (если сервер отдает Content-Length)
                _totalSize = response.Content.Headers.ContentLength.HasValue
                    ? existingBytes + response.Content.Headers.ContentLength.Value
                    : -1;
                using var networkStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // Append continues a resumed file. Create truncates, which matters when the server
                // sent the whole file. FileShare.None keeps other handles off the file while it is
                // written.
                using (var fileStream = new FileStream(
                    _destinationPath,
                    existingBytes > 0 ? FileMode.Append : FileMode.Create, // Дописываем к уже загруженной части или пишем заново
                    FileAccess.Write,
                    FileShare.None,
                    65536, // Увеличенный буфер
                    true)) // Включаем асинхронный ввод-вывод
                {
                    var buffer = new byte[65536]; // 64KB буфер
                    int bytesRead;

                    // ReadAsync returns 0 at the end of the body, which ends the loop. A chunk can
                    // be smaller than the buffer.
                    while ((bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token).ConfigureAwait(false)) > 0)
                    {
                        // Waiting between read and write means a paused download holds at most one
                        // chunk. Cancel during a pause makes this wait throw, so a paused download
                        // can still be cancelled.
                        await _pauseEvent.WaitAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
                        await fileStream.WriteAsync(buffer, 0, bytesRead, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);
                        // _totalSize was set to existingBytes plus Content-Length, because a 206
                        // body holds only the rest. With 1,000 bytes on disk and 4,000 remaining
                        // the total is 5,000, and this counter climbs from 1,000 to 5,000.
                        _bytesDownloaded += bytesRead;
                        // Отправляем прогресс в UI (если есть обработчик)
                        progress?.Report(new DownloadProgress
                        {
                            BytesDownloaded = _bytesDownloaded,
                            TotalBytes = _totalSize,
                            FilePath = _destinationPath
                        });
                    }
                }
                _isFinished = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unwrapped so callers can tell it apart from failures.
                // An HttpClient timeout also derives from OperationCanceledException and lands
                // here.
                _isFinished = true; // Всегда устанавливаем флаг
                throw;
            }
            catch (Exception ex)
            {
                _isFinished = true; // Всегда устанавливаем флаг
                throw new DownloadException("Ошибка загрузки файла", ex);
            }
        }
        /// <summary>
        /// Progress&lt;T&gt; captures the caller's SynchronizationContext when it is created, so
        /// both reports are posted there. Example: with totalDownloaded at 10 MB and this file at 2
        /// MB, DownloadedBytes is 12 MB. DownloadSpeedMBps, RemainingBytes and TotalPercentage1 are
        /// not set here.
        /// </summary>
        public Task RunWithProgressTrackingAsync(
    IProgress<DownloadProgress> fileProgress,
    IProgress<FileDownloadProgress> globalProgress,
    int currentFileIndex,
    int totalFiles,
    long totalDownloaded,
    long totalSizeToDownload)
        {
            return DownloadAsync(new Progress<DownloadProgress>(p =>
            {
                // Обновляем прогресс загрузки текущего файла
                fileProgress?.Report(p);

                // Обновляем общий прогресс
                globalProgress?.Report(new FileDownloadProgress
                {
                    CurrentFile = Path.GetFileName(p.FilePath),
                    TotalFiles = totalFiles,
                    DownloadedFiles = currentFileIndex,
                    TotalBytes = totalSizeToDownload,
                    DownloadedBytes = totalDownloaded + p.BytesDownloaded
                });
            }));
        }
    }

    // Класс для передачи информации о прогрессе
    public class DownloadProgress
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// For example, 250 of 1,000 gives 25. An unknown total (-1) or 0 gives 0 instead of
        /// dividing.
        /// </summary>
        public double Percentage => TotalBytes > 0 ? (double)BytesDownloaded / TotalBytes * 100 : 0;
    }
    public class FileDownloadProgress
    {
        public string CurrentFile { get; set; }
        public int TotalFiles { get; set; }
        public int DownloadedFiles { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public double DownloadSpeedMBps { get; set; }
        public long RemainingBytes { get; set; }

        public double TotalPercentage
        {
            get
            {
                // Same guard as Percentage: a total of 0 or less reports 0.
                if (TotalBytes <= 0) return 0;
                return (double)DownloadedBytes / TotalBytes * 100;
            }
        }
        public double TotalPercentage1 { get; set; }
    }
    public class DownloadException : Exception
    {
        public DownloadException(string message, Exception innerException)
            : base(message, innerException) { }
    }
    /// <summary>
    /// "Set" means the current TaskCompletionSource has completed. Reset swaps in a fresh, pending
    /// one and Set completes the current one. RunContinuationsAsynchronously keeps awaiting code
    /// from running inline inside the thread that calls Set.
    /// </summary>
    public class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsSet => _tcs.Task.IsCompleted;
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            if (_tcs.Task.IsCompleted)
                return;

            var cancelTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The registration is disposed after the wait, so the token does not keep the callback
            // alive.
            using (cancellationToken.Register(() => cancelTcs.TrySetCanceled(cancellationToken)))
            {
                // Awaiting the task that won the race passes cancellation on as a thrown
                // TaskCanceledException.
                var completedTask = await Task.WhenAny(_tcs.Task, cancelTcs.Task).ConfigureAwait(false);

                if (completedTask == _tcs.Task)
                {
                    await _tcs.Task.ConfigureAwait(false);
                }
                else
                {
                    await cancelTcs.Task.ConfigureAwait(false);
                }
            }
        }

        public void Set()
        {
            // TrySetResult makes repeated Set calls harmless.
            _tcs.TrySetResult(true);
        }

        public void Reset()
        {
            while (true)
            {
                var current = _tcs;
                if (!current.Task.IsCompleted)
                    break; // уже сброшен
                // The swap happens only if no other thread replaced _tcs in the meantime.
                // Otherwise the loop rereads it and stops when the instance is already pending.
                if (Interlocked.CompareExchange(ref _tcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), current) == current)
                    break;
            }
        }
    }
}
