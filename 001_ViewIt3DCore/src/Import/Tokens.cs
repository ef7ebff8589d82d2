/*
 * Pulls fields from a line held as a span passed by ref: each call returns the next field and
 * moves the span just past it, so the next call first skips the separators. `Next` splits on
 * space, tab, CR, comma and semicolon, while `NextWs` splits on whitespace only, so commas stay
 * inside its tokens. Numbers are parsed with the invariant culture, so a point is always the
 * decimal mark. The `Parse` variants throw an `ImportException` that quotes the bad bytes.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Splits a line into whitespace fields and reads numbers out of the bytes
/// without building strings.
/// </summary>
internal static class Tokens
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsSeparator(byte b) => b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)',' or (byte)';';

    /// <summary>Pops the next token; false when the line is used up.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Next(ref ReadOnlySpan<byte> s, out ReadOnlySpan<byte> token)
    {
        int start = 0;
        while (start < s.Length && IsSeparator(s[start])) start++;
        // When only separators remain, the span is cleared so that later calls also return false;
        // "  1,2" yields "1", then "2", then false.
        if (start == s.Length)
        {
            token = default;
            s = default;
            return false;
        }

        int end = start;
        while (end < s.Length && !IsSeparator(s[end])) end++;
        token = s[start..end];
        s = s[end..];
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool NextWs(ref ReadOnlySpan<byte> s, out ReadOnlySpan<byte> token)
    {
        int start = 0;
        while (start < s.Length && s[start] is (byte)' ' or (byte)'\t' or (byte)'\r') start++;
        // Same handling of a used-up line as in `Next`, but commas and semicolons count as token
        // characters here.
        if (start == s.Length) { token = default; s = default; return false; }

        int end = start;
        while (end < s.Length && s[end] is not ((byte)' ' or (byte)'\t' or (byte)'\r')) end++;
        token = s[start..end];
        s = s[end..];
        return true;
    }

    /// <summary>
    /// `NumberStyles.Float` accepts a sign, a decimal point and an exponent, but no thousands
    /// separators.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryDouble(ReadOnlySpan<byte> s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryLong(ReadOnlySpan<byte> s, out long value) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// `what` is localized and named in the message so the user sees which field held the bad
    /// number.
    /// </summary>
    public static double ParseDouble(ReadOnlySpan<byte> s, string what)
    {
        if (!TryDouble(s, out double value))
            throw new ImportException(L.F("Ungültige Zahl ({0}): „{1}“", L.T(what), Encoding.UTF8.GetString(s)));
        return value;
    }

    public static long ParseLong(ReadOnlySpan<byte> s, string what)
    {
        if (!TryLong(s, out long value))
            throw new ImportException(L.F("Ungültige Ganzzahl ({0}): „{1}“", L.T(what), Encoding.UTF8.GetString(s)));
        return value;
    }

    /// <summary>Starts with a keyword followed by whitespace or the end.</summary>
    public static bool StartsWithWord(ReadOnlySpan<byte> line, ReadOnlySpan<byte> word) =>
        line.StartsWith(word) && (line.Length == word.Length || line[word.Length] is (byte)' ' or (byte)'\t' or (byte)'\r');
}
