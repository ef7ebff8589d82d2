namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Summary of a deviation result: how many values there are and how many found the reference,
/// their spread, their shares inside and on either side of the tolerance band, and a histogram
/// over the colour range (values beyond it count in the end bins).
/// </summary>
public sealed record DeviationStatistics(
    long Count,
    long Valid,
    double Min,
    double Max,
    double Mean,
    double Rms,
    double StdDev,
    double InTolerancePercent,
    double AbovePercent,
    double BelowPercent,
    int[] Histogram,
    double HistogramMin,
    double HistogramMax);
