using System.Collections.Generic;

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
}
