using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Services;

/// <summary>
/// Session logs and crash reports under one root: the logs in "Sitzungen", one folder per report
/// in "Berichte", named after its session log. A report folder holds Bericht.txt (for people),
/// Bericht.json (the metadata read back here), copies of the session log, the runtime text and
/// the error log, and the dumps the watchdog writes there.
/// </summary>
public sealed class CrashStore
{
    private const string MetaFile = "Bericht.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _reportsDir;

    public CrashStore(string root)
    {
        SessionsDir = Path.Combine(root, "Sitzungen");
        _reportsDir = Path.Combine(root, "Berichte");
    }

    /// <summary>
    /// The program's data folder under LocalApplicationData. VIEWIT3D_CRASH_DIR replaces it, so the
    /// crash check gives each child run a folder of its own.
    /// </summary>
    public static string DefaultRoot =>
        Environment.GetEnvironmentVariable("VIEWIT3D_CRASH_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ViewIt3D");

    public string SessionsDir { get; }

    /// <summary>Names sort by start time, so ordinal order is age order.</summary>
    public string NewSessionPath(DateTime start, int processId) =>
        Path.Combine(SessionsDir, $"{start:yyyy-MM-dd_HH-mm-ss}_{processId}.log");

    /// <summary>Where the C runtime's stderr of that session goes; not "*.log", so it is never taken for a session.</summary>
    public static string RuntimeTextFor(string sessionLog) => Path.ChangeExtension(sessionLog, ".Laufzeit.txt");

    /// <summary>One folder per session, so the watchdog's dumps and the report land together.</summary>
    public string ReportDirFor(string sessionLog) => Path.Combine(_reportsDir, Path.GetFileNameWithoutExtension(sessionLog));

    public static string KindText(CrashKind kind) => kind switch
    {
        CrashKind.Crash => L.T("Absturz"),
        CrashKind.Aborted => L.T("Ende ohne geordnetes Beenden"),
        CrashKind.Hang => L.T("Hänger der Oberfläche"),
        CrashKind.Swallowed => L.T("Abgefangene Ausnahmen in nativem Code"),
        _ => kind.ToString(),
    };

    /// <summary>
    /// Writes (or rewrites) the report of <paramref name="sessionLog"/>. Build and test-run flag come
    /// from the log's header, the place from the first "Stelle: " line of <paramref name="extra"/>.
    /// </summary>
    public CrashReport WriteReport(string sessionLog, CrashKind kind, DateTime time, IEnumerable<string> extra, string? errorLogPath)
    {
        string dir = ReportDirFor(sessionLog);
        Directory.CreateDirectory(dir);
        string[] log = File.Exists(sessionLog) ? ReadShared(sessionLog).Split('\n') : [];
        string[] lines = extra.ToArray();
        string build = Field(log, "Programm: ") ?? "";
        var report = new CrashReport(dir, kind, time, Field(log, "Testlauf: ")?.Trim() == "ja", build,
            Field(lines, "Stelle: ") ?? "");

        var text = new StringBuilder()
            .AppendLine($"{KindText(kind)} am {time:yyyy-MM-dd HH:mm:ss}")
            .AppendLine("Programm: " + build)
            .AppendLine("Sitzung: " + Path.GetFileName(sessionLog))
            .AppendLine();
        foreach (string line in lines) text.AppendLine(line);
        File.WriteAllText(Path.Combine(dir, "Bericht.txt"), text.ToString());

        CopyShared(sessionLog, Path.Combine(dir, "Sitzung.log"));
        CopyShared(RuntimeTextFor(sessionLog), Path.Combine(dir, "Laufzeit.txt"));
        if (errorLogPath is not null) CopyShared(errorLogPath, Path.Combine(dir, "Fehler.log"));
        File.WriteAllText(Path.Combine(dir, MetaFile), JsonSerializer.Serialize(new Meta(report.Kind, report.Time,
            report.TestRun, report.Build, report.Place, false), Json));
        return report;
    }

    /// <summary>All readable reports, newest first.</summary>
    public IReadOnlyList<CrashReport> Reports() => ReadAll().Select(r => r.Report).ToList();

    /// <summary>
    /// The reports of real runs not announced yet, newest first. Each is marked announced as it is
    /// handed out, so the notice shows it once; test runs are never pending.
    /// </summary>
    public IReadOnlyList<CrashReport> Pending()
    {
        var pending = ReadAll().Where(r => !r.Meta.Shown && !r.Meta.TestRun).ToList();
        foreach (var (report, meta) in pending)
        {
            try { File.WriteAllText(Path.Combine(report.Folder, MetaFile), JsonSerializer.Serialize(meta with { Shown = true }, Json)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        return pending.Select(r => r.Report).ToList();
    }

    /// <summary>Keeps the newest <paramref name="keepSessions"/> session logs and <paramref name="keepReports"/> reports (a dropped report takes its log along); logs in use stay.</summary>
    public void Prune(int keepSessions, int keepReports)
    {
        if (Directory.Exists(SessionsDir))
        {
            foreach (string log in Directory.GetFiles(SessionsDir, "*.log").OrderByDescending(f => f, StringComparer.Ordinal)
                         .Skip(keepSessions).Where(f => !SessionLog.IsInUse(f)))
            {
                TryDelete(() => File.Delete(log));
                TryDelete(() => File.Delete(RuntimeTextFor(log)));
            }
        }

        foreach (var report in Reports().Skip(keepReports))
        {
            TryDelete(() => Directory.Delete(report.Folder, true));
            // Its session log goes too, or CollectOrphans would report that session again at the next start.
            string log = Path.Combine(SessionsDir, Path.GetFileName(report.Folder) + ".log");
            if (!SessionLog.IsInUse(log)) { TryDelete(() => File.Delete(log)); TryDelete(() => File.Delete(RuntimeTextFor(log))); }
        }
    }

    /// <summary>
    /// Reports the sessions that ended without the clean-end marker while no watchdog wrote a report
    /// for them, for instance when the watchdog was off. Logs still in use are running sessions.
    /// </summary>
    public IReadOnlyList<CrashReport> CollectOrphans(string? errorLogPath)
    {
        if (!Directory.Exists(SessionsDir)) return [];
        return Directory.GetFiles(SessionsDir, "*.log")
            .Where(log => !File.Exists(Path.Combine(ReportDirFor(log), MetaFile)) && !SessionLog.IsInUse(log) && !SessionLog.EndedCleanly(log))
            .Select(log => WriteReport(log, CrashKind.Aborted, File.GetLastWriteTime(log),
                ["Ende: ohne geordnetes Beenden, Zeit der letzten Protokollzeile", "Wächter: lief nicht, kein Abbild und kein Stapel"], errorLogPath))
            .ToList();
    }

    /// <summary>Packs a report folder into <paramref name="zipPath"/>, replacing an older file.</summary>
    public static void Zip(string folder, string zipPath)
    {
        File.Delete(zipPath);
        ZipFile.CreateFromDirectory(folder, zipPath);
    }

    private List<(CrashReport Report, Meta Meta)> ReadAll()
    {
        var all = new List<(CrashReport, Meta)>();
        if (!Directory.Exists(_reportsDir)) return all;
        foreach (string dir in Directory.GetDirectories(_reportsDir))
        {
            // A folder without readable metadata (a dump whose report was never written) is skipped.
            try
            {
                var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(Path.Combine(dir, MetaFile)), Json);
                if (meta is not null) all.Add((new CrashReport(dir, meta.Kind, meta.Time, meta.TestRun, meta.Build ?? "", meta.Place ?? ""), meta));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }

        return all.OrderByDescending(r => r.Item1.Time).ToList();
    }

    /// <summary>The rest of the first line holding <paramref name="key"/>, after the key.</summary>
    private static string? Field(IEnumerable<string> lines, string key) =>
        lines.FirstOrDefault(l => l.Contains(key, StringComparison.Ordinal)) is { } line
            ? line[(line.IndexOf(key, StringComparison.Ordinal) + key.Length)..].TrimEnd('\r') : null;

    /// <summary>Reads a file that another process may still be writing.</summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    private static void CopyShared(string source, string target)
    {
        if (!File.Exists(source)) return;
        using var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var to = new FileStream(target, FileMode.Create, FileAccess.Write);
        from.CopyTo(to);
    }

    private static void TryDelete(Action delete)
    {
        try { delete(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Meta(CrashKind Kind, DateTime Time, bool TestRun, string? Build, string? Place, bool Shown);
}
