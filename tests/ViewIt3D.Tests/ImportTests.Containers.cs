using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Csf;
using ViewIt3D.Core.Localization;
using ZstdSharp;

namespace ViewIt3D.Tests;

/// <summary>Binary containers (E57, CSF), each written by the test in the layout its reader decodes.</summary>
public class ContainerImportTests
{
    private static byte[] Bytes<T>(params T[] values) where T : unmanaged => MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

    /// <summary>
    /// A smallest E57 file, 1024-byte pages (1020 bytes payload, then the CRC, left zero as the reader ignores it):
    /// header, one compressed-vector section with one data packet, then the XML across the page end. Three points:
    /// x and y as single floats, z as a 10-bit scaled integer (mm), colours as 8-bit integers. Without a scan,
    /// data3D stays empty. <paramref name="pose"/> is further XML of the scan, such as its pose and bounds.
    /// </summary>
    private static byte[] E57(bool withScan, string pose = "")
    {
        float[] x = [1.5f, 0, 3], y = [-2, 1, 4];
        int[] z = [250, 500, 1000];
        byte[] r = [255, 0, 10], g = [0, 255, 20], b = [0, 0, 30];
        static long Physical(long logical) => logical / 1020 * 1024 + logical % 1020;

        var zBits = BitConverter.GetBytes(z[0] | z[1] << 10 | z[2] << 20);
        byte[][] streams = [Bytes(x), Bytes(y), zBits, r, g, b];
        var packet = new List<byte> { 1, 0, 0, 0 };
        packet.AddRange(Bytes((ushort)streams.Length));
        foreach (var s in streams) packet.AddRange(Bytes((ushort)s.Length));
        foreach (var s in streams) packet.AddRange(s);
        var packetBytes = packet.ToArray();
        BinaryPrimitives.WriteUInt16LittleEndian(packetBytes.AsSpan(2), (ushort)(packetBytes.Length - 1));

        var section = new byte[32];
        section[0] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(section.AsSpan(8), 32 + packetBytes.Length);
        BinaryPrimitives.WriteInt64LittleEndian(section.AsSpan(16), Physical(48 + 32));

        var scan = withScan ? $"""
            <vectorChild type="Structure"><name type="String"><![CDATA[Scan A]]></name>{pose}
              <points type="CompressedVector" fileOffset="{Physical(48)}" recordCount="3"><prototype type="Structure">
                <cartesianX type="Float" precision="single"/><cartesianY type="Float" precision="single"/>
                <cartesianZ type="ScaledInteger" minimum="0" maximum="1000" scale="0.001"/>
                <colorRed type="Integer" minimum="0" maximum="255"/><colorGreen type="Integer" minimum="0" maximum="255"/>
                <colorBlue type="Integer" minimum="0" maximum="255"/>
              </prototype><codecs type="Vector"/></points></vectorChild>
            """ : "";
        var xml = Encoding.UTF8.GetBytes($"""<?xml version="1.0" encoding="UTF-8"?><e57Root type="Structure" xmlns="http://www.astm.org/COMMIT/E57/2010-e57-v1.0"><data3D type="Vector">{scan}</data3D></e57Root>""");

        const int xmlLogical = 1000;                      // the XML runs across the first page's CRC
        var logical = new byte[xmlLogical + xml.Length];
        "ASTM-E57"u8.CopyTo(logical);
        BinaryPrimitives.WriteUInt32LittleEndian(logical.AsSpan(8), 1);
        BinaryPrimitives.WriteInt64LittleEndian(logical.AsSpan(24), Physical(xmlLogical));
        BinaryPrimitives.WriteInt64LittleEndian(logical.AsSpan(32), xml.Length);
        BinaryPrimitives.WriteInt64LittleEndian(logical.AsSpan(40), 1024);
        section.CopyTo(logical, 48);
        packetBytes.CopyTo(logical, 80);
        xml.CopyTo(logical, xmlLogical);

        var pages = (logical.Length + 1019) / 1020;
        var file = new byte[pages * 1024];
        for (int p = 0; p < pages; p++)
            logical.AsSpan(p * 1020, Math.Min(1020, logical.Length - p * 1020)).CopyTo(file.AsSpan(p * 1024));
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(16), file.Length);
        return file;
    }

    [Fact]
    public void E57_opens_through_the_registry_with_points_and_colours()
    {
        using var dir = new TempDir();
        var path = dir.File("a.e57", E57(true));
        var (info, sink) = Open.File(path);
        Assert.Equal(L.T("E57, 1 Scan"), info.Format);
        Assert.Equal(3, sink.PointCount);
        var world = Open.World(sink, points: true);
        Assert.Equal(new Vec3d(3, 4, 1), world[2]);
        Assert.Equal(0.25, world[0].Z, 6);
        Assert.Equal(Open.Rgb(10, 20, 30), sink.Points[0].Colors![2]);
        Assert.Equal(3, PointCountEstimator.Estimate(path));
    }

    [Fact]
    public void E57_far_from_zero_keeps_its_points_exact_about_the_posed_bounds()
    {
        // Bounds are local to the scan; its pose moves them to about (500000, 5000000, 0).
        static string Xml(string name, params (string Key, double Value)[] values) =>
            $"<{name} type=\"Structure\">" + string.Concat(values.Select(v => $"<{v.Key} type=\"Float\">{v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}</{v.Key}>")) + $"</{name}>";
        var pose = $"<pose type=\"Structure\">{Xml("translation", ("x", 500000.125), ("y", 5000000.125), ("z", 0))}</pose>"
            + Xml("cartesianBounds", ("xMinimum", 0), ("xMaximum", 3), ("yMinimum", -2), ("yMaximum", 4), ("zMinimum", 0.25), ("zMaximum", 1));
        using var dir = new TempDir();
        var (_, sink) = Open.File(dir.File("far.e57", E57(true, pose)));
        Assert.Equal(new Vec3d(500002, 5000001, 1), sink.Origin);
        Assert.Equal(new Vec3d(500001.625, 4999998.125, 0.25), Open.World(sink, points: true)[0]);
    }

    [Fact]
    public void E57_without_scans_or_signature_is_refused()
    {
        using var dir = new TempDir();
        var empty = Assert.Throws<ImportException>(() => Open.File(dir.File("empty.e57", E57(false))));
        Assert.Equal(L.T("Die E57-Datei enthält keine Punktwolken (data3D ist leer)."), empty.Message);
        var bad = E57(true);
        bad[0] = (byte)'X';
        var foreign = Assert.Throws<ImportException>(() => Open.File(dir.File("bad.e57", bad)));
        Assert.Equal(L.T("Keine E57-Datei (Kennung „ASTM-E57“ fehlt)."), foreign.Message);
    }

    /// <summary>
    /// A small CSF file in two Zstd frames, as the scanner writes them: section 1 with one frame and its cloud of
    /// two laser points, then section 3 with one mesh in its five records (positions, normals, indices, two more).
    /// </summary>
    private static byte[] Csf()
    {
        static byte[] Frame(uint section, params byte[][] records)
        {
            using var raw = new MemoryStream();
            using var w = new BinaryWriter(raw);
            w.Write(83625212u); w.Write(section); w.Write((ulong)records.Length);
            for (int i = 0; i < records.Length; i++)
            {
                w.Write((uint)i); w.Write(section == 1 && i < 2 ? 1u : 2u); w.Write((ulong)records[i].Length); w.Write(records[i]);
            }
            return new Compressor().Wrap(raw.ToArray()).ToArray();
        }
        var scan = Frame(1,
            Encoding.ASCII.GetBytes("<FrameInformation><Timestamp>0</Timestamp><FrameCounter>0</FrameCounter></FrameInformation>"),
            Encoding.ASCII.GetBytes("<ScanCloud><SensorPose>0 0 100 0 0 0</SensorPose><Count>2</Count></ScanCloud>"),
            Bytes<float>(0, 0, 0, 1, 0, 0));
        var mesh = Frame(3,
            Bytes<float>(20000, 0, 0, 20010, 0, 0, 20010, 10, 0, 20000, 10, 5),
            Bytes<float>(0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1),
            Bytes<uint>(0, 1, 2, 0, 2, 3),
            [], []);
        return [.. scan, .. mesh];
    }

    [Fact]
    public void Csf_opens_its_mesh_through_the_registry_and_reads_its_frames_later()
    {
        using var dir = new TempDir();
        var path = dir.File("scan.csf", Csf());
        var (info, sink) = Open.File(path);
        Assert.Equal(2, sink.TriangleCount);
        Assert.Equal(new Vec3d(20000, 10, 5), Open.World(sink)[3]);
        var scan = info.Scan!;
        Assert.Equal(1, scan.MeshCount);
        Assert.False(scan.DetailsLoaded);
        scan.Adopt(CsfScanReader.ReadDetails(path));       // as the App does after showing the mesh
        Assert.Single(scan.Frames);
        Assert.Equal(2, scan.LaserPoints);
    }

    [Fact]
    public void A_file_that_is_no_csf_is_refused()
    {
        using var dir = new TempDir();
        var error = Assert.Throws<ImportException>(() => Open.File(dir.File("x.csf", [1, 2, 3, 4, 5, 6, 7, 8])));
        Assert.Equal(L.T("Das ist keine lesbare Creaform-Sitzungsdatei (CSF)."), error.Message);
    }
}
