using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>A row of the scene tree that holds objects: a group or a file with several objects.
/// Selecting it counts as selecting all its members.</summary>
public interface ISceneContainer
{
    IReadOnlyList<SceneObjectViewModel> Members { get; }
    bool IsExpanded { get; set; }
}

/// <summary>What group rows and file rows share: the member list and the box that shows or hides all.</summary>
public abstract class SceneContainerViewModel : ObservableObject, ISceneContainer, IVisibilityItem, IVisibilityGroup
{
    protected readonly MainViewModel _owner;
    protected IReadOnlyList<SceneObjectViewModel> _members = [];
    private bool _isExpanded;

    protected SceneContainerViewModel(MainViewModel owner, bool expanded)
    {
        _owner = owner;
        _isExpanded = expanded;
    }

    public IReadOnlyList<SceneObjectViewModel> Members => _members;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
                _owner.ContainerExpansionChanged(this);
        }
    }

    /// <summary>Sets the expansion without rebuilding the tree, for a scene being opened.</summary>
    internal void SetExpandedQuietly(bool value) => SetProperty(ref _isExpanded, value, nameof(IsExpanded));

    public string MemberCountText => _members.Count == 1 ? L.T("1 Objekt") : L.F("{0} Objekte", _members.Count);

    /// <summary>The row's box: ticked when every member is shown; ticking shows or hides all.</summary>
    public bool Visible
    {
        get => _members.Count > 0 && _members.All(m => m.Visible);
        set
        {
            foreach (var member in _members) member.Visible = value;
            RefreshVisible();
        }
    }

    /// <summary>True when all members are shown, false when none, null when some.</summary>
    public bool? VisibleState
    {
        get
        {
            var shown = _members.Count(m => m.Visible);
            return shown == _members.Count ? true : shown == 0 ? false : null;
        }
        set { if (value is { } v) Visible = v; }
    }

    IEnumerable<IVisibilityItem> IVisibilityGroup.VisibilityMembers => _members;

    internal void RefreshVisible()
    {
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(VisibleState));
    }

    /// <summary>Before the context menu opens: every entry reads its state anew.</summary>
    internal void RefreshMenu() => OnPropertyChanged(string.Empty);
}
