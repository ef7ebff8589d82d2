/*
 * Hosts a native child window inside WPF and draws the 3D scene into it through a Direct3D 11
 * flip-model swap chain, rendering whenever Invalidate queues a frame on the dispatcher. The
 * window procedure turns raw mouse, keyboard and drop messages into camera moves (orbit, pan,
 * wheel zoom, animated view changes, 6-DOF input), gizmo and flag-label drags, and selection
 * gestures that are passed out through events. While the view moves, reduced frames are drawn, and
 * a 350 ms timer asks for a full-detail frame once it rests. Picking reads depth back from the
 * renderer's targets, so it returns nothing before the first sized frame or after a device
 * failure, which stops rendering for good. The ForTest members drive the same message path by
 * sending synthetic window messages.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ResultCode = Vortice.DXGI.ResultCode;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using System.IO;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Owns the swap chain, the back-buffer view, the render targets and the GPU timer for its own
/// window; the Renderer and Scene are passed in and are not disposed here.
/// </summary>
public sealed class Viewport3D : HwndHost
{
    /// <summary>
    /// The window class is registered once per process under this name; _classRegistered is static,
    /// so later instances reuse it.
    /// </summary>
    private const string ClassName = "ViewIt3D.Viewport3D";
    private static bool _classRegistered;

    private readonly Renderer _renderer;
    private readonly Scene _scene;
    /// <summary>
    /// Zero until BuildWindowCore runs and again after DestroyWindowCore; GizmoScale and TakeFocus
    /// check it.
    /// </summary>
    private nint _hwnd;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _backBuffer;
    private RenderTargets? _targets;
    /// <summary>
    /// Size of the current swap-chain buffers; reset to 0 when target creation fails, while
    /// _wantedWidth/_wantedHeight keep the requested size so RenderNow can retry it.
    /// </summary>
    private int _width, _height;
    private int _wantedWidth, _wantedHeight;
    /// <summary>
    /// Coalesces Invalidate calls: at most one RenderNow waits on the dispatcher at a time.
    /// </summary>
    private bool _renderQueued;
    (object Object, float X, float Y, float PrevX, float PrevY)? _flagDrag;
    /// <summary>
    /// Only chooses the hand cursor; it does not trigger a re-render.
    /// </summary>
    private bool _flagHover;
    GizmoDrag? _gizmoDrag;
    GizmoPart _gizmoHover;

    public event Action<object, Vector2>? FlagDragStarted;
    public event Action<object, Vector2>? FlagDragChanged;
    public event Action<object, bool>? FlagDragEnded;
    public event Action<object>? FlagDoubleClicked;

    /// <summary>
    /// Does nothing when no flag drag runs, so Escape and capture loss can call it unconditionally;
    /// state is cleared before the event so a handler sees the view idle. commit is false on
    /// cancel.
    /// </summary>
    void FinishFlagDrag(bool commit)
    {
        if (_flagDrag is not { } drag) return;
        _flagDrag = null;
        _drag = DragMode.None;
        FlagDragEnded?.Invoke(drag.Object, commit);
        Invalidate();
    }

    public IReadOnlyList<FlagPlacement> FlagPlacementsForTest => _renderer.FlagPlacements;

    /// <summary>
    /// Multiplier handed to TransformGizmo.ScaleFor along with DPI and monitor height.
    /// </summary>
    public double GizmoFactor { get; set; } = 1;

    /// <summary>
    /// Supplies the gizmo's scene-space centre, or null; null hides the gizmo and makes every gizmo
    /// hit test return None.
    /// </summary>
    public Func<Vec3d?>? GizmoCenter { get; set; }
    public event Action<GizmoPart, Vec3d>? GizmoDragStarted;
    public event Action<GizmoPart, double>? GizmoDragChanged;
    public event Action<bool>? GizmoDragEnded;

    /// <summary>Markergröße jetzt – auf einem 28-Zoll-4K-Monitor ist ein 96-Pixel-Marker ein Briefmarken-Pfeil.</summary>
    public double GizmoScale
    {
        // Before the window exists, 96 DPI and a monitor height of 0 are used; afterwards the
        // window's DPI and the pixel height of its monitor, with 0 if GetMonitorInfo fails.
        get
        {
            if (_hwnd == nint.Zero) return TransformGizmo.ScaleFor(96, 0, GizmoFactor);
            var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            var height = NativeMethods.GetMonitorInfo(
                NativeMethods.MonitorFromWindow(_hwnd, 2), ref info)
                ? info.MonitorBottom - info.MonitorTop : 0;
            return TransformGizmo.ScaleFor(NativeMethods.GetDpiForWindow(_hwnd), height, GizmoFactor);
        }
    }

    /// <summary>
    /// Rebuilds the gizmo strokes from the current camera, pixel size and centre, then hit-tests
    /// the pixel against them at the same scale.
    /// </summary>
    GizmoPart GizmoPartAt(int x, int y) =>
        GizmoCenter?.Invoke() is { } center
            ? TransformGizmo.Hit(TransformGizmo.Strokes(Camera.GizmoView(_width, _height), center, GizmoScale),
                x, y, GizmoScale)
            : GizmoPart.None;

    /// <summary>
    /// Snapshot for one frame: centre, hovered part and the part being dragged, or null when there
    /// is no centre.
    /// </summary>
    GizmoOverlay? GizmoNow()
    {
        if (GizmoCenter?.Invoke() is not { } center) return null;
        return new GizmoOverlay(center, _gizmoHover, _gizmoDrag?.Part ?? GizmoPart.None, GizmoScale);
    }

    /// <summary>
    /// Same pattern as FinishFlagDrag: no-op without a drag, state cleared before GizmoDragEnded is
    /// raised.
    /// </summary>
    void FinishGizmoDrag(bool commit)
    {
        if (_gizmoDrag is null) return;
        _gizmoDrag = null;
        _drag = DragMode.None;
        GizmoDragEnded?.Invoke(commit);
        Invalidate();
    }

    ViewSettings _settings = new();

    public Camera Camera { get; } = new();

    public bool ContextMenuEnabled { get; set; } = true;

    /// <summary>
    /// Throttles HoverChanged, whose depth read-back is costly, to one call per 40 ms.
    /// </summary>
    readonly Stopwatch _hoverClock = Stopwatch.StartNew();
    // Jede Bilddauer, unabhängig von der Zeitbasis der Schwebe-Messung.
    readonly Stopwatch _frameClock = new();

    /// <summary>
    /// Neither the renderer nor the scene is checked for null; both are used from the first render
    /// on.
    /// </summary>
    public Viewport3D(Renderer renderer, Scene scene)
    {
        _renderer = renderer;
        _scene = scene;
        Focusable = true;
        // This DispatcherTimer overload starts the timer at once, so it is stopped right after
        // construction; RenderNow alone starts it after a reduced frame.
        _refineTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(350),
            DispatcherPriority.Background, (_, _) =>
            {
                // One-shot: the timer stops itself, switches to full detail and queues one render.
                _refineTimer.Stop();
                _renderFullDetail = true;
                Invalidate();
            }, Dispatcher.CurrentDispatcher);
        _refineTimer.Stop();
    }

    public ViewSettings Settings
    {
        get => _settings;
        // Any settings change redraws.
        set { _settings = value; Invalidate(); }
    }

    /// <summary>
    /// Set by every camera move here and never cleared by this class.
    /// </summary>
    public bool UserMovedCamera { get; set; }
    /// <summary>
    /// CPU-side time of the last RenderNow, covering Render and Present.
    /// </summary>
    public double LastFrameMs { get; private set; }
    /// <summary>Timestamp queries around each frame's drawing.</summary>
    public GpuTimer Gpu => _gpu ??= new GpuTimer(_renderer.Device, _renderer.Context);
    private GpuTimer? _gpu;
    /// <summary>GPU time of the last measured frame; 0 without timestamps.</summary>
    public double LastFrameGpuMs => Gpu.LastMs;
    public long LastPointsDrawn => _renderer.LastPointsDrawn;
    public long LastPointsTotal => _renderer.LastPointsTotal;
    public event Action<string[]>? FilesDropped;
    public event Action<Vec3d?>? HoverChanged;
    public event Action<Vec3d?>? Clicked;

    /// <summary>Gehört dieser Klick der Mehrauswahl.</summary>
    public Func<bool>? SelectionActive { get; set; }

    /// <summary>
    /// True while a freeform or brush stroke is held open; a right click or releasing Ctrl then
    /// finishes it.
    /// </summary>
    public Func<bool>? SelectionPending { get; set; }

    /// <summary>Auswahlgesten der Anzeige anfordern.</summary>
    public event Action<SelectionInput>? SelectionInput;

    /// <summary>Umrisse der aktuellen Auswahl in der Anzeige.</summary>
    public SelectionOutline? SelectionOutline { get; set; }

    /// <summary>Tiefen des letzten Bilds.</summary>
    public (float[] Depth, int Width, int Height)? ReadDepthImage() =>
        _targets is not null && !RenderFailed
            ? (_renderer.ReadDepthImage(_targets), _targets.Width, _targets.Height)
            : null;

    /// <summary>Kamera und Projektion genau so, wie die Anzeige sie zeichnet.</summary>
    public (System.Numerics.Matrix4x4 View, System.Numerics.Matrix4x4 Projection) ViewMatrices() =>
        (Camera.ViewMatrix, Camera.ProjectionMatrix(Aspect, _scene.Bounds(true)));

    /// <summary>Vollbild aus der aktuellen Kamera – eine Auswahl arbeitet immer auf dem
    /// vollen Bild, nie auf einem schnellen Zwischenbild.</summary>
    public void RenderForSelection()
    {
        // Draws synchronously instead of through the dispatcher, so the depth read right after
        // reflects a full-detail frame.
        _renderFullDetail = true;
        RenderNow();
    }

    /// <summary>Auswahlziehen mit gedrückter Strg-Taste über die angegebenen Bildpunkte.</summary>
    public void SelectDragForTest(IReadOnlyList<(double X, double Y)> path, bool shift = false, bool release = true)
    {
        // Packs a point like a mouse lParam: y in the high word, x in the low word.
        nint P(double x, double y) => ((int)Math.Round(y) << 16) | ((int)Math.Round(x) & 0xFFFF);
        // 9 is the left button (1, as in DragForTest) plus Ctrl (MkControl, 8); Shift adds
        // MkShift.
        nint mods = 9 | (shift ? 4 : 0);
        // A plain move first sets _last and mouse tracking, then the press, the moves and the
        // release follow the window procedure's own order.
        NativeMethods.SendMessage(_hwnd, 0x0200, IntPtr.Zero, P(path[0].X, path[0].Y));
        NativeMethods.SendMessage(_hwnd, 0x0201, mods, P(path[0].X, path[0].Y));
        foreach (var (dx, dy) in path.Skip(1))
            NativeMethods.SendMessage(_hwnd, 0x0200, mods, P(dx, dy));
        // With release false the stroke stays open for SelectReleaseForTest or
        // ReleaseControlForTest; the release keeps the Ctrl flag (8).
        if (release)
            NativeMethods.SendMessage(_hwnd, 0x0202, 8, P(path[^1].X, path[^1].Y));
    }

    /// <summary>Loslassen der Maustaste am Ende einer Auswahlgeste.</summary>
    public void SelectReleaseForTest(double x, double y) =>
        NativeMethods.SendMessage(_hwnd, 0x0202, 8, ((int)Math.Round(y) << 16) | ((int)Math.Round(x) & 0xFFFF));

    /// <summary>Loslassen von Strg.</summary>
    public void ReleaseControlForTest() => NativeMethods.SendMessage(_hwnd, 0x0101, 17, IntPtr.Zero);

    /// <summary>Der festgepinnte Drehpunkt im Szenenraum, oder null.</summary>
    public Vec3d? PinnedPivot => _pinnedPivot;
    public event Action<Vec3d?>? PivotPinned;
    Vec3d? _pinnedPivot;

    /// <summary>Pivot-Punkt festsetzen.</summary>
    public void PinPivot(Vec3d scenePoint)
    {
        // The pinned point also becomes the current pivot and fallback; the marker is stored in
        // scene space as floats, while the event reports world coordinates through ToWorld.
        _pinnedPivot = scenePoint;
        _pivot = scenePoint;
        PivotFallback = scenePoint;
        _scene.PivotMarker = new System.Numerics.Vector3(
            (float)scenePoint.X, (float)scenePoint.Y, (float)scenePoint.Z);
        PivotPinned?.Invoke(_scene.ToWorld(scenePoint));
        Invalidate();
    }

    /// <summary>Den festen Pivot wieder lösen.</summary>
    public void UnpinPivot()
    {
        // Returns early when nothing is pinned, so no event fires; _pivot keeps the old point
        // until the next press picks another.
        if (_pinnedPivot is null) return;
        _pinnedPivot = null;
        PivotFallback = null;
        _scene.PivotMarker = null;
        PivotPinned?.Invoke(null);
        Invalidate();
    }
    public event Action<Key, ModifierKeys>? KeyPressed;
    public event Action? FrameRendered;

    /// <summary>
    /// The class uses DefWindowProcW as its window procedure; messages still reach the WndProc
    /// override through HwndHost.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        nint instance = NativeMethods.GetModuleHandle(null);
        // Registration happens once; a failure throws and leaves _classRegistered false, so the
        // next instance tries again.
        if (!_classRegistered)
        {
            var wc = new NativeMethods.WNDCLASSEX
            {
                cbSize    = Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
                style     = 0x0008,
                lpfnWndProc = NativeMethods.GetProcAddress(
                    NativeMethods.GetModuleHandle("user32.dll"), "DefWindowProcW"),
                hInstance = instance,
                hCursor   = NativeMethods.LoadCursor(IntPtr.Zero, NativeMethods.IDC_ARROW),
                lpszClassName = ClassName
            };
            if (NativeMethods.RegisterClassEx(ref wc) == 0)
                throw new InvalidOperationException(L.T("Fensterklasse für den 3D-Bereich nicht registrierbar."));
            _classRegistered = true;
        }

        // Created at 1×1 pixels; the real size arrives with WM_SIZE, which creates the swap chain
        // in Resize.
        _hwnd = NativeMethods.CreateWindowEx(
            0x00000010, ClassName, "", 0x40000000 | 0x10000000 | 0x04000000 | 0x02000000,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, instance, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
            throw new InvalidOperationException(L.T("3D-Bereich konnte nicht erstellt werden."));
        // Lets the window receive dropped-file messages, which OnDropFiles handles.
        NativeMethods.DragAcceptFiles(_hwnd, true);
        return new HandleRef(this, _hwnd);
    }

    /// <summary>
    /// DXGI objects are released while the window handle is still valid, then the window is
    /// destroyed.
    /// </summary>
    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        ReleaseSwapChain();
        NativeMethods.DestroyWindow(hwnd.Handle);
        _hwnd = IntPtr.Zero;
    }

    /// <summary>Tastaturfokus auf den 3D-Bereich – nach einem Klick in ein Eingabefeld.</summary>
    public void TakeFocus()
    {
        if (_hwnd != IntPtr.Zero) NativeMethods.SetFocus(_hwnd);
    }

    /// <summary>
    /// Timers are stopped first so no tick renders after disposal; targets are unbound so the
    /// released views are not kept bound, and Flush after Dispose lets the context carry out the
    /// pending releases.
    /// </summary>
    public void Shutdown()
    {
        _viewAnimation?.Stop();
        _refineTimer.Stop();
        _renderer.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null,
            (ID3D11DepthStencilView?)null);
        Dispose();
        _renderer.Context.Flush();
    }

    /// <summary>
    /// Views go before the swap chain that owns their buffers; the GPU timer is dropped with them
    /// and made again on demand.
    /// </summary>
    private void ReleaseSwapChain()
    {
        _targets?.Dispose();
        _targets = null;
        _backBuffer?.Dispose();
        _backBuffer = null;
        _swapChain?.Dispose();
        _swapChain = null;
        _gpu?.Dispose();
        _gpu = null;
    }

    /// <summary>
    /// Skips zero sizes, such as a minimised window, an unchanged size with a live swap chain, and
    /// the failed state; otherwise records the wanted size, rebuilds the targets and draws.
    /// </summary>
    private void Resize(int width, int height)
    {
        if (width <= 0 || height <= 0
            || (width == _width && height == _height && _swapChain is not null)
            || RenderFailed)
            return;
        _wantedWidth = width;
        _wantedHeight = height;
        _width = width;
        _height = height;

        // Vorher explizit freigeben.
        _targets?.Dispose();
        _targets = null;
        _backBuffer?.Dispose();
        _backBuffer = null;

        // The first sized call creates a two-buffer flip-discard swap chain in BGRA from the
        // factory of the renderer's own device.
        if (_swapChain is null)
        {
            // The DXGI device, adapter and factory are only needed to create the swap chain and
            // are released at the end of this block.
            using var dxgiDevice = _renderer.Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var factory = adapter.GetParent<IDXGIFactory2>();
            var sd = new SwapChainDescription1
            {
                Width = (uint)width,
                Height = (uint)height,
                Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore,
            };
            _swapChain = factory.CreateSwapChainForHwnd(_renderer.Device, _hwnd, sd);
            // Stops DXGI from reacting to the window's messages (such as Alt+Enter), since the
            // window is a hosted child.
            factory.MakeWindowAssociation(_hwnd, WindowAssociationFlags.IgnoreAll);
        }
        else
        {
            // FlipDiscard-Puffer muss vor ResizeBuffers freigegeben sein.
            _renderer.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null,
                (ID3D11DepthStencilView?)null);
            // Flush makes the context drop the back-buffer references just unbound; otherwise
            // ResizeBuffers fails while views still hold them.
            _renderer.Context.Flush();
            // Format.Unknown keeps the existing format; a failure here is fatal and leaves
            // _targets null, so nothing more is drawn.
            var resized = _swapChain.ResizeBuffers(2, (uint)width, (uint)height,
                Format.Unknown, SwapChainFlags.None);
            if (resized.Failure)
            {
                Fail(resized.ToString(), null);
                return;
            }
        }
        try
        {
            // One render-target view on buffer 0 is made per size; the renderer's own targets are
            // created at the same size.
            using var color = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            _backBuffer = _renderer.Device.CreateRenderTargetView(color);
            _targets = _renderer.CreateTargets(width, height);
        }
        catch (SharpGenException exception)
        {
            // A failed allocation is logged, not fatal: width and height go to 0, so a later
            // RenderNow sees no targets and retries Resize with the wanted size.
            ErrorLog.Write("Zwischenbilder anlegen", exception);
            _backBuffer?.Dispose();
            _backBuffer = null;
            _targets = null;
            _width = 0; _height = 0;
            return;
        }
        // Draws at once so the resized window does not show a stretched old frame.
        RenderNow();
    }

    /// <summary>
    /// The flag is cleared at the start of RenderNow, so an Invalidate raised during a render
    /// queues exactly one more frame.
    /// </summary>
    public void Invalidate()
    {
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, RenderNow);
    }

    public bool RenderFailed { get; private set; }

    /// <summary>
    /// Draws one frame into the targets, presents it and schedules a full-detail frame when the
    /// renderer had to reduce detail.
    /// </summary>
    private void RenderNow()
    {
        _renderQueued = false;
        // Retry path after a failed target allocation in Resize.
        if (_targets is null && _swapChain is not null && !RenderFailed && _width == 0 && _wantedWidth > 0)
        { Resize(_wantedWidth, _wantedHeight); return; }
        if (_swapChain is null || _backBuffer is null || _targets is null || RenderFailed)
            return;
        _frameClock.Restart();
        // A pending refine forces full detail for this frame only, without changing the stored
        // settings.
        var settings = _renderFullDetail && !_settings.FullDetail
            ? _settings with { FullDetail = true }
            : _settings;
        // Every frame stops the refine timer; it is restarted below only if this frame was
        // reduced, so refinement comes 350 ms after the last reduced frame.
        _refineTimer.Stop();
        // Gizmo and selection outline are set only for this frame and cleared afterwards, also
        // when rendering throws, so offscreen renders do not pick them up.
        _renderer.Gizmo = GizmoNow();
        _renderer.SelectionOutline = SelectionOutline;
        Result presented;
        try
        {
            Gpu.Begin();
            _renderer.Render(_targets, _backBuffer, Camera, _scene, settings);
            Gpu.End();
        }
        catch (Exception exception)
        {
            _renderer.SelectionOutline = null;
            _renderer.Gizmo = null;
            Fail(exception.Message, exception);
            return;
        }
        _renderer.SelectionOutline = null;
        _renderer.Gizmo = null;
        // _renderFullDetail stays true after a refine until CameraMoved or an animation sets it
        // back, so redraws for other reasons stay at full detail.
        if (!settings.FullDetail && _renderer.LastFrameReduced)
            _refineTimer.Start();
        // Sync interval 1 waits for one vertical blank; only device removal or reset counts as
        // fatal, other present failures are ignored.
        presented = _swapChain.Present(1, PresentFlags.None);
        LastFrameMs = _frameClock.Elapsed.TotalMilliseconds;
        if (presented.Failure
            && (presented == ResultCode.DeviceRemoved || presented == ResultCode.DeviceReset))
            Fail(presented.ToString(), null);
        // Raised after every presented frame, even when Present just failed fatally.
        FrameRendered?.Invoke();
    }

    /// <summary>
    /// Runs once: later failures are ignored. RenderFailed stays set for the life of the control,
    /// which blocks rendering, resizing and picking; the Direct3D removal reason is added only when
    /// it is itself a failure.
    /// </summary>
    private void Fail(string message, Exception? ex)
    {
        if (RenderFailed) return;
        RenderFailed = true;
        ErrorLog.Write("Grafik", ex ?? new InvalidOperationException(message));
        var why = _renderer.Device.DeviceRemovedReason;
        MessageBox.Show(L.F("Die Grafikausgabe ist ausgefallen und wird bis zum Neustart des Programms nicht fortgesetzt.\n\n{0}", message)
            + (why.Failure ? "\n" + L.F("Grund laut Direct3D: {0}", why) : ""),
            L.T("VIEW IT 3D – Grafik"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// 1 before the first size arrives, to avoid dividing by zero.
    /// </summary>
    private double Aspect => _height > 0 ? (double)_width / _height : 1;
    /// <summary>
    /// Last pointer position in client pixels; used for move deltas and as the end point when a
    /// selection is finished by key or capture loss.
    /// </summary>
    private NativeMethods.POINT _last;
    /// <summary>
    /// The default (zero) vector counts as "no pivot yet" in OnLeftDown, BeginSixDof and
    /// ApplySixDof.
    /// </summary>
    private Vec3d _pivot;                 // Drehzentrum für Orbit & Rad-Zoom
    /// <summary>
    /// Eye-space depth along Camera.Forward chosen at the press, so the grabbed surface follows the
    /// pointer during the pan.
    /// </summary>
    private double _panDepth;
    /// <summary>
    /// Whether mouse-leave tracking has been requested since the pointer last entered.
    /// </summary>
    private bool _tracking;
    private readonly DispatcherTimer _refineTimer;
    private bool _renderFullDetail;
    /// <summary>
    /// Press position for the 3-pixel click-or-drag test.
    /// </summary>
    private NativeMethods.POINT _down;
    private bool _clickCandidate;
    private bool _rightClickCandidate;
    /// <summary>
    /// Shared by AnimateTo and LookAtSurface; starting one stops the other.
    /// </summary>
    private DispatcherTimer? _viewAnimation;

    /// <summary>
    /// Exactly one mouse interaction is active at a time.
    /// </summary>
    private enum DragMode { None, Orbit, Pan, Gizmo, Select, Flag }
    private DragMode _drag;

    /// <summary>
    /// Unlike FitAll, it counts as a user move and keeps PivotFallback.
    /// </summary>
    public void FitTo(Bounds3d bounds)
    {
        if (bounds.IsEmpty) return;
        Camera.Fit(bounds, Aspect);
        _pivot = bounds.Center;
        UserMovedCamera = true;
        Invalidate();
    }

    public Vec3d? PivotFallback { get; set; }

    /// <summary>
    /// Fits the bounds passed with true, clears the fallback pivot and recentres the pivot; empty
    /// scenes are left as they are.
    /// </summary>
    public void FitAll()
    {
        PivotFallback = null;
        var bounds = _scene.Bounds(true);
        if (bounds.IsEmpty) return;
        Camera.Fit(bounds, Aspect);
        _pivot = bounds.Center;
        Invalidate();
    }

    /// <summary>
    /// Returns 99 outside the cube's square; inside, ViewCube.Pick decides from the current view
    /// matrix with coordinates relative to the square's corner.
    /// </summary>
    int CubeRegionAt(int x, int y)
    {
        var (right, top, px) = ViewCube.Rect(_width, _height);
        if (x < right || y < top || x >= right + px || y >= top + px)
            return 99;
        return ViewCube.Pick(Camera.ViewMatrix, x - right, y - top, px);
    }

    /// <summary>
    /// Camera.Yaw is in radians and ViewCube.ViewAngles takes degrees.
    /// </summary>
    public void AnimateToRegion(int region)
    {
        var (yaw, pitch) = ViewCube.ViewAngles(
            region, Camera.Yaw * 180 / Math.PI);
        AnimateTo(yaw, pitch);
    }

    /// <summary>
    /// Turns the camera around the scene centre to a target yaw and pitch in 0.35 s; the rotation
    /// axis and total angle are computed once from the current orientation.
    /// </summary>
    public void AnimateTo(double yawDegrees, double pitchDegrees)
    {
        var bounds = _scene.Bounds(true);
        if (bounds.IsEmpty) return;
        _viewAnimation?.Stop();
        var (forward, up) = Camera.ViewBasis(yawDegrees, pitchDegrees);
        var (axis, angle) = Camera.RotationTo(forward, up);
        var center = bounds.Center;
        var clock = Stopwatch.StartNew();
        double done = 0;
        _viewAnimation = new DispatcherTimer(
            TimeSpan.FromMilliseconds(15), DispatcherPriority.Render,
            (_, _) =>
            {
                // Progress p runs from 0 to 1 over 0.35 s of wall time, however often the 15 ms
                // timer actually fires.
                double p = Math.Min(1, clock.Elapsed.TotalSeconds / 0.35);
                // Smoothstep easing: p = 0.25 gives 0.15625, p = 0.5 gives 0.5; it starts and ends
                // slowly.
                double eased = p * p * (3 - 2 * p);
                // Only the increment since the last tick is applied, so the increments sum to the
                // full angle.
                Camera.RotateAround(axis, angle * (eased - done), center);
                done = eased;
                if (p >= 1)
                {
                    _viewAnimation.Stop();
                    // Trigonometrie rundet – die Zielansicht wird exakt gesetzt.
                    Camera.SetView(yawDegrees, pitchDegrees);
                    // Ends by fitting the scene, which also clears PivotFallback.
                    FitAll();
                }
                // Frames during the animation are reduced; the refine timer brings full detail
                // after the last tick.
                _renderFullDetail = false;
                Invalidate();
            }, Dispatcher);
        UserMovedCamera = true;
        _viewAnimation.Start();
    }

    public void SetStandardView(double yaw, double pitch) => AnimateTo(yaw, pitch);

    /// <summary>Ansichtszone in der Mitte des Würfels.</summary>
    public int CubeRegionAtCenter()
    {
        // Picks the region under the centre pixel of the cube's square.
        var (right, top, px) = ViewCube.Rect(_width, _height);
        return CubeRegionAt(right + px / 2, top + px / 2);
    }

    // ---- 6-DOF (SpaceMouse) ---------------------------------------------

    /// <summary>Einmal beim Dreh-Einstieg: ein festgepinnter Pivot gilt zuerst, dann ein
    /// Objekt-Treffer in der Bildmitte; ein alter Drehpunkt im Bild bleibt, sonst liegt
    /// der Pivot in Fokusdistanz vor der Kamera.</summary>
    public void BeginSixDof()
    {
        var cam = Camera;
        // A pinned pivot wins; its depth along the view axis becomes the focus distance.
        if (_pinnedPivot is { } fixed_)
        {
            // Drehachse bleibt am gesetzten Punkt.
            _pivot = fixed_;
            // Clamped to 1e-6 so a point level with or behind the camera cannot give a zero or
            // negative distance.
            cam.FocusDistance = Math.Max(1e-6, Vec3d.Dot(fixed_ - cam.Eye, cam.Forward));
        }
        else if (PickScene(_width / 2, _height / 2, 24) is { } hit)
        {
            // A hit within 24 pixels of the image centre becomes the pivot.
            _pivot = hit;
            cam.FocusDistance = Math.Max(1e-6, Vec3d.Dot(hit - cam.Eye, cam.Forward));
        }
        else if (_pivot != default
            && cam.GizmoView(_width, _height).Project(_pivot) is var (pivotPxX, pivotPxY)
            && pivotPxX >= 0 && pivotPxY >= 0 && pivotPxX < _width && pivotPxY < _height)
        {
            // Alter Drehpunkt liegt im Bild – er bleibt.
        }
        else
        {
            // No hit and no visible old pivot: the pivot sits on the view axis at the focus
            // distance.
            _pivot = cam.Eye + cam.Forward * Math.Max(cam.FocusDistance, 1e-6);
        }
    }

    /// <summary>Wendet eine 6-DOF-Bewegung auf die Kamera an.</summary>
    public void ApplySixDof(double tx, double ty, double tz,
        double ax, double ay, double az, double angle, double dt)
    {
        // Motion values are multiplied by dt, so speed does not depend on how often the device
        // reports; an empty scene ignores the input.
        var bounds = _scene.Bounds(true);
        if (bounds.IsEmpty) return;
        var cam = Camera;
        double dist = Math.Max(cam.FocusDistance, 1e-6);
        // Before any pivot was chosen, the scene centre is used.
        var center = _pivot == default ? bounds.Center : _pivot;
        // Translation is scaled by the focus distance (orthographic: the distance at which the
        // half-height fills the field of view), so with distance 10, tx = 1 and dt = 0.016 the eye
        // moves 0.16 units.
        double scale = (cam.Perspective ? dist : cam.OrthoHalfHeight / Camera.TanHalfFov) * 1.0 * dt;
        cam.Eye -= cam.Right * (tx * scale) + cam.Up * (ty * scale);
        // Exponential zoom step: tz = 1 with dt = 0.1 gives 1 − e^−0.15 ≈ 0.139; a negative tz
        // gives a negative factor and zooms out.
        double zFactor = 1.0 - Math.Exp(-tz * 1.5 * dt);
        if (cam.Perspective)
        {
            // The pivot projected onto the view axis, so the perspective zoom runs straight along
            // the axis at the image centre (NDC 0, 0).
            var fixedPoint = cam.Eye + cam.Forward * Vec3d.Dot(center - cam.Eye, cam.Forward);
            cam.ZoomTowards(fixedPoint, 0, 0, zFactor, Aspect);
        }
        else
        {
            // Orthographic zoom shrinks the half-height by the same factor, kept above 1e-9.
            cam.OrthoHalfHeight = Math.Max(1e-9, cam.OrthoHalfHeight * (1 - zFactor));
        }
        // The gesture axis is normalised; a near-zero axis or zero angle turns nothing.
        double len = Math.Sqrt(ax * ax + ay * ay + az * az);
        if (angle != 0 && len > 1e-9)
        {
            // Dreh-Achse der Geste im Weltraum.
            var axis = cam.Right * (ax / len) + cam.Up * (ay / len) - cam.Forward * (az / len);
            // The device axis is mapped onto camera right, up and the negated forward direction,
            // and the turn goes around the pivot.
            cam.RotateAround(axis, -(angle * 2.0943951023931953) * dt, center);
        }
        // Reduced frame while the device moves.
        _renderFullDetail = false;
        UserMovedCamera = true;
        Invalidate();
    }

    /// <summary>
    /// Consumed by the next plain left click, which aligns the view to the surface there instead of
    /// raising Clicked.
    /// </summary>
    public bool AlignOnNextClick { get; set; }
    public Func<bool>? PickModeActive { get; set; }
    /// <summary>
    /// Crosshair cursor while an alignment or pick mode waits for a click.
    /// </summary>
    bool ShowsPickCursor => AlignOnNextClick || (PickModeActive?.Invoke() ?? false);
    internal Vec3d? PickAtCenterForTest() => PickAtForTest(_width / 2, _height / 2);
    internal Vec3d? PickAtForTest(int x, int y) => PickScene(x, y, searchRadius: 3);
    internal (SceneObject Object, int Part)? PartAtForTest(int x, int y) => PartAt(x, y);

    /// <summary>Ein Bildpunkt mit sichtbarem Objekt, sonst null – das Szenenbild ist
    /// modellabhängig, eine feste Stelle träfe die Ansicht nicht jedes Mal.</summary>
    internal (int X, int Y)? HitPixelForTest()
    {
        // Scans a 15×15 grid of sixteenths; the modulo starts at the middle (r = 7 gives 8/16) and
        // wraps to 1/16 after r = 14, so the centre is tried first and the first exact hit is
        // returned.
        for (int r = 7; r < 22; r++)
            for (int c = 7; c < 22; c++)
            {
                int x = _width * (c % 15 + 1) / 16, y = _height * (r % 15 + 1) / 16;
                if (PickScene(x, y, searchRadius: 0) is not null) return (x, y);
            }
        return null;
    }

    /// <summary>Der Cursor, den das Fenster über der Client-Fläche setzt.</summary>
    internal string CursorForTest()
    {
        // The low word 1 is the client-area hit code the window procedure checks; the cursor it
        // sets is then compared with the stock cursors and named.
        NativeMethods.SendMessage(_hwnd, 0x0020 /*WM_SETCURSOR*/, _hwnd, (nint)(1 | (0x0200 << 16)));
        var cur = NativeMethods.GetCursor();
        return cur == NativeMethods.LoadCursor(IntPtr.Zero, NativeMethods.IDC_CROSS) ? "Fadenkreuz" :
               cur == NativeMethods.LoadCursor(IntPtr.Zero, NativeMethods.IDC_HAND) ? "Hand" :
               cur == NativeMethods.LoadCursor(IntPtr.Zero, NativeMethods.IDC_ARROW) ? "Pfeil" : "anderer";
    }

    /// <summary>Sieht einmal dorthin, wo die Maus gerade steht.</summary>
    public bool LookAtSurfaceUnderCursor()
    {
        // Screen position to client pixels; outside the view nothing happens and false is
        // returned.
        if (!NativeMethods.GetCursorPos(out var p)) return false;
        NativeMethods.ScreenToClient(_hwnd, ref p);
        return p.X >= 0 && p.Y >= 0 && p.X < _width && p.Y < _height && LookAtSurface(p.X, p.Y);
    }

    /// <summary>Richtet die Kamera senkrecht auf die Oberfläche unter dem Bildpunkt aus.</summary>
    public bool LookAtSurface(int x, int y)
    {
        // Needs both a depth hit within 2 pixels and a measurable normal, else nothing moves.
        if (PickScene(x, y, 2) is not { } center || SurfaceNormal(x, y) is not { } pieceNormal)
            return false;
        // Die Normale zeigt zum Auge gekehrt, sonst dreht die Kamera sich halb um.
        var normal = Vec3d.Dot(pieceNormal, Camera.Forward) > 0 ? pieceNormal * -1 : pieceNormal;

        // The camera looks into the surface, against its eye-facing normal.
        var forward = normal * -1;
        // Up is world Z with its part along the view removed; for a horizontal surface, e.g.
        // forward (0, 0, −1), this is zero, so the camera's up and then its right are tried
        // instead.
        var up = Vec3d.UnitZ - forward * Vec3d.Dot(Vec3d.UnitZ, forward);
        if (up.Length < 0.05) up = Camera.Up - forward * Vec3d.Dot(Camera.Up, forward);
        if (up.Length < 1e-6) up = Camera.Right;
        up = up.Normalized();
        // The hit becomes pivot and fallback, so later orbits turn about it; the distance to it is
        // kept as the focus distance.
        _pivot = center;
        PivotFallback = center;
        Camera.FocusDistance = Math.Max(1e-6, (center - Camera.Eye).Length);
        UserMovedCamera = true;
        // Same eased 0.35 s animation as AnimateTo, but around the hit point and ending with the
        // exact basis and no refit; true is returned while the animation still runs.
        var (turnAxis, turnAngle) = Camera.RotationTo(forward, up);

        var swivel = Stopwatch.StartNew();
        double swung = 0;
        _viewAnimation?.Stop();
        _viewAnimation = new DispatcherTimer(
            TimeSpan.FromMilliseconds(15), DispatcherPriority.Render,
            (_, _) =>
            {
                double p = Math.Min(1, swivel.Elapsed.TotalSeconds / 0.35);
                double eyed = p * p * (3 - 2 * p);
                Camera.RotateAround(turnAxis, turnAngle * (eyed - swung), center);
                swung = eyed;
                if (p >= 1)
                {
                    _viewAnimation.Stop();
                    // Trigonometrie rundet – die Zielausrichtung wird exakt gesetzt.
                    Camera.SetBasis(forward, up);
                }
                _renderFullDetail = false;
                Invalidate();
            }, Dispatcher);
        _viewAnimation.Start();
        return true;
    }

    /// <summary>Die Normale der Oberfläche unter dem Zeiger, gemessen aus Treffern auf
    /// Ringen um den Bildpunkt; Ausreißer in der Tiefe werden vorher verworfen.</summary>
    public Vec3d? SurfaceNormal(int x, int y)
    {
        // Samples 16 points on rings of 12, 6 and then 3 pixels around the pointer; the first ring
        // with at least 6 hits that survives outlier removal gives the normal.
        if (PickScene(x, y, 2) is not { } center) return null;
        foreach (int ring in new[] { 12, 6, 3 })
        {
            var heard = new List<Vec3d>(16);
            for (int k = 0; k < 16; k++)
            {
                double angle = 2 * Math.PI * k / 16;
                var hit = PickScene(x + (int)Math.Round(ring * Math.Cos(angle)),
                                    y + (int)Math.Round(ring * Math.Sin(angle)), 0);
                if (hit is { } p) heard.Add(p);
            }
            // Too few samples on this ring hit geometry; a smaller ring is tried.
            if (heard.Count < 6) continue;

            // Misses are skipped, but the remaining hits stay in angular order, as Newell needs.
            var normal = Newell(heard, center);
            if (normal is null) continue;

            // Median des Abstands zur Ebene, dann nur die Punkte in seiner Nähe.
            var gauges = heard.Select(p => Math.Abs(Vec3d.Dot(p - center, normal.Value))).OrderBy(g => g).ToList();
            // Upper median for even counts (16 hits use index 8); with a median distance of 0.01
            // the limit is 0.03, and at least 1e-4.
            double limit = Math.Max(gauges[gauges.Count / 2] * 3, 1e-4);
            var coherent = heard.Where(p => Math.Abs(Vec3d.Dot(p - center, normal.Value)) <= limit).ToList();
            // The normal from the remaining points is recomputed; if too few remain, the next ring
            // is tried.
            if (coherent.Count < 6) continue;

            if (Newell(coherent, center) is { } refined)
                return refined;
        }
        return null;
    }

    /// <summary>Newell-Normale der Nachbarn in Umlaufreihenfolge um den Mittelpunkt.</summary>
    static Vec3d? Newell(List<Vec3d> ordered, Vec3d center)
    {
        // Sums cross products of consecutive spokes from the centre, closing the ring from the
        // last point back to the first; the sum's length is about twice the swept area.
        var accumulated = Vec3d.Zero;
        for (int i = 0; i < ordered.Count; i++)
            accumulated += Vec3d.Cross(ordered[i] - center, ordered[(i + 1) % ordered.Count] - center);
        // A vanishing sum, as with collinear points, gives null.
        return accumulated.Length > 1e-12 ? accumulated.Normalized() : null;
    }

    /// <summary>Fährt der Zeiger über den 3D-Bereich, bekommt er den Tastaturfokus.</summary>
    public bool FocusOnHover { get; set; }

    /// <summary>Der Zeiger ist in den 3D-Bereich gekommen.</summary>
    public event Action? PointerEntered;

    /// <summary>
    /// Plain move with no button flags, coordinates packed as in lParam.
    /// </summary>
    public void MouseMoveForTest(int x, int y) => NativeMethods.SendMessage(_hwnd, 0x0200, IntPtr.Zero, (y << 16) | (x & 0xFFFF));
    /// <summary>
    /// Routed to OnLeave by the window procedure.
    /// </summary>
    public void LeaveForTest() => NativeMethods.SendMessage(_hwnd, 0x02A3, IntPtr.Zero, IntPtr.Zero);
    /// <summary>
    /// Press and release at the same pixel with no modifiers, so the press stays a click candidate
    /// and OnLeftUp treats it as a click.
    /// </summary>
    public void ClickForTest(int x, int y)
    {
        var l = (IntPtr)((y << 16) | (x & 0xFFFF));
        NativeMethods.SendMessage(_hwnd, 0x0201, IntPtr.Zero, l);
        NativeMethods.SendMessage(_hwnd, 0x0202, IntPtr.Zero, l);
    }

    /// <summary>
    /// Right press, up to eight interpolated moves, release; without an offset no move is sent, the
    /// press stays a right-click candidate and the pivot menu opens if enabled, while more than 3
    /// pixels pans instead.
    /// </summary>
    public void RightClickForTest(int x, int y, int dx = 0, int dy = 0)
    {
        nint p(int px, int py) => (py << 16) | (px & 0xFFFF);
        NativeMethods.SendMessage(_hwnd, 0x0200, IntPtr.Zero, p(x, y));
        NativeMethods.SendMessage(_hwnd, 0x0204, (IntPtr)2, p(x, y));
        for (int i = 1; i <= 8 && (dx != 0 || dy != 0); i++)
            NativeMethods.SendMessage(_hwnd, 0x0200, (IntPtr)2, p(x + dx * i / 8, y + dy * i / 8));
        NativeMethods.SendMessage(_hwnd, 0x0205, IntPtr.Zero, p(x + dx, y + dy));
    }

    /// <summary>
    /// The menu opened last, for inspection.
    /// </summary>
    internal ContextMenu? LastContextMenu { get; private set; }

    /// <summary>
    /// Projects through the same gizmo view used for hit tests; null when the point does not
    /// project.
    /// </summary>
    public (double X, double Y)? ProjectForTest(Vec3d scenePoint) =>
        Camera.GizmoView(_width, _height).Project(scenePoint) is var (x, y) ? (x, y) : null;

    public (int Width, int Height) PixelSize => (_width, _height);

    public void SetPerspective(bool perspective)
    {
        Camera.SetPerspective(perspective);
        Invalidate();
    }

    /// <summary>
    /// Finds the depth at or near the pixel (within searchRadius) in the last frame and unprojects
    /// the pixel centre at that depth into scene space.
    /// </summary>
    public Vec3d? PickScene(int x, int y, int searchRadius = 6)
    {
        // No targets yet, or a failed device: nothing to read.
        if (_targets is null || RenderFailed) return null;
        if (_renderer.PickDepthNear(_targets, x, y, searchRadius) is not { } depth)
            return null;
        var (ndcX, ndcY) = Ndc(x, y);
        return Camera.PointAt(ndcX, ndcY, depth, Aspect);
    }

    public double? DepthAtForTest(int x, int y) =>
        _targets is not null ? _renderer.PickDepth(_targets, x, y) : null;

    /// <summary>
    /// Set only for clicks that reach the click path, not for view-cube clicks.
    /// </summary>
    public (int X, int Y) LastClickPixel { get; private set; }

    /// <summary>
    /// The renderer names the object and part under the pixel in its own pass; that result is then
    /// checked against the drawn depth so hidden parts are not reported.
    /// </summary>
    public (SceneObject Object, int Part)? PartAt(int x, int y)
    {
        if (_targets is null || RenderFailed) return null;
        if (_renderer.PickPart(_targets.Width, _targets.Height, Camera, _scene,
                _settings.ClipPlane, x, y, _settings.GlobalTransparency) is not var (object_, part, object_Depth))
            return null;
        // Transparent parts may lie in front of the stored depth and are accepted at or up to 0.2
        // % behind it, and also when no depth exists at the pixel.
        bool vesselShade = Renderer.TransparencyOf(object_, part, _settings.GlobalTransparency) > 0f;
        if (_renderer.PickDepth(_targets, x, y) is not { } depth)
            return vesselShade ? (object_, part) : null;
        if (vesselShade && object_Depth <= depth * 1.002)
            return (object_, part);
        // Opaque parts must match within 0.2 % (at least 1e-6): at depth 10 an object at 10.015
        // passes, one at 10.03 does not.
        return Math.Abs(depth - object_Depth) <= Math.Max(depth * 2e-3, 1e-6)
            ? (object_, part)
            : null;
    }

    /// <summary>
    /// Pixel centres to normalised coordinates with y pointing up: x = 0 on a 100-pixel width gives
    /// −0.99; Max(1) avoids dividing by zero before sizing.
    /// </summary>
    private (double X, double Y) Ndc(int x, int y) =>
        (2.0 * (x + 0.5) / Math.Max(1, _width) - 1.0,
         1.0 - 2.0 * (y + 0.5) / Math.Max(1, _height));

    /// <summary>
    /// Asks for full-detail frames every 60 ms and returns after three checks in a row with no
    /// object still streaming, so at least about 180 ms, or when the timeout runs out.
    /// </summary>
    public async Task WaitForFullDetailAsync(TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        int quiet = 0;
        while (clock.Elapsed < timeout && quiet < 3)
        {
            _renderFullDetail = true;
            Invalidate();
            await Task.Delay(60);
            quiet = _scene.Objects.Any(o => o.Stream is { IsLoading: true }) ? 0 : quiet + 1;
        }
    }

    /// <summary>
    /// Eight interpolated moves from start to end with the left button (1) and optional Ctrl (8);
    /// the release is sent without flags.
    /// </summary>
    public void DragForTest(double x0, double y0, double x1, double y1, bool control = false, bool release = true)
    {
        nint P(double x, double y) => ((int)Math.Round(y) << 16) | ((int)Math.Round(x) & 0xFFFF);
        nint mods = 1 /*MK_LBUTTON*/ | (control ? 8 : 0);
        NativeMethods.SendMessage(_hwnd, 0x0200, IntPtr.Zero, P(x0, y0));
        NativeMethods.SendMessage(_hwnd, 0x0201, mods, P(x0, y0));
        for (int i = 1; i <= 8; i++)
            NativeMethods.SendMessage(_hwnd, 0x0200, mods, P(x0 + (x1 - x0) * i / 8.0, y0 + (y1 - y0) * i / 8.0));
        if (release)
            NativeMethods.SendMessage(_hwnd, 0x0202, IntPtr.Zero, P(x1, y1));
    }

    /// <summary>
    /// A double click arrives as press, release, double-click message and release; the third is
    /// routed to OnLeftDown as a double click.
    /// </summary>
    public void DoubleClickForTest(int x, int y)
    {
        var l = (IntPtr)((y << 16) | (x & 0xFFFF));
        NativeMethods.SendMessage(_hwnd, 0x0201, IntPtr.Zero, l);
        NativeMethods.SendMessage(_hwnd, 0x0202, IntPtr.Zero, l);
        NativeMethods.SendMessage(_hwnd, 0x0203, IntPtr.Zero, l);
        NativeMethods.SendMessage(_hwnd, 0x0202, IntPtr.Zero, l);
    }

    /// <summary>
    /// Key-down message for OnKeyDown.
    /// </summary>
    public void KeyForTest(int virtualKey) =>
        NativeMethods.SendMessage(_hwnd, 0x0100, virtualKey, IntPtr.Zero);

    public GizmoPart GizmoPartAtForTest(int x, int y) => GizmoPartAt(x, y);

    /// <summary>
    /// Renders offscreen at a multiple of the view size, each side capped at 16384 pixels
    /// (1920×1080 at scale 2 gives 3840×2160), and writes a PNG.
    /// </summary>
    public void SaveScreenshot(string path, double scale = 2, bool withGizmo = false)
    {
        if (withGizmo) _renderer.Gizmo = GizmoNow();
        int width = (int)Math.Min(16384, Math.Max(1, _width) * scale);
        int height = (int)Math.Min(16384, Math.Max(1, _height) * scale);
        // Alle Größenangaben zusammen mit der Auflösung skalieren – der Einstellung
        // "Punktgröße" entspricht danach derselbe relative Anteil auf dem Bild wie im
        // Anzeigebereich.
        var settings = _settings with
        {
            PointSize = (float)(_settings.PointSize * scale),
            ArrowLength = (float)(_settings.ArrowLength * scale),
            EdgeWidth = (float)(_settings.EdgeWidth * scale),
            // Ein reduziertes Zwischenbild darf niemals das Ergebnis sein.
            FullDetail = true
        };
        // Overlay scale and gizmo are reset in finally, so a failed render leaves the live view
        // unchanged.
        _renderer.OverlayScale = (float)scale;
        byte[] pixels;
        try { pixels = _renderer.RenderOffscreen(width, height, Camera, _scene, settings); }
        finally { _renderer.OverlayScale = 1; _renderer.Gizmo = null; }
        // Four bytes per pixel in BGRA, so the stride is width × 4; the image is tagged with 96
        // DPI.
        var source = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        // File.Create replaces an existing file.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>Mittlere Zeit je Bild in Millisekunden, über <paramref name="frames"/> Bilder gemessen.</summary>
    public double MeasureFrameMsForTest(int frames)
    {
        // One warm-up render is left out of the timing; the others are timed together and
        // averaged.
        _renderer.RenderOffscreen(Math.Max(1, _width), Math.Max(1, _height), Camera, _scene, _settings);
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < frames; i++)
            _renderer.RenderOffscreen(Math.Max(1, _width), Math.Max(1, _height), Camera, _scene, _settings);
        return clock.Elapsed.TotalMilliseconds / frames;
    }

    // ---- Window messages: size, mouse, keyboard, dropped files ----------------

    private const int MkShift = 4, MkControl = 8;
    /// <summary>Orbit speed: 0.008 rad per pixel, so a 400-pixel drag turns about 183°.</summary>
    private const double OrbitPerPixel = 0.008;

    /// <summary>The flag label under a pixel, the last drawn (topmost) first.</summary>
    private FlagPlacement? FlagAt(int x, int y)
    {
        var placements = _renderer.FlagPlacements;
        // Walks backwards because later placements are drawn on top; the rectangles are half-open,
        // so the right and bottom edges belong to no label.
        for (int i = placements.Count - 1; i >= 0; i--)
        {
            var f = placements[i];
            if (x >= f.X && x < f.X + f.Width && y >= f.Y && y < f.Y + f.Height) return f;
        }
        return null;
    }

    /// <summary>The user moved the view: a reduced frame now, full detail once it rests.</summary>
    private void CameraMoved()
    {
        // Marks the targets unsettled and switches to reduced frames; the refine timer restores
        // full detail once the view rests.
        UserMovedCamera = true;
        _renderFullDetail = false;
        if (_targets is not null) _targets.Settled = false;
        Invalidate();
    }

    /// <summary>
    /// Messages handled here are marked handled and return 0; size, paint and unhandled messages
    /// also go to the base procedure.
    /// </summary>
    protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Client coordinates are signed 16-bit words: y in the high word, x in the low one.
        int x = (short)(lParam & 0xFFFF), y = (short)((lParam >> 16) & 0xFFFF);
        // Button and modifier flags in the low word of wParam; for the wheel the high word holds
        // the delta.
        int mods = (int)(wParam & 0xFFFF);
        switch (msg)
        {
            case 0x0005: // WM_SIZE: the swap chain follows the window
                // Size arrives as unsigned words, unlike the signed pointer coordinates.
                Resize((int)(lParam & 0xFFFF), (int)((lParam >> 16) & 0xFFFF));
                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            case 0x000F: // WM_PAINT: DefWindowProc validates; the picture comes from the swap chain
                Invalidate();
                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            case 0x0014: // WM_ERASEBKGND: nothing to erase under the swap chain
                handled = true;
                return 1;
            case 0x0020 when (lParam & 0xFFFF) == 1: // WM_SETCURSOR over the client area
                NativeMethods.SetCursor(NativeMethods.LoadCursor(IntPtr.Zero,
                    ShowsPickCursor ? NativeMethods.IDC_CROSS
                    : _flagHover || _flagDrag is not null || _gizmoHover != GizmoPart.None || _gizmoDrag is not null
                        ? NativeMethods.IDC_HAND
                        : NativeMethods.IDC_ARROW));
                handled = true;
                return 1;
            case 0x0200: OnMouseMove(x, y, mods); break;
            case 0x0201: OnLeftDown(x, y, mods, false); break;
            case 0x0203: OnLeftDown(x, y, mods, true); break;
            case 0x0202: OnLeftUp(x, y, mods); break;
            // While a stroke is held open, a right press finishes it instead of starting a pan.
            case 0x0204 when SelectionPending?.Invoke() ?? false:
                // A right click closes a freeform or brush stroke that was kept open, as releasing Ctrl does.
                SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Finish, x, y, false));
                break;
            case 0x0204: OnPanDown(x, y, true); break;
            case 0x0207: OnPanDown(x, y, false); break;
            case 0x0205: OnPanUp(x, y, true); break;
            case 0x0208: OnPanUp(x, y, false); break;
            // Wheel positions are screen coordinates; OnWheel converts them to client pixels.
            case 0x020A: OnWheel(x, y, (short)((wParam >> 16) & 0xFFFF)); break; // screen coordinates
            case 0x02A3: OnLeave(); break;
            // Capture went to another window, not to this one.
            case 0x0215 when lParam != _hwnd: OnCaptureLost(); break;
            case 0x0100: OnKeyDown((int)wParam); break;
            case 0x0101 when (int)wParam == 0x11 && (SelectionPending?.Invoke() ?? false):
                // Releasing Ctrl closes a selection stroke that was kept open.
                SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Finish, _last.X, _last.Y, false));
                break;
            case 0x0233: OnDropFiles(wParam); break;
            default:
                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }
        handled = true;
        return 0;
    }

    /// <summary>
    /// Mouse move: sets up leave tracking on entry, updates the click test, feeds the active drag,
    /// or else updates hover state.
    /// </summary>
    private void OnMouseMove(int x, int y, int mods)
    {
        if (!_tracking)
        {
            // The first move after entering asks for WM_MOUSELEAVE (TME_LEAVE).
            _tracking = true;
            var track = new NativeMethods.TRACKMOUSEEVENT
            {
                cbSize = Marshal.SizeOf<NativeMethods.TRACKMOUSEEVENT>(), dwFlags = 2, hwndTrack = _hwnd,
            };
            NativeMethods.TrackMouseEvent(ref track);
            if (FocusOnHover) TakeFocus();
            PointerEntered?.Invoke();
        }
        // Deltas are measured from the previous move, not from the press.
        int dx = x - _last.X, dy = y - _last.Y;
        _last = new NativeMethods.POINT { X = x, Y = y };
        // More than 3 pixels from the press makes a drag out of a click.
        if (Math.Abs(x - _down.X) + Math.Abs(y - _down.Y) > 3)
        {
            // Manhattan distance: from a press at (100, 100), a move to (101, 102) is still a
            // click and one to (102, 102) is a drag.
            _clickCandidate = false;
            _rightClickCandidate = false;
        }
        switch (_drag)
        {
            case DragMode.Orbit:
                // Motion inside the click zone does not turn the view.
                if (_clickCandidate || (dx == 0 && dy == 0)) return;
                Camera.Orbit(-dx * OrbitPerPixel, -dy * OrbitPerPixel, _pivot);
                CameraMoved();
                return;
            case DragMode.Pan:
                if (_rightClickCandidate || (dx == 0 && dy == 0)) return;
                Camera.Pan(dx, dy, _panDepth, Math.Max(1, _height));
                CameraMoved();
                return;
            // The gizmo value is measured in the current view; Shift rounds it through
            // TransformGizmo.Snap.
            case DragMode.Gizmo when _gizmoDrag is { } drag:
                // Shift snaps to whole metres and five degrees.
                double value = drag.Value(Camera.GizmoView(_width, _height), x, y);
                GizmoDragChanged?.Invoke(drag.Part, (mods & MkShift) != 0 ? TransformGizmo.Snap(drag.Part, value) : value);
                Invalidate();
                return;
            case DragMode.Flag when _flagDrag is { } flag:
                // New offset = offset at the press + pointer travel: offset (10, −20), press (200,
                // 150), pointer (230, 140) gives (40, −30).
                FlagDragChanged?.Invoke(flag.Object, new Vector2(flag.PrevX + x - flag.X, flag.PrevY + y - flag.Y));
                Invalidate();
                return;
            case DragMode.Select:
                SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Move, x, y, (mods & MkShift) != 0));
                return;
        }
        // Hover only when no drag runs; a redraw follows only when the gizmo part or cube region
        // changed.
        var gizmoHover = GizmoPartAt(x, y);
        int cube = CubeRegionAt(x, y);
        _flagHover = FlagAt(x, y) is not null;
        if (gizmoHover != _gizmoHover || cube != _renderer.ViewCubeHover)
        {
            _gizmoHover = gizmoHover;
            _renderer.ViewCubeHover = cube;
            Invalidate();
        }
        // The coordinate readout reads the depth back, so it follows the pointer every 40 ms at most.
        if (HoverChanged is not null && _hoverClock.ElapsedMilliseconds >= 40)
        {
            // The read point is converted to world coordinates, or null off the model.
            _hoverClock.Restart();
            HoverChanged(PickScene(x, y, 2) is { } p ? _scene.ToWorld(p) : null);
        }
    }

    /// <summary>
    /// Priority on a left press: flag double click, view cube, gizmo, flag drag, Ctrl selection,
    /// and otherwise an orbit.
    /// </summary>
    private void OnLeftDown(int x, int y, int mods, bool doubleClick)
    {
        TakeFocus();
        NativeMethods.SetCapture(_hwnd);
        _down = _last = new NativeMethods.POINT { X = x, Y = y };
        _clickCandidate = true;
        var flag = FlagAt(x, y);
        // A double click on a labelled flag is passed on and ends the press here.
        if (doubleClick && flag is { Tag: { } doubled })
        {
            _clickCandidate = false;
            FlagDoubleClicked?.Invoke(doubled);
            return;
        }
        // A press on the view cube becomes a view change on release.
        if (CubeRegionAt(x, y) != ViewCube.NoRegion) return;
        // A hit on the gizmo needs a centre as well; the drag records centre, view and press point
        // to measure values from.
        if (GizmoPartAt(x, y) is var part && part != GizmoPart.None && GizmoCenter?.Invoke() is { } center)
        {
            _clickCandidate = false;
            _gizmoDrag = new GizmoDrag(part, center, Camera.GizmoView(_width, _height), x, y, GizmoScale);
            _drag = DragMode.Gizmo;
            GizmoDragStarted?.Invoke(part, center);
            Invalidate();
            return;
        }
        if (flag is { Tag: { } tag } placed)
        {
            // The flag keeps its offset from the anchor; the drag adds the pointer's travel to it.
            _clickCandidate = false;
            var offset = new Vector2(placed.X - placed.AnchorX, placed.Y - placed.AnchorY);
            _flagDrag = (tag, x, y, offset.X, offset.Y);
            _drag = DragMode.Flag;
            FlagDragStarted?.Invoke(tag, offset);
            return;
        }
        // Without an open selection tool, Ctrl falls through to an orbit.
        if ((mods & MkControl) != 0 && (SelectionActive?.Invoke() ?? false))
        {
            // Ctrl with a selection tool open draws the selection; Shift takes away.
            _clickCandidate = false;
            _drag = DragMode.Select;
            SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Down, x, y, (mods & MkShift) != 0));
            return;
        }
        // The orbit turns about a pinned pivot, else the surface under the pointer, else the last
        // look-at point or the scene's centre.
        var bounds = _scene.Bounds(true);
        // When nothing is pinned, hit or remembered, a zero pivot is replaced by the scene centre;
        // any other old pivot is kept.
        _pivot = _pinnedPivot ?? PickScene(x, y) ?? PivotFallback
                 ?? (_pivot == default && !bounds.IsEmpty ? bounds.Center : _pivot);
        _drag = DragMode.Orbit;
    }

    private void OnLeftUp(int x, int y, int mods)
    {
        // Drag mode and capture are reset before any event, so handlers see the view idle.
        var drag = _drag;
        _drag = DragMode.None;
        NativeMethods.ReleaseCapture();
        switch (drag)
        {
            case DragMode.Gizmo: FinishGizmoDrag(true); return;
            case DragMode.Flag: FinishFlagDrag(true); return;
            case DragMode.Select:
                SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Up, x, y, (mods & MkShift) != 0));
                return;
        }
        // Drags and orbits clear the click flag, so only plain clicks go on.
        if (!_clickCandidate) return;
        _clickCandidate = false;
        int region = CubeRegionAt(x, y);
        if (region != ViewCube.NoRegion)
        {
            AnimateToRegion(region);
            return;
        }
        LastClickPixel = (x, y);
        if (AlignOnNextClick)
        {
            AlignOnNextClick = false;
            LookAtSurface(x, y);
            return;
        }
        // Reports the world point within 3 pixels, or null on empty space.
        Clicked?.Invoke(PickScene(x, y, 3) is { } hit ? _scene.ToWorld(hit) : null);
    }

    /// <summary>Right or middle button: pans at the depth of the surface under the pointer; a
    /// right click without moving opens the pivot menu.</summary>
    private void OnPanDown(int x, int y, bool right)
    {
        // Right or middle press always starts a pan; only the right button can turn into a
        // context-menu click.
        TakeFocus();
        NativeMethods.SetCapture(_hwnd);
        _down = _last = new NativeMethods.POINT { X = x, Y = y };
        _rightClickCandidate = right;
        // Pan depth is the hit's distance along the view axis, else the focus distance.
        _panDepth = PickScene(x, y) is { } hit
            ? Math.Max(1e-6, Vec3d.Dot(hit - Camera.Eye, Camera.Forward))
            : Camera.FocusDistance;
        _drag = DragMode.Pan;
    }

    private void OnPanUp(int x, int y, bool right)
    {
        if (_drag == DragMode.Pan) _drag = DragMode.None;
        NativeMethods.ReleaseCapture();
        // The menu opens only for an unmoved right click while ContextMenuEnabled.
        if (right && _rightClickCandidate && ContextMenuEnabled) ShowContextMenu(x, y);
        _rightClickCandidate = false;
    }

    private void ShowContextMenu(int x, int y)
    {
        // The point is picked when the menu opens, so choosing the item later pins that point and
        // not the pointer's new spot.
        var hit = PickScene(x, y, 3);
        var pin = new MenuItem { Header = L.T("Drehpunkt hier setzen"), IsEnabled = hit is not null };
        pin.Click += (_, _) => { if (hit is { } p) PinPivot(p); };
        var unpin = new MenuItem { Header = L.T("Drehpunkt lösen"), IsEnabled = _pinnedPivot is not null };
        unpin.Click += (_, _) => UnpinPivot();
        var menu = new ContextMenu
        {
            PlacementTarget = this,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        menu.Items.Add(pin);
        menu.Items.Add(unpin);
        // Kept for inspection before it is shown.
        LastContextMenu = menu;
        menu.IsOpen = true;
    }

    private void OnWheel(int screenX, int screenY, int delta)
    {
        var p = new NativeMethods.POINT { X = screenX, Y = screenY };
        NativeMethods.ScreenToClient(_hwnd, ref p);
        var (ndcX, ndcY) = Ndc(p.X, p.Y);
        // One notch (120) zooms 15 % towards the surface under the pointer, or towards the
        // pointer's ray at the focus distance when nothing is there.
        double factor = Math.Clamp(delta / 120.0 * 0.15, -0.6, 0.6);
        var target = PickScene(p.X, p.Y) ?? Camera.PointAt(ndcX, ndcY, Camera.FocusDistance, Aspect);
        Camera.ZoomTowards(target, ndcX, ndcY, factor, Aspect);
        CameraMoved();
    }

    private void OnLeave()
    {
        // The next move asks for leave tracking again; hover highlights are cleared and a null
        // readout is sent.
        _tracking = false;
        _flagHover = false;
        if (_gizmoHover != GizmoPart.None || _renderer.ViewCubeHover != ViewCube.NoRegion)
        {
            _gizmoHover = GizmoPart.None;
            _renderer.ViewCubeHover = ViewCube.NoRegion;
            Invalidate();
        }
        HoverChanged?.Invoke(null);
    }

    /// <summary>Another window took the mouse mid-drag: gizmo and flag drags are undone, a
    /// selection stroke ends where the pointer last was.</summary>
    private void OnCaptureLost()
    {
        // Orbit and pan simply stop; click candidates are dropped so no click fires later.
        var drag = _drag;
        _drag = DragMode.None;
        _clickCandidate = _rightClickCandidate = false;
        if (drag == DragMode.Gizmo) FinishGizmoDrag(false);
        else if (drag == DragMode.Flag) FinishFlagDrag(false);
        else if (drag == DragMode.Select)
            SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Up, _last.X, _last.Y, false));
    }

    private void OnKeyDown(int virtualKey)
    {
        var key = KeyInterop.KeyFromVirtualKey(virtualKey);
        if (key == Key.Escape)
        {
            // Escape drops whatever the mouse is doing before the view model sees the key.
            FinishGizmoDrag(false);
            FinishFlagDrag(false);
            // Cancels a stroke in progress or one held open, and releases the capture.
            if (_drag == DragMode.Select || (SelectionPending?.Invoke() ?? false))
            {
                _drag = DragMode.None;
                NativeMethods.ReleaseCapture();
                SelectionInput?.Invoke(new SelectionInput(SelectionInputKind.Cancel, _last.X, _last.Y, false));
            }
        }
        // Every key, Escape included, is passed on with the current modifiers.
        KeyPressed?.Invoke(key, Keyboard.Modifiers);
    }

    private void OnDropFiles(nint drop)
    {
        // Index 0xFFFFFFFF asks for the count; a null buffer for one name's length.
        uint count = NativeMethods.DragQueryFile(drop, 0xFFFFFFFF, null, 0);
        var files = new string[count];
        for (uint i = 0; i < count; i++)
        {
            // Length excludes the terminator, so one extra char is allocated.
            var buffer = new char[NativeMethods.DragQueryFile(drop, i, null, 0) + 1];
            uint length = NativeMethods.DragQueryFile(drop, i, buffer, (uint)buffer.Length);
            files[i] = new string(buffer, 0, (int)length);
        }
        // Frees the drop handle after all names are read.
        NativeMethods.DragFinish(drop);
        if (files.Length > 0) FilesDropped?.Invoke(files);
    }

    /// <summary>
    /// Releases the DXGI objects before the base class tears down the hosted window.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        ReleaseSwapChain();
        base.Dispose(disposing);
    }
}
