namespace ViewIt3D.App.ViewModels;

/// <summary>Where exporting several objects puts the one file per object.</summary>
public enum ExportManyMode
{
    /// <summary>Beside each source, under the source's name: existing files are overwritten.</summary>
    Overwrite,
    /// <summary>Beside each source, with a suffix added to the name.</summary>
    Suffix,
    /// <summary>Into one chosen folder.</summary>
    Folder,
}
