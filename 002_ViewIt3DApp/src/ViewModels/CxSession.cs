using System.Windows;
using Microsoft.Win32;
using ViewIt3D.App.Mvvm;
using ViewIt3D.App.Rendering;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Import;
using ViewIt3D.Core.Import.Cx;
using ViewIt3D.Core.Import.Xrl;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// One connected X-Reality project with its mesh objects and compare results.
/// </summary>
public sealed class CxSession
{
    /// <summary>
    /// Both dictionaries start empty and have no setter, so the same instances last for the whole
    /// session.
    /// </summary>
    public CxSession(CxProjectInfo project)
    {
        Project = project;
        MeshObjects = [];
        CompareResults = [];
    }

    public CxProjectInfo Project { get; }

    public bool FirstAttempt { get; init; }

    /// <summary>The project's own scene row, once the project is loaded.</summary>
    public ScanFileViewModel? Row { get; internal set; }

    public Dictionary<int, SceneObjectViewModel> MeshObjects { get; }
    public Dictionary<int, CxCompareResult> CompareResults { get; }
}
