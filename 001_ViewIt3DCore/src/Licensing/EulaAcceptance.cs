/*
 * Stores license-terms acceptance as a small JSON file holding the accepted version and a UTC
 * timestamp. IsAccepted compares the stored version exactly with the requested one, and Accept
 * overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.Core.Licensing;

public sealed class EulaAcceptance
{
    private readonly string _path;
    public EulaAcceptance(string filePath) => _path = filePath;
    public static string DefaultFilePath => Path.Combine(CrashStore.DefaultRoot, "Lizenzbedingungen.json");

    public bool IsAccepted(string version)
    {
        try
        {
            if (!File.Exists(_path)) return false;
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path));
            // A different version, a missing file, an unreadable file or malformed JSON all count
            // as not accepted.
            return entry?.Version == version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    public void Accept(string version)
    {
        // Creates the folder first so the write does not fail on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Entry(version, DateTime.UtcNow)));
    }

    private sealed record Entry(string Version, DateTime AcceptedUtc);
}
