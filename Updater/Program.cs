/*
 * Replaces an application's files with an update archive's contents once that application has
 * exited, then starts its executable again. RunUpdater waits by polling IsMainAppRunning, deletes
 * the app folder's files except the archive, settings, the updater and anything under bin, then
 * extracts the archive over the folder and deletes it. Progress and errors go only to a log
 * through Log, and a failed extraction returns before the archive is removed or the app
 * relaunched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

class Program
{
    private static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.log");

    private static void Log(string message)
    {
        // Logging failures are swallowed so writing the log can never stop the update.
        try
        {
            File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    static void Main(string[] args)
    {
        // An exception escaping outside the try below is still recorded before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            Log("Необработанная ошибка: " + e.ExceptionObject.ToString());
        };

        try
        {
            RunUpdater(args);
        }
        catch (Exception ex)
        {
            Log("Критическая ошибка: " + ex.ToString());
        }
    }

    static bool IsMainAppRunning()
    {
        // Matches by process name only, so any process with that name, from any folder, keeps the
        // wait going.
        return Process.GetProcessesByName("SampLauncher").Any();
    }

    static void RunUpdater(string[] args)
    {
        // Expects the archive path first and the app folder second; with fewer arguments nothing
        // is changed.
        if (args.Length < 2)
        {
            Log("Usage: Updater.exe <UpdateZipPath> <AppFolder>");
            return;
        }

        // The path is made full and lowercased so it can equal the lowercased full paths compared
        // in the deletion loop.
        string updateZipPath = Path.GetFullPath(args[0].Trim('"')).ToLowerInvariant();
        string appFolder = args[1].Trim('"');

        if (!File.Exists(updateZipPath))
        {
            Log($"Файл обновления не найден: {updateZipPath}");
            return;
        }
        Log(updateZipPath);

        Log("Ожидание завершения основного приложения...");
        // Polls once a second with no timeout, so the updater waits as long as the app runs.
        while (IsMainAppRunning())
        {
            Thread.Sleep(1000);
        }

        Log("Удаление старых файлов...");
        // Built from the full folder path and lowercased as the loop lowercases, so they compare
        // equal to the full paths there under any culture.
        string appFolderPath = Path.GetFullPath(appFolder);
        string settingsFilePath = Path.Combine(appFolderPath, "settings.json").ToLowerInvariant();
        string updaterPath = Path.Combine(appFolderPath, "Updater.exe").ToLowerInvariant();
        string binFolderPath = Path.Combine(appFolderPath, "bin").ToLowerInvariant();
        // Files are enumerated recursively; directories themselves stay, even when emptied.
        foreach (var file in Directory.GetFiles(appFolder, "*", SearchOption.AllDirectories))
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                Log("Пропущен пустой путь.");
                continue;
            }

            string fullFilePath;
            try
            {
                fullFilePath = Path.GetFullPath(file).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Log($"Ошибка получения полного пути файла '{file}': {ex.Message}");
                continue;
            }

            // Example: with app folder C:\App, C:\App\bin\x.dll is kept because it starts with
            // "c:\app\bin\", while C:\App\binary.txt is deleted since the separator after "bin" is
            // required.
            if (fullFilePath == updateZipPath || fullFilePath == settingsFilePath || fullFilePath == updaterPath || fullFilePath.StartsWith(binFolderPath + Path.DirectorySeparatorChar))
                continue;

            try
            {
                // A failed delete is logged and the loop continues, so extraction below may
                // overwrite a file still present.
                File.Delete(fullFilePath);
                Log($"Удалил файл {file}");
            }
            catch (Exception ex)
            {
                Log($"Не удалось удалить файл {file}: {ex.Message}");
            }
        }

        Log("Распаковка обновления...");
        try
        {
            string appFolderFullPath = Path.GetFullPath(appFolder);
            // The trailing separator keeps a sibling such as C:\AppOld from passing the prefix
            // check for C:\App.
            if (!Path.EndsInDirectorySeparator(appFolderFullPath))
                appFolderFullPath += Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(updateZipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Пропускаем Updater.exe
                    if (entry.FullName.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Resolving ".." segments here lets the next check reject entries that would
                    // land outside the app folder.
                    string destinationPath = Path.GetFullPath(Path.Combine(appFolder, entry.FullName));

                    if (!destinationPath.StartsWith(appFolderFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"Пропущен элемент архива вне папки приложения: {entry.FullName}");
                        continue;
                    }

                    // An entry with an empty Name is a directory entry, its full name ending in a
                    // separator.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        string destDirectory = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(destDirectory))
                        {
                            Directory.CreateDirectory(destDirectory);
                        }

                        entry.ExtractToFile(destinationPath, overwrite: true);
                    }

                }
            }
        }
        catch (Exception ex)
        {
            Log($"Ошибка при распаковке: {ex.Message}");
            return;
        }

        try
        {
            File.Delete(updateZipPath);
        }
        catch (Exception ex)
        {
            Log($"Не удалось удалить архив: {ex.Message}");
        }

        string newAppPath = Path.Combine(appFolder, "SampLauncher.exe");
        if (!File.Exists(newAppPath))
        {
            Log($"Новый исполняемый файл не найден: {newAppPath}");
            return;
        }

        Log("Запуск новой версии...");
        try
        {
            // Shell execute launches the new executable as its own process, and the updater does
            // not wait for it.
            Process.Start(new ProcessStartInfo
            {
                FileName = newAppPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log($"Ошибка запуска новой версии: {ex.Message}");
        }
    }
}
