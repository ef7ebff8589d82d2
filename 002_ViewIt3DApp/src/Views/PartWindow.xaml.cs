using ViewIt3D.App.Rendering;
using ViewIt3D.App.Services;
using ViewIt3D.App.ViewModels;
using ViewIt3D.Core.Geometry;
using Viewport3D = ViewIt3D.App.Rendering.Viewport3D;

namespace ViewIt3D.App.Views;

/// <summary>
/// The part that the part list isolates, in a window of its own with its own viewport. It looks
/// from the main view's direction and switches to each newly marked part.
/// </summary>
public partial class PartWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly Scene _scene = new();
    private Bounds3d _bounds = Bounds3d.Empty;

    public PartWindow(Renderer renderer, MainViewModel viewModel, Camera mainCamera, ViewSettings settings)
    {
        InitializeComponent();
        Viewport = new Viewport3D(renderer, _scene) { Settings = settings };
        Viewport.Camera.CopyOrientationFrom(mainCamera);
        Viewport.Camera.Perspective = mainCamera.Perspective;
        ViewportHost.Content = Viewport;
        // Kept in a local so that Closed removes the same delegate; otherwise the view model would
        // keep the closed window alive.
        EventHandler onTheme = (_, _) => ThemeService.Apply(ThemeService.Current, this);
        viewModel.ThemeChanged += onTheme;
        Loaded += (_, _) => ThemeService.Apply(ThemeService.Current, this);
        // The first fit waits for the rendered window, when the viewport has its size.
        ContentRendered += (_, _) => Viewport.FitTo(_bounds);
        Closed += (_, _) =>
        {
            viewModel.ThemeChanged -= onTheme;
            Viewport.Shutdown();
        };
    }

    /// <summary>The window's own viewport.</summary>
    public Viewport3D Viewport { get; }

    /// <summary>The object whose part is shown; null before the first part.</summary>
    public SceneObject? ShownObject { get; private set; }

    /// <summary>Shows one part (instance) of <paramref name="model"/> alone and fits the view to it.</summary>
    public void ShowPart(SceneObject model, int instance, Bounds3d bounds, Vec3d? origin, string name)
    {
        _scene.ShowPart(model, instance, bounds, origin);
        _bounds = bounds;
        ShownObject = model;
        Title = name;
        if (IsLoaded)
            Viewport.FitTo(bounds);
        else
            Viewport.Invalidate();
    }
}
