using System.Globalization;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Export;

/// <summary>
/// Writes meshes as binary STL or PLY and points as binary PLY or text XYZ. Every point is moved to the
/// output's frame by the given transform, and every file is written beside its target first, see
/// <see cref="Atomic"/>. Text point files written back with all their columns are in <see cref="TextPointRewriter"/>.
/// </summary>
public static class Exporter
{
   /// <summary>
   /// The file filter. STEP is offered first, and only for CAD models; the rest is the same either way.
   /// </summary>
   public static string Filter(bool hasMeshes, bool cad = false)
      => hasMeshes
         ? (cad ? "STEP (*.step;*.stp)|*.step;*.stp|" : "")
           + L.T("STL binär (*.stl)|*.stl|PLY binär (*.ply)|*.ply|Nur Eckpunkte als XYZ (*.xyz)|*.xyz")
         : L.T("PLY binär mit Farben (*.ply)|*.ply|XYZ Text (*.xyz)|*.xyz");

   /// <summary>
   /// The filter for writing a text point file back with all its columns, or its points as PLY.
   /// </summary>
   public static string TextSourceFilter
      => L.T("Text wie die Quelldatei, alle Spalten bleiben (*.txt;*.xyz;*.asc;*.csv;*.pts)|*.txt;*.xyz;*.asc;*.csv;*.pts|PLY binär, nur Punkte (*.ply)|*.ply");

   /// <summary>
   /// Any other extension, or none at all, is taken as XYZ text.
   /// </summary>
   public static ExportFormat FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
   {
      ".stl" => ExportFormat.Stl,
      ".ply" => ExportFormat.Ply,
      ".step" or ".stp" => ExportFormat.Step,
      _ => ExportFormat.Xyz
   };

   /// <summary>
   /// Binary STL: 80 bytes of header, triangle count, then per triangle normal, three corners, two bytes of nothing.
   /// <paramref name="toOutput"/> moves a point to the output's own frame. The normal is the cross product of
   /// the two corner edges of the moved triangle.
   /// </summary>
   public static long WriteStl(string path, IReadOnlyList<MeshPart> parts,
      Func<Vec3d, Vec3d> toOutput, string header = "VIEW IT 3D")
      => Atomic(path, temp => WriteStlTo(temp, parts, toOutput, header));

   private static long WriteStlTo(string path, IReadOnlyList<MeshPart> parts,
      Func<Vec3d, Vec3d> toOutput, string header)
   {
      // Summed as long so a total beyond the 32-bit STL count is refused before the file is
      // created; a trailing index that makes no whole triangle is not counted.
      long triangles = parts.Sum(p => p.Indices.Length / 3L);
      if (triangles > uint.MaxValue)
      {
         throw new InvalidOperationException(L.T("Zu viele Dreiecke für STL."));
      }

      using BufferedStream stream = new(File.Create(path), 1 << 20);
      using BinaryWriter w = new(stream);
      byte[] head = new byte[80];
      // Longer headers are cut to 80 characters and shorter ones leave the rest zero; ASCII gives
      // one byte per character, so the block never overflows.
      Encoding.ASCII.GetBytes(header.Length > 80 ? header[..80] : header).CopyTo(head, 0);
      w.Write(head);
      w.Write((uint)triangles);
      // A transform that flips the handedness reverses the winding, so two corners trade places to keep
      // the triangle and its normal facing the same side.
      bool mirror = Mirrors(toOutput);
      foreach (MeshPart part in parts)
      {
         // Each point is transformed once here rather than once for every triangle that uses it.
         Vec3d[] points = Transform(part.Positions, toOutput);
         uint[] idx = part.Indices;
         // Stops short of an incomplete last triangle, matching the count in the header.
         for (int i = 0; i + 2 < idx.Length; i += 3)
         {
            Vec3d a = points[idx[i]];
            Vec3d b = points[idx[i + 1]];
            Vec3d c = points[idx[i + 2]];
            if (mirror)
            {
               (b, c) = (c, b);
            }
            Vec3d n = Vec3d.Cross(b - a, c - a);
            double len = n.Length;
            // A degenerate triangle keeps the zero normal instead of dividing by zero.
            if (len > 0)
            {
               n /= len;
            }
            WriteF(w, n);
            WriteF(w, a);
            WriteF(w, b);
            WriteF(w, c);
            w.Write((ushort)0);
         }
      }
      return triangles;
   }

   /// <summary>
   /// Binary PLY. Every part keeps its own indices and is shifted by the vertices that came before.
   /// <paramref name="toOutput"/> moves a point to the output's own frame. Nothing else is kept: no texture,
   /// no normals, only the one comment in the header.
   /// </summary>
   public static long WritePlyMesh(string path, IReadOnlyList<MeshPart> parts, Func<Vec3d, Vec3d> toOutput)
      => Atomic(path, temp => WritePlyMeshTo(temp, parts, toOutput));

   private static long WritePlyMeshTo(string path, IReadOnlyList<MeshPart> parts, Func<Vec3d, Vec3d> toOutput)
   {
      long vertices = parts.Sum(p => p.Positions.Length / 3L);
      long faces = parts.Sum(p => p.Indices.Length / 3L);
      using BufferedStream stream = new(File.Create(path), 1 << 20);
      using BinaryWriter w = new(stream);
      // The counts in the header must equal what follows: vertices as three doubles each, faces as
      // a one-byte count and three uint indices.
      w.Write(Encoding.ASCII.GetBytes(
         "ply\nformat binary_little_endian 1.0\ncomment VIEW IT 3D\n" +
         $"element vertex {vertices}\nproperty double x\nproperty double y\nproperty double z\n" +
         $"element face {faces}\nproperty list uchar uint vertex_indices\nend_header\n"));
      foreach (MeshPart part in parts)
      {
         foreach (Vec3d p in Transform(part.Positions, toOutput))
         {
            w.Write(p.X);
            w.Write(p.Y);
            w.Write(p.Z);
         }
      }
      // Indices point into the one vertex list all parts share: with parts of 4 and 6 vertices,
      // the second part's index 0 is written as 4.
      uint offset = 0;
      bool mirror = Mirrors(toOutput);
      foreach (MeshPart part in parts)
      {
         uint[] idx = part.Indices;
         for (int i = 0; i + 2 < idx.Length; i += 3)
         {
            w.Write((byte)3);
            w.Write(idx[i] + offset);
            // The same winding question as for binary STL: flipping the handedness reverses the
            // order, so two corners trade places to keep the face on the same side.
            if (mirror)
            {
               w.Write(idx[i + 2] + offset);
               w.Write(idx[i + 1] + offset);
            }
            else
            {
               w.Write(idx[i + 1] + offset);
               w.Write(idx[i + 2] + offset);
            }
         }
         offset += (uint)(part.Positions.Length / 3);
      }
      return faces;
   }

   /// <summary>
   /// Whether the transform turns a right-handed frame left-handed, the test the winding needs: the sign
   /// of the triple product of the three transformed axes.
   /// </summary>
   internal static bool Mirrors(Func<Vec3d, Vec3d> toOutput)
   {
      // Subtracting the origin's image removes any shift, leaving the axes. Mirroring X alone
      // gives (-1,0,0)·((0,1,0)×(0,0,1)) = -1, so the winding flips; a pure rotation gives +1.
      Vec3d o = toOutput(Vec3d.Zero);
      Vec3d x = toOutput(new Vec3d(1, 0, 0)) - o;
      Vec3d y = toOutput(new Vec3d(0, 1, 0)) - o;
      Vec3d z = toOutput(new Vec3d(0, 0, 1)) - o;
      return Vec3d.Dot(x, Vec3d.Cross(y, z)) < 0;
   }

   /// <summary>
   /// Binary PLY without faces, so the result can be loaded into a viewer again: x, y, z, and red, green,
   /// blue only when every part has colors. See <see cref="Atomic"/> for how the file reaches its place.
   /// </summary>
   public static long WritePlyPoints(string path, IReadOnlyList<PointPart> parts, Func<Vec3d, Vec3d> toOutput)
      => Atomic(path, temp => WritePlyPointsTo(temp, parts, toOutput));

   private static long WritePlyPointsTo(string path, IReadOnlyList<PointPart> parts, Func<Vec3d, Vec3d> toOutput)
   {
      long total = parts.Sum(p => p.Positions.Length / 3L);
      // The PLY header declares one layout for all points, so one part without colors drops them
      // for every part; no parts means no colors.
      bool colored = parts.Count > 0 && parts.All(p => p.Colors != null);
      using BufferedStream stream = new(File.Create(path), 1 << 20);
      using BinaryWriter w = new(stream);
      w.Write(Encoding.ASCII.GetBytes(
         "ply\nformat binary_little_endian 1.0\ncomment VIEW IT 3D\n" +
         $"element vertex {total}\nproperty double x\nproperty double y\nproperty double z\n" +
         (colored ? "property uchar red\nproperty uchar green\nproperty uchar blue\n" : "") +
         "end_header\n"));
      foreach (PointPart part in parts)
      {
         float[] pos = part.Positions;
         for (int i = 0; i < pos.Length / 3; i++)
         {
            Vec3d p = toOutput(new Vec3d(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
            w.Write(p.X);
            w.Write(p.Y);
            w.Write(p.Z);
            if (colored)
            {
               // Colors must hold at least one entry per point.
               uint c = part.Colors![i];
               // The low byte is red, then green, then blue, per the 0x00bbggrr layout; the top
               // byte is never written.
               w.Write((byte)c);
               w.Write((byte)(c >> 8));
               w.Write((byte)(c >> 16));
            }
         }
      }
      return total;
   }

   /// <summary>
   /// Text XYZ with one to four decimals and never in exponent notation, followed by red, green and blue
   /// when every part has colors. See <see cref="Atomic"/> for how the file reaches its place.
   /// </summary>
   public static long WriteXyz(string path, IReadOnlyList<PointPart> parts, Func<Vec3d, Vec3d> toOutput)
      => Atomic(path, temp => WriteXyzTo(temp, parts, toOutput));

   private static long WriteXyzTo(string path, IReadOnlyList<PointPart> parts, Func<Vec3d, Vec3d> toOutput)
   {
      bool colored = parts.Count > 0 && parts.All(p => p.Colors != null);
      long count = 0;
      using (StreamWriter w = new(path, false, new UTF8Encoding(false), 1 << 20))
      {
         // Invariant culture keeps the decimal point a '.' whatever the machine's settings, so the
         // space-separated columns parse back.
         CultureInfo inv = CultureInfo.InvariantCulture;
         foreach (PointPart part in parts)
         {
            float[] pos = part.Positions;
            for (int i = 0; i < pos.Length / 3; i++)
            {
               Vec3d p = toOutput(new Vec3d(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
               // At least one and at most four decimals, rounded: 3 gives "3.0", 1.234567 gives
               // "1.2346".
               w.Write(p.X.ToString("0.0###", inv));
               w.Write(' ');
               w.Write(p.Y.ToString("0.0###", inv));
               w.Write(' ');
               w.Write(p.Z.ToString("0.0###", inv));
               if (colored)
               {
                  uint c = part.Colors![i];
                  w.Write($" {c & 0xff} {(c >> 8) & 0xff} {(c >> 16) & 0xff}");
               }
               // Lines end in '\n' alone on every platform.
               w.Write('\n');
               count++;
            }
         }
         // Returning inside the using block disposes the writer, flushing it, before Atomic moves
         // the file.
         return count;
      }
   }

   /// <summary>
   /// Writes beside the target first and only replaces it once everything is on disk, so a failed write
   /// leaves no half file under the name that was asked for. The temporary file is removed on failure.
   /// </summary>
   public static long Atomic(string path, Func<string, long> write)
   {
      // The temporary file sits in the target's folder, so the move is a rename there; an existing
      // file of that name is overwritten.
      string temp = path + ".tmp";
      try
      {
         long count = write(temp);
         File.Move(temp, path, true);
         return count;
      }
      catch
      {
         // A failed cleanup is ignored so the write's own exception is the one rethrown.
         try
         {
            File.Delete(temp);
         }
         catch (IOException)
         {
         }
         catch (UnauthorizedAccessException)
         {
         }
         throw;
      }
   }

   private static Vec3d[] Transform(float[] pos, Func<Vec3d, Vec3d> toOutput)
   {
      Vec3d[] points = new Vec3d[pos.Length / 3];
      for (int i = 0; i < points.Length; i++)
      {
         points[i] = toOutput(new Vec3d(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
      }
      return points;
   }

   /// <summary>
   /// STL stores 32-bit floats, so coordinates are narrowed here and large ones keep fewer
   /// decimals.
   /// </summary>
   private static void WriteF(BinaryWriter w, Vec3d p)
   {
      w.Write((float)p.X);
      w.Write((float)p.Y);
      w.Write((float)p.Z);
   }
}
