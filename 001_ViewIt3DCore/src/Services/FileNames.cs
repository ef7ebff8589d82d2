namespace ViewIt3D.Core.Services;

/// <summary>File names that the program proposes, for instance in save dialogs.</summary>
public static class FileNames
{
    /// <summary>The characters Windows forbids in a file name, whatever system this runs on.</summary>
    private static readonly char[] Invalid =
        ['"', '<', '>', '|', ':', '*', '?', '\\', '/', .. Enumerable.Range(0, 32).Select(i => (char)i)];

    /// <summary>
    /// <paramref name="name"/> as a valid file name: each forbidden character becomes "_", surrounding
    /// spaces and trailing dots go. A name left without a stem gets <paramref name="fallback"/> as its
    /// stem, e.g. ".png" gives "Datei.png".
    /// </summary>
    public static string Clean(string name, string fallback)
    {
        var clean = string.Concat(name.Select(c => Invalid.Contains(c) ? '_' : c)).Trim().TrimEnd('.', ' ');
        return Path.GetFileNameWithoutExtension(clean).Trim().Length > 0 ? clean : fallback + Path.GetExtension(clean);
    }
}
