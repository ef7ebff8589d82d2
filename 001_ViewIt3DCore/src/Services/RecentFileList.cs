namespace ViewIt3D.Core.Services;

/// <summary>
/// Decides which entries of the recent-files list are gone for good: a file counts as missing
/// only when its drive or share is reachable and the file is not there; an entry on a drive that
/// is just not connected stays.
/// </summary>
public static class RecentFileList
{
    /// <summary>The root of <paramref name="path"/> (drive or share) exists.</summary>
    public static bool RootReachable(string path, Func<string, bool> directoryExists)
    {
        string? root;
        try { root = Path.GetPathRoot(path); }
        catch (ArgumentException) { return false; }
        return !string.IsNullOrEmpty(root) && directoryExists(root);
    }

    /// <summary>The paths that do not exist although their root is reachable.</summary>
    public static IReadOnlyCollection<string> Missing(IEnumerable<string> paths, Func<string, bool> exists,
        Func<string, bool> directoryExists) =>
        paths.Where(p => !exists(p) && RootReachable(p, directoryExists)).ToList();
}
