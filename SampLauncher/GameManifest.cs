using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SampLauncher;

/// <summary>
/// TotalSize is stored, not computed, so it may differ from the sum of Files[].Size.
/// </summary>
public class GameManifest
{
    public string Version { get; set; }       // Версия игры
    public long TotalSize { get; set; }       // Общий размер всех файлов
    public List<GameFile> Files { get; set; } // Список файлов для загрузки
}

public class GameFile
{
    public string Path { get; set; }   // Относительный путь к файлу в папке игры
    public string Url { get; set; }    // URL для скачивания файла
    public long Size { get; set; }     // Размер файла в байтах
    public string Checksum { get; set; } // Контрольная сумма файла (опционально)

    /// <summary>
    /// True when the file is missing under gameFolder, has another size, or, with fullCheck, has
    /// an MD5 (hex, any case) other than a given Checksum.
    /// </summary>
    public bool NeedsDownload(string gameFolder, bool fullCheck)
    {
        var info = new FileInfo(System.IO.Path.Combine(gameFolder, Path));
        if (!info.Exists || info.Length != Size)
            return true;
        if (!fullCheck || string.IsNullOrEmpty(Checksum))
            return false;
        using var stream = info.OpenRead();
        return !Convert.ToHexString(MD5.HashData(stream)).Equals(Checksum, StringComparison.OrdinalIgnoreCase);
    }
}
