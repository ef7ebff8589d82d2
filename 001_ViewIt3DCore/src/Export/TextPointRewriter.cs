using System.Globalization;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Export;

/// <summary>
/// Writes a text-based point cloud back out as the file it came from: every line the same, every column
/// the file had still there, only the point's own columns changed by the placement.
///
/// A rotation turns the normal too, so where the file carries one, its three numbers are replaced as
/// well. When nothing changes, the file goes out byte for byte.
/// </summary>
public static class TextPointRewriter
{
   /// <summary>A source token with fewer decimals than this is written with the minimum for its kind.</summary>
   private const int EnoughDecimals = 3;

   /// <summary>Decimals a coordinate gets when the source shows fewer than <see cref="EnoughDecimals"/>.</summary>
   private const int MinCoordinateDecimals = 4;

   /// <summary>Decimals a direction component gets when the source shows fewer than <see cref="EnoughDecimals"/>.</summary>
   private const int MinDirectionDecimals = 6;

   /// <summary>
   /// '\r' counts as a separator so a CRLF line's last token parses; it is still written back as
   /// text after the last token.
   /// </summary>
   private static bool IsSeparator(char c) => c is ' ' or '\t' or ';' or ',' or '\r';

   /// <summary>
   /// Writes <paramref name="source"/> to <paramref name="target"/>, point and direction rewritten
   /// through the given conversions, every other token the file had kept, and only the spaces before
   /// the tokens adjusted to the width of the new values.
   /// </summary>
   /// <returns>Count of points written.</returns>
   public static long Write(string source, string target, TextColumns columns,
      Func<Vec3d, Vec3d> toOutput, Func<Vec3d, Vec3d> toDirection, bool unchanged)
   {
      // The file is read one line at a time, each line rewritten and written out before the next is
      // touched, so it never has to fit into memory.
      FileInfo info = new(source);
      if (!info.Exists)
      {
         throw new InvalidOperationException(
            L.F("Die Quelldatei ist nicht mehr da:\n{0}\n\nDie weiteren Spalten stehen nur dort. Bitte die Datei wieder an ihren Ort legen oder neu laden.", source));
      }
      // A file changed since loading no longer matches the columns that were read from it.
      if (info.Length != columns.SourceLength || info.LastWriteTimeUtc != columns.SourceWriteUtc)
      {
         throw new InvalidOperationException(
            L.F("Die Quelldatei wurde seit dem Laden geändert:\n{0}\n\nBitte neu laden und dann exportieren.", source));
      }
      // The target is only replaced by the move below once every line is written.
      string temp = target + ".tmp";
      long count = 0;
      try
      {
         // Latin-1 in and out with no byte order mark detection: a byte order mark is read as
         // ordinary characters and written back as such.
         using (StreamReader r = new(source, Encoding.Latin1, detectEncodingFromByteOrderMarks: false, 1 << 20))
         using (StreamWriter w = new(temp, false, Encoding.Latin1, 1 << 20))
         {
            // Collecting the line before rewriting it, since the rewriter needs it whole.
            LineRewriter rewriter = new(columns.Direction, toOutput, toDirection);
            char[] buffer = new char[1 << 20];
            StringBuilder line = new();
            long lineNumber = 0;
            // Lines are split on '\n' only, so a '\r' stays part of the line and is written back, and a last
            // line without a newline is written without one.
            void Line(string line, bool endsWithNewline)
            {
               // Every line counts, blank ones included, so the first HeaderLines lines are copied
               // untouched.
               long n = lineNumber++;
               string replacement = line;
               if (n >= columns.HeaderLines && rewriter.Rewrite(line, unchanged, out string changed))
               {
                  count++;
                  replacement = changed;
               }
               // Latin-1 maps every byte to one character and back, so everything outside the numbers is
               // written as the bytes it was read from.
               w.Write(replacement);
               if (endsWithNewline)
               {
                  w.Write('\n');
               }
            }
            int read;
            while ((read = r.Read(buffer, 0, buffer.Length)) > 0)
            {
               int from = 0;
               int newline;
               while ((newline = Array.IndexOf(buffer, '\n', from, read - from)) >= 0)
               {
                  line.Append(buffer, from, newline - from);
                  Line(line.ToString(), endsWithNewline: true);
                  line.Clear();
                  from = newline + 1;
               }
               // The part after the chunk's last newline waits in line for the next chunk, since a
               // line may cross chunks.
               line.Append(buffer, from, read - from);
            }
            // A file ending in '\n' leaves nothing here, so no extra line is added.
            if (line.Length > 0)
            {
               Line(line.ToString(), endsWithNewline: false);
            }
         }
         // The using block has closed both files before the move.
         File.Move(temp, target, true);
      }
      finally
      {
         // After a successful move the temporary file is gone, so this only removes it after a
         // failure.
         if (File.Exists(temp))
         {
            File.Delete(temp);
         }
      }
      return count;
   }

   /// <summary>
   /// One line, the point and direction rewritten, every other token and separator kept. A line without a
   /// point on it is returned as it was.
   /// </summary>
   public static string RewriteLine(string line, int direction, Func<Vec3d, Vec3d> toOutput, Func<Vec3d, Vec3d> toDirection)
      => new LineRewriter(direction, toOutput, toDirection).Rewrite(line, unchanged: false, out string changed)
         ? changed
         : line;

   /// <summary>
   /// Rewrites lines one after another, its token list and buffers reused between them.
   /// </summary>
   private sealed class LineRewriter
   {
      private readonly List<(int From, int To)> _tokens = new();
      private readonly StringBuilder _text = new();
      // X/Y/Z are slots 0, 1, 2, the direction the three further ones when the columns hold one.
      private readonly string[] _new = new string[6];
      private readonly Func<Vec3d, Vec3d> _toOutput;
      private readonly Func<Vec3d, Vec3d> _toDirection;
      private readonly int _direction;

      public LineRewriter(int direction, Func<Vec3d, Vec3d> toOutput, Func<Vec3d, Vec3d> toDirection)
      {
         _direction = direction;
         _toOutput = toOutput;
         _toDirection = toDirection;
      }

      private bool Number(string line, int token, out double value)
      {
         (int from, int to) = _tokens[token];
         return double.TryParse(line.AsSpan(from, to - from), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value);
      }

      /// <summary>
      /// True when the first three tokens parse as a point, <paramref name="result"/> then the line with
      /// the point and the direction rewritten, or the line itself when <paramref name="unchanged"/> is set.
      /// </summary>
      public bool Rewrite(string line, bool unchanged, out string result)
      {
         // A line that is not a point goes out as it came in.
         result = line;
         _tokens.Clear();
         // Token spans instead of a split array's strings.
         int i = 0;
         while (i < line.Length)
         {
            while (i < line.Length && IsSeparator(line[i]))
            {
               i++;
            }
            if (i == line.Length)
            {
               break;
            }
            int from = i;
            while (i < line.Length && !IsSeparator(line[i]))
            {
               i++;
            }
            _tokens.Add((from, i));
         }
         // Header text, blank lines and lines whose first three tokens are not numbers count as no
         // point.
         if (_tokens.Count < 3
            || !Number(line, 0, out double x) || !Number(line, 1, out double y) || !Number(line, 2, out double z))
         {
            return false;
         }
         // Counted as a point but copied as read.
         if (unchanged)
         {
            return true;
         }
         Vec3d p = _toOutput(new Vec3d(x, y, z));
         _new[0] = Format(line, 0, p.X, MinCoordinateDecimals);
         _new[1] = Format(line, 1, p.Y, MinCoordinateDecimals);
         _new[2] = Format(line, 2, p.Z, MinCoordinateDecimals);
         // Cleared every line, so a line without a usable direction does not reuse the previous line's.
         _new[3] = _new[4] = _new[5] = null;
         // A direction is only turned where the file carries one of roughly unit length.
         if (_direction >= 0 && _direction + 2 < _tokens.Count
            && Number(line, _direction, out double dx) && Number(line, _direction + 1, out double dy)
            && Number(line, _direction + 2, out double dz) && dx * dx + dy * dy + dz * dz > 0.25)
         {
            // The squared length must exceed 0.25, so the length exceeds 0.5: (0.3, 0.3, 0.3) at
            // 0.27 is turned, a zero normal is kept as written.
            Vec3d d = _toDirection(new Vec3d(dx, dy, dz));
            _new[3] = Format(line, _direction, d.X, MinDirectionDecimals);
            _new[4] = Format(line, _direction + 1, d.Y, MinDirectionDecimals);
            _new[5] = Format(line, _direction + 2, d.Z, MinDirectionDecimals);
         }
         _text.Clear();
         int caret = 0;
         for (int t = 0; t < _tokens.Count; t++)
         {
            (int from, int to) = _tokens[t];
            // The point is tokens 0 to 2, the direction the three from its column on; every other token is kept.
            string replacement = t < 3 ? _new[t]
               : _direction >= 3 && t >= _direction && t < _direction + 3 ? _new[t - _direction + 3]
               : null;
            int width = replacement?.Length ?? to - from;
            // Where only spaces stand before a token, they are sized so the token ends where it did, with at
            // least one space after the first token; any other separators are kept as they are.
            if (OnlySpaces(line, caret, from))
            {
               int floor = t != 0 ? 1 : 0;
               // Example: "    12.3456" ends at 11; a new "-3.0000" of width 7 gets four spaces
               // and ends at 11 again. Measuring from the text built so far lets a later token
               // take back room an earlier, wider one used.
               _text.Append(' ', Math.Max(to - (_text.Length + width), floor));
            }
            else
            {
               // Tabs, commas and semicolons are kept, so a delimited file keeps its delimiters.
               _text.Append(line, caret, from - caret);
            }
            if (replacement != null)
            {
               _text.Append(replacement);
            }
            else
            {
               _text.Append(line, from, to - from);
            }
            caret = to;
         }
         // Text after the last token, such as a '\r', goes out unchanged.
         _text.Append(line, caret, line.Length - caret);
         result = _text.ToString();
         return true;
      }

      private static bool OnlySpaces(string line, int from, int to)
      {
         for (int i = from; i < to; i++)
         {
            if (line[i] != ' ')
            {
               return false;
            }
         }
         return true;
      }

      /// <summary>
      /// Writes a value with the decimals the source token had, or <paramref name="minimumDecimals"/> when
      /// that was fewer than <see cref="EnoughDecimals"/>. A token in exponent notation is written back in
      /// exponent notation. A negative zero is written without its sign.
      /// </summary>
      private string Format(string line, int token, double value, int minimumDecimals)
      {
         (int from, int to) = _tokens[token];
         ReadOnlySpan<char> text = line.AsSpan(from, to - from);
         // Exponent notation stays: 150 from "1.2E+01" is written "1.5E+02".
         if (text.IndexOfAny('e', 'E') >= 0)
         {
            return value.ToString("0.0###############E+00", CultureInfo.InvariantCulture);
         }
         int point = text.IndexOf('.');
         // Decimals are counted after the '.': "12.34" has 2, below EnoughDecimals, so a
         // coordinate then gets 4, 12.34 written "12.3400"; "12.345678" keeps 6; "12" has none and
         // gets the minimum.
         int decimals = point < 0 ? 0 : text.Length - point - 1;
         if (decimals < EnoughDecimals)
         {
            decimals = minimumDecimals;
         }
         // F rounds to that many decimals and never switches to exponent notation.
         string formatted = value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
         // "0.000" and "-0.000" both parse to zero; the sign is dropped.
         return formatted[0] == '-' && formatted.AsSpan(1).IndexOfAnyExcept('0', '.') < 0 ? formatted[1..] : formatted;
      }
   }
}
