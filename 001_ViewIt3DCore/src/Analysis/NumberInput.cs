/*
 * Reads a typed number whatever its separator habits: it drops spaces and apostrophe-style group
 * marks, turns dash variants into a minus, decides whether period or comma is the decimal sign,
 * and parses the result with the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace ViewIt3D.Core.Analysis;

// Typed numbers meet different habits (English periods, German commas, grouping).
// Keep Enter paths on the same invariant parser.
public static class NumberInput
{
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var cleaned = new StringBuilder(text.Length);
        foreach (var c in text.Trim())
        {
            if (c is ' ' or '\'' or '\u00A0' or '\u2009' or '’' or '\u202F')
                continue;
            cleaned.Append(c is '–' or '−' ? '-' : c);
        }

        var input = cleaned.ToString();
        var lastPoint = input.LastIndexOf('.');
        var lastComma = input.LastIndexOf(',');
        var points = input.Count(c => c == '.');
        var commas = input.Count(c => c == ',');

        if (points > 0 && commas > 0)
        {
            // With both signs present, the later one is the decimal sign, so "1.234,5" becomes
            // "1234.5"; a repeated decimal sign fails.
            var decimalSign = lastPoint > lastComma ? '.' : ',';
            var groupingSign = decimalSign == '.' ? ',' : '.';
            if (input.Count(c => c == decimalSign) > 1)
                return false;
            input = input.Replace(groupingSign.ToString(), "")
                .Replace(decimalSign, '.');
        }
        else if (points > 1)
        {
            // Several periods and no comma are all grouping: "1.234.567" gives 1234567.
            input = input.Replace(".", "");
        }
        else if (commas > 1)
        {
            input = input.Replace(",", "");
        }
        else
        {
            // A lone separator counts as decimal, so "1,234" gives 1.234.
            input = input.Replace(',', '.');
        }

        // NaN and infinite results also fail.
        return double.TryParse(input,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value) &&
               double.IsFinite(value);
    }
}
