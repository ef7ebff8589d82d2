using System.Runtime.InteropServices;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.Core.Import;

/// <summary>
/// Loads the native OpenCascade bridge (ViewIt3DOcct) from the folder of the program's
/// assemblies and points the bridge's [LibraryImport] declarations at that file.
/// </summary>
public static class OcctNative
{
    /// <summary>The library name the [LibraryImport] declarations use.</summary>
    private const string LibraryName = "ViewIt3DOcct";

    /// <summary>The folder the bridge is looked for in: the one holding this assembly.</summary>
    public static string Folder { get; } =
        Path.GetDirectoryName(typeof(OcctNative).Assembly.Location) is { Length: > 0 } folder ? folder : AppContext.BaseDirectory;

    /// <summary>The bridge's file name on this system: ViewIt3DOcct.dll on Windows, libViewIt3DOcct.so elsewhere.</summary>
    public static string DllName { get; } = OperatingSystem.IsWindows() ? LibraryName + ".dll" : "lib" + LibraryName + ".so";

    /// <summary>
    /// The handle of the loaded bridge, or zero when it is missing or can't be loaded here (for
    /// example built for another architecture). Tried once per process.
    /// </summary>
    private static readonly Lazy<nint> Handle = new(() =>
        NativeLibrary.TryLoad(Path.Combine(Folder, DllName), out var handle) ? handle : nint.Zero);

    /// <summary>
    /// Every [LibraryImport] of this assembly naming the bridge resolves to the file in
    /// <see cref="Folder"/>; other names keep the default search.
    /// </summary>
    static OcctNative() => NativeLibrary.SetDllImportResolver(typeof(OcctNative).Assembly,
        (name, _, _) => name == LibraryName ? Handle.Value : nint.Zero);

    /// <summary>True when the bridge is present in <see cref="Folder"/> and loads on this machine.</summary>
    public static bool IsAvailable => Handle.Value != nint.Zero;

    /// <summary>
    /// Loads the bridge before its first call; throws an <see cref="ImportException"/> with a
    /// message for the user when it is missing or can't be loaded.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (!IsAvailable)
            throw new ImportException(L.F("Die CAD-Schnittstelle {0} fehlt oder lässt sich nicht laden. STEP-, IGES- und Parasolid-Dateien lassen sich so nicht öffnen.",
                Path.Combine(Folder, DllName)));
    }
}
