/*
 * Checks the point-cloud cache. An XYZ text cloud is imported into an octree builder, and the
 * built cache is read back leaf by leaf and compared with the generated points. Reopening must
 * reuse the cache until the source's write time changes. OpenOrBuild is the shared path: it tries
 * the cache in the test folder first and builds only when none is found. A second test checks that
 * a mesh file, a builder given no points and a file that is not a cache each throw.
 */
using System.Globalization;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.Tests;

public class StreamingTests
{
    /// <summary>Opens the cache of a source or builds it, as the App's OpenOrBuildCache does.</summary>
    private static (OctreeCache Cache, bool Built) OpenOrBuild(string path, string folder, int maxBucketPoints)
    {
        // A null result means no usable cache for this source in the folder, so the source is
        // imported and built instead.
        var cache = OctreeCache.TryOpenFor(path, folder);
        if (cache is not null) return (cache, false);
        using var builder = new OctreeBuilder(path, CancellationToken.None, null, folder) { MaxBucketPoints = maxBucketPoints };
        var info = ImporterRegistry.Find(path)!.Import(path, builder, new ImportOptions { PointBudget = 0 });
        // The builder is disposed after Build returns, once the cache exists.
        return (builder.Build(info.Format), true);
    }

    /// <summary>
    /// 150 000 points in mm: 100 000 crowded into one corner octant, the rest over the whole cube, so the
    /// corner is a block too big for one leaf and the others are small blocks joined above.
    /// </summary>
    private static (string Text, List<(double, double, double)> Points) Cloud()
    {
        // A fixed seed makes the cloud the same on every run.
        var random = new Random(3);
        var points = new List<(double, double, double)>();
        var text = new StringBuilder();
        for (int i = 0; i < 150_000; i++)
        {
            // 9.9 keeps the first 100 000 points below the cube's midpoint of about 10, so all
            // fall into one corner octant. That octant also gets about one eighth of the other 50
            // 000, so about 106 250 points in all.
            double size = i < 100_000 ? 9.9 : 20;
            // Rounding to three decimals lets the read-back positions, rounded the same way, equal
            // the written values exactly.
            var p = (Math.Round(random.NextDouble() * size, 3), Math.Round(random.NextDouble() * size, 3), Math.Round(random.NextDouble() * size, 3));
            points.Add(p);
            // Invariant culture keeps the decimal separator a dot, whatever the current culture.
            text.Append(CultureInfo.InvariantCulture, $"{p.Item1} {p.Item2} {p.Item3}\n");
        }
        return (text.ToString(), points);
    }

    [Fact]
    public void The_cache_of_a_large_cloud_is_built_once_and_its_leaves_hold_every_point()
    {
        using var dir = new TempDir();
        var (text, points) = Cloud();
        var path = dir.File("cloud.xyz", text);

        var (cache, built) = OpenOrBuild(path, dir.Path, 120_000);
        using (cache)
        {
            Assert.True(built);
            Assert.Equal((150_000L, "XYZ " + L.T("(Text)"), false), (cache.Header.PointCount, cache.Header.Format, cache.Header.HasColor));
            Assert.Equal(150_000, cache.Root.SubtreeCount);
            // The root holds only a sample, while SubtreeCount counts all 150 000 points below it.
            Assert.True(cache.Root.Count <= OctreeBuilder.SampleSize);
            Assert.Contains(cache.Nodes, n => !n.IsLeaf && n.Depth == 1); // the corner block was split
            Assert.All(cache.Nodes.Where(n => n.IsLeaf), n => Assert.True(n.Count <= OctreeBuilder.LeafCapacity));

            var read = new List<(double, double, double)>();
            for (int i = 0; i < cache.Nodes.Length; i++)
            {
                // Only leaves are read; together they must hold each point once for the sorted
                // lists to match.
                if (!cache.Nodes[i].IsLeaf) continue;
                var node = cache.Nodes[i];
                foreach (var p in cache.ReadNode(i))
                {
                    Assert.InRange(p.X, node.MinX, node.MaxX);
                    // Cached positions are relative to Header.Origin; adding it back gives the
                    // world values.
                    var w = new Vec3d(p.X, p.Y, p.Z) + cache.Header.Origin;
                    read.Add((Math.Round(w.X, 3), Math.Round(w.Y, 3), Math.Round(w.Z, 3)));
                }
            }
            // Sorting both lists makes order irrelevant, while duplicates still count.
            Assert.Equal(points.Order(), read.Order());
            Shapes.Near(new Vec3d(20, 20, 20), cache.Bounds.Max + cache.Header.Origin, 0.01);
        }

        // The second open finds the cache; a touched source asks for a new one.
        var (again, builtAgain) = OpenOrBuild(path, dir.Path, 120_000);
        again.Dispose();
        Assert.False(builtAgain);
        // Moving the source's write time one minute ahead makes the existing cache stale.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.Null(OctreeCache.TryOpenFor(path, dir.Path));
    }

    [Fact]
    public void Meshes_empty_sources_and_foreign_files_are_refused()
    {
        using var dir = new TempDir();
        var stl = dir.File("tri.stl", "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid t\n");
        // No cache exists yet, so this takes the import-and-build path, which must throw for a
        // mesh.
        Assert.Throws<ImportException>(() => OpenOrBuild(stl, dir.Path, 1000));
        using (var empty = new OctreeBuilder(stl, CancellationToken.None, null, dir.Path))
            Assert.Throws<ImportException>(() => empty.Build("STL"));
        // Open rejects a file that is not a cache.
        Assert.Throws<InvalidDataException>(() => OctreeCache.Open(stl));
        // Only the leftover build files are tidied away.
        Assert.Equal(0, OctreeCache.RemoveOrphans(TimeSpan.Zero, dir.Path));
        // The folder still holds only tri.stl, so the refused builds left no files behind.
        Assert.Single(Directory.GetFiles(dir.Path));
    }
}
