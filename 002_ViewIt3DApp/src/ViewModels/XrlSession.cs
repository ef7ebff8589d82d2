namespace ViewIt3D.App.ViewModels;

public sealed class XrlSession
{
    /// <summary>
    /// Path is fixed here; Row stays null until code in this assembly sets it.
    /// </summary>
    public XrlSession(string path) => Path = path;

    public string Path { get; }

    // the file's node in the Files views, above its own models
    public ScanFileViewModel? Row { get; internal set; }
}
