/*
 * Runs the built Updater as a separate `dotnet` process and judges it only by the files it leaves
 * behind. Each test builds an app folder under a fresh temporary root, calls RunUpdater with that
 * root as the working directory, and then asserts what was replaced, kept or never written. The
 * constructor creates the root and Dispose deletes it with all its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

/// <summary>
/// Runs the built Updater as UpdateWindow starts it. The Updater lowercases paths, so every
/// folder and file here is lowercase or reached through a lowercase link.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The "n" format gives lowercase hex with no hyphens, so the root's own name stays lowercase.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("n"));

    public UpdaterTests() => Directory.CreateDirectory(_root);

    /// <summary>
    /// The Updater's relative arguments resolve against workingDirectory; a null culture leaves the
    /// child's environment inherited unchanged.
    /// </summary>
    private static void RunUpdater(string updaterDll, string workingDirectory, string? culture, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory };
        if (culture != null)
            startInfo.Environment["LC_ALL"] = culture;
        // ArgumentList passes each item as one argument, so paths with spaces are not split.
        startInfo.ArgumentList.Add(updaterDll);
        foreach (string arg in args)
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        // Only the 60-second exit is checked, not the exit code; every outcome is read from the
        // file system afterwards.
        Assert.True(process.WaitForExit(60_000), "the Updater did not exit");
    }

    [Fact]
    public void Update_ReplacesOldFilesAndKeepsSettingsUpdaterAndBin()
    {
        string app = Path.Combine(_root, "app");
        Directory.CreateDirectory(Path.Combine(app, "bin"));
        File.WriteAllText(Path.Combine(app, "old.txt"), "old");
        File.WriteAllText(Path.Combine(app, "settings.json"), "{\"kept\":true}");
        File.WriteAllText(Path.Combine(app, "updater.exe"), "running updater");
        File.WriteAllText(Path.Combine(app, "bin", "keep"), "game file");
        using (var zip = ZipFile.Open(Path.Combine(app, "update.zip"), ZipArchiveMode.Create))
        {
            // "../outside.txt" points outside the app folder, and "Updater.exe" differs from the
            // existing updater.exe only in case.
            foreach (var (name, text) in new[] { ("new.txt", "new"), ("../outside.txt", "escape"), ("Updater.exe", "new updater") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            // An entry name ending in a slash is a directory entry, expected to become the data
            // folder.
            zip.CreateEntry("data/");
        }

        // The arguments are the zip path and the app folder, both relative to _root.
        RunUpdater(Path.Combine(AppContext.BaseDirectory, "Updater.dll"), _root, null, "app/update.zip", "app");

        Assert.False(File.Exists(Path.Combine(app, "old.txt")));
        Assert.Equal("{\"kept\":true}", File.ReadAllText(Path.Combine(app, "settings.json")));
        Assert.Equal("running updater", File.ReadAllText(Path.Combine(app, "updater.exe")));
        Assert.Equal("game file", File.ReadAllText(Path.Combine(app, "bin", "keep")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "new.txt")));
        Assert.True(Directory.Exists(Path.Combine(app, "data")));
        // A resolved "../" entry would have landed here, directly in _root.
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        Assert.False(File.Exists(Path.Combine(app, "update.zip")));
    }

    [Fact]
    public void Update_UnderTurkishCulture_KeepsSettingsInAFolderWithCapitalI()
    {
        // Windows finds a path in any case; a lowercase link to the folder stands in for that.
        string app = Path.Combine(_root, "Item");
        Directory.CreateDirectory(app);
        // Under Turkish rules, lowercasing "I" gives dotless "ı", so only a lowercase "item" path
        // reaches this folder through the link.
        Directory.CreateSymbolicLink(Path.Combine(_root, "item"), app);
        File.WriteAllText(Path.Combine(app, "settings.json"), "{\"kept\":true}");
        File.WriteAllText(Path.Combine(app, "old.txt"), "old");
        using (var zip = ZipFile.Open(Path.Combine(app, "update.zip"), ZipArchiveMode.Create))
            zip.CreateEntry("new.txt");

        RunUpdater(Path.Combine(AppContext.BaseDirectory, "Updater.dll"), _root, "tr_TR.UTF-8", "Item/update.zip", "Item");

        Assert.False(File.Exists(Path.Combine(app, "old.txt")));
        Assert.True(File.Exists(Path.Combine(app, "new.txt")));
        Assert.Equal("{\"kept\":true}", File.ReadAllText(Path.Combine(app, "settings.json")));
    }

    [Fact]
    public void TooFewArguments_OnlyLogsUsage()
    {
        string tool = Path.Combine(_root, "tool");
        Directory.CreateDirectory(tool);
        // Only these two files are copied, and the log appears beside the dll.
        foreach (string file in new[] { "Updater.dll", "Updater.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(tool, file));

        RunUpdater(Path.Combine(tool, "Updater.dll"), _root, null, "only-one.zip");

        string[] log = File.ReadAllLines(Path.Combine(tool, "updater.log"));
        Assert.Single(log);
        Assert.EndsWith("Usage: Updater.exe <UpdateZipPath> <AppFolder>", log[0]);
        // Three files means the two copies plus updater.log, and nothing else.
        Assert.Equal(3, Directory.GetFiles(tool).Length);
        // The root holds only the tool folder, so nothing was extracted.
        Assert.Single(Directory.GetFileSystemEntries(_root));
    }

    /// <summary>
    /// A recursive delete also removes the symbolic link left by the Turkish-culture test.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);
}
