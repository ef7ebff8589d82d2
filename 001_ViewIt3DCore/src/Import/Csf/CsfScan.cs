using System.Linq;
using System.Numerics;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import.Csf;

/// <summary>
/// Content of a scan file (<c>.csf</c>): frames of the laser track, recording blocks, photos and meshes.
/// </summary>
public sealed class CsfScan
{
    public required string Path { get; init; }

    /// <summary>Scan-device frames in chronological order, copied blocks (<see cref="CsfBlock.IsCopy"/>) included.</summary>
    public CsfFrame[] Frames { get; set; } = Array.Empty<CsfFrame>();

    /// <summary>Total number of laser points across all scan blocks.</summary>
    public long LaserPoints { get; set; }

    /// <summary>Number of meshes in the file.</summary>
    public int MeshCount { get; set; }

    /// <summary>
    /// True once <see cref="Frames"/> hold the whole trajectory.
    /// </summary>
    public bool DetailsLoaded { get; set; } = true;

    /// <summary>The scanner's recording blocks; see <see cref="CsfBlock"/>.</summary>
    public CsfBlock[] Blocks { get; set; } = Array.Empty<CsfBlock>();

    /// <summary>
    /// The scanner duplicated a recording it had finished: one of its blocks is a copy.
    /// </summary>
    public bool HasMergedScan => Blocks.Any(b => b.IsCopy);

    /// <summary>
    /// Laser origin; null when the file has none.
    /// </summary>
    public System.Numerics.Vector3? LaserSource { get; set; }

    /// <summary>
    /// Targets of the scan; empty when the file has no such section.
    /// </summary>
    public float[] Targets { get; set; } = Array.Empty<float>();

    /// <summary>
    /// JPEG bytes of photos captured with the scan.
    /// </summary>
    public List<byte[]> Photos { get; } = new();

    /// <summary>Meshes of the scan.</summary>
    public List<CsfMesh> Meshes { get; } = new();

    /// <summary>The device settings the file holds; empty when its profile has none.</summary>
    public CsfSettings Settings { get; private set; } = new();

    /// <summary>
    /// How the file's contents split up (<see cref="CsfUsage.Facts"/>).
    /// </summary>
    public CsfUsage Usage { get; private set; } = new();

    /// <summary>
    /// The laser points in the order the scanner recorded them: a trail that traces where the
    /// instrument went. An empty set when the file holds no track or no laser points.
    /// </summary>
    public CsfPointSet ScanPath()
    {
        // A file that holds the trail once per block gets it once: the merged block continues
        // the one before it, so repeating the track would lie it on itself and count everything
        // twice — the table already reports one block and the shown trail should add up to it.
        var merged = Array.FindLastIndex(Blocks, b => b.IsCopy);
        // FindLastIndex gives a position in Blocks, and that position is matched against
        // CsfFrame.Block. With a copy, only that block's frames remain; without one, all non-copy
        // frames do. Frames without a pose or without points are never shown.
        var frames = Frames.Where(f => f.HasPose && f.PointCount > 0
                                       && (merged >= 0 ? f.Block == merged : !f.IsCopy)).ToArray();
        // Three floats per kept frame, X, Y and Z side by side, so Positions is always three times
        // as long as Colors.
        var positions = new float[frames.Length * 3];
        var colors = new uint[frames.Length];
        for (var i = 0; i < frames.Length; i++)
        {
            positions[i * 3] = frames[i].Position.X;
            positions[i * 3 + 1] = frames[i].Position.Y;
            positions[i * 3 + 2] = frames[i].Position.Z;
            // The hue runs from 0 at the first frame to 1 at the last, so five frames get 0, 0.25,
            // 0.5, 0.75 and 1. A single frame gets 0 rather than a division by zero.
            colors[i] = CsfMaps.Rainbow(frames.Length > 1 ? i / (float)(frames.Length - 1) : 0);
        }
        return new CsfPointSet(positions, colors);
    }

    /// <summary>A merged scan's meshes come two per block; which block a mesh belongs to, or -1.</summary>
    public int MeshBlock(int mesh) =>
        HasMergedScan && MeshCount == 2 * Blocks.Length && mesh >= 0 && mesh < MeshCount
            ? mesh / 2
            : -1;

    /// <summary>"Scan 1" or "zusammengeführt" for the block a mesh belongs to; null with no merged scan.</summary>
    public string? MeshLabel(int mesh)
    {
        // This is -1 when there is no copied block, when the mesh count is not two per block, or
        // when the index lies outside the meshes.
        var block = MeshBlock(mesh);
        return block < 0 ? null : BlockLabel(block);
    }

    /// <summary>"Scan 1" or "zusammengeführt", numbering real scans and leaving copies out.</summary>
    public string BlockLabel(int block) => Blocks[block].IsCopy
        ? L.T("zusammengeführt")
        : L.F("Scan {0}", Blocks.Take(block + 1).Count(b => !b.IsCopy));

    /// <summary>
    /// The frames that do not belong to a copied block.
    /// </summary>
    public CsfFrame[] OwnFrames() => Frames.Where(f => !f.IsCopy).ToArray();

    /// <summary>Adopts the full evaluation of <paramref name="details"/>.</summary>
    public void Adopt(CsfScan details)
    {
        // Arrays are taken over by reference, not copied, so both scans share them afterwards.
        Frames = details.Frames;
        LaserPoints = details.LaserPoints;
        Blocks = details.Blocks;
        LaserSource = details.LaserSource;
        Targets = details.Targets;
        // Photos has no setter, so it is emptied and refilled, and existing references to the list
        // see the new photos.
        Photos.Clear();
        Photos.AddRange(details.Photos);
        StartTime = details.StartTime;
        Settings = details.Settings;
        // Settings and Usage are replaced, so a reference taken before Adopt keeps the old values.
        Usage = details.Usage;
        // This is set last, after every field above has been taken over.
        DetailsLoaded = true;
    }

    /// <summary>Start time of the recording, when the file stored one.</summary>
    public string? StartTime { get; set; }
}
