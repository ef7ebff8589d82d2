namespace ViewIt3D.Core.Services;

/// <summary>
/// Crash-Bericht: Ordner und Metadaten.
/// </summary>
public sealed record CrashReport(string Folder, CrashKind Kind, DateTime Time, bool TestRun,
    string Build, string Place);
