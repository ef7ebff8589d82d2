using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// A group row of the scene tree: a frame the user puts around objects. Its members are the
/// objects whose <see cref="SceneObjectViewModel.Group"/> is this group; the scene list sets them.
/// </summary>
public sealed class SceneGroupViewModel : ObservableObject, ISceneContainer, IVisibilityItem, IVisibilityGroup
{
    private readonly MainViewModel _owner;
    private string _name;
    private bool _isRenaming;
    private bool _isExpanded = true;
    private IReadOnlyList<SceneObjectViewModel> _members = [];

    public SceneGroupViewModel(MainViewModel owner, string name)
    {
        _owner = owner;
        _name = name;
        AddSelectionCommand = new RelayCommand(() => _owner.AddSelectionToGroup(this));
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>The name field is open for typing.</summary>
    public bool IsRenaming { get => _isRenaming; set => SetProperty(ref _isRenaming, value); }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
                _owner.GroupExpansionChanged(this);
        }
    }

    /// <summary>Sets the expansion without rebuilding the tree, for a scene being opened.</summary>
    internal void SetExpandedQuietly(bool value) => SetProperty(ref _isExpanded, value, nameof(IsExpanded));

    public IReadOnlyList<SceneObjectViewModel> Members => _members;

    public string MemberCountText => _members.Count == 1 ? L.T("1 Objekt") : L.F("{0} Objekte", _members.Count);

    /// <summary>Puts the objects that are selected in the tree into this group.</summary>
    public ICommand AddSelectionCommand { get; }

    internal void SetMembers(IReadOnlyList<SceneObjectViewModel> members)
    {
        if (_members.SequenceEqual(members)) return;
        _members = members;
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(MemberCountText));
        RefreshVisible();
        _owner.ContainerMembersChanged(this);
    }

    /// <summary>The group's box: ticked when every member is shown; ticking shows or hides all.</summary>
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
