using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// The device values the frames of a scan carry in their XML, summed up over the whole scan. The
/// format is not documented, so every value stands under its name in the file.
/// </summary>
public sealed partial class CsfSettings
{
    // Values the reader already evaluates (times, counters, temperatures) are not repeated here.
    private static readonly HashSet<string> Evaluated = ["Timestamp", "FrameCounter", "LocalTime", "Temperature"];

    private readonly Dictionary<string, (double Min, double Max, string? Text, bool Varies)> _values = new();
    private readonly List<string> _order = [];
    private int _frames;

    [GeneratedRegex(@"<(\w+)(?:\s[^>]*)?>([^<]*)</\1>")]
    private static partial Regex Leaf();

    /// <summary>Adds the leaf values of one frame's XML.</summary>
    public void Add(ReadOnlySpan<byte> xml)
    {
        _frames++;
        foreach (Match m in Leaf().Matches(Encoding.UTF8.GetString(xml)))
        {
            var name = m.Groups[1].Value;
            var text = m.Groups[2].Value.Trim();
            if (Evaluated.Contains(name) || text.Length == 0) continue;
            bool number = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
            if (!_values.TryGetValue(name, out var seen))
            {
                _order.Add(name);
                _values[name] = number ? (v, v, null, false) : (double.NaN, double.NaN, text, false);
            }
            else if (number && seen.Text is null)
                _values[name] = (Math.Min(seen.Min, v), Math.Max(seen.Max, v), null, seen.Varies || v != seen.Min || v != seen.Max);
            else if (seen.Text != text)
                _values[name] = seen with { Varies = true };
        }
    }

    /// <summary>What the frames say about the scan as a whole; empty when they hold no values.</summary>
    public List<(string Key, string Value)> Facts() =>
        _values.Count == 0 ? [] :
        [
            (L.T("Bilder mit Einstellungen"), _frames.ToString("N0", CultureInfo.CurrentCulture)),
            (L.T("Gleich über den ganzen Scan"), _values.Values.Count(v => !v.Varies).ToString(CultureInfo.CurrentCulture)),
            (L.T("Im Scan verändert"), _values.Values.Count(v => v.Varies).ToString(CultureInfo.CurrentCulture)),
        ];

    /// <summary>Every value under its name in the file: the value, or its range where it changed.</summary>
    public List<(string Key, string Value)> RawFacts() => _order.Select(name =>
    {
        var (min, max, text, varies) = _values[name];
        string value = text is not null
            ? (varies ? text + " " + L.T("(wechselnd)") : text)
            : min == max ? min.ToString("G6", CultureInfo.CurrentCulture)
            : min.ToString("G6", CultureInfo.CurrentCulture) + " – " + max.ToString("G6", CultureInfo.CurrentCulture);
        return (name, value);
    }).ToList();
}
