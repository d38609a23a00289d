/*
 * Tests the game file check and Downloader against real files in temporary folders.
 * GameFileCheckTests writes a four-byte gta_sa.exe and checks when NeedsDownload reports a file
 * missing, short or wrong. DownloaderTests runs an HttpListener on a loopback port that serves one
 * fixed 300,000-byte body and records the last Range header. It covers resuming, a server that
 * ignores Range, pausing, cancelling and a 404. Dispose closes the listener, which ends the
 * serving loop, and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SampLauncher;
using Xunit;

public class GameFileCheckTests
{
    [Fact]
    public void NeedsDownload_FollowsMissingSizeAndChecksum()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        byte[] content = { 1, 2, 3, 4 };
        File.WriteAllBytes(Path.Combine(folder, "gta_sa.exe"), content);
        // ToHexString returns upper case, while the manifest form built below is lower case.
        string md5 = Convert.ToHexString(MD5.HashData(content));
        var file = new GameFile { Path = "gta_sa.exe", Size = content.Length, Checksum = md5.ToLowerInvariant() };

        Assert.False(file.NeedsDownload(folder, fullCheck: true));
        // A missing file, or one whose size differs from the manifest, needs downloading even on a
        // quick check.
        Assert.True(new GameFile { Path = "missing.dll", Size = 4 }.NeedsDownload(folder, false));
        Assert.True(new GameFile { Path = "gta_sa.exe", Size = 5 }.NeedsDownload(folder, false));

        var wrongSum = new GameFile { Path = "gta_sa.exe", Size = 4, Checksum = new string('0', 32) };
        // When the size is right, a quick check accepts the file whatever its checksum; only
        // fullCheck compares the hash.
        Assert.False(wrongSum.NeedsDownload(folder, fullCheck: false));
        Assert.True(wrongSum.NeedsDownload(folder, fullCheck: true));
    }
}

public sealed class DownloaderTests : IDisposable
{
    /// <summary>
    /// The bytes vary with position (i * 7, wrapping at 256), so a part file joined or repeated
    /// wrongly would not equal this array.
    /// </summary>
    private readonly byte[] _content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _baseUrl;
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpClient _client = new HttpClient();
    /// <summary>
    /// Holds the Range header of the latest request to /file or /whole, or null when that request
    /// sent none.
    /// </summary>
    private string? _lastRange;

    public DownloaderTests()
    {
        int port;
        // An HttpListener prefix needs a concrete port, so a free one is taken from a TcpListener
        // on port 0 and released before the listener claims it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// Serves the content at /file, honouring "Range: bytes=N-", and at /whole, ignoring Range;
    /// any other path is 404.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var response = context.Response;
            string path = context.Request.Url!.AbsolutePath;
            if (path != "/file" && path != "/whole")
            {
                response.StatusCode = 404;
                response.Close();
                continue;
            }
            _lastRange = context.Request.Headers["Range"];
            int from = 0;
            if (_lastRange != null && path == "/file")
            {
                // For example, bytes=100000- gives from = 100000, status 206, Content-Range bytes
                // 100000-299999/300000 and a 200000-byte body.
                from = int.Parse(_lastRange.Substring("bytes=".Length).TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{_content.Length - 1}/{_content.Length}");
            }
            // A request to /whole, or one without Range, gets status 200 and all 300000 bytes.
            response.ContentLength64 = _content.Length - from;
            // Write errors from a client that stopped reading are ignored.
            try { await response.OutputStream.WriteAsync(_content.AsMemory(from)); }
            catch (Exception) { }
            response.Close();
        }
    }

    [Fact]
    public async Task PartFile_IsCompletedAndProgressReachesTheTotal()
    {
        string path = Path.Combine(_folder, "models", "gta3.img");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A third of the file is already on disk, so the request should ask only for the rest.
        File.WriteAllBytes(path, _content[..100_000]);
        var reachedTotal = new TaskCompletionSource<FileDownloadProgress>();
        var progress = new Progress<FileDownloadProgress>(p =>
        {
            // Progress posts its callback asynchronously, so the test waits on this source instead
            // of checking right after the download.
            if (p.DownloadedBytes == _content.Length) reachedTotal.TrySetResult(p);
        });

        await new Downloader(_client, _baseUrl + "file", path)
            .RunWithProgressTrackingAsync(null!, progress, 1, 1, 0, _content.Length);

        Assert.Equal("bytes=100000-", _lastRange);
        Assert.Equal(_content, File.ReadAllBytes(path));
        var last = await reachedTotal.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(100, last.TotalPercentage);
        Assert.Equal("gta3.img", last.CurrentFile);
    }

    [Fact]
    public async Task PartFile_FromAServerIgnoringRange_IsReplacedByTheWholeFile()
    {
        string path = Path.Combine(_folder, "gta_sa.exe");
        File.WriteAllBytes(path, _content[..100_000]);

        var downloader = new Downloader(_client, _baseUrl + "whole", path);
        await downloader.DownloadAsync();

        Assert.Equal(_content, File.ReadAllBytes(path));
        // The 100000 bytes already on disk are replaced, not kept in front of the body.
        Assert.Equal(_content.Length, downloader.TotalSize);
    }

    [Fact]
    public async Task PausedDownload_WaitsAndCompletesOnResume()
    {
        string path = Path.Combine(_folder, "paused.bin");
        var downloader = new Downloader(_client, _baseUrl + "file", path);
        // The download is paused before it starts. After 300 ms the task is still pending and
        // IsPaused holds.
        downloader.Pause();

        var download = downloader.DownloadAsync();
        await Task.Delay(300);
        Assert.False(download.IsCompleted);
        Assert.True(downloader.IsPaused);

        downloader.Resume();
        await download.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(_content, File.ReadAllBytes(path));
        Assert.Equal(_content.Length, downloader.TotalSize);
    }

    [Fact]
    public async Task Cancel_EndsInOperationCanceled()
    {
        var downloader = new Downloader(_client, _baseUrl + "file", Path.Combine(_folder, "cancelled.bin"));
        downloader.Pause();
        var download = downloader.DownloadAsync();
        await Task.Delay(200);

        // The download is cancelled while paused. ThrowsAny also accepts TaskCanceledException,
        // which derives from OperationCanceledException.
        downloader.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
        Assert.True(downloader.IsFinished);
    }

    [Fact]
    public async Task NotFound_EndsInDownloadExceptionAndFinished()
    {
        var downloader = new Downloader(_client, _baseUrl + "missing", Path.Combine(_folder, "missing.bin"));

        await Assert.ThrowsAsync<DownloadException>(() => downloader.DownloadAsync());
        Assert.True(downloader.IsFinished);
    }

    public void Dispose()
    {
        _listener.Close();
        _client.Dispose();
        // The delete is recursive, so it also removes subfolders the tests created, such as
        // models.
        Directory.Delete(_folder, true);
    }
}
