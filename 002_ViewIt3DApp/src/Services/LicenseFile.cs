using System.IO;
using VellaRel.Licensing;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

/// <summary>
/// Die Lizenzdatei am bekannten Ort. Neben den intern gespeicherten Einstellungen, damit eine
/// ausgelieferte Lizenz beim Start gefunden wird, ohne sie importieren zu müssen.
/// </summary>
public static class LicenseFile
{
    public const string FileName = "ViewIT3D-Lizenz.json";

    /// <summary>
    /// Same folder as the settings file; falls back to the working directory when that path has no
    /// directory part.
    /// </summary>
    public static string Path =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SettingsStore.DefaultFilePath) ?? ".", FileName);

    /// <summary>
    /// An absent or unreadable file yields null, so callers treat both as "no licence".
    /// </summary>
    public static string? Read()
    {
        try { return File.Exists(Path) ? File.ReadAllText(Path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static bool Import(string sourcePath, string machineCode, string productId, string publicKey)
    {
        string json;
        try { json = File.ReadAllText(sourcePath); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }

        // The file is verified before it is copied, so an invalid or foreign file never replaces
        // the stored licence.
        if (LicenseCheck.Verify(json, productId, publicKey, out var data) != LicenseProblem.None
            || data == null) return false;
        // Eine Lizenz ordnet sich ihrer Maschine zu; eine fremde wird nicht übernommen.
        if (!string.Equals(data.Machine, machineCode, StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The verified text is stored unchanged, so its signature still checks out on the next
            // read.
            File.WriteAllText(Path, json);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
