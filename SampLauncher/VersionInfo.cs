namespace SampLauncher;

// Класс для хранения информации о версии
public class VersionInfo
{
    /// <summary>
    /// Lowercase names have to match the JSON keys, because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    public string version { get; set; }
    public string downloadUrl { get; set; }
}
