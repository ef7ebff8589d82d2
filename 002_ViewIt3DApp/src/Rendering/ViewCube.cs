using System.Numerics;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// View cube pick + geometry logic (CAD navigation cube). Click directions map
/// consistently to viewer-up = world +Z (<see cref="ViewHelpers.DirFromAngles"/> /
/// <see cref="ViewHelpers.AnglesFromDir"/>), independent of the user yaw/pitch convention —
/// that way every face direction produces a valid, REVERSIBLE view (no singular flat views).
/// </summary>
public static class ViewCube
{
    /// <summary>
    /// Lies outside the region ids 0..26. Returned when the pointer misses the cube.
    /// </summary>
    public const int NoRegion = 99;
    /// <summary>
    /// Sub-quad split at ±0.62 of the half-extent 1. Pick also uses it as the threshold that maps a
    /// hit coordinate to -1, 0 or +1.
    /// </summary>
    private const float Inner = 0.62f;

    /// <summary>Zoom relative to the previous overlay-class factor: radius ~270 → ~150 px at 1080p.</summary>
    public const float Scale = 0.55f;

    /// <summary>Screen square (origin top left) — CAD standard: TOP RIGHT.</summary>
    public static (int X, int Y, int Size) Rect(int width, int height)
    {
        // 17 % of the shorter side, clamped to 96..150 px and placed 10 px from the top right.
        // 1920×1080 → 183.6 → 150 at (1760, 10); 600×500 → 85 → 96.
        int size = (int)Math.Clamp(Math.Min(width, height) * 0.17, 96, 150);
        return (width - size - 10, 10, size);
    }

    /// <summary>Region id 0..26 from position signs (dx,dy,dz ∈ {-1,0,1}); 13 = center (no direction).</summary>
    public static int RegionId(int dx, int dy, int dz) => (dx + 1) * 9 + (dy + 1) * 3 + (dz + 1);

    /// <summary>
    /// Inverse of RegionId: (1,0,1) → 18+3+2 = 23, and 23 → (2−1, 7 % 3 − 1, 2 − 1) = (1,0,1).
    /// </summary>
    public static (int Dx, int Dy, int Dz) RegionDirection(int id)
        => (id / 9 - 1, id / 3 % 3 - 1, id % 3 - 1);

    /// <summary>6 cube faces × 3×3 subdivided quads and face labels (RIGHT/LEFT/BACK/FRONT/TOP/BOTTOM like CAD).</summary>
    internal static readonly (Vector3 Normal, Vector3 U, Vector3 V, string Label)[] Faces =
    {
        (Vector3.UnitX,  Vector3.UnitY,  Vector3.UnitZ, L.N("ViewCube::RECHTS")),
        (-Vector3.UnitX, -Vector3.UnitY, Vector3.UnitZ, L.N("ViewCube::LINKS")),
        (Vector3.UnitY,  -Vector3.UnitX, Vector3.UnitZ, L.N("ViewCube::HINTEN")),
        (-Vector3.UnitY, Vector3.UnitX,  Vector3.UnitZ, L.N("ViewCube::VORNE")),
        (Vector3.UnitZ,  Vector3.UnitX,  Vector3.UnitY, L.N("ViewCube::OBEN")),
        (-Vector3.UnitZ, Vector3.UnitX,  -Vector3.UnitY, L.N("ViewCube::UNTEN")),
    };

    internal struct Vertex
    {
        public Vector3 Position;   // scaled view-space cube
        public Vector3 Normal;     // face axis (for shading: center bright, edges darker)
        public Vector2 Uv;         // label location (center quad), else U=-1
        public uint Region;        // 0..26
    }

    /// <summary>6 vertices per sub-quad (3×3 sub-quads per face, split at ±0.62), face labels in one atlas row.</summary>
    internal static Vertex[] BuildVertices()
    {
        float[] bounds = { -1f, -Inner, Inner, 1f };
        var list = new List<Vertex>();
        for (int f = 0; f < Faces.Length; f++)
        {
            // On every face U × V = Normal, so all sub-quads share one winding.
            var (n, u, v, _) = Faces[f];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    // Sub-quad direction = n+u*(i-1)+v*(j-1) (e.g. top edge segments) → identical
                    // spatial click region never moves between sub-quads.
                    var dirOfSub = n + u * (i - 1) + v * (j - 1);
                    // The axes are orthogonal unit vectors, so each component is exactly -1, 0 or
                    // 1 and rounding only removes float noise. The corner sub-quads of three faces
                    // share one corner region.
                    uint region = (uint)RegionId(
                        (int)MathF.Round(dirOfSub.X), (int)MathF.Round(dirOfSub.Y), (int)MathF.Round(dirOfSub.Z));
                    float u0 = bounds[i], u1 = bounds[i + 1], v0 = bounds[j], v1 = bounds[j + 1];
                    bool center = i == 1 && j == 1;
                    // Only the centre quad samples the atlas. u spans column f of six (f/6 to
                    // (f+1)/6), and v is flipped because texture rows run downward. All other
                    // quads get the -1 marker.
                    Vertex V(float a, float b) => new()
                    {
                        Position = n + u * a + v * b,
                        Normal = n,
                        Uv = center
                            ? new Vector2((f + (a - u0) / (u1 - u0)) / Faces.Length, 1f - (b - v0) / (v1 - v0))
                            : new Vector2(-1f, -1f),
                        Region = region,
                    };
                    // Two triangles per sub-quad: 6 faces × 9 × 6 = 324 vertices.
                    list.Add(V(u0, v0)); list.Add(V(u1, v0)); list.Add(V(u1, v1));
                    list.Add(V(u0, v0)); list.Add(V(u1, v1)); list.Add(V(u0, v1));
                }
        }
        return list.ToArray();
    }

    /// <summary>Premultiplied BGRA atlas (Pbgra32): row of 6 × 256 px, white labels.</summary>
    internal static (byte[] Rgba, int Width, int Height) BuildLabels()
    {
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var typeface = new System.Windows.Media.Typeface(
                new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
            for (int f = 0; f < Faces.Length; f++)
            {
                var text = L.T(Faces[f].Label);
                // Smaller font for longer labels
                double size = text.Length > 5 ? 58 : 70;
                // If the text is still wider than 92 % of the 256-px cell, the size is scaled by
                // that ratio so it just fits.
                var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight, typeface, size,
                    System.Windows.Media.Brushes.White, 1.0);
                // Shrink labels that are still too wide to fit the cell
                if (ft.Width > 256 * 0.92) ft = new System.Windows.Media.FormattedText(text,
                    System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    typeface, size * 256 * 0.92 / ft.Width, System.Windows.Media.Brushes.White, 1.0);
                dc.DrawText(ft, new System.Windows.Point(f * 256 + (256 - ft.Width) / 2, (256 - ft.Height) / 2));
            }
        }
        // One row of 256-px cells at 96 dpi, so device pixels equal the sizes used above.
        var rt = new System.Windows.Media.Imaging.RenderTargetBitmap(256 * Faces.Length, 256, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rt.Render(visual);
        var rgba = new byte[256 * Faces.Length * 256 * 4];
        // The stride is width × 4 bytes for Pbgra32, e.g. 1536 × 4 = 6144.
        rt.CopyPixels(rgba, 256 * Faces.Length * 4, 0);
        return (rgba, 256 * Faces.Length, 256);
    }

    // ---- Pick logic (software, CPU — no GPU pick target) -------------------

    /// <summary>Ray box cut from square mouse point → axis region; beyond the border = none.</summary>
    public static int Pick(Matrix4x4 view, double px, double py, int size)
    {
        static int Part(float c) => c > Inner ? 1 : c < -Inner ? -1 : 0;
        // The pixel centre (+0.5) is mapped to -1..1 across the square, then divided by Scale
        // because the cube is drawn at that size. At size 150, px 0 → ≈ -1.81, so edge pixels can
        // miss.
        double cx = (2 * (px + 0.5) / size - 1) / Scale, cy = (1 - 2 * (py + 0.5) / size) / Scale;
        // The columns of the view rotation give the camera's right, up and towards-viewer axes in
        // cube space.
        Vector3 right = new(view.M11, view.M21, view.M31);
        Vector3 up = new(view.M12, view.M22, view.M32);
        Vector3 toViewer = new(view.M13, view.M23, view.M33);
        // Starting 10 units towards the viewer puts the ray outside the cube, whose corners are √3
        // from the centre.
        Vector3 origin = right * (float)cx + up * (float)cy + toViewer * 10f;
        Vector3 dir = -toViewer;
        float tmin = float.MinValue, tmax = float.MaxValue;
        for (int a = 0; a < 3; a++)
        {
            float o = a == 0 ? origin.X : a == 1 ? origin.Y : origin.Z;
            float d = a == 0 ? dir.X : a == 1 ? dir.Y : dir.Z;
            // A ray parallel to a slab misses unless it already lies between that slab's planes.
            if (MathF.Abs(d) < 1e-7f) { if (o < -1 || o > 1) return NoRegion; continue; }
            float t1 = (-1 - o) / d, t2 = (1 - o) / d;
            tmin = MathF.Max(tmin, MathF.Min(t1, t2));
            tmax = MathF.Min(tmax, MathF.Max(t1, t2));
        }
        if (tmin > tmax) return NoRegion;
        // tmin is the entry point on the side facing the viewer.
        var hit = origin + dir * tmin;
        float ax = MathF.Abs(hit.X), ay = MathF.Abs(hit.Y), az = MathF.Abs(hit.Z);
        // The dominant axis is then snapped to its sign, so the hit face is never zero and the
        // result is never the centre 13.
        int rx = Part(hit.X), ry = Part(hit.Y), rz = Part(hit.Z);
        // The dominant axis of the hit point is the face that was hit
        if (ax >= ay && ax >= az) rx = Math.Sign(hit.X);
        else if (ay >= az) ry = Math.Sign(hit.Y);
        else rz = Math.Sign(hit.Z);
        return RegionId(rx, ry, rz);
    }

    /// <summary>Standard view angles for a picked cube region.</summary>
    public static (double Yaw, double Pitch) ViewAngles(int region, double currentYaw)
    {
        var (dx, dy, dz) = RegionDirection(region);
        // Spatial click region (viewpoint AWAY from face): offset dir = -(click|snapped region).
        var dir = new Vec3d(-dx, -dy, -dz).Normalized();
        // The clamp keeps Asin in range despite rounding. Top region → pitch -90. Corner (1,1,1) →
        // dir -(1,1,1)/√3 → pitch ≈ -35.3°, yaw -135°.
        double pitch = Math.Asin(Math.Clamp(dir.Z, -1, 1)) * 180 / Math.PI;   // user-view zenith
        // Looking straight up or down, atan2 gives no usable yaw, so 90 is used.
        double yaw = dx == 0 && dy == 0 ? 90 : Math.Atan2(dir.Y, dir.X) * 180 / Math.PI;
        return (yaw, pitch);
    }
}
