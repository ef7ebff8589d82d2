using System.Text.Json;
using System.Text.Json.Serialization;

namespace ViewIt3D.Core.Services;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as JSON. A missing or unreadable file gives the
/// defaults, so a damaged file never keeps the program from starting.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;

    public SettingsStore(string filePath) => _path = filePath;

    /// <summary>Einstellungen.json in the program's folder under LocalApplicationData.</summary>
    public static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ViewIt3D", "Einstellungen.json");

    public AppSettings Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            SessionLog.Write("Einstellungen nicht lesbar, es gelten die Vorgaben: " + e.Message);
            return new();
        }
    }

    /// <summary>
    /// Writes a temporary file first and moves it over the old one, so a crash while saving leaves
    /// the previous settings whole. A failure is logged, never thrown.
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SessionLog.Write("Einstellungen nicht gespeichert: " + e.Message);
        }
    }
}
