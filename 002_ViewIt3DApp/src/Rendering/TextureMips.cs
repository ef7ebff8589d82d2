using ViewIt3D.Core.Import;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Texture mip chain: linear box averaging per BGRA channel (rounded), clamped
/// edges, down to 1 px. Deterministic — the renderer uploads the stored levels verbatim.
/// </summary>
internal static class TextureMips
{
    /// <summary>
    /// Averages one 8-bit channel at the given bit offset. The +2 rounds to nearest: 1+2+2+2 = 7
    /// gives (7+2)/4 = 2. The result is at most 255, so shifting it back never spills into the next
    /// channel.
    /// </summary>
    private static uint Mean(uint a, uint b, uint c, uint d, int shift)
        => ((((a >> shift) & 0xFF) + ((b >> shift) & 0xFF) + ((c >> shift) & 0xFF) + ((d >> shift) & 0xFF) + 2) / 4);

    public static List<TextureImage> Build(TextureImage image)
    {
        var levels = new List<TextureImage> { image };
        var cur = image;
        while (cur.Width > 1 || cur.Height > 1)
        {
            // Each axis is halved but never goes below 1, so the loop always ends: 5×3 → 2×1 →
            // 1×1. An odd last row or column is dropped.
            int nw = Math.Max(1, cur.Width / 2), nh = Math.Max(1, cur.Height / 2);
            var pixels = new uint[nw * nh];
            var source = cur;
            // Each row iteration writes a distinct row range of pixels[]; iterations are
            // independent (no shared mutable state), so the loop is parallelized safely and the
            // BGRA result is the same as the sequential order.
            Parallel.For(0, nh, y =>
            {
                // On a source one pixel high, both rows clamp to 0, so that row is sampled twice.
                int sy0 = Math.Min(y * 2, source.Height - 1), sy1 = Math.Min(y * 2 + 1, source.Height - 1);
                for (int x = 0; x < nw; x++)
                {
                    int sx0 = Math.Min(x * 2, source.Width - 1), sx1 = Math.Min(x * 2 + 1, source.Width - 1);
                    uint p00 = source.Pixels[sy0 * source.Width + sx0], p10 = source.Pixels[sy0 * source.Width + sx1];
                    uint p01 = source.Pixels[sy1 * source.Width + sx0], p11 = source.Pixels[sy1 * source.Width + sx1];
                    pixels[y * nw + x] = Mean(p00, p10, p01, p11, 0)
                        | (Mean(p00, p10, p01, p11, 8) << 8) | (Mean(p00, p10, p01, p11, 16) << 16) | (Mean(p00, p10, p01, p11, 24) << 24);
                }
            });
            cur = new TextureImage(nw, nh, pixels);
            levels.Add(cur);
        }
        return levels;
    }
}
