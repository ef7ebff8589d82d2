using System.IO;
using System.Windows;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// The row of a file that brought several objects into the scene: a CSF scan, a CX project or a
/// Design X file. Its members are the objects whose <see cref="SceneObjectViewModel.ScanFile"/>
/// is this row; the scene list sets them. Collapsed by default.
/// </summary>
public sealed class ScanFileViewModel : SceneContainerViewModel
{
    private ScanFileViewModel(MainViewModel owner, string path) : base(owner, false) => Path = path;

    public ScanFileViewModel(MainViewModel owner, ScanSession session) : this(owner, session.Scan.Path) => Session = session;

    public ScanFileViewModel(MainViewModel owner, CxSession cx) : this(owner, cx.Project.Path) => Cx = cx;

    public ScanFileViewModel(MainViewModel owner, XrlSession xrl) : this(owner, xrl.Path) => Xrl = xrl;

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The CSF scan session, for a scan file.</summary>
    public ScanSession? Session { get; }
    /// <summary>The project session, for a CXProj file.</summary>
    public CxSession? Cx { get; }
    /// <summary>The Design X file, for an XRL file.</summary>
    public XrlSession? Xrl { get; }

    public bool IsCsf => Session is not null;
    public bool IsCx => Cx is not null;
    public bool IsXrl => Xrl is not null;

    /// <summary>A project of a Geomagic program (Control X or Design X): CAD and scans together, so
    /// choosing it can set reference and measured data.</summary>
    public bool IsGeomagicProject => IsCx || IsXrl;

    /// <summary>The scan's photos and scanner path were not read yet.</summary>
    public bool DetailsMissing => Session is { Scan.DetailsLoaded: false };

    /// <summary>The group the file's objects are in, if any.</summary>
    public SceneGroupViewModel? Group => _members.FirstOrDefault()?.Group;

    /// <summary>16 px inside a group.</summary>
    public Thickness TreeIndent => new(Group is null ? 0 : 16, 0, 0, 0);

    /// <summary>The roles (reference, measured data) its members hold, for the row.</summary>
    public string RolesText => string.Join(", ", _members.Where(m => m.HasRole).Select(m => $"{m.TreeName}: {m.Role}"));

    internal void SetMembers(IReadOnlyList<SceneObjectViewModel> members)
    {
        if (_members.SequenceEqual(members)) return;
        _members = members;
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(MemberCountText));
        OnPropertyChanged(nameof(Group));
        OnPropertyChanged(nameof(TreeIndent));
        RefreshVisible();
        RefreshRoles();
        _owner.ContainerMembersChanged(this);
    }


    internal void RefreshRoles() => OnPropertyChanged(nameof(RolesText));

    /// <summary>The detail pass of the scan finished or was declined.</summary>
    internal void RefreshDetails() => OnPropertyChanged(nameof(DetailsMissing));
}
