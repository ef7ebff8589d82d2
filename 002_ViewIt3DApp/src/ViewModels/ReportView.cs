using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

using ViewIt3D.Core.Services;

namespace ViewIt3D.App.ViewModels;

// one analysis view — the camera, a title image and the flags set on it; the camera and flags per
// source so they survive selection changes, and saved in the analysis file
public sealed class ReportView : INotifyPropertyChanged
{
    private int _number;
    private bool _isActive;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int Number
    {
        get => _number;
        // Notifies only on a real change, so setting an equal number refreshes no binding.
        set { if (_number != value) { _number = value; Changed(nameof(Number)); } }
    }

    // the view on screen — the flags of the selected sources show in it
    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive != value) { _isActive = value; Changed(nameof(IsActive)); } }
    }

    public string File { get; private set; } = "";

    public ImageSource? Thumbnail { get; private set; }

    /// <summary>
    /// File and Thumbnail change only here, together, and both are notified.
    /// </summary>
    public void SetImage(string file, ImageSource thumbnail) { File = file; Thumbnail = thumbnail; Changed(nameof(File)); Changed(nameof(Thumbnail)); }

    /// <summary>
    /// Camera, FlagStates and Flags raise no change notification, so a binding does not see a new
    /// value assigned to them.
    /// </summary>
    public SceneCamera? Camera { get; set; }

    // per source, by StableHash; the i-th chunked part of a source counts as its own
    public Dictionary<long, (bool On, System.Numerics.Vector2? Position)> FlagStates { get; set; } = [];
    public IReadOnlyList<ReportFlag> Flags { get; set; } = [];
}
