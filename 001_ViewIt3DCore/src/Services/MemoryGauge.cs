using System.Globalization;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Services;

/// <summary>
/// One reading of a memory pool (the graphics budget or the machine's RAM): bytes in use out of
/// the bytes available, with the level the status bar colours it by (orange from 70 %, red from
/// 90 % in use).
/// </summary>
public readonly record struct MemoryGauge(long Used, long Total)
{
    private const double GiB = 1024.0 * 1024 * 1024;

    /// <summary>Bytes still available; never below zero, even when a pool reports more in use than it holds.</summary>
    public long Free => Math.Max(0, Total - Used);

    /// <summary>
    /// The thresholds are inclusive and compared in whole bytes: exactly 70 % warns, exactly 90 %
    /// is critical. A pool of no size reports Normal.
    /// </summary>
    public MemoryLevel Level =>
        Total <= 0 ? MemoryLevel.Normal
        : Used * 100 >= Total * 90 ? MemoryLevel.Critical
        : Used * 100 >= Total * 70 ? MemoryLevel.Warning
        : MemoryLevel.Normal;

    /// <summary>The free amount for the status bar, e.g. "3,2 GB frei".</summary>
    public string FreeText(CultureInfo culture) =>
        string.Format(culture, L.T("{0:0.0} GB frei"), Free / GiB);

    /// <summary>The amount in use with its share, e.g. "12,8 von 16,0 GB belegt (80 %)".</summary>
    public string UsedText(CultureInfo culture) =>
        string.Format(culture, L.T("{0:0.0} von {1:0.0} GB belegt ({2:0} %)"),
            Used / GiB, Total / GiB, Total > 0 ? 100.0 * Used / Total : 0);
}
