using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Wavefront OBJ (.obj), a line based ASCII format: vertices (<c>v</c>) with an optional
/// per-vertex colour, texture coordinates (<c>vt</c>) and faces (<c>f</c>): triangles, quads and
/// general polygons are fan triangulated, negative (relative) indices count from the most
/// recently defined entry and corners without position are skipped. When the <c>mtllib</c> files
/// name textures, the faces are grouped by the texture of their <c>usemtl</c> material; materials
/// without a texture are drawn with their colour. Normals are averaged face normals. A file
/// without faces is imported as a point cloud. Large coordinates (e.g. UTM metres) are shifted
/// to a rounded origin.
/// </summary>
public sealed class ObjImporter : IImporter
{
    public string Description => "Wavefront OBJ";
    public IReadOnlyList<string> Extensions { get; } = [".obj"];

    /// <summary>
    /// A material of a <c>.mtl</c> file: its diffuse texture file, if any, and its diffuse colour.
    /// </summary>
    internal sealed record Material(string? TexturePath, uint Color);

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        // The stream is read front to back once, so sequential scan and a 64 KiB buffer suit it.
        using var reader = new ByteLineReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan));
        var positions = new GrowBuffer<float>(1 << 16);
        GrowBuffer<uint>? colors = null;
        var uvs = new GrowBuffer<float>(1024);
        var indices = new GrowBuffer<uint>(1 << 16);
        Span<long> face = stackalloc long[64];
        Span<long> faceUv = stackalloc long[64];
        var emitPositions = false;
        var originX = 0.0;
        var originY = 0.0;
        var originZ = 0.0;
        var scale = false;
        long line = 0;
        var invalid = 0;
        var notes = new List<string>();
        var materialIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var materials = new List<Material>();
        GrowBuffer<int>? cornerUv = null;
        GrowBuffer<int>? triangleMaterial = null;
        var current = -1;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        while (reader.TryReadLine(out var line_))
        {
            // Every 65,536 lines the import checks for cancellation and reports progress. Reading
            // covers 0 to 0.9, and normals and emitting use the rest.
            if (++line % 65_536 == 0)
            {
                sink.Cancellation.ThrowIfCancellationRequested();
                sink.ReportProgress(reader.Position / (double)reader.Length * 0.9);
            }
            // A line shorter than two bytes cannot hold a keyword and its separator.
            if (line_.Length < 2) continue;
            // Vertices: 'v x y z [r g b]'.
            if (line_[0] == 'v' && (line_[1] == ' ' || line_[1] == '\t'))
            {
                var rest = line_[2..];
                Tokens.NextWs(ref rest, out var tx);
                Tokens.NextWs(ref rest, out var ty);
                Tokens.NextWs(ref rest, out var tz);
                var x = Tokens.ParseDouble(tx, L.N("OBJ-Punkt"));
                var y = Tokens.ParseDouble(ty, L.N("OBJ-Punkt"));
                var z = Tokens.ParseDouble(tz, L.N("OBJ-Punkt"));
                // The origin comes from the first vertex only and is fixed for the whole file.
                // Subtracting in double before the float cast keeps the precision. Example: a
                // float near 5,401,234 resolves only to 0.5.
                if (!emitPositions)
                {
                    var origin = MeshTools.ChooseOrigin(new Vec3d(x, y, z));
                    originX = origin.X;
                    originY = origin.Y;
                    originZ = origin.Z;
                    sink.SetOrigin(origin);
                    emitPositions = true;
                }
                positions.Add((float)(x - originX), (float)(y - originY), (float)(z - originZ));
                // A colour is taken only when all three components parse. Otherwise 0 is stored,
                // so colors stays at one entry per vertex once it exists.
                if (Tokens.NextWs(ref rest, out var tr) && Tokens.NextWs(ref rest, out var tg) && Tokens.NextWs(ref rest, out var tb)
                    && Tokens.TryDouble(tr, out var r) && Tokens.TryDouble(tg, out var g) && Tokens.TryDouble(tb, out var b))
                {
                    if (colors is null)
                    {
                        colors = new GrowBuffer<uint>(Math.Max(positions.Count / 3, 1024));
                        // The vertices read before the first coloured one are backfilled with 0.
                        // The -1 leaves room for the current vertex, whose colour follows.
                        // Example: a colour first seen on vertex 5 adds 4 zeros, then its colour.
                        for (var i = 0; i < positions.Count / 3 - 1; i++) colors.Add(0u);
                    }
                    // Scaling is sticky: from the first component above 1 on, this and all later
                    // colours are read as 0–255 (128 becomes 0.502). Colours read earlier stay as
                    // they were.
                    if (r > 1 || g > 1 || b > 1) scale = true;
                    var factor = scale ? 1.0 / 255.0 : 1.0;
                    colors.Add(Rgba.Pack(Rgba.FromUnit(r * factor), Rgba.FromUnit(g * factor), Rgba.FromUnit(b * factor), 255));
                }
                else if (colors is not null)
                {
                    colors.Add(0u);
                }
                continue;
            }
            // Texture coordinates: 'vt u v', kept once a material library with textures was read.
            if (line_[0] == 'v' && line_[1] == 't' && line_.Length > 2 && (line_[2] == ' ' || line_[2] == '\t'))
            {
                // vt lines are dropped while the textured mode is off.
                if (cornerUv is null) continue;
                var rest = line_[3..];
                var u = Tokens.NextWs(ref rest, out var tu) && Tokens.TryDouble(tu, out var parsedU) ? parsedU : 0;
                var v = Tokens.NextWs(ref rest, out var tv) && Tokens.TryDouble(tv, out var parsedV) ? parsedV : 0;
                uvs.Add((float)u);
                uvs.Add((float)(1.0 - v)); // OBJ counts v from the bottom, the image from the top
                continue;
            }
            // Faces.
            if (line_[0] == 'f' && (line_[1] == ' ' || line_[1] == '\t'))
            {
                var rest = line_[2..];
                var count = 0;
                // Counts are taken when the face line starts, so -1 means the last vertex defined
                // so far. Example: with 10 positions, -1 gives 9 and 3 gives 2.
                var positionsCount = positions.Count / 3;
                var uvCount = uvs.Count / 2;
                while (Tokens.NextWs(ref rest, out var token))
                {
                    var u = -1L;
                    // Corners look like v, v/vt, v/vt/vn or v//vn. Any normal index is ignored,
                    // and an empty or out-of-range vt becomes -1 without counting as invalid.
                    var slash = token.IndexOf((byte)'/');
                    if (slash >= 0)
                    {
                        var second = token[(slash + 1)..];
                        var endU = second.IndexOf((byte)'/');
                        var value = endU >= 0 ? second[..endU] : second;
                        if (value.Length > 0 && Tokens.TryLong(value, out var valueU))
                        {
                            u = valueU < 0 ? uvCount + valueU : valueU - 1;
                            if (u < 0 || u >= uvCount) u = -1;
                        }
                        token = token[..slash];
                    }
                    var index = Tokens.ParseLong(token, L.N("OBJ-Fläche"));
                    index = index < 0 ? positionsCount + index : index - 1;
                    // An invalid position drops only that corner, and the remaining corners still
                    // form the polygon.
                    if (index < 0 || index >= positionsCount)
                    {
                        invalid++;
                    }
                    else if (count < face.Length)
                    {
                        faceUv[count] = u;
                        face[count++] = index;
                    }
                }
                // Fan triangulation turns n corners into n - 2 triangles (0, i, i + 1), and fewer
                // than 3 corners give none. Example: the quad 0 1 2 3 gives (0,1,2) and (0,2,3).
                for (var i = 1; i + 1 < count; i++)
                {
                    indices.Add((uint)face[0], (uint)face[i], (uint)face[i + 1]);
                    // Per triangle, three corner entries and one material are added, so the
                    // corners of triangle t sit at 3t to 3t + 2.
                    if (cornerUv is not null)
                    {
                        cornerUv.Add((int)faceUv[0], (int)faceUv[i], (int)faceUv[i + 1]);
                        triangleMaterial!.Add(current);
                    }
                }
                continue;
            }
            // 7 is the keyword length plus its separator, and the same holds for usemtl.
            if (line_.StartsWith("mtllib"u8) && line_.Length > 7)
            {
                foreach (var file in MtlFiles(Encoding.UTF8.GetString(line_[7..]).Trim(), folder))
                {
                    ReadMtl(file, folder, materialIndex, materials);
                }
                // Textured mode starts only before the first face, so cornerUv and
                // triangleMaterial then cover every triangle. A textured library read after faces
                // keeps the plain mode.
                if (materials.Any(material => material.TexturePath is not null) && cornerUv is null && indices.Count == 0)
                {
                    // Faces from here on keep their texture coordinates and materials.
                    cornerUv = new GrowBuffer<int>(1 << 16);
                    triangleMaterial = new GrowBuffer<int>(1 << 14);
                }
            }
            else if (line_.StartsWith("usemtl"u8))
            {
                if (line_.Length > 7)
                {
                    // An unknown material name gives -1, which is drawn with the default colour.
                    current = materialIndex.TryGetValue(Encoding.UTF8.GetString(line_[7..]).Trim(), out var m) ? m : -1;
                }
            }
        }
        if (!emitPositions) throw new ImportException(L.T("Die OBJ-Datei enthält keine Punkte."));
        var vertexCount = positions.Count / 3;
        var format = "Wavefront OBJ";
        if (invalid > 0) notes.Add(L.F("{0:N0} Flächenecken verweisen auf nicht vorhandene Punkte und wurden übergangen.", invalid));
        // A file with vertices but no faces becomes a point cloud.
        if (indices.Count == 0)
        {
            var info = new ImportInfo { Format = format };
            info.Notes.AddRange(notes);
            PointCloudTools.Emit(sink, positions.RawArray, vertexCount, colors?.RawArray, null, null, options);
            return info;
        }
        sink.ReportProgress(0.92);
        var smooth = MeshTools.SmoothNormals(positions.RawArray, vertexCount, indices.RawArray, indices.Count);
        sink.ReportProgress(0.96);
        // The plain mesh is emitted when there are no vt entries or no texture could be loaded.
        if (cornerUv is not null && uvs.Count > 0 && EmitTextured(sink, positions.RawArray, smooth,
            indices.RawArray, indices.Count, uvs.RawArray, cornerUv.RawArray, triangleMaterial!.RawArray, materials, notes))
        {
            format = L.T("Wavefront OBJ mit Textur");
        }
        else
        {
            MeshTools.Emit(sink, positions.RawArray, vertexCount, indices.RawArray, indices.Count, smooth, colors?.RawArray, -1);
        }
        var result = new ImportInfo { Format = format };
        result.Notes.AddRange(notes);
        return result;
    }

    /// <summary>
    /// The files an <c>mtllib</c> entry names: the whole entry as one file next to the object file
    /// when that file exists, otherwise every blank-separated name that exists there.
    /// </summary>
    private static IEnumerable<string> MtlFiles(string text, string folder)
    {
        // The whole entry is tried first so that a single file name containing blanks still
        // resolves.
        var whole = Path.Combine(folder, text);
        if (File.Exists(whole)) return [whole];
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(name => Path.Combine(folder, name)).Where(File.Exists);
    }

    /// <summary>
    /// Reads a <c>.mtl</c> file: the texture of every material is its last <c>map_Kd</c> (options
    /// in front of the file name are skipped), the colour is the last <c>Kd</c>.
    /// </summary>
    internal static void ReadMtl(string path, string objFolder, Dictionary<string, int> names, List<Material> list)
    {
        string? name = null;
        string? texture = null;
        // This default colour applies to materials without a Kd and is reset for every newmtl.
        var color = Rgba.Pack(190, 196, 206, 255);
        void Finish()
        {
            if (name is null) return;
            // For a repeated material name, the later definition wins in the map, though both stay
            // in the list.
            names[name] = list.Count;
            list.Add(new Material(texture, color));
        }
        var folder = Path.GetDirectoryName(path) ?? objFolder;
        foreach (var rawLine in File.ReadLines(path))
        {
            // Keywords need a following space, so a tab after a keyword does not match.
            var line = rawLine.Trim();
            if (line.StartsWith("newmtl ", StringComparison.Ordinal))
            {
                Finish();
                name = line[7..].Trim();
                texture = null;
                color = Rgba.Pack(190, 196, 206, 255);
            }
            else if (line.StartsWith("Kd ", StringComparison.Ordinal))
            {
                var parts = line[3..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g)
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                {
                    color = Rgba.Pack(Rgba.FromUnit(r), Rgba.FromUnit(g), Rgba.FromUnit(b), 255);
                }
            }
            else if (line.StartsWith("map_Kd ", StringComparison.Ordinal))
            {
                texture = TextureFile(line[7..].Trim(), folder, objFolder);
            }
        }
        // The last material has no newmtl after it to close it.
        Finish();
    }

    /// <summary>
    /// Resolves a texture reference against the material's folder and the object's folder (the
    /// reference as written first, then the file name alone): the first existing candidate wins,
    /// otherwise the reference itself is returned.
    /// </summary>
    internal static string TextureFile(string text, string mtlFolder, string objFolder)
    {
        // Backslashes are replaced so that Windows-style references split into folder and file
        // name on every platform.
        var reference = text.Replace('\\', '/');
        // Options precede the file name, so only the last blank-separated word is kept. A file
        // name with blanks then keeps only its last word.
        if (reference.StartsWith('-'))
        {
            var parts = reference.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            reference = parts[^1];
        }
        var name = Path.GetFileName(reference);
        foreach (var candidate in new[] { Path.Combine(mtlFolder, reference), Path.Combine(mtlFolder, name), Path.Combine(objFolder, name) })
        {
            if (File.Exists(candidate)) return candidate;
        }
        // An unresolved reference is returned as it stands, and LoadTexture then notes it as not
        // found.
        return reference;
    }

    /// <summary>
    /// Emits the faces grouped by texture: every corner with the texture coordinate of its
    /// <c>vt</c> entry, materials without a texture (and faces without material) with a one-pixel
    /// texture of their colour. Returns <c>false</c> when no texture could be loaded at all.
    /// </summary>
    private static bool EmitTextured(IImportSink sink, float[] positions, float[] normals, uint[] indices, int indexCount,
        float[] uvs, int[] cornerUv, int[] triangleMaterial, List<Material> materials, List<string> notes)
    {
        // Textures of the materials (files shared by several materials: one source).
        var byPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // -1 means the material has no loaded texture.
        var textureOfMaterial = new int[materials.Count];
        var nextTexture = 0;
        var any = false;
        for (var m = 0; m < materials.Count; m++)
        {
            textureOfMaterial[m] = -1;
            var path = materials[m].TexturePath;
            if (path is null) continue;
            // The cache also holds failed loads as -1, so every path is tried and noted only once.
            if (!byPath.TryGetValue(path, out var texture))
            {
                texture = -1;
                var image = LoadTexture(path, notes);
                if (image is not null)
                {
                    texture = nextTexture++;
                    sink.AddTexture(texture, image);
                    any = true;
                }
                byPath[path] = texture;
            }
            textureOfMaterial[m] = texture;
        }
        // No texture was added, so the caller can still emit the plain mesh.
        if (!any) return false;
        // One texture per colour for the materials without one.
        var solidOfMaterial = new Dictionary<int, int>();
        // One-pixel textures are numbered after the file textures. They are keyed by material, and
        // -1 is shared by all faces without a material.
        int SolidFor(uint color)
        {
            var texture = nextTexture++;
            sink.AddTexture(texture, new TextureImage(1, 1, [color]));
            return texture;
        }
        int TextureFor(int material)
        {
            if (material >= 0 && textureOfMaterial[material] >= 0) return textureOfMaterial[material];
            if (!solidOfMaterial.TryGetValue(material, out var texture)) solidOfMaterial[material] = texture = SolidFor(material >= 0 ? materials[material].Color : Rgba.Pack(190, 196, 206, 255));
            return texture;
        }
        var triangleCount = indexCount / 3;
        // Each group becomes its own set of chunks bound to one texture number.
        foreach (var group in Enumerable.Range(0, triangleCount).GroupBy(t => TextureFor(triangleMaterial[t])))
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            // The vertices this group uses, split where a position has several texture coordinates.
            var map = new Dictionary<long, uint>();
            var subPositions = new GrowBuffer<float>(4096);
            var subNormals = new GrowBuffer<float>(4096);
            var subTexCoords = new GrowBuffer<float>(4096);
            var subIndices = new GrowBuffer<uint>(4096);
            foreach (var t in group)
            {
                for (var corner = 0; corner < 3; corner++)
                {
                    var index = indices[t * 3 + corner];
                    var uv = cornerUv[t * 3 + corner];
                    // The position index fills the high half and the vt index the low half, with
                    // -1 as all ones. Multiplying by an odd constant is a bijection on 64 bits, so
                    // distinct pairs keep distinct keys.
                    var key = ((long)index << 32 | (uint)uv) * -7046029254386353131L;
                    if (!map.TryGetValue(key, out var vertex))
                    {
                        // New vertices are numbered from 0 in order of first use, matching the
                        // order of the added attributes.
                        vertex = (uint)map.Count;
                        map[key] = vertex;
                        var o = index * 3L;
                        subPositions.Add(positions[o], positions[o + 1], positions[o + 2]);
                        subNormals.Add(normals[o], normals[o + 1], normals[o + 2]);
                        // A corner without a texture coordinate gets (0, 0).
                        subTexCoords.Add(uv >= 0 ? uvs[uv * 2L] : 0);
                        subTexCoords.Add(uv >= 0 ? uvs[uv * 2L + 1] : 0);
                    }
                    subIndices.Add(vertex);
                }
            }
            // Emit splits groups with too many triangles into chunks.
            MeshTools.Emit(sink, subPositions.RawArray, map.Count, subIndices.RawArray, subIndices.Count,
                subNormals.RawArray, null, -1, null, subTexCoords.RawArray, group.Key);
        }
        return true;
    }

    /// <summary>
    /// Decodes a texture referenced by a <c>.mtl</c> file, <c>null</c> (with a note) when it is
    /// missing or not readable.
    /// </summary>
    private static TextureImage? LoadTexture(string file, List<string> notes)
    {
        // A missing file is only noted; the import goes on without this texture.
        if (!File.Exists(file))
        {
            notes.Add(L.F("Textur nicht gefunden: {0}", Path.GetFileName(file)));
            return null;
        }
        var reader = DepthImageReaders.ColorReader;
        if (reader is null)
        {
            notes.Add(L.F("Textur nicht gelesen, kein Bildleser verfügbar: {0}", Path.GetFileName(file)));
            return null;
        }
        try
        {
            var (width, height, pixels) = reader(file);
            return new TextureImage(width, height, pixels);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            notes.Add(L.F("Textur nicht lesbar: {0} ({1})", Path.GetFileName(file), exception.Message));
            return null;
        }
    }
}
