/*
 * Turns a depth or height image into either a point cloud or a georeferenced terrain mesh and
 * passes the result to an import sink. Import reads the image and then branches: if
 * geo-referencing is requested and the image carries geo data, ImportTerrain samples a height
 * grid. Otherwise Project converts the pixels into 3D points, optionally taking colours from a
 * colour image of the same size. For terrain, normals come from central differences, and
 * EmitTerrainBands cuts the grid into horizontal bands that share their boundary row, each with a
 * fine and a coarse index set. Progress goes to the sink at fixed fractions, and cancellation is
 * checked once per band.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Punktwolken und Höhenmodelle aus Tiefenbildern.
/// Gelände wird direkt aus den Bildzeilen in Streifen-Blöcken gebaut.</summary>
public sealed class DepthMapImporter : IImporter
{
    /// <summary>
    /// Builds a new lowercased list from the reader extensions on every access.
    /// </summary>
    public IReadOnlyList<string> Extensions =>
        [.. DepthImageReaders.Extensions.Select(e => e.ToLowerInvariant())];

    public string Description => L.T("Tiefen-/Höhenbild");

    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        // Without DepthMap parameters the import aborts before the file is even read.
        var p = options.DepthMap
                ?? throw new ImportException(L.T("Für Tiefenbilder fehlen die Umrechnungsparameter."));

        var image = DepthImageReaders.Read(path);
        sink.ReportProgress(0.3);

        // Both conditions must hold: with UseGeoReference set but no geo data in the image, the
        // code falls back to point projection.
        if (p.UseGeoReference && image.Geo is not null)
        {
            return ImportTerrain(path, image, p, sink, options);
        }

        uint[]? colors = null;
        // A blank path or no registered colour reader gives a cloud without colours and no error.
        if (!string.IsNullOrWhiteSpace(p.ColorImagePath) && DepthImageReaders.ColorReader is { } reader)
        {
            var (cw, ch, pixels) = reader(p.ColorImagePath!);
            // Colours are later indexed with the same r * width + c as the depths, so the sizes
            // must match exactly.
            if (cw != image.Width || ch != image.Height)
            {
                throw new ImportException(L.F("Das Farbbild ({0} × {1}) hat nicht die Größe des Tiefenbilds ({2} × {3}).",
                    cw, ch, image.Width, image.Height));
            }

            colors = pixels;
        }

        var cloud = Project(image, p, colors);
        if (cloud.Count == 0)
        {
            throw new ImportException(L.T("Das Tiefenbild enthält im gewählten Bereich keine gültigen Werte."));
        }

        // Projected points are already in local coordinates, so the origin is zero, unlike the
        // terrain path.
        sink.SetOrigin(Vec3d.Zero);
        sink.ReportProgress(0.8);
        PointCloudTools.Emit(sink, cloud.Positions, cloud.Count, cloud.Colors, cloud.Intensity, null, options);
        var info = new ImportInfo
        {
            Format = L.F("Tiefenbild {0} × {1}, {2}", image.Width, image.Height, image.DataType),
        };
        info.Notes.Add(p.Projection == DepthProjection.Perspective
            ? L.F("Kamerabild, Faktor {0}, {1:N0} gültige Punkte", p.DepthScale, cloud.Count)
            : L.F("Höhenraster {0} × {1}, Faktor {2}", p.PixelSizeX, p.PixelSizeY, p.DepthScale));
        return info;
    }

    private static ImportInfo ImportTerrain(string path, DepthImage image,
        DepthMapParameters p, IImportSink sink, ImportOptions options)
    {
        var geo = image.Geo!;
        var step = Math.Max(1, p.Step);
        // The grid keeps the last column on or past the last pixel, and sampling clamps it to
        // Width - 1. Example: width 10, step 3 gives (10 - 2 + 3) / 3 + 1 = 4 columns sampled at
        // 0, 3, 6 and 9; step 1 gives one column per pixel.
        int cols = (image.Width - 2 + step) / step + 1;     // Spalten des Terrainrasters
        int rows = (image.Height - 2 + step) / step + 1;    // Zeilen des Terrainrasters

        // Lage: Bildmitte; Höhen relativ zur Projektmitte.
        var (cx, cy) = geo.PixelCenter(image.Width / 2, image.Height / 2);
        var origin = MeshTools.ChooseOrigin(new Vec3d(cx, cy, 0));
        sink.SetOrigin(origin);

        // The product is computed as a long so the size check cannot overflow; after it passes,
        // the int sizes below fit.
        long maxIndices = (long)cols * rows * 3;
        if (maxIndices > Array.MaxLength)
        {
            throw new ImportException(L.T("Die Datei ist zu groß für einen einzelnen Block."));
        }

        var pos = new float[cols * rows * 3];
        var valid = new bool[cols * rows];
        // World distance between neighbouring grid samples, used as the denominator of the central
        // differences.
        double sx = geo.PixelSizeX * step, sy = geo.PixelSizeY * step;

        // Each iteration writes only the entries of its own row, so rows run in parallel without
        // locking.
        Parallel.For(0, rows, r =>
        {
            for (int c = 0; c < cols; c++)
            {
                // Randpunkte liegen auf dem Bildrand, innere Punkte auf den Pixelmitten.
                float v = image.Values[(long)Math.Min(r * step, image.Height - 1) * image.Width +
                                       Math.Min(c * step, image.Width - 1)];
                int i = r * cols + c;
                var (wx, wy) = geo.PixelCenter(Math.Min(c * step, image.Width - 1),
                    Math.Min(r * step, image.Height - 1));
                // Edge columns and rows are pinned to the image boundary rather than to pixel
                // centres, so the mesh covers the full extent; y decreases downward, as the last
                // row uses OriginY - Height * PixelSizeY.
                if (c == 0)
                {
                    wx = geo.OriginX;
                }
                else if (c == cols - 1)
                {
                    wx = geo.OriginX + image.Width * geo.PixelSizeX;
                }

                if (r == 0)
                {
                    wy = geo.OriginY;
                }
                else if (r == rows - 1)
                {
                    wy = geo.OriginY - image.Height * geo.PixelSizeY;
                }

                // Invalid samples stay in the arrays with a placeholder height, so grid indices
                // remain regular; the later steps skip them through valid.
                valid[i] = float.IsFinite(v) && !(p.ZeroIsInvalid && v == 0);
                pos[i * 3] = (float)(wx - origin.X);
                pos[i * 3 + 1] = (float)(wy - origin.Y);
                // Example: v = 100, scale 0.1, offset 5 gives height 15, minus the origin's Z.
                pos[i * 3 + 2] = (float)((valid[i] ? v * p.DepthScale + p.DepthOffset : 0) - origin.Z);
            }
        });
        sink.ReportProgress(0.6);

        // Only the part of the coordinate-system string before the first '|' goes into the format
        // text.
        var info = new ImportInfo
        {
            Format = L.F("Höhenmodell {0} × {1}, {2:0.###} m", image.Width, image.Height, geo.PixelSizeX) +
                     (string.IsNullOrEmpty(geo.CoordinateSystem) ? "" : ", " + geo.CoordinateSystem.Split('|')[0]),
            PreferHeightColors = true,
        };
        info.Notes.Add(L.F("Lage aus GeoTIFF: {0:N0} / {1:N0}", geo.OriginX, geo.OriginY));

        // Compacts the valid points to the front of kept in grid order; kept is as large as pos,
        // so it cannot overflow. No normals or mesh are produced.
        if (p.GeoAsPoints)
        {
            int keep = 0;
            var kept = new float[pos.Length];
            for (int i = 0; i < valid.Length; i++)
            {
                if (!valid[i])
                {
                    continue;
                }

                kept[keep * 3] = pos[i * 3];             // nur gültige Punkte, keine Maschen
                kept[keep * 3 + 1] = pos[i * 3 + 1];
                kept[keep * 3 + 2] = pos[i * 3 + 2];
                keep++;
            }

            PointCloudTools.Emit(sink, kept, keep, null, null, null, options);
            return info;
        }

        // Flächennormalen aus den Zentraldifferenzen des Höhenfelds.
        var nrm = new float[pos.Length];
        Parallel.For(0, rows, r =>
        {
            for (int c = 0; c < cols; c++)
            {
                int i = r * cols + c;
                if (!valid[i])
                {
                    continue;
                }

                // Height clamps neighbours at the grid edge, so the edge difference uses the
                // centre value itself.
                float dzdx = (Height(r, c + 1) - Height(r, c - 1)) / (float)(2 * sx);
                // The sign is reversed relative to x because row r + 1 lies at a smaller world y.
                float dzdy = (Height(r - 1, c) - Height(r + 1, c)) / (float)(2 * sy);
                // inv is the length of (-dzdx, -dzdy, 1), so the normal has unit length; a flat
                // area gives (0, 0, 1).
                float inv = MathF.Sqrt(dzdx * dzdx + dzdy * dzdy + 1);
                nrm[i * 3] = -dzdx / inv;
                nrm[i * 3 + 1] = -dzdy / inv;
                nrm[i * 3 + 2] = 1 / inv;

                float Height(int rr, int cc)
                {
                    rr = Math.Clamp(rr, 0, rows - 1);
                    cc = Math.Clamp(cc, 0, cols - 1);
                    int j = rr * cols + cc;
                    // An invalid neighbour is replaced by the centre height, so holes do not
                    // produce steep false slopes.
                    return valid[j] ? pos[j * 3 + 2] : pos[i * 3 + 2];
                }
            }
        });

        // Maschen in Streifen-Blöcken, damit große Modelle wenige Blöcke statt Millionen
        // loser Dreiecke haben.
        EmitTerrainBands(sink, pos, nrm, valid, cols, rows);
        return info;
    }

    /// <summary>
    /// Füllt das Raster streifenweise in Blöcken. Benachbarte Blöcke teilen sich ihre
    /// Grenzzeile, damit zwischen den Maschen keine Lücken entstehen.</summary>
    private static void EmitTerrainBands(IImportSink sink, float[] pos, float[] nrm,
        bool[] valid, int cols, int rows)
    {
        bool Valid(int r, int c) => valid[r * cols + c];

        // Schrittweite der Grobmasche, sodass diese höchstens etwa 400 000 Dreiecke hat.
        long blocks = (long)(cols - 1) * (rows - 1) * 2;
        // Coarse step chosen so the coarse mesh has roughly 400 000 triangles at most, and never
        // less than 2. Example: a 2001 × 2001 grid has 8 000 000 triangles; sqrt(8 000 000 / 400
        // 000) ≈ 4.47 gives level 5.
        int level = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(blocks / 400_000.0)));
        const int targetRows = 1 << 20;
        // Rows per band aim at about 2^20 triangles and are rounded down to a multiple of level,
        // so coarse cells stay aligned across bands. Example: cols 2001 and level 5 give 1 048 576
        // / 4000 = 262, which becomes 260.
        int stride = Math.Max(level, targetRows / Math.Max(1, 2 * (cols - 1)) / level * level);

        // A band spans rows r0 to r1 inclusive, and r1 becomes the next r0, so each boundary row
        // belongs to both bands.
        for (int r0 = 0; r0 + 1 < rows; r0 = r0 + stride)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            int r1 = Math.Min(rows - 1, r0 + stride);
            int bandRows = r1 - r0 + 1;

            // Blockzeilen einschließlich der Grenzzeile zum nächsten Block.
            var xp = pos.AsSpan(r0 * cols * 3, bandRows * cols * 3).ToArray();
            var xn = nrm.AsSpan(r0 * cols * 3, bandRows * cols * 3).ToArray();
            // Maps a grid row and column to the vertex index inside this band's copy.
            uint Local(int r, int c) => (uint)((r - r0) * cols + c);

            var fine = new GrowBuffer<uint>((r1 - r0) * (cols - 1) * 6);
            for (int r = r0; r < r1; r++)
            {
                for (int c = 0; c + 1 < cols; c++)
                {
                    // A quad is meshed only if all four corners are valid, so holes in the data
                    // stay open.
                    if (!Valid(r, c) || !Valid(r, c + 1) || !Valid(r + 1, c) || !Valid(r + 1, c + 1))
                    {
                        continue;
                    }

                    uint tl = Local(r, c), tr = Local(r, c + 1), bl = Local(r + 1, c), br = Local(r + 1, c + 1);
                    // Both triangles use the same winding, tl-bl-tr and tr-bl-br.
                    fine.Add(tl, bl, tr);
                    fine.Add(tr, bl, br);
                }
            }

            // Grobmasche mit Schrittweite level.
            var coarse = new GrowBuffer<uint>(fine.Count / (level * level) + 64);
            for (int r = r0; r < r1; r += level)
            {
                // The last coarse cell of a band or row is clipped to r1 or cols - 1, so it can be
                // smaller than level.
                int rr = Math.Min(r + level, r1);
                for (int c = 0; c + 1 < cols; c += level)
                {
                    int cc = Math.Min(c + level, cols - 1);
                    // Only the four coarse corners are checked; invalid samples inside the cell do
                    // not stop it.
                    if (!Valid(r, c) || !Valid(r, cc) || !Valid(rr, c) || !Valid(rr, cc))
                    {
                        continue;
                    }

                    uint a = Local(r, c), b = Local(r, cc), cD = Local(rr, c), d = Local(rr, cc);
                    coarse.Add(a, cD, b);
                    coarse.Add(b, cD, d);
                }
            }

            // Bands without any valid quad add no chunk, and the coarse indices are left null if
            // empty.
            if (fine.Count > 0)
            {
                sink.AddMesh(new MeshChunk
                {
                    Positions = xp,
                    Normals = xn,
                    Indices = fine.ToArray(),
                    CoarseIndices = coarse.Count > 0 ? coarse.ToArray() : null,
                });
            }

            // Progress moves from 0.8 to 1.0 in proportion to r1 over rows - 1.
            sink.ReportProgress(0.8 + 0.2 * r1 / Math.Max(1, rows - 1));
        }
    }

    /// <summary>Reine Bild-zu-Wolke-Umrechnung, wiederverwendbar (Farbbild in die Wolke setzen).</summary>
    public static ProjectedCloud Project(DepthImage image, DepthMapParameters p, uint[]? colors)
    {
        int width = image.Width, height = image.Height;
        int step = Math.Max(1, p.Step);
        // Without Fx, focal length = width / 2 / tan(fov / 2), with fov clamped to 1 to 179
        // degrees. Example: width 640 and fov 90 give fx = 320.
        double fx = p.Fx > 0 ? p.Fx : width / 2.0 / Math.Tan(Math.Clamp(p.FieldOfViewDegrees, 1, 179) * Math.PI / 360);
        double fy = p.Fy > 0 ? p.Fy : fx;
        // Only negative values select the image centre, so 0 is a valid explicit principal point.
        double cx = p.Cx >= 0 ? p.Cx : (width - 1) / 2.0;
        double cy = p.Cy >= 0 ? p.Cy : (height - 1) / 2.0;

        var (min, max, _) = image.Range();
        // Scales the raw value range to 0 to 65535; if all values are equal the factor is 0, so
        // every intensity is 0.
        float toByte = max > min ? 65535f / (max - min) : 0;

        // ceil(width / step) × ceil(height / step) is exactly the number of sampled pixels, an
        // upper bound for count.
        long estimate = ((long)width + step - 1) / step * (((long)height + step - 1) / step);
        if (estimate * 3 > Array.MaxLength)
        {
            throw new ImportException(L.T("Die Datei ist zu groß für einen einzelnen Block."));
        }

        int n = (int)estimate;
        var positions = new float[n * 3];
        var cols = colors is null ? null : new uint[n];
        var intensity = new ushort[n];
        int count = 0;

        for (int r = 0; r < height; r += step)
        {
            for (int c = 0; c < width; c += step)
            {
                float raw = image.Values[r * width + c];
                if (!float.IsFinite(raw) || (p.ZeroIsInvalid && raw == 0))
                {
                    continue;
                }

                var depth = raw * p.DepthScale + p.DepthOffset;
                // A zero MinDepth or MaxDepth disables that bound.
                if ((p.MinDepth != 0 && depth < p.MinDepth) || (p.MaxDepth != 0 && depth > p.MaxDepth))
                {
                    continue;
                }

                double x, y, z;
                // The camera looks along +y; image rows grow downward, so z is negated. A pixel at
                // (cx, cy) lies on the axis at x = z = 0.
                if (p.Projection == DepthProjection.Perspective)
                {
                    x = (c - cx) * depth / fx;
                    y = depth;
                    z = -(r - cy) * depth / fy;
                }
                else
                {
                    // Raster mode places pixels on a regular grid with y going negative downward
                    // and the depth as height.
                    x = c * p.PixelSizeX;
                    y = -r * p.PixelSizeY;
                    z = depth;
                }

                positions[count * 3] = (float)x;
                positions[count * 3 + 1] = (float)y;
                positions[count * 3 + 2] = (float)z;
                if (cols is not null)
                {
                    cols[count] = colors![r * width + c];
                }

                // Inverted, so the smallest raw value gets 65535. Example: min 0, max 10, raw 2.5
                // gives 7.5 × 6553.5 ≈ 49151.
                intensity[count] = (ushort)Math.Clamp(((max - raw) * toByte), 0f, 65535f);
                count++;
            }
        }

        // The arrays are sized by the estimate; only the first Count entries are filled.
        return new ProjectedCloud(positions, count, cols, intensity);
    }

    /// <summary>Projizierte Punkte mit optionalen Farben und Intensitäten.</summary>
    public sealed record ProjectedCloud(float[] Positions, int Count, uint[]? Colors, ushort[] Intensity);
}
