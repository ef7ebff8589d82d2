using System.Globalization;

namespace ViewIt3D.Core.Analysis;

/// <summary>
/// Shared numeric presentation for measurement and 3D text annotation UI.
/// Stored geometry stays in project units; these helpers only format values.
/// </summary>
public static class MeasureFormat
{
    /// <summary>A display unit: its symbol and how many of it make a millimetre.</summary>
    public sealed record LengthUnit(string Symbol, double PerMillimetre)
    {
        public override string ToString() => Symbol;
    }

    /// <summary>
    /// Bounds limit stepping; Pattern and Coordinate clamp to their own literal 6.
    /// </summary>
    public const int MaxDecimals = 6;

    /// <summary>Selectable units, in menu order.</summary>
    public static IReadOnlyList<LengthUnit> Units { get; } =
    [
        new("mm", 1),
        new("cm", 0.1),
        new("m", 0.001),
        new("in", 1 / 25.4),
    ];

    /// <summary>The unit values are shown in. Defaults to mm.</summary>
    public static LengthUnit Unit { get; set; } = Units[0];

    /// <summary>Menu entry for a unit symbol, the first unit when there isn't one.</summary>
    public static LengthUnit UnitOf(string symbol) =>
        Units.FirstOrDefault(u => u.Symbol == symbol) ?? Units[0];

    /// <summary>Formats millimetres in the display unit (values are stored in mm).</summary>
    public static string Length(double mm) => Value(mm * Unit.PerMillimetre);

    /// <summary>Signed (+/-) form of <see cref="Length"/>, converting first.</summary>
    public static string SignedLength(double mm) => Signed(mm * Unit.PerMillimetre);

    /// <summary>Limit deviation in <see cref="Unit"/>. In mm it is trimmed to
    /// the fewest decimals that show it exactly; other units convert and use
    /// the fixed decimal count.</summary>
    public static string LimitLength(double mm) =>
        Unit.PerMillimetre != 1 ? Length(mm) : Limit(mm);

    /// <summary>Signed form of <see cref="LimitLength"/>, same rules.</summary>
    public static string SignedLimitLength(double mm) =>
        Unit.PerMillimetre != 1 ? SignedLength(mm) : SignedLimit(mm);

    /// <summary>" in" style suffix for a bare number in a table column; empty in mm.</summary>
    public static string UnitSuffix =>
        Unit.PerMillimetre == 1 ? "" : " " + Unit.Symbol;

    /// <summary>Formats millimetres in the display unit, e.g. "12.5" in mm or "0.4921 in".</summary>
    public static string LengthText(double mm) =>
        Unit.PerMillimetre == 1 ? Value(mm) : Length(mm) + " " + Unit.Symbol;

    /// <summary>Decimal places used by measurement and 3D text UI.</summary>
    public static int Decimals { get; set; } = 3;

    public static string Value(double v) => Value(v, Decimals);

    public static string Value(double v, int decimals)
    {
        // Uses the user's decimal separator; NumberInput accepts either style, so shown values can
        // be typed back.
        return v.ToString(Pattern(decimals), CultureInfo.CurrentCulture);
    }

    public static string Signed(double v) => Signed(v, Decimals);

    public static string Signed(double v, int decimals)
    {
        var pattern = Pattern(decimals);
        // Explicit triple: "+0.00;-0.00;0.00" signs positives and negatives, zero stays bare.
        return v.ToString($"+{pattern};-{pattern};{pattern}", CultureInfo.CurrentCulture);
    }

    /// <summary>Coordinate with group separators, using the same decimal count.</summary>
    public static string Coordinate(double v)
    {
        var count = System.Math.Clamp(Decimals, 0, MaxDecimals);
        // N groups thousands in the current culture, e.g. 12345.6 at 3 decimals is "12,345.600" in
        // English.
        return v.ToString("N" + count, CultureInfo.CurrentCulture);
    }

    /// <summary>Stepped to the smallest power of ten that shows v exactly.</summary>
    public static string Limit(double v) => Limit(v, Decimals);

    /// <summary>
    /// Converted inch values such as 1/25.4 seldom end after a few decimals, which is why only mm
    /// uses this.
    /// </summary>
    public static string Limit(double v, int decimals) =>
        Value(v, LimitDecimals(v, decimals));

    public static string SignedLimit(double v) =>
        Signed(v, LimitDecimals(v, Decimals));

    private static int LimitDecimals(double v, int decimals)
    {
        int d = Math.Clamp(decimals, 0, MaxDecimals);
        // Steps up from Decimals, never below it, until rounding is exact within 1e-9, which
        // absorbs binary error; 0.0125 at 3 decimals gives 4, so "0.0125".
        while (d < MaxDecimals && Math.Abs(Math.Round(v, d) - v) > 1e-9)
            d++;
        return d;
    }

    private static string Pattern(int decimals)
    {
        var count = System.Math.Clamp(decimals, 0, MaxDecimals);
        // Fixed zeros pad the value: 12.5 at 3 decimals is "12.500". A count of 0 or below shows
        // whole numbers.
        return count == 0 ? "0" : "0." + new string('0', count);
    }
}
