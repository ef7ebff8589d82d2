using ViewIt3D.Core.Services;
using System.IO;

namespace ViewIt3D.App.Services;

/// <summary>
/// Schreibt Ausnahmen in <c>Fehler.log</c> im Absturzordner. Kein MessageBox / Dialog:
/// Protokollieren darf die App nicht zu Fall bringen. Jede Ausnahme wird zusätzlich als Einzeiler
/// in <see cref="SessionLog"/> festgehalten; die ausführliche Stapelablage steht in der Datei.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// Sits beside the crash store, whose folder may not exist yet, so Write creates it on every
    /// call.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(CrashStore.DefaultRoot, "Fehler.log");
    static readonly object Gate = new();

    /// <summary>Logs an exception that was caught on a dialog path (e.g. an import error).</summary>
    public static void Write(string source, Exception? ex)
    {
        // A null exception writes nothing, neither to the session log nor to the file.
        if (ex == null) return;
        SessionLog.Write($"Fehler [{source}] {ex.GetType().Name}: {ex.Message} (Stapel in Fehler.log)");
        try
        {
            // Serialises writers in this process so that the size check, delete and append never
            // interleave.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Einfache Rotation: zu große Logs fangen neu an.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_048_576)
                    File.Delete(FilePath);
                // The size check runs before appending, so the file may pass 1 MiB by one entry
                // before the next write starts it anew.
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {ex}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch { /* Logging darf die App nicht weiter beschädigen */ }
    }
}
