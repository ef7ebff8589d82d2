using System.Windows.Input;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

/// <summary>
/// A group row of the scene tree: a frame the user puts around objects. Its members are the
/// objects whose <see cref="SceneObjectViewModel.Group"/> is this group; the scene list sets them.
/// </summary>
public sealed class SceneGroupViewModel : SceneContainerViewModel
{
    private string _name;
    private bool _isRenaming;

    public SceneGroupViewModel(MainViewModel owner, string name) : base(owner, true)
    {
        _name = name;
        AddSelectionCommand = new RelayCommand(() => _owner.AddSelectionToGroup(this), viewAction: false);
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>The name field is open for typing.</summary>
    public bool IsRenaming { get => _isRenaming; set => SetProperty(ref _isRenaming, value); }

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
}
