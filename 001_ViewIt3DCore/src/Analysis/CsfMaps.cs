using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Analysis;

/// <summary>The numbers shown beneath a map's histogram.</summary>
public sealed record CsfMapStatistics(long Valid, long Missing,
                                      double Median, double P10, double P90, double Min, double Max,
                                      int[] Histogram, double HistogramMin, double HistogramMax);

/// <summary>The per-face analysis maps: each is one number per face, painted over the model with its own
/// color band.</summary>
public static class CsfMaps
{
    /// <summary>
    /// Painted on faces without a finite value, in the byte layout Pack builds: red in the low byte
    /// and a fully opaque alpha byte on top.
    /// </summary>
    public const uint NoData = 0xff504646;

    public static string Title(CsfMapKind kind) => kind switch
    {
        CsfMapKind.MeanAngle => L.T("Mittlerer Winkel"),
        CsfMapKind.BestAngle => L.T("Bester Winkel"),
        CsfMapKind.Coverage => L.T("CSF-Karte::Abdeckung"),
        CsfMapKind.FirstSeen => L.T("CSF-Karte::Reihenfolge"),
        _ => L.T("CSF-Karte::Abstand"),
    };

    public static string Unit(CsfMapKind kind) => kind switch
    {
        CsfMapKind.MeanAngle or CsfMapKind.BestAngle => "°",
        CsfMapKind.Coverage => " " + L.T("CSF-Karte::Treffer"),
        CsfMapKind.FirstSeen => " s",
        _ => " mm",
    };

    public static string Description(CsfMapKind kind) => kind switch
    {
        CsfMapKind.MeanAngle => L.T("Mittel aller Aufnahmen: Winkel zwischen Flächennormale und Richtung zum Laser. 0° = senkrecht von vorne."),
        CsfMapKind.BestAngle => L.T("Steilste Aufnahme je Stelle. Rot heißt: Diese Stelle wurde nie steil erfasst."),
        CsfMapKind.Coverage => L.T("Laserpunkte je Netzpunkt, logarithmisch. Rot = selten erfasst, Grün = oft."),
        CsfMapKind.FirstSeen => L.T("Wann die Stelle zum ersten Mal erfasst wurde: Blau = Scan-Anfang, Rot = Scan-Ende."),
        _ => L.T("Mittlerer Abstand vom Laser zur Fläche."),
    };

    public static string Number(CsfMapKind kind, double value) =>
        value.ToString(kind is CsfMapKind.MeanAngle or CsfMapKind.BestAngle ? "0.#" : "0",
                      CultureInfo.CurrentCulture);

    public static string Text(CsfMapKind kind, double value) => Number(kind, value) + Unit(kind);

    /// <summary>Counts and times have no useful midpoint, so they are painted rainbow instead of red↔green.</summary>
    public static bool UsesRainbow(CsfMapKind kind) => kind is CsfMapKind.Coverage or CsfMapKind.FirstSeen;

    /// <summary>
    /// Coverage falls to the default arm. A hit count of 0 becomes NaN, so an unscanned face shows
    /// as missing with NoData instead of sitting at the bottom of the log scale.
    /// </summary>
    public static float[] Values(CsfAnalysisResult result, CsfMapKind kind) => kind switch
    {
        CsfMapKind.MeanAngle => result.MeanAngle,
        CsfMapKind.BestAngle => result.BestAngle,
        CsfMapKind.FirstSeen => result.FirstSeen,
        CsfMapKind.Distance => result.MeanDistance,
        _ => Array.ConvertAll(result.Hits, h => h > 0 ? (float)h : float.NaN),
    };

    /// <summary>What the slider starts on: the angle maps have a fixed band, while every other map spans what
    /// the model actually holds.</summary>
    public static (double Min, double Max) DefaultRange(CsfMapKind kind, float[] values)
    {
        switch (kind)
        {
            case CsfMapKind.MeanAngle: return (15, 70);
            case CsfMapKind.BestAngle: return (5, 60);
        }
        // NaN and infinite values are left out. With none left, (0, 1) still gives a range with
        // max above min.
        var valid = values.Where(float.IsFinite).ToArray();
        if (valid.Length == 0) return (0, 1);
        Array.Sort(valid);
        // Picks the element at floor(q·(n−1)) with no interpolation. For example, n = 101 makes
        // At(0.9) return valid[90].
        float At(double q) => valid[(int)(q * (valid.Length - 1))];
        return kind switch
        {
            // The band ends at the ninetieth percentile, so a few heavily scanned faces don't squeeze the
            // rest into one color.
            CsfMapKind.Coverage => (1, Math.Max(2, At(0.9))),
            // A time runs from the first to the last value.
            CsfMapKind.FirstSeen => (Math.Floor(valid[0]), Math.Ceiling(valid[^1])),
            _ => (Math.Floor(At(0.01)), Math.Max(Math.Floor(At(0.01)) + 1, Math.Ceiling(At(0.99)))),
        };
    }

    /// <summary>Where a value sits between min and max, 0 = best end and 1 = worst end. Coverage is turned
    /// around here, so a heavily scanned face sits at the good end.</summary>
    public static float Position(CsfMapKind kind, float value, double min, double max)
    {
        // Coverage is counted on a log scale: every scan hits many faces just once while the rest pile up
        // by the hundred, so a linear scale would push both off one end and leave the map one color.
        if (kind == CsfMapKind.Coverage)
        {
            // Forcing max ≥ min + 1 keeps hi above lo, so the division never hits zero. With min 1
            // and max 100, lo ≈ 0.693 and hi ≈ 4.615, so 10 hits give ≈ 0.435 and the color
            // position is ≈ 0.565.
            var lo = Math.Log(Math.Max(min, 0) + 1);
            var hi = Math.Log(Math.Max(max, min + 1) + 1);
            return 1f - (float)Math.Clamp((Math.Log(value + 1f) - lo) / (hi - lo), 0, 1);
        }
        // The 1e-9 floor covers min == max. Values at or below min then give 0, and values above
        // it give 1.
        var t = (float)Math.Clamp((value - min) / Math.Max(1e-9, max - min), 0, 1);
        return t;
    }

    public static uint Color(CsfMapKind kind, float position) =>
        UsesRainbow(kind) ? Rainbow(position) : Ramp(position);

    /// <summary>Rebuilt on every slider step, so the per-face colors go through here in parallel — a single
    /// thread took most of a second on a large file, long enough to feel the drag stall.</summary>
    public static uint[] Colors(CsfMapKind kind, float[] values, double min, double max)
    {
        var colors = new uint[values.Length];
        // Each iteration writes only its own slot, so the threads share nothing and need no lock.
        Parallel.For(0, values.Length, i =>
            colors[i] = float.IsFinite(values[i])
                ? Color(kind, Position(kind, values[i], min, max))
                : CsfMaps.NoData);
        return colors;
    }

    /// <summary>Green–yellow–red over [0..1], the traffic-light reading the angle maps are judged in: red is
    /// the bad end.</summary>
    public static uint Ramp(float t)
    {
        t = Math.Clamp(t, 0, 1);
        // At t = 0 this gives (40, 190, 60), and at t = 1 it gives (235, 20, 30).
        var (r, g, b) = t < 0.5f
            ? (40 + 430f * t, 190f, 60f)
            : (235f, 190 - 340f * (t - 0.5f), 60 - 60f * (t - 0.5f));
        return Pack(r, g, b);
    }

    /// <summary>Smooth rainbow over [0..1]: blue → cyan → green → yellow → red.</summary>
    public static uint Rainbow(float t)
    {
        // The range is split into four segments. For example, t = 0.375 becomes 1.5, which is
        // segment 1 with frac 0.5, giving (0, 255, ~127). At t = 1 the value is exactly 4 and
        // falls to plain red.
        t = Math.Clamp(t, 0, 1) * 4f;
        var frac = t - MathF.Floor(t);
        var up = 255 * frac;
        var down = 255 - up;
        return (int)t switch
        {
            0 => Pack(0, up, 255),
            1 => Pack(0, 255, down),
            2 => Pack(up, 255, 0),
            3 => Pack(255, down, 0),
            _ => Pack(255, 0, 0),
        };
    }

    private static uint Pack(float r, float g, float b) =>
        (uint)Math.Clamp(r, 0, 255) | ((uint)Math.Clamp(g, 0, 255) << 8) | ((uint)Math.Clamp(b, 0, 255) << 16) | 0xff000000u;

    /// <summary>Inverse of <see cref="Position"/>: the value a position on the slider stands for.</summary>
    public static double ValueAt(CsfMapKind kind, double t, double min, double max)
    {
        // t runs from min at 0 to max at 1 for every kind. For Coverage it is the log fraction
        // before Position turns it around.
        if (kind != CsfMapKind.Coverage) return min + t * (max - min);
        var lo = Math.Log(Math.Max(min, 0) + 1);
        var hi = Math.Log(Math.Max(max, min + 1) + 1);
        return Math.Exp(lo + t * (hi - lo)) - 1;
    }

    /// <summary>Numbers under the histogram. The median and both percentiles come from a second, finer count
    /// over the whole range of valid values, not from the 32 display bins.</summary>
    public static CsfMapStatistics Statistics(CsfMapKind kind, float[] values, double min, double max)
    {
        var low = double.PositiveInfinity;
        var high = double.NegativeInfinity;
        long valid = 0;
        foreach (var v in values)
            if (float.IsFinite(v)) { valid++; if (v < low) low = v; if (v > high) high = v; }
        // With no finite value, every entry counts as missing and all 32 bins stay empty.
        if (valid == 0)
            return new CsfMapStatistics(0, values.Length, 0, 0, 0, 0, 0, new int[32], min, max);
        // If all values are equal, the span floor sends every one into fine bin 0.
        var span = Math.Max(1e-9, high - low);
        const int Fine = 2048;
        var fine = new long[Fine];
        foreach (var v in values)
        {
            if (!float.IsFinite(v)) continue;
            // v == high would index Fine itself, so it is pulled into the last bin.
            fine[Math.Min(Fine - 1, (int)((v - low) / span * Fine))]++;
        }
        double Quantile(double q)
        {
            // Returns the middle of the first fine bin whose running count exceeds floor(q·valid).
            // For example, valid = 10 and q = 0.5 find the bin holding the sixth value, so the
            // precision is span/2048.
            var rank = (long)(q * valid);
            long seen = 0;
            for (int i = 0; i < Fine; i++)
                if ((seen += fine[i]) > rank) return low + (i + 0.5) * span / Fine;
            return high;
        }
        var bins = new int[32];
        foreach (var v in values)
        {
            if (!float.IsFinite(v)) continue;
            var p = Position(kind, v, min, max);
            // Undoes the Coverage flip so the bins run from low to high values, as they do for the
            // other maps.
            if (kind == CsfMapKind.Coverage) p = 1 - p;
            // p == 1 would give bin 32.
            bins[Math.Min(31, (int)(p * bins.Length))]++;
        }
        return new CsfMapStatistics(valid, values.Length - valid,
            Quantile(0.5), Quantile(0.1), Quantile(0.9), low, high, bins, min, max);
    }

    /// <summary>Share of valid values above a limit in percent, e.g. the faces steeper than 60°.</summary>
    public static double ShareAbove(float[] values, float limit)
    {
        // Non-finite values count toward neither the numerator nor the total.
        long above = 0, total = 0;
        foreach (var v in values)
            if (float.IsFinite(v)) { total++; if (v > limit) above++; }
        return total == 0 ? 0 : 100.0 * above / total;
    }
}
