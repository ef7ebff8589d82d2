using System.Globalization;
using System.Text.RegularExpressions;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Analysis;

/// <summary>Erkannte Matrix aus einer Referenzdatei mit Hinweisen.</summary>
public sealed record ParsedMatrix(RigidTransform Transform, string Layout, IReadOnlyList<string> Warnings);

/// <summary>
/// Liest eine Matrix aus freiem Text, etwa einer Referenzdatei.
///
/// Erkannt werden 4 × 4, 3 × 4 und 3 × 3 Matrizen, geschrieben mit
/// Kommas, Leerzeichen, Tabulatoren, Semikola oder Zeilenumbrüchen, auch mit
/// Zehnerpotenzen und dem `f`-Suffix. Steht die Verschiebung getrennt, ist
/// nicht von vornherein klar, ob die Matrix Zeilen oder Spalten meint. ViewIt
/// wählt die Lesart, die am ehesten eine Drehung ergibt.
/// </summary>
public static partial class AffineMatrixParser
{
    /// <summary>Abweichung, die noch als exakt gilt.</summary>
    const double Exact = 1e-6;

    /// <summary>Zulässige relative Abweichung von Rechtwinkligkeit und gleicher Achslänge.</summary>
    const double Orthogonal = 0.01;

    /// <summary>
    /// Schreibweise einer Zahl: Ganzzahlen, Dezimalzahlen mit vornstehendem
    /// oder nachstehendem Punkt, gegebenenfalls mit Vorzeichen und
    /// Zehnerpotenz, auch mit `f`- oder `mm`-Suffix.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?(f|F|mm)?$")]
    private static partial Regex NumberToken();

    /// <summary>
    /// Sucht die am besten bewertete Matrix im Text. Gelesen wird zuerst mit
    /// Komma als Trennzeichen, dann mit Komma als Dezimaltrennzeichen; es gewinnt
    /// die Lesart, deren Form und Zahlenwerte am besten zu einer Drehung passen.
    /// </summary>
    public static ParsedMatrix? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A Unicode minus would fail the number pattern, and a non-breaking space would not split
        // tokens, since only the plain space is a separator.
        text = text.Replace('−', '-').Replace('\u00A0', ' ');

        Candidate? best = null;
        int matrixCount = 0;
        // The comma-as-separator reading is tried first. Best is replaced only on a strictly
        // higher score, so that reading also wins ties.
        foreach (bool commaIsDecimal in new[] { false, true })
        {
            foreach (var reading in Readings(ReadLines(text, commaIsDecimal)))
            {
                var candidates = Candidates(reading).ToList();
                if (candidates.Count > 0)
                    matrixCount = Math.Max(matrixCount, candidates.Count(c => Math.Floor(c.Score) == Math.Floor(candidates.Max(x => x.Score))));
                foreach (var x in candidates)
                    if (best is null || x.Score > best.Score) best = x;
            }
        }
        if (best is null) return null;
        var warnings = new List<string>(); Describe(best.Transform, warnings);
        if (best.Ambiguous) warnings.Add(L.T("Ohne Verschiebung lässt sich nicht erkennen, ob Zeilen oder Spalten gemeint sind. Gelesen als Zeilen, sonst „Umgekehrt anwenden“."));
        if (matrixCount > 1) warnings.Add(L.T("Der Text enthält mehrere Matrizen, verwendet wird die erste."));
        // This is only a hint; the anchor never changes the transform.
        if (HasOffsetAnchor(text)) warnings.Add(L.T("Die Datei nennt einen Ankerpunkt ungleich null. Er ist nicht berücksichtigt, die Lage kann deshalb abweichen."));
        return new ParsedMatrix(best.Transform, best.Layout, warnings);
    }

    /// <summary>
    /// Prüft, ob der Text einen Ankerpunkt nennt, der nicht null ist oder sich
    /// nicht lesen lässt. Der Anker wird nicht ausgewertet, es folgt nur ein Hinweis.
    /// </summary>
    static bool HasOffsetAnchor(string text)
    {
        var m = AnchorSection().Match(text);
        if (!m.Success) return false;
        // A value counts as an offset if it cannot be parsed or lies more than 1e-6 from zero.
        // Commas become dots, so "0,0" reads as zero. The pattern may cross line breaks, so values
        // on the next line are found, as FormatTrm writes them.
        for (int i = 1; i <= 3; i++)
            if (!double.TryParse(m.Groups[i].Value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) || Math.Abs(v) > Exact) return true;
        return false;
    }

    [GeneratedRegex(@"\[ANCHOR\]\s*(\S+)\s+(\S+)\s+(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex AnchorSection();

    /// <summary>Hängt Hinweise zu Spiegelung, Verzerrung und Skalierung an.</summary>
    public static void Describe(RigidTransform m, List<string> warnings)
    {
        // The column lengths are the scale factors of the three axes.
        var a = Length(m.M00, m.M10, m.M20);
        var b = Length(m.M01, m.M11, m.M21);
        var c = Length(m.M02, m.M12, m.M22);
        double mean = (a + b + c) / 3;
        if (m.Determinant < 0) warnings.Add(L.T("Die Matrix spiegelt das Objekt."));
        // This test is relative. For lengths 1, 1.02 and 1 the mean is 1.0067, and the difference
        // 0.02 exceeds 0.01007, so it counts as distortion. The scale hint uses 0.0001, much
        // tighter than the 1% that Quality accepts as unscaled.
        if (Math.Abs(a - b) > mean * Orthogonal || Math.Abs(b - c) > mean * Orthogonal)
            warnings.Add(L.T("Die Matrix skaliert je Achse verschieden und verzerrt das Objekt."));
        else if (Math.Abs(mean - 1) > 0.0001)
            warnings.Add(L.F("Die Matrix enthält eine Skalierung um {0:0.######}.", mean));
    }

    /// <summary>Matrix zur Anzeige, mit fester Spaltenbreite.</summary>
    public static string Format(RigidTransform m)
    {
        var text = new System.Text.StringBuilder();
        void Row(double x, double y, double z, double w) =>
            text.AppendLine($"{x,10:0.000000} {y,10:0.000000} {z,10:0.000000} {w,12:0.0000}");
        Row(m.M00, m.M01, m.M02, m.T.X);
        Row(m.M10, m.M11, m.M12, m.T.Y);
        Row(m.M20, m.M21, m.M22, m.T.Z);
        text.Append($"{0,10:0.000000} {0,10:0.000000} {0,10:0.000000} {1,12:0.0000}");
        return text.ToString();
    }

    /// <summary>Matrix mit 16 Nachkommastellen, unabhängig von der Sprache.</summary>
    public static string FormatExact(RigidTransform m)
    {
        var text = new System.Text.StringBuilder();
        // F16 with the invariant culture keeps a dot as decimal sign in every UI language. Parse
        // reads it back, because ReadLines trims the carriage return.
        void Row(double x, double y, double z, double w) =>
            text.Append($"{x.ToString("F16", CultureInfo.InvariantCulture)} {y.ToString("F16", CultureInfo.InvariantCulture)} {z.ToString("F16", CultureInfo.InvariantCulture)} {w.ToString("F16", CultureInfo.InvariantCulture)}\r\n");
        Row(m.M00, m.M01, m.M02, m.T.X);
        Row(m.M10, m.M11, m.M12, m.T.Y);
        Row(m.M20, m.M21, m.M22, m.T.Z);
        Row(0, 0, 0, 1);
        return text.ToString();
    }

    /// <summary>Matrix als TRM-Datei.</summary>
    public static string FormatTrm(RigidTransform m, string name) =>
        $"[VERSION] 1\r\n[TRANSFORM_NUM] 1\r\n[NAME] {name}\r\n[ANCHOR]\r\n0.0000000000000000 0.0000000000000000 0.0000000000000000\r\n[MATRIX_DATA]\r\n{FormatExact(m)}\r\n";

    /// <summary>Länge eines Spaltenvektors.</summary>
    static double Length(double a, double b, double c) => Math.Sqrt(a * a + b * b + c * c);

    /// <summary>Liest die Zahlen jeder Zeile; Zeilen ohne Zahl entfallen.</summary>
    /// <param name="commaIsDecimal">
    /// Komma als Dezimaltrennzeichen statt als Trennzeichen lesen.
    /// </param>
    static List<List<double>> ReadLines(string text, bool commaIsDecimal)
    {
        var lines = new List<List<double>>();
        var separators = commaIsDecimal
            ? new[] { ' ', '\t', ';', '|', '[', ']', '(', ')', '{', '}', '=', ':', '"', '\'', '<', '>', '/', '\\' }
            : new[] { ' ', '\t', ';', '|', '[', ']', '(', ')', '{', '}', '=', ':', '"', '\'', '<', '>', '/', '\\', ',' };
        foreach (var raw in text.Split('\n'))
        {
            var values = new List<double>();
            foreach (var token in raw.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Commas at the ends of a token are list separators. For example, "1,5, 2,0" gives
                // tokens "1,5," and "2,0", read as 1.5 and 2.
                var word = commaIsDecimal ? token.TrimEnd(',').TrimStart(',').Replace(',', '.') : token;
                if (!NumberToken().IsMatch(word)) continue;
                // Drops the suffix. Trimming 'm' removes both letters of "mm", so "12.5mm" becomes
                // 12.5.
                word = word.TrimEnd('f', 'F', 'm');
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    values.Add(v);
            }
            // Lines without numbers add no rows, so l[^1] in Readings never sees an empty list.
            if (values.Count > 0) lines.Add(values);
        }
        return lines;
    }

    /// <summary>
    /// Mögliche Zahlenfolgen: alle Zahlen, dann alle Zahlen ohne die erste
    /// jeder Zeile mit vier oder fünf Einträgen, dann die letzte Zahl jeder Zeile.
    /// </summary>
    static IEnumerable<double[]> Readings(List<List<double>> lines)
    {
        yield return lines.SelectMany(l => l).ToArray();
        // Dropping the first number handles rows that start with an index. Genuine four-value rows
        // are still covered by the first reading.
        yield return lines.SelectMany(l => l.Count is 4 or 5 ? l.Skip(1) : l).ToArray();
        yield return lines.Select(l => l[^1]).ToArray();
    }

    /// <summary>
    /// Liefert jede Lesart der Zahlenfolge als Matrix mit Bewertung. Vollständige
    /// 4 × 4 Matrizen gehen vor 3 × 4, diese vor reinen Drehungen; bei gleicher
    /// Güte gewinnt die frühere Anfangsposition.
    /// </summary>
    static IEnumerable<Candidate> Candidates(double[] n)
    {
        // 4 × 4 mit Verschiebung in der vierten Spalte oder in der vierten Zeile.
        for (int j = 0; j + 16 <= n.Length; j++)
        {
            var r = new ArraySegment<double>(n, j, 16);
            // bottom means the last row is 0 0 0 1, so rows are read with the translation in the
            // fourth column. wasted means the fourth column is 0 0 0 1, so columns are read and
            // the translation is the fourth row. When both hold, the row reading is taken.
            bool bottom = Near(r[12], 0) && Near(r[13], 0) && Near(r[14], 0) && Near(r[15], 1);
            bool wasted = Near(r[3], 0) && Near(r[7], 0) && Near(r[11], 0) && Near(r[15], 1);
            if (!bottom && !wasted) continue;
            var rows = bottom
                ? new RigidTransform(r[0], r[1], r[2], r[4], r[5], r[6], r[8], r[9], r[10],
                    new Vec3d(r[3], r[7], r[11]))
                : new RigidTransform(r[0], r[4], r[8], r[1], r[5], r[9], r[2], r[6], r[10],
                    new Vec3d(r[12], r[13], r[14]));
            // Singular matrices are dropped; a distorted but invertible 4 × 4 is kept.
            if (Math.Abs(rows.Determinant) < 1e-12) continue;
            // The tiers are 100 for 4 × 4, 60 for 3 × 4 (55 when the translation comes first) and
            // 40 for 3 × 3, plus a Quality of 0, 50 or 70. A distorted 4 × 4 scores 100 and loses
            // to an unscaled 3 × 4 inside it at 130. Subtracting 0.001 per start position lets the
            // earlier window win.
            double base4 = 100 + Quality(rows) - j * 0.001;
            // Ohne Verschiebung bleibt offen, ob Zeilen oder Spalten gemeint
            // sind, sofern die Matrix nicht symmetrisch ist.
            yield return new Candidate(rows,
                bottom ? L.T("4 × 4, Verschiebung rechts") : L.T("4 × 4, Verschiebung unten"),
                base4, bottom && wasted && !IsSymmetric(rows));
        }

        // 3 × 4 Matrizen.
        for (int j = 0; j + 12 <= n.Length; j++)
        {
            var r = new ArraySegment<double>(n, j, 12);
            var block = new RigidTransform(r[0], r[1], r[2], r[4], r[5], r[6], r[8], r[9], r[10],
                new Vec3d(r[3], r[7], r[11]));
            if (Quality(block) >= 50)
                yield return new Candidate(block, L.T("3 × 4, Verschiebung rechts"), 60 + Quality(block) - j * 0.001);
            var below = new RigidTransform(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8],
                new Vec3d(r[9], r[10], r[11]));
            if (Quality(below) >= 50)
                yield return new Candidate(below, L.T("Drehung 3 × 3, dann Verschiebung"), 60 + Quality(below) - j * 0.001);
            // Verschiebung vor der Drehung.
            var shifted = new RigidTransform(r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11],
                new Vec3d(r[0], r[1], r[2]));
            if (Quality(shifted) >= 50)
                yield return new Candidate(shifted, L.T("Verschiebung, dann Drehung 3 × 3"),
                    55 + Quality(shifted) - j * 0.001);
        }

        // Reine Drehung 3 × 3.
        for (int j = 0; j + 9 <= n.Length; j++)
        {
            var q = new RigidTransform(n[j], n[j + 1], n[j + 2], n[j + 3], n[j + 4], n[j + 5], n[j + 6], n[j + 7], n[j + 8], Vec3d.Zero);
            if (Quality(q) >= 50) yield return new Candidate(q, L.T("Nur Drehung 3 × 3"), 40 + Quality(q) - j * 0.001);
        }
    }

    /// <summary>Gleichheit bis auf <see cref="Exact"/>.</summary>
    static bool Near(double a, double b) => Math.Abs(a - b) < Exact;

    /// <summary>
    /// Symmetrische Matrix: Zeilen- und Spaltenlesart ergeben dieselbe Drehung,
    /// die Lesart ist dann nicht zweideutig.
    /// </summary>
    static bool IsSymmetric(RigidTransform m) => Near(m.M01, m.M10) && Near(m.M02, m.M20) && Near(m.M12, m.M21);

    /// <summary>
    /// Bewertet, wie gut die Matrix einer Drehung entspricht: 70 ohne Skalierung,
    /// 50 mit gleichmäßiger Skalierung, sonst 0.
    /// </summary>
    static double Quality(RigidTransform m)
    {
        var a = Length(m.M00, m.M10, m.M20);
        var b = Length(m.M01, m.M11, m.M21);
        var c = Length(m.M02, m.M12, m.M22);
        // A zero column would divide by zero below and cannot belong to a rotation.
        if (a < 1e-9 || b < 1e-9 || c < 1e-9) return 0;
        // These are cosines of the angles between columns; the limit 0.01 allows about 0.57° away
        // from a right angle.
        var skew = (m.M00 * m.M01 + m.M10 * m.M11 + m.M20 * m.M21) / (a * b);
        var skew2 = (m.M00 * m.M02 + m.M10 * m.M12 + m.M20 * m.M22) / (a * c);
        var skew3 = (m.M01 * m.M02 + m.M11 * m.M12 + m.M21 * m.M22) / (b * c);
        if (Math.Abs(skew) > Orthogonal || Math.Abs(skew2) > Orthogonal || Math.Abs(skew3) > Orthogonal) return 0;
        double mean = (a + b + c) / 3;
        if (Math.Abs(a - mean) > mean * Orthogonal || Math.Abs(b - mean) > mean * Orthogonal || Math.Abs(c - mean) > mean * Orthogonal) return 0;
        return Math.Abs(mean - 1) < Orthogonal ? 70 : 50;
    }

    /// <summary>Lesart beim Einlesen mit ihrer Bewertung.</summary>
    sealed record Candidate(RigidTransform Transform, string Layout, double Score, bool Ambiguous = false);
}
