/*
 * Loads STEP and IGES files through a native OpenCascade bridge, tessellates each part, and passes
 * the meshes, face records and edge segments to an import sink. A mesh cache keyed on path,
 * quality and split setting is tried first, and a fresh load is written into it in the same pass.
 * Every native load (svo_load and svo_load_parasolid) runs under one static lock, and the model
 * handle it returns is released with svo_free after transfer, writing or cancellation. WithSource
 * reloads a source file, checks its part count and runs a caller's action, which is how the write
 * and simplify helpers work. The same bridge also answers licence queries and reads transmit
 * streams, and a nested collector shifts coordinates toward a chosen origin and batches edges into
 * chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Imports STEP/IGES CAD files through the bundled OpenCascade bridge
/// (ViewIt3DOcct).
/// </summary>
public sealed partial class StepImporter : IImporter
{
    /// <summary>
    /// The bridge has process-wide state and is not thread safe, so only one
    /// CAD file may be loaded at a time. Without this two tabs reading CAD
    /// files corrupt each other.
    /// </summary>
    static readonly object Gate = new();

    public string Description => "STEP/IGES (CAD)";
    public IReadOnlyList<string> Extensions { get; } = [".step", ".stp", ".iges", ".igs"];
    /// <summary>Tessellation quality factor handed to the bridge. Default 1.0.</summary>
    public static double Quality { get; set; } = 1.0;

    /// <summary>
    /// Teile mit mehreren Körpern in einzelne Teile zerlegen; die Einstellung
    /// geht in den Schlüssel des Zwischenspeichers ein.
    /// </summary>
    public static bool SplitBodies { get; set; }

    /// <summary>
    /// Stage mapping used below: stage 1 fills progress 0 to 0.2, stage 2 fills 0.2 to 0.55, stage
    /// 3 fills 0.55 to 0.9, and Transfer covers 0.9 to 1.0. For example, stage 2 at fraction 0.5
    /// reports 0.375.
    /// </summary>
    public ImportInfo Import(string path, IImportSink sink, ImportOptions options)
    {
        sink.ReportProgress(0);
        // Quality and SplitBodies are part of the key, so changing either selects a different
        // entry. A null key skips both reading and writing the cache.
        var key = StepMeshCache.KeyFor(path, Quality, SplitBodies);
        if (key != null)
        {
            // A null result means no usable entry was found before any part reached the sink, so
            // the method falls through to a full native load.
            var fromCache = ImportFromCache(path, key, sink);
            if (fromCache != null) return fromCache;
        }
        OcctNative.EnsureLoaded();
        // The bridge writes UTF-8 error text into this buffer. ErrorText decodes it, or uses a
        // fallback message when it is blank.
        var error = new byte[1024];
        // The return value of this callback is the only way a cancellation request reaches the
        // native load: it returns 1 once the sink's token is cancelled and 0 otherwise.
        var callback = new ProgressCallback((stage, fraction, text) =>
        {
            switch (stage)
            {
                case 1:
                    sink.ReportProgress(0.2 * fraction);
                    sink.ReportStatus(fraction < 0.01 ? L.T("Datei wird gelesen …")
                        : L.F("Datei wird gelesen … {0:0} %", fraction * 100));
                    break;
                case 2:
                    sink.ReportProgress(0.2 + 0.35 * fraction);
                    sink.ReportStatus(fraction < 0.01 ? L.T("Geometrie wird übernommen …")
                        : L.F("Geometrie wird übernommen … {0:0} %", fraction * 100));
                    break;
                case 3:
                    sink.ReportProgress(0.55 + 0.35 * fraction);
                    // When the bridge passes a text pointer, it is read as UTF-16 and shown as the
                    // part being assembled. Otherwise meshing shows fraction/0.8 capped at 100, so
                    // 0.4 shows 50 % and anything from 0.8 up shows 100 %.
                    sink.ReportStatus(text != nint.Zero ? L.F("Teile werden zusammengestellt {0}", Marshal.PtrToStringUni(text)!)
                        : L.F("Vernetzen … {0:0} %", Math.Min(100, fraction / 0.8 * 100)));
                    break;
            }
            return sink.Cancellation.IsCancellationRequested ? 1 : 0;
        });
        // This status is set before the lock is taken, so it stays visible while another load
        // holds Gate. The callback replaces it once this load starts.
        sink.ReportStatus(L.T("Wartet auf das Lesen einer anderen CAD-Datei …"));
        nint model;
        int partCount;
        lock (Gate)
        using (SessionLog.Scope("Brücke svo_load: " + path))
        {
            // The native side receives only a raw function pointer, so nothing in the runtime
            // keeps the delegate alive on its behalf.
            model = svo_load(path, Quality, SplitBodies ? 1 : 0, Marshal.GetFunctionPointerForDelegate(callback),
                out partCount, error, error.Length);
        }
        // Keeps the delegate reachable until svo_load has returned. Without this, the collector
        // could reclaim it while native code still calls the pointer.
        GC.KeepAlive(callback);
        // Cancellation is checked before the zero test, so a cancelled load ends in
        // OperationCanceledException rather than an ImportException, even when the bridge returned
        // no model.
        FreeIfCancelled(model, sink.Cancellation);
        if (model == nint.Zero)
            throw new ImportException(ErrorText(error, L.T("Die CAD-Datei lässt sich nicht lesen.")), null);
        // Das Netz zusätzlich in den Zwischenspeicher schreiben (einmalig).
        StepMeshCache.Writer? writer = key == null ? null : StepMeshCache.Default.BeginWrite(key, partCount);
        try
        {
            // Each part is sent to the collector and, when present, to the cache writer in the
            // same loop, so the file is read only once.
            var parts = Transfer(model, partCount, sink, writer);
            // The key is computed again after the transfer. If it now differs, for example because
            // Quality or SplitBodies changed in the meantime, Commit is not called, and the writer
            // is only disposed in the finally block.
            if (writer != null && StepMeshCache.KeyFor(path, Quality, SplitBodies) == key) writer.Commit();
            // Only the .igs and .iges endings select the IGES label; every other path, including
            // .step and .stp, is labelled STEP.
            var isIges = path.EndsWith(".igs", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".iges", StringComparison.OrdinalIgnoreCase);
            return parts.Finish(isIges ? "IGES" : "STEP", partCount, fromCache: false);
        }
        finally
        {
            // The model is freed here whether Transfer finished, threw, or was cancelled part-way.
            svo_free(model);
            writer?.Dispose();
        }
    }

    /// <summary>
    /// Wurde der Import während des Ladens abgebrochen, wird das gerade
    /// erzeugte Modell freigegeben und der Abbruch weitergereicht.
    /// </summary>
    private static void FreeIfCancelled(nint model, CancellationToken cancellation)
    {
        // Returns without doing anything when no cancellation is pending, so a zero model then
        // reaches the caller's error path.
        if (!cancellation.IsCancellationRequested) return;
        if (model != nint.Zero) svo_free(model);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// For each index, svo_part_info supplies the name and buffer sizes, and a zero result skips
    /// that index. The arrays are then allocated exactly to those sizes and filled by
    /// svo_part_data, ReadFaces and svo_part_edges.
    /// </summary>
    private static PartCollector Transfer(nint model, int parts, IImportSink sink, StepMeshCache.Writer? writer)
    {
        sink.Cancellation.ThrowIfCancellationRequested();
        var collector = new PartCollector(sink);
        // Holds 256 UTF-16 units. The name ends at the first zero unit, or uses the whole buffer
        // when there is none.
        var nameBuffer = new ushort[256];
        // svo_part_stats fills these seven doubles, which become the last seven PartStat arguments
        // in index order.
        var values = new double[7];
        for (var i = 0; i < parts; i++)
        {
            sink.Cancellation.ThrowIfCancellationRequested();
            var found = svo_part_info(model, i, nameBuffer, nameBuffer.Length,
                out var vertexCount, out var indexCount, out var hasColors);
            if (found == 0) continue;
            svo_part_stats(model, i, out var definition, out var faces, out var holes, values);
            var name = new string(Array.ConvertAll(
                nameBuffer[..(Array.IndexOf(nameBuffer, (ushort)0) is var nul && nul >= 0 ? nul : nameBuffer.Length)],
                c => (char)c));
            var stats = new PartStat(definition, faces, holes,
                values[0], values[1], values[2], values[3], values[4], values[5], values[6]);
            // Positions and normals take three floats per vertex; colours take one packed uint per
            // vertex.
            var positions = new float[vertexCount * 3];
            var normals = new float[vertexCount * 3];
            var colors = new uint[vertexCount];
            var meshIndices = new uint[indexCount];
            svo_part_data(model, i, positions, normals, colors, meshIndices);
            var faceInfo = ReadFaces(model, i);
            // Two-call pattern: a null buffer returns the number of floats needed, and the second
            // call fills the array. It is skipped when that number is zero.
            var edgeCount = svo_part_edges(model, i, null);
            var edges = new float[edgeCount];
            if (edgeCount != 0) svo_part_edges(model, i, edges);
            var cached = new CachedPart(name, stats, positions, normals,
                hasColors != 0 ? colors : null, meshIndices, faceInfo, edges);
            // collector.Add subtracts the origin from the position and edge arrays in place.
            // Anything that reads those arrays after that call sees origin-relative coordinates.
            writer?.Add(cached);
            collector.Add(cached);
            // With 4 parts, finishing the second part (i = 1) reports 0.9 + 0.1 × 2 / 4 = 0.95.
            sink.ReportProgress(0.9 + 0.1 * (i + 1) / parts);
            sink.ReportStatus(L.F("Wird übertragen {0:N0} / {1:N0}", i + 1, parts));
        }
        return collector;
    }

    /// <summary>
    /// Liefert das Netz einer bereits von der OpenCascade-Brücke gelesenen
    /// Datei aus dem Zwischenspeicher. Fehlt der Eintrag oder ist er
    /// beschädigt, bevor ein Teil übernommen wurde, kommt null zurück und die
    /// Brücke liest die Datei neu ein.
    /// </summary>
    private static ImportInfo? ImportFromCache(string path, StepCacheKey key, IImportSink sink)
    {
        // TryOpen returns null when there is no entry for this key. The using statement disposes
        // the reader on every exit path.
        using var reader = StepMeshCache.Default.TryOpen(key);
        if (reader == null) return null;
        var collector = new PartCollector(sink);
        try
        {
            // No native stages run on this path, so the records alone fill progress from 0 to 1.
            // For example, record 3 of 6 reports 0.5.
            for (var i = 0; i < reader.RecordCount; i++)
            {
                sink.Cancellation.ThrowIfCancellationRequested();
                collector.Add(reader.Next());
                sink.ReportProgress((i + 1.0) / reader.RecordCount);
                sink.ReportStatus(L.F("Aus dem Zwischenspeicher {0:N0} / {1:N0}", i + 1, reader.RecordCount));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Zerstörter oder veralteter Eintrag: löschen; ist noch nichts
            // angezeigt, transparent auf die Brücke ausweichen.
            reader.Dispose();
            // The reader is disposed first so the entry is closed before Delete removes it.
            StepMeshCache.Default.Delete(key);
            // No part has reached the sink yet, so returning null lets Import fall back to the
            // bridge without leaving anything half-shown.
            if (collector.Count == 0) return null;
            // Das Netz steht bereits in der Szene und kann mittendrin nicht zur
            // Brücke wechseln; also nur melden statt das halbe Modell zu ersetzen.
            throw new ImportException(L.T(
                "Der Zwischenspeicher dieser Datei war beschädigt und wurde gelöscht. Bitte die Datei neu laden."), ex);
        }
        // Reached only after every record was read without an IO or format error.
        reader.MarkUsed();
        var isIges = path.EndsWith(".igs", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".iges", StringComparison.OrdinalIgnoreCase);
        // The part count in the format line comes from the entry's stored PartCount, not from
        // RecordCount.
        return collector.Finish(isIges ? "IGES" : "STEP", reader.PartCount, fromCache: true);
    }
    /// <summary>
    /// Writes the parts marked by <paramref name="keep"/> to a new STEP file;
    /// <paramref name="replacements"/> maps a part definition to a file whose
    /// shape takes its place. The source file is read again; its part count
    /// must have stayed the same.
    /// </summary>
    /// <param name="pose">
    /// Die Lage vom Raum der Datei in den der Szene (Ausrichtung samt
    /// Versatz) wird auf die Teile angewandt. Null oder die Einheitslage
    /// lassen die Datei unverändert.
    /// </param>
    public static int WriteReduced(string source, IReadOnlyList<bool> keep, string target,
        IReadOnlyDictionary<int, string>? replacements = null, Action<string, double>? progress = null,
        RigidTransform? pose = null)
        => WithSource(source, keep.Count, progress, (model, error) =>
        {
            // The bridge gets a row-major 3×4 matrix: each rotation row is followed by its
            // translation component. A null or identity pose skips this call entirely.
            if (pose is { } p && !p.IsIdentity)
            {
                // Spiegelnde oder verzerrende Lagen lehnt die Brücke ab (Rückgabe 0).
                var fine = svo_set_pose(model, new[]
                {
                    p.M00, p.M01, p.M02, p.T.X,
                    p.M10, p.M11, p.M12, p.T.Y,
                    p.M20, p.M21, p.M22, p.T.Z,
                });
                if (fine == 0)
                    throw new ImportException(L.T(
                        "Die Lage spiegelt oder verzerrt das Objekt. Das lässt sich nicht als STEP schreiben; bitte als Netz (STL, PLY) exportieren."), null);
            }
            // Replacements are registered before writing, and the first one that fails aborts with
            // its file name prefixed to the bridge's error text.
            foreach (var (definition, path) in replacements ?? new Dictionary<int, string>())
                if (svo_set_replacement(model, definition, path, error, error.Length) == 0)
                    throw new ImportException(Path.GetFileName(path) + ": " + ErrorText(error, L.T("Der Ersatzkörper lässt sich nicht lesen.")), null);
            progress?.Invoke(L.T("STEP-Datei wird geschrieben"), 0.75);
            // One byte per part. keep.Count also serves as WithSource's expected part count, so
            // keep must have exactly one entry per part of the reloaded file.
            var keepBytes = keep.Select(k => k ? (byte)1 : (byte)0).ToArray();
            var result = svo_write_step(model, keepBytes, target, Path.GetFileNameWithoutExtension(target),
                error, error.Length);
            // Only a negative result counts as failure; any other value is passed back to the
            // caller unchanged.
            if (result < 0) throw new ImportException(ErrorText(error, L.T("Die STEP-Datei lässt sich nicht schreiben.")), null);
            return result;
        });

    /// <summary>
    /// Lässt sich die Lage als STEP schreiben? Erlaubt sind Verschiebung,
    /// Drehung und gleichförmige Skalierung; Spiegelung (negative
    /// Determinante) und Verzerrung nicht.
    /// </summary>
    public static bool PoseIsWritable(RigidTransform p)
    {
        // The negated comparison also rejects a NaN determinant, along with zero and negative
        // (mirroring) ones.
        var det = p.Determinant;
        if (!(det > 1e-12)) return false;
        // For a uniform scale s, the determinant is s³, so the cube root recovers s. For example,
        // a determinant of 8 gives s = 2.
        var scale = Math.Cbrt(det);
        var m = new[] { p.M00, p.M01, p.M02, p.M10, p.M11, p.M12, p.M20, p.M21, p.M22 };
        for (var i = 0; i < 3; i++)
            for (var j = i; j < 3; j++)
            {
                // Each pair of rows i ≤ j must have a dot product of scale² when i equals j and 0
                // otherwise. Scale 2 gives 4/4 = 1 and passes; scaling one axis by 8 gives a
                // determinant of 8 and scale 2, so the first row yields 1/4 and fails.
                var dot = m[3*i]*m[3*j] + m[3*i+1]*m[3*j+1] + m[3*i+2]*m[3*j+2];
                if (Math.Abs(dot / (scale * scale) - (i == j ? 1.0 : 0.0)) > 1e-6) return false;
            }
        return true;
    }

    /// <summary>
    /// Takes the 12 doubles built in WriteReduced; the bridge reports a rejected pose by returning
    /// 0.
    /// </summary>
    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_set_pose(nint model, [In] double[] matrix);
    /// <summary>
    /// Writes one part of the source file to a new STEP file; the source is
    /// the file the part was loaded from.
    /// </summary>
    public static void WritePart(string source, int partCount, int part, string target, Action<string, double>? progress = null)
        => WithSource(source, partCount, progress, (model, error) =>
        {
            progress?.Invoke(L.T("Bauteil wird geschrieben"), 0.75);
            // A zero result from the bridge means failure; the constant 1 returned below only
            // satisfies WithSource's Func signature.
            if (svo_write_part(model, part, target, error, error.Length) == 0)
                throw new ImportException(ErrorText(error, L.T("Das Bauteil lässt sich nicht schreiben.")), null);
            return 1;
        });

    private static string ErrorText(byte[] error, string fallback)
    {
        // Decodes the whole buffer as UTF-8 and trims trailing zero bytes. Empty or
        // whitespace-only text yields the fallback message.
        var text = Encoding.UTF8.GetString(error).TrimEnd('\0');
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>Reads the source file again and runs the action against the loaded model; its part count must match.</summary>
    private static int WithSource(string source, int expectedParts, Action<string, double>? progress, Func<nint, byte[], int> action)
    {
        // The progress mapping below is: stage 3 → 0.4 to 0.7, stage 2 → 0.1 to 0.4, anything else
        // → 0.05. Callers continue from 0.7 or 0.75.
        OcctNative.EnsureLoaded();
        var error = new byte[1024];
        var callback = new ProgressCallback((stage, fraction, _) =>
        {
            progress?.Invoke(stage == 3 ? L.T("Quelldatei: Vernetzen") : stage == 2 ? L.T("Quelldatei: Geometrie übernehmen") : L.T("Quelldatei wird gelesen"),
                stage == 3 ? 0.4 + 0.3 * fraction : stage == 2 ? 0.1 + 0.3 * fraction : 0.05);
            // Always returns 0, so a load started here cannot be cancelled from the callback.
            return 0;
        });
        // Unlike Import, the action runs inside the lock, so writing and freeing the model also
        // happen while Gate is held.
        lock (Gate)
        using (SessionLog.Scope("Brücke Quelldatei (Schreiben, Vereinfachen): " + source))
        {
            var model = svo_load(source, Quality, SplitBodies ? 1 : 0, Marshal.GetFunctionPointerForDelegate(callback), out var parts, error, error.Length);
            GC.KeepAlive(callback);
            if (model == nint.Zero)
                throw new ImportException(ErrorText(error, L.T("Die Quelldatei lässt sich nicht lesen.")), null);
            try
            {
                // A mismatched part count throws before the action runs; the finally block still
                // frees the model.
                if (parts != expectedParts)
                    throw new ImportException(L.F("Die Quelldatei hat sich geändert ({0} statt {1} Teile). Bitte neu laden.", parts, expectedParts), null);
                return action(model, error);
            }
            finally { svo_free(model); }
        }
    }

    /// <summary>
    /// Cdecl signature matching the pointer passed to svo_load and svo_load_parasolid. The text
    /// argument is either zero or a UTF-16 string pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ProgressCallback(int stage, double fraction, nint text);

    [LibraryImport("ViewIt3DOcct", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int svo_write_step(nint model, [In] byte[] keep, string path, string rootName, [Out] byte[] error, int errorLength);

    [LibraryImport("ViewIt3DOcct", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int svo_set_replacement(nint model, int definition, string path, [Out] byte[] error, int errorLength);

    [LibraryImport("ViewIt3DOcct", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int svo_write_part(nint model, int index, string path, [Out] byte[] error, int errorLength);

    /// <summary>
    /// Returns a zero handle on failure, with the message written into the error buffer. partCount
    /// receives the number of part indices that Transfer walks.
    /// </summary>
    [LibraryImport("ViewIt3DOcct", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint svo_load(string path, double quality, int splitBodies, nint progress, out int partCount, [Out] byte[] error, int errorLength);

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_part_info(nint model, int index,
        [Out] ushort[] name, int nameLength, out int vertexCount, out int indexCount, out int hasColors);

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_part_stats(nint model, int index,
        out int definition, out int faces, out int holes, [Out] double[] values);

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_part_data(nint model, int index,
        [Out] float[] positions, [Out] float[] normals, [Out] uint[] colors, [Out] uint[] indices);

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_part_edges(nint model, int index, [Out] float[] segments);

    [LibraryImport("ViewIt3DOcct")]
    private static partial void svo_free(nint model);
    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_license_status(int forceLock, out int locked, out int warn,
        out long lastDay, out int licensed, out long certExpiry);
    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_machine_fingerprint([Out] byte[] out32);
    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_set_license([In] byte[] payload, int payloadLen, [In] byte[] sig, int sigLen);

    /// <summary>
    /// Reads the license state from the bridge. Returns false where the
    /// bridge can't be loaded; the outputs then keep their locked defaults.
    /// </summary>
    public static bool TryLicenseStatus(bool forceLock, out bool locked, out bool warn,
        out DateTime lastDay, out bool licensed, out DateTime? certExpiry)
    {
        // The defaults are locked, no warning, not licensed, a fixed last day and no certificate
        // expiry. They remain in place when loading or the call throws.
        locked = true; warn = false; lastDay = new DateTime(2026, 12, 31); licensed = false; certExpiry = null;
        try
        {
            OcctNative.EnsureLoaded();
            // The function's return value is ignored; only the out values are used.
            svo_license_status(forceLock ? 1 : 0, out var lk, out var wn, out var day, out var lic, out var exp);
            locked = lk != 0; warn = wn != 0; licensed = lic != 0;
            lastDay = DaysToDate(day);
            // An expiry of zero means no certificate expiry.
            certExpiry = exp == 0 ? null : DaysToDate(exp);
            return true;
        }
        catch { return false; } // no OCCT on this machine: leave it untouched
    }

    /// <summary>This machine's 32 byte fingerprint for a license (wrong architecture or OCCT: null).</summary>
    public static byte[]? MachineFingerprint()
    {
        try
        {
            OcctNative.EnsureLoaded();
            var fingerprint = new byte[32];
            // A nonzero result means the bridge filled all 32 bytes; otherwise null is returned.
            return svo_machine_fingerprint(fingerprint) != 0 ? fingerprint : null;
        }
        catch { return null; }
    }

    /// <summary>Hands a signed machine license (UTF-8 payload plus signature) to the bridge.</summary>
    public static bool SetLicense(string payload, byte[] signature)
    {
        try
        {
            OcctNative.EnsureLoaded();
            var bytes = Encoding.UTF8.GetBytes(payload);
            // The payload is sent as UTF-8 bytes with its byte length, and the signature with its
            // own length. A nonzero result means the bridge accepted them.
            return svo_set_license(bytes, bytes.Length, signature, signature.Length) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Multiplies the day count by 86400 seconds from the Unix epoch and keeps the UTC date. For
    /// example, 2 days is 172800 seconds.
    /// </summary>
    private static DateTime DaysToDate(long days) => DateTimeOffset.FromUnixTimeSeconds(days * 86400).UtcDateTime.Date; // license day counts

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_model_notes(nint model, [Out] byte[] buffer, int length);

    /// <summary>Test hook for the app's crash handling: asks the bridge to fail in the way given by <paramref name="kind"/>.</summary>
    public static int CrashTest(int kind)
    {
        // The log scope wraps the native call, so the requested kind is recorded before the bridge
        // acts on it.
        OcctNative.EnsureLoaded();
        using var scope = SessionLog.Scope($"Brücke svo_crash_test({kind})");
        return svo_crash_test(kind);
    }

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_crash_test(int kind);

    /// <summary>
    /// Turns Parasolid transmit data (one or more streams) into a model;
    /// <paramref name="bodies"/> receives the body count the bridge reports.
    /// </summary>
    public static ImportInfo ImportParasolid(IReadOnlyList<byte[]> streams, IImportSink sink, out int bodies)
    {
        // The cache is not used here, and Transfer gets no writer, so this path neither reads nor
        // writes cache entries.
        sink.ReportProgress(0);
        OcctNative.EnsureLoaded();
        // The streams are joined into one buffer, and their lengths are passed alongside so the
        // bridge can split them again. For example, streams of 10 and 20 bytes become a 30-byte
        // buffer with lengths [10, 20].
        var lengths = streams.Select(s => s.Length).ToArray();
        var data = new byte[lengths.Sum()];
        var offset = 0;
        foreach (var stream in streams) { stream.CopyTo(data, offset); offset += stream.Length; }
        var error = new byte[1024];
        var callback = new ProgressCallback((stage, fraction, text) =>
        {
            switch (stage)
            {
                // Stage 1 only changes the status text; progress stays at its previous value until
                // stage 2.
                case 1:
                    // Lese-Phase: die Brücke für diese Stufe nennt keine
                    // Prozente, das Rad zeigt Bewegung.
                    sink.ReportStatus(L.T("Parasolid-Daten werden gelesen …"));
                    break;
                case 2:
                    sink.ReportProgress(0.2 + 0.35 * fraction);
                    sink.ReportStatus(L.F("Körper werden aufgebaut … {0:0} %", fraction * 100));
                    break;
                case 3:
                    sink.ReportProgress(0.55 + 0.35 * fraction);
                    sink.ReportStatus(text != nint.Zero ? L.F("Teile werden zusammengestellt {0}", Marshal.PtrToStringUni(text)!)
                        : L.F("Vernetzen … {0:0} %", Math.Min(100, fraction / 0.8 * 100)));
                    break;
            }
            return sink.Cancellation.IsCancellationRequested ? 1 : 0;
        });
        sink.ReportStatus(L.T("Wartet auf das Lesen einer anderen CAD-Datei …"));
        nint model;
        int partCount;
        lock (Gate)
        using (SessionLog.Scope($"Brücke svo_load_parasolid: {lengths.Length} Blöcke, {data.Length:N0} Byte"))
        {
            model = svo_load_parasolid(data, lengths, lengths.Length, Quality, SplitBodies ? 1 : 0,
                Marshal.GetFunctionPointerForDelegate(callback), out partCount, out bodies, error, error.Length);
        }
        GC.KeepAlive(callback);
        FreeIfCancelled(model, sink.Cancellation);
        if (model == nint.Zero)
        {
            var reason = Encoding.UTF8.GetString(error).TrimEnd('\0');
            throw new ImportException(string.IsNullOrWhiteSpace(reason) ? L.T("Die Parasolid-Daten lassen sich nicht lesen.") : reason, null);
        }
        try
        {
            // Finish runs before the notes are read, so the bridge's notes are appended to the
            // already built info.
            var info = Transfer(model, partCount, sink, null).Finish("Parasolid", partCount, fromCache: false);
            // A null buffer with length 0 returns the size needed; one extra byte is added for the
            // terminator.
            var notesBuffer = new byte[svo_model_notes(model, null, 0) + 1];
            svo_model_notes(model, notesBuffer, notesBuffer.Length);
            var kept = Encoding.UTF8.GetString(notesBuffer).TrimEnd('\0');
            foreach (var note in kept.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines of the form "N von M Flächen aufgebaut" are rebuilt with localized number
                // formatting. Any other note line is passed through unchanged.
                var counted = System.Text.RegularExpressions.Regex.Match(note, @"^(\d+) von (\d+) Flächen aufgebaut$");
                info.Notes.Add(counted.Success
                    ? L.F("{0:N0} von {1:N0} Flächen aufgebaut", int.Parse(counted.Groups[1].Value), int.Parse(counted.Groups[2].Value))
                    : note);
            }
            return info;
        }
        finally { svo_free(model); }
    }

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_parasolid_bodies([In] byte[] data, int length);

    /// <summary>Counts the raw bodies in Parasolid data (0 if it can't be read).</summary>
    public static int CountParasolidBodies(IReadOnlyList<byte[]> streams)
    {
        // Returns 0 without loading the library when it is unavailable. A negative count for a
        // stream below is treated as 0.
        if (!OcctNative.IsAvailable) return 0;
        OcctNative.EnsureLoaded();
        var total = 0;
        foreach (var stream in streams)
            total += Math.Max(0, svo_parasolid_bodies(stream, stream.Length));
        return total;
    }

    [LibraryImport("ViewIt3DOcct")]
    private static partial nint svo_load_parasolid([In] byte[] data, [In] int[] lengths, int count,
        double quality, int splitBodies, nint progress, out int partCount, out int bodyCount, [Out] byte[] error, int errorLength);

    private static FaceInfo[] ReadFaces(nint model, int part)
    {
        // Null buffers ask only for the face count. A count of zero or less yields an empty array
        // without a second call.
        var count = svo_part_faces(model, part, null, null, null, null, null);
        if (count <= 0) return Array.Empty<FaceInfo>();
        var faceIndex = new int[count];
        var firstTriangle = new int[count];
        var kind = new int[count];
        var radius = new float[count];
        var hole = new float[count];
        svo_part_faces(model, part, faceIndex, firstTriangle, kind, radius, hole);
        var result = new FaceInfo[count];
        // Joins the five parallel arrays index by index into FaceInfo records.
        for (var i = 0; i < count; i++) result[i] = new FaceInfo(faceIndex[i], firstTriangle[i], kind[i], radius[i], hole[i]);
        return result;
    }

    /// <summary>
    /// Like <see cref="WriteReduced"/>, but additionally keeps only the faces
    /// marked in <paramref name="faceFilters"/> for each part definition.
    /// </summary>
    public static int WriteReducedFaces(string source, IReadOnlyList<bool> keep,
        string target, IReadOnlyDictionary<int, string> replacements, IReadOnlyDictionary<int, bool[]> faceFilters,
        Action<string, double>? progress = null)
        => WithSource(source, keep.Count, progress, (model, error) =>
        {
            // Replacements are set first, then face filters, then the write, using the same model
            // from a single reload.
            foreach (var (definition, path) in replacements ?? new Dictionary<int, string>())
                if (svo_set_replacement(model, definition, path, error, error.Length) == 0)
                    throw new ImportException(Path.GetFileName(path) + ": " + ErrorText(error, L.T("Der Ersatzkörper lässt sich nicht lesen.")), null);
            foreach (var (definition, filter) in faceFilters)
            {
                // One byte per face, passed with the filter length. svo_set_face_filter returns
                // nothing, so a rejected filter is not detected here.
                var bytes = filter.Select(f => f ? (byte)1 : (byte)0).ToArray();
                svo_set_face_filter(model, definition, bytes, filter.Length);
            }
            progress?.Invoke(L.T("STEP-Datei wird geschrieben"), 0.75);
            var keepBytes = keep.Select(k => k ? (byte)1 : (byte)0).ToArray();
            var result = svo_write_step(model, keepBytes, target, Path.GetFileNameWithoutExtension(target), error, error.Length);
            if (result < 0) throw new ImportException(ErrorText(error, L.T("Die STEP-Datei lässt sich nicht schreiben.")), null);
            return result;
        });

    /// <summary>
    /// Modell vereinfachen: jedes markierte Teil von der Brücke vereinfachen
    /// lassen und in die Datei des jeweiligen Auftrags aus
    /// <paramref name="jobs"/> schreiben. Alle Ergebnisse einer Datei
    /// entstehen aus einem einzigen Einlesen; nichts wird angezeigt oder in
    /// die Szene übernommen.
    /// </summary>
    public static IReadOnlyList<SimplifyResult> Simplify(string source, int partCount,
        IReadOnlyList<(int Part, string Path)> jobs, Action<string, double>? progress = null,
        CancellationToken cancel = default)
    {
        // The results are gathered through the closure; WithSource's int result is ignored.
        var results = new List<SimplifyResult>();
        WithSource(source, partCount, progress, (model, _) =>
        {
            // The bridge fills six values per job: indices 0, 1 and 5 are read as counts, and
            // indices 2 and 3 are compared below.
            var values = new double[6];
            var warning = new ushort[1024];
            for (var k = 0; k < jobs.Count; k++)
            {
                cancel.ThrowIfCancellationRequested();
                var (part, path) = jobs[k];
                // Progress runs from 0.7 upward. For example, the second of 4 jobs (k = 1) reports
                // 0.7 + 0.3 × 1 / 4 = 0.775.
                progress?.Invoke(L.F("Vereinfachen {0:N0} / {1:N0}", k + 1, jobs.Count), 0.7 + 0.3 * k / jobs.Count);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Clearing the buffer stops text from the previous job from showing up in this
                // job's note.
                Array.Clear(warning);
                var ok = svo_simplify_part(model, part, path, values, warning, warning.Length);
                var end = Array.IndexOf(warning, (ushort)0);
                var note = new string(Array.ConvertAll(warning[..(end < 0 ? warning.Length : end)], c => (char)c)).Trim();
                // Ein Rundkörper, dessen aufgebaute Hülle wesentlich größer als er
                // selbst ist, ist nicht rotationssymmetrisch: den Zylinder gibt es
                // trotzdem, aber der Abstand zeigt, wieviel das Ergebnis ausmacht.
                if (ok != 0 && values[3] > values[2] * 1.35 && values[2] > 0)
                    note = (note + " " + L.F("Hülle {0:0} % größer als das Teil: nicht rotationssymmetrisch? Bitte prüfen.",
                        100 * (values[3] / values[2] - 1))).Trim();
                results.Add(new SimplifyResult(part, path, ok != 0, (int)values[0], (int)values[1],
                    values[2], values[3], values[4], (int)values[5], note));
            }
            return results.Count;
        });
        return results;
    }

    [LibraryImport("ViewIt3DOcct")]
    private static partial int svo_part_faces(nint model, int index, [Out] int[] faceIndex, [Out] int[] firstTriangle, [Out] int[] kind, [Out] float[] radius, [Out] float[] hole);

    [LibraryImport("ViewIt3DOcct")]
    private static partial void svo_set_face_filter(nint model, int definition, [In] byte[] keep, int count);

    [LibraryImport("ViewIt3DOcct", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int svo_simplify_part(nint model, int index, string path, [Out] double[] values, [Out] ushort[] warning, int warningLength);

    /// <summary>
    /// Collects the transferred parts: moves them next to the scene origin,
    /// hands the meshes to the sink and gathers the edges in chunks.
    /// </summary>
    private sealed class PartCollector
    {
        /// <summary>
        /// The chunk limit is counted in segments of six floats. A single part with more segments
        /// than this still goes into one chunk by itself.
        /// </summary>
        private const int SegmentsPerEdgeChunk = 262144;

        private readonly IImportSink _sink;
        private readonly List<string> _names = new();
        private readonly List<PartStat> _stats = new();
        private readonly List<FaceInfo[]> _faces = new();
        private readonly List<float[]> _edgeParts = new();
        private readonly List<EdgeRange> _edgeRanges = new();
        private int _edgeSegments;
        /// <summary>
        /// The origin is chosen once, from the first vertex of the first part that has positions.
        /// Later parts are shifted by whatever _sink.Origin holds.
        /// </summary>
        private bool _originSet;

        public PartCollector(IImportSink sink) => _sink = sink;

        public int Count => _names.Count;

        public void Add(CachedPart part)
        {
            _names.Add(part.Name);
            _stats.Add(part.Stats);
            _faces.Add(part.Faces ?? Array.Empty<FaceInfo>());
            var positions = part.Positions;
            if (!_originSet && positions.Length != 0)
            {
                _sink.SetOrigin(MeshTools.ChooseOrigin(new Vec3d(positions[0], positions[1], positions[2])));
                _originSet = true;
            }
            var origin = _sink.Origin;
            // A zero origin skips the loop; otherwise each x, y, z triple is shifted in place.
            if (origin != Vec3d.Zero)
            {
                for (var i = 0; i < positions.Length; i += 3)
                {
                    positions[i] = (float)(positions[i] - origin.X);
                    positions[i + 1] = (float)(positions[i + 1] - origin.Y);
                    positions[i + 2] = (float)(positions[i + 2] - origin.Z);
                }
            }
            // The part index passed to the sink is the zero-based order in which parts were added.
            MeshTools.Emit(_sink, positions, positions.Length / 3, part.Indices, part.Indices.Length,
                part.Normals, part.Colors, _names.Count - 1, null, null, -1);
            AddEdges(part.Edges, origin);
        }

        private void AddEdges(float[]? edges, Vec3d origin)
        {
            if (edges == null || edges.Length <= 0) return;
            if (origin != Vec3d.Zero)
            {
                for (var i = 0; i < edges.Length; i += 3)
                {
                    edges[i] = (float)(edges[i] - origin.X);
                    edges[i + 1] = (float)(edges[i + 1] - origin.Y);
                    edges[i + 2] = (float)(edges[i + 2] - origin.Z);
                }
            }
            // Each segment is two points of three floats, so 12 floats make 2 segments.
            var segments = edges.Length / 6;
            // Flushes only when edges are pending and adding this part would pass the limit, so
            // the first part in a chunk is never split off.
            if (_edgeSegments > 0 && _edgeSegments + segments > SegmentsPerEdgeChunk) FlushEdges();
            _edgeParts.Add(edges);
            // The range records the part index, the first segment within the current chunk, and
            // the segment count. For example, parts with 100 and 50 segments get (0, 0, 100) and
            // (1, 100, 50).
            _edgeRanges.Add(new EdgeRange(_names.Count - 1, _edgeSegments, segments));
            _edgeSegments += segments;
        }

        private void FlushEdges()
        {
            if (_edgeSegments == 0) return;
            // Arrays are copied in the order they were added, which keeps them consistent with the
            // start offsets recorded in the ranges.
            var segments = new float[_edgeSegments * 6];
            var offset = 0;
            foreach (var edges in _edgeParts)
            {
                edges.CopyTo(segments, offset);
                offset += edges.Length;
            }
            _sink.AddEdges(new EdgeChunk { Segments = segments, Ranges = _edgeRanges.ToArray() });
            _edgeParts.Clear();
            _edgeRanges.Clear();
            _edgeSegments = 0;
        }

        public ImportInfo Finish(string format, int parts, bool fromCache)
        {
            // Sends any pending edges before building the info, so no segments are left behind.
            FlushEdges();
            var info = new ImportInfo
            {
                Format = parts == 1 ? L.F("{0}, 1 Teil (mm)", format) : L.F("{0}, {1:N0} Teile (mm)", format, parts),
                FromCache = fromCache,
            };
            if (fromCache) info.Notes.Add(L.T("Netz aus dem Zwischenspeicher geladen."));
            info.PartFaces.AddRange(_faces);
            // Part names and statistics are listed only for multi-part results; an empty name
            // becomes "Teil n", counting from 1.
            if (parts > 1)
            {
                for (var i = 0; i < _names.Count; i++)
                    info.Parts.Add(_names[i].Length > 0 ? _names[i] : L.F("Teil {0}", i + 1));
                info.PartStats.AddRange(_stats);
                // Lists up to six distinct non-empty names. The ellipsis appears when more than
                // six distinct names, the empty name included, exist.
                var named = _names.Where(n => n.Length > 0).Distinct().Take(6).ToList();
                if (named.Count > 0)
                    info.Notes.Add(L.F("Teile: {0}", string.Join(", ", named) + (_names.Distinct().Count() > 6 ? " …" : "")));
            }
            return info;
        }
    }
}
