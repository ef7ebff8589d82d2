using System.Globalization;
using System.Linq;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// Which kind of content the records of a scan hold.
/// </summary>
public enum CsfPart
{
    /// <summary>Laser returns.</summary>
    LaserPoints,

    /// <summary>Metadata captured with the frames: images and targets.</summary>
    FrameData,

    /// <summary>Captured photos.</summary>
    Photos,

    /// <summary>Meshes.</summary>
    Meshes,

    /// <summary>Calibration of the laser planes.</summary>
    Calibration,

    /// <summary>A recording block that is encrypted.</summary>
    Encrypted,

    /// <summary>A section without a known kind.</summary>
    Other,
}

/// <summary>
/// The shares of one scan file.
/// </summary>
public sealed class CsfUsage
{
    /// <summary>File size on disk, 0 when unknown. Every share below is judged against the uncompressed contents, <see cref="TotalBytes"/>.</summary>
    public long FileBytes { get; set; }

    /// <summary>Uncompressed bytes of one part.</summary>
    public long this[CsfPart part] => _bytes[(int)part];

    /// <summary>Uncompressed bytes of all records.</summary>
    public long TotalBytes => _bytes.Sum();

    /// <summary>Adds <paramref name="bytes"/> of one part.</summary>
    public void Add(CsfPart part, long bytes) => _bytes[(int)part] += bytes;

    /// <summary>Adds one record in a top-level section, counting 16 bytes of header with it.</summary>
    internal void Add(CsfRecord record) => Add(record.Section switch
    {
        0 => CsfPart.Calibration,
        1 when record.Kind == 2 => CsfPart.LaserPoints,
        1 when record.Kind == 12 => CsfPart.Photos,
        1 => CsfPart.FrameData,
        3 => CsfPart.Meshes,
        _ => CsfPart.Other,
    }, record.Length + 16L);

    /// <summary>Share of each part in the uncompressed contents, largest first, for display next to the scan.</summary>
    public List<(string Label, string Value)> Facts()
    {
        var facts = new List<(string, string)>();
        var total = TotalBytes;
        // With no recorded bytes the list stays empty, without even the file line, and the shares
        // below never divide by zero.
        if (total <= 0) return facts;
        // A FileBytes of 0 still shows as "0 B" packed; only the unpacked total decides whether
        // any facts appear.
        facts.Add((L.T("Datei"), L.F("{0} gepackt, {1} entpackt", Size(FileBytes), Size(total))));
        // Empty parts are left out; OrderByDescending is stable, so parts of equal size keep their
        // enum order.
        foreach (var part in Enum.GetValues<CsfPart>()
                     .Where(p => this[p] > 0)
                     .OrderByDescending(p => this[p]))
        {
            // Shares are of the uncompressed total, so together they come to about 100 % whatever
            // FileBytes holds.
            facts.Add((Label(part), Size(this[part]) + " · " + Share(100.0 * this[part] / total)));
        }
        return facts;
    }

    /// <summary>Name of a part as it appears in the detail table.</summary>
    public static string Label(CsfPart part) => part switch
    {
        CsfPart.LaserPoints => L.T("Laserpunkte"),
        CsfPart.FrameData => L.T("Metadaten (Bilder, Targets)"),
        CsfPart.Photos => L.T("Fotos"),
        CsfPart.Meshes => L.T("Netze"),
        CsfPart.Calibration => L.T("Kalibrierung (Laserebenen)"),
        CsfPart.Encrypted => L.T("Verschlüsselter Block"),
        _ => L.T("Sonstiges"),
    };

    /// <summary>
    /// Anything that would round to 0.0 reads "&lt; 0.1 %": 0.04 gives "&lt; 0.1 %", 12.34 gives
    /// "12.3 %". The decimal separator follows the current culture.
    /// </summary>
    private static string Share(double percent) =>
        percent >= 0.05
            ? percent.ToString("0.0", CultureInfo.CurrentCulture) + " %"
            : "< " + 0.1.ToString("0.0", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Binary units with one decimal place: 1536 gives "1.5 KB", 1023 gives "1023 B", 3221225472
    /// gives "3.0 GB".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        >= 1024 * 1024 * 1024L => (bytes / 1073741824.0).ToString("0.0", CultureInfo.CurrentCulture) + " GB",
        >= 1024 * 1024L => (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
        >= 1024L => (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB",
        _ => $"{bytes} B",
    };

    // Bytes of the records, header included, per part.
    private readonly long[] _bytes = new long[Enum.GetValues<CsfPart>().Length];
}
