using System.Globalization;
using System.IO;
using System.Reflection;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App;

/// <summary>
/// Kenntlichkeit des laufenden Programms: Schritt plus Build-Stand. Wer einen Fehler meldet,
/// nennt damit gleich die Version, an der es hängt. Die Zahl trägt der Zähler im Versionsstempel
/// (BuildNumber), das Datum ist der Zeitpunkt dieses Baus.
/// </summary>
public static class BuildInfo
{
    /// <summary>Erzeugungswert beim Bauen: "Build 147 (a1b2c3d)  ·  04.08.2025 10:12".</summary>
    private static readonly string? Composed = Compose();

    /// <summary>
    /// Kennzeichnet diesen Schritt bis zur Freigabe. Leer lassen, wenn aus Schritt und Build
    /// nichts Geteiltes mehr wird.
    /// </summary>
    public const string Stage = "RC 1";

    /// <summary>
    /// Falls back to a localized "build unknown" text when Compose found neither a build number nor
    /// an existing executable.
    /// </summary>
    public static string Text => Composed ?? L.T("Build unbekannt");

    /// <summary>Die nackte Build-Zahl, <c>null</c> bei einem ungestempelten Bau.</summary>
    public static int? Number { get; }

    /// <summary>
    /// An empty Stage also drops its separator, so titles never show a doubled "  ·  ".
    /// </summary>
    private static string StagePart => Stage.Length > 0 ? "  ·  " + Stage : "";

    /// <summary>Fenstertitel: "VIEW IT 3D  ·  …".</summary>
    public static string WindowTitle => "VIEW IT 3D" + StagePart + "  ·  " + Text;

    /// <summary>Titelleiste: "VIEW IT 3D  ·  by SCAN IT 3D  ·  …".</summary>
    public static string TitleBarText => "VIEW IT 3D" + StagePart + "  ·  by SCAN IT 3D  ·  " + Text;

    private static string? Compose()
    {
        var metadata = typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                        .ToList();
        // A missing key yields "" rather than null, so the checks below only need to test Length.
        string Value(string key) => metadata.FirstOrDefault(m => m.Key == key)?.Value?.Trim() ?? "";

        var build  = Value("BuildNumber");
        var hash   = Value("BuildHash");

        var parts = new List<string>();
        if (build.Length > 0)
            // Zählerstand und Quellstand sind zusammen die eindeutige Adresse eines Standes.
            parts.Add(hash.Length > 0 ? $"Build {build} ({hash})" : "Build " + build);

        var exe = Environment.ProcessPath;
        // The date is the executable's last write time, formatted with the fixed de-CH culture as
        // day.month.year hours:minutes, whatever the user's culture.
        if (exe != null && File.Exists(exe))
            parts.Add(File.GetLastWriteTime(exe).ToString("dd.MM.yyyy HH:mm",
                                                          CultureInfo.GetCultureInfo("de-CH")));
        return parts.Count > 0 ? string.Join("  ·  ", parts) : null;
    }

    static BuildInfo()
    {
        int n;
        // Number parses the same BuildNumber metadata on its own; a missing, non-numeric, zero or
        // negative value gives null.
        Number = int.TryParse(typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                               .FirstOrDefault(m => m.Key == "BuildNumber")
                                               ?.Value?.Trim(), out n) && n > 0 ? n : null;
    }
}
