/*
 * Draws a 3D scene of meshes, CAD edges, point clouds and streamed octree clouds with Direct3D 11,
 * then draws screen overlays such as flags, measurements, a transform gizmo, an axis cross and a
 * view cube on top. The constructor creates the device (hardware, else WARP), picks a multisample
 * count, compiles every shader from one embedded HLSL source and builds fixed pipeline states.
 * CreateTargets builds the per-size render targets that Render, PickDepth and the read-back
 * methods work on. Render runs a fixed order of passes into a multisampled colour target and a
 * second two-float target, resolves the colour, and composites it into the caller's output and a
 * pick target. Two constant buffers are shared by all passes: frame constants written once per
 * Render or PickPart, and object constants rewritten by SetObject, which also reads the hidden
 * inputs _opacity and _oitDepthRef.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Streaming;

namespace ViewIt3D.App.Rendering;

public sealed class Renderer : IDisposable
{
    /// <summary>
    /// Side in pixels of the white square kept at the top-left of the flag atlas; labels are
    /// stacked below it starting at y = 8, and lines and dots sample its centre at 4 px.
    /// </summary>
    private const int WhiteBlock = 8;
    /// <summary>
    /// Multiplied with OverlayScale to give Dpi; at scale 1 the 14-unit flag font becomes 17.5
    /// pixels and the 14-unit label padding becomes 17.5 pixels.
    /// </summary>
    private const float BaseDpi = 1.25f;

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public string AdapterName { get; }
    /// <summary>
    /// Dedicated video memory of the adapter, read once in the constructor. PointBudget uses
    /// max(this, 1 GiB) / 2 / 20, clamped to 20 to 400 million: 8 GiB gives 214,748,364, any amount
    /// up to 1 GiB gives 26,843,545, and 16 GiB gives 429,496,729, which clamps to 400,000,000.
    /// </summary>
    public long VideoMemory { get; }

    /// <summary>Belegung des Grafikspeichers (DXGI); null, wenn der Treiber sie nicht meldet.</summary>
    public MemoryGauge? VideoMemoryGauge()
    {
        // After Dispose the device is released, so the gauge returns null before it touches
        // Device.
        if (_disposed)
        {
            return null;
        }

        try
        {
            using var dxgi = Device.QueryInterface<global::Vortice.DXGI.IDXGIDevice>();
            using var adapter = dxgi.GetAdapter();
            // Only IDXGIAdapter3 offers QueryVideoMemoryInfo; an adapter without it yields null
            // instead of an exception.
            using var info = adapter.QueryInterfaceOrNull<global::Vortice.DXGI.IDXGIAdapter3>();
            if (info is null)
            {
                return null;
            }

            // Node 0, local segment group: the memory attached to the adapter itself rather than
            // shared system memory.
            var video = info.QueryVideoMemoryInfo(0, global::Vortice.DXGI.MemorySegmentGroup.Local);
            // A zero budget is treated as "not reported"; both unsigned values are cast to long
            // for MemoryGauge.
            return video.Budget <= 0 ? null : new MemoryGauge((long)video.CurrentUsage, (long)video.Budget);
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            // Any driver call failure ends in null, so callers only have to handle the null case.
            return null;
        }
    }

    /// <summary>Hardware nicht verfügbar: der WARP-Softwarerenderer hat nur das Grundmodell.</summary>
    public bool IsSoftware { get; }
    /// <summary>
    /// One of 1, 2 or 4, chosen in the constructor; every multisampled target uses it and the
    /// shaders are compiled with it as the SAMPLES macro.
    /// </summary>
    public uint Samples { get; }
    /// <summary>Punktanzahl, die zugleich im Grafikspeicher und je Einzelbild bewegt werden kann.</summary>
    public long PointBudget =>
        Math.Clamp(Math.Max(VideoMemory, 1L << 30) / 2 / 20, 20_000_000L, 400_000_000L);

    /// <summary>
    /// BGRA with 8 bits per channel; device creation asks for BgraSupport, and the WPF atlases are
    /// rendered as Pbgra32 bytes and uploaded directly in this format.
    /// </summary>
    public const Format OutputFormat = Format.B8G8R8A8_UNorm;

    private readonly ID3D11VertexShader _fullscreenVs, _meshVs, _pointVs, _axisVs, _arrowVs, _edgeVs;
    private readonly ID3D11PixelShader _backgroundPs, _meshPs, _wirePs, _pointPs, _compositePs, _axisPs, _arrowPs;
    private readonly ID3D11PixelShader _edgePs, _hiddenEdgePs;
    private readonly ID3D11InputLayout _meshLayout, _edgeLayout;
    private readonly ID3D11Buffer _frameCb, _objectCb;
    private readonly ID3D11Buffer _dummyNormal, _dummyColor, _dummyDeviation, _dummyTexCoord;
    private readonly ID3D11SamplerState _textureSampler;
    /// <summary>
    /// _rsSolidPushed adds a negative depth bias; with reversed depth this moves faces slightly
    /// away from the camera so wire lines and edges lying on them pass the depth test. _rsPlain
    /// turns off depth clipping for full-screen passes.
    /// </summary>
    private readonly ID3D11RasterizerState _rsSolid, _rsSolidPushed, _rsWire, _rsPlain;
    private readonly ID3D11DepthStencilState _dsWrite, _dsReadOnly, _dsOff;
    /// <summary>
    /// Less passes only where a fragment lies behind what is already in the depth buffer, which is
    /// how the hidden-edge pass finds edges covered by faces.
    /// </summary>
    private readonly ID3D11DepthStencilState _dsBehind;
    private readonly ID3D11BlendState _blendGhost;
    private readonly ID3D11BlendState _blendArrows;
    private readonly ID3D11BlendState _blendDepthOnly;
    /// <summary>
    /// Copied from the CadEdges setting at the start of each Render; DrawGhosted and
    /// DrawSelectedOnTop read it to choose between the pushed and the plain solid rasterizer state.
    /// </summary>
    private bool _facesPushed;
    private const float GhostOpacity = 0.4f;
    /// <summary>
    /// Hidden input of SetObject: callers set it before SetObject and put it back to 1 afterwards,
    /// otherwise later objects would inherit the reduced opacity.
    /// </summary>
    private float _opacity = 1f;
    private bool _disposed;

    /// <summary>
    /// Frame counter for streamed clouds, incremented once per DrawPointsWithLod and passed to
    /// TryGet and Evict.
    /// </summary>
    private long _frame;
    /// <summary>
    /// Cleared at the start of every DrawPointsWithLod and kept between frames; it holds each
    /// visible point cell with its wanted point count and its index into the chunk's cell views.
    /// </summary>
    private readonly List<(SceneObject Obj, GpuPoints Chunk, PointCell Cell, double Points, int Index)> _visibleCells = new();
    /// <summary>
    /// _drawCoarse makes DrawMesh use coarse index buffers when settings ask for reduced detail;
    /// _coarseDrawn records that at least one coarse mesh was drawn, which later marks the frame as
    /// reduced.
    /// </summary>
    private bool _drawCoarse, _coarseDrawn;

    public float OverlayScale
    {
        get => _overlayScale;
        set
        {
            // Only a real change clears the atlas cache, so setting the same scale every frame
            // does not rebuild the label bitmap.
            if (_overlayScale != value)
            {
                _overlayScale = value;
                // An empty array cannot be reused by DrawFlags, because reuse needs a non-empty
                // cache whose texts match, so the next frame rebuilds the atlas at the new size.
                _atlasFor = Array.Empty<FlagLabel>();
            }
        }
    }

    /// <summary>
    /// Scales the flag font and padding in BuildFlagAtlas; overlay lines and quads use OverlayScale
    /// directly instead.
    /// </summary>
    private float Dpi => BaseDpi * _overlayScale;

    /// <summary>
    /// Overlay inputs set by callers between frames and read only during DrawFlags; an empty array
    /// means nothing of that kind is drawn.
    /// </summary>
    public IReadOnlyList<(Vector3 A, Vector3 B)> Segments { get; set; } = Array.Empty<(Vector3, Vector3)>();
    public IReadOnlyList<GeometryLine> GeometryLines { get; set; } = Array.Empty<GeometryLine>();
    public IReadOnlyList<GeometryDot> GeometryDots { get; set; } = Array.Empty<GeometryDot>();
    public IReadOnlyList<FlagLabel> Flags { get; set; } = Array.Empty<FlagLabel>();

    public SelectionOutline? SelectionOutline { get; set; }
    /// <summary>
    /// Rebuilt only in frames drawn while OverlayScale is exactly 1; at any other scale the list
    /// from the last such frame stays in place.
    /// </summary>
    public IReadOnlyList<FlagPlacement> FlagPlacements { get; private set; } = Array.Empty<FlagPlacement>();
    public IReadOnlyList<Vector3> Markers { get; set; } = Array.Empty<Vector3>();
    public GizmoOverlay? Gizmo { get; set; }
    /// <summary>
    /// Pixel height of the current atlas texture, used to turn label rows into v coordinates;
    /// BuildFlagAtlas and BuildWhiteAtlas set it.
    /// </summary>
    private int _atlasHeight = 1;
    /// <summary>
    /// The default plane (0, 0, 0, 1) gives a dot product of 1 for every point with w = 1, so no
    /// marker is clipped until Render stores the real clip plane.
    /// </summary>
    private Vector4 _clipPlane = new(0f, 0f, 0f, 1f);
    /// <summary>
    /// Reference distance for the transparency weights, set by DrawTransparent before its draws and
    /// passed to the shader through SetObject.
    /// </summary>
    private float _oitDepthRef = 1f;

    public int ViewCubeHover { get; set; } = 99;

    /// <summary>
    /// Point statistics of the last DrawPointsWithLod; LastFrameReduced is also set by Render when
    /// any coarse mesh was drawn.
    /// </summary>
    public long LastPointsDrawn { get; private set; }
    public long LastPointsTotal { get; private set; }
    public bool LastFrameReduced { get; private set; }

    /// <summary>
    /// Indexed by TransformGizmo.AxisIndex, so entry 0 colours X, 1 colours Y and 2 colours Z in
    /// the gizmo.
    /// </summary>
    private static readonly Vector4[] AxisColors =
    {
        new(0.93f, 0.33f, 0.30f, 1f), new(0.45f, 0.82f, 0.30f, 1f), new(0.30f, 0.60f, 0.98f, 1f),
    };

    private static readonly Vector4 GizmoHighlight = new(1.0f, 0.86f, 0.20f, 1f);

    private static readonly Vector4 GizmoOutline = new(0.02f, 0.03f, 0.05f, 1f);

    /// <summary>
    /// Order matters: device and context first, then the sample count, because the shaders are
    /// compiled with it as a macro, then shaders, then input layouts, which need the compiled
    /// vertex shader bytes, and finally fixed states.
    /// </summary>
    public Renderer()
    {
        FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        var creationFlags = DeviceCreationFlags.BgraSupport;
        // Feature level 11.1 is tried first, then 11.0, on the hardware driver.
        var result = D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, creationFlags, levels, out var device, out var context);
        if (result.Failure)
        {
            // If hardware creation fails the WARP software driver is tried; if that also fails
            // CheckError throws and no Renderer exists.
            result = D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Warp, creationFlags, levels, out device, out context);
            result.CheckError();
            IsSoftware = true;
        }

        Device = device!;
        Context = context!;
        // Adapter name and dedicated memory are read once; VideoMemoryGauge queries live usage
        // separately.
        using (var dxgi = Device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgi.GetAdapter())
        {
            var description = adapter.Description;
            AdapterName = description.Description;
            VideoMemory = (long)(ulong)description.DedicatedVideoMemory;
        }

        // The colour, two-float and depth formats must all support the same count, because they
        // are bound together as one multisampled set; 4 is preferred, then 2, else 1.
        Samples = 1;
        foreach (var count in new uint[] { 4, 2 })
        {
            if (Device.CheckMultisampleQualityLevels(OutputFormat, count) > 0
                && Device.CheckMultisampleQualityLevels(Format.R32G32_Float, count) > 0
                && Device.CheckMultisampleQualityLevels(Format.D32_Float, count) > 0)
            {
                Samples = count;
                break;
            }
        }

        string source;
        // The HLSL source is an embedded resource named Shaders.hlsl; a missing resource makes
        // GetManifestResourceStream return null and the constructor fails.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Shaders.hlsl")!)
        using (var reader = new StreamReader(stream))
        {
            source = reader.ReadToEnd();
        }

        // MSAA is 1 or 0 and SAMPLES is the count, formatted with the invariant culture so the
        // macro text never depends on the user's locale.
        var macros = new ShaderMacro[]
        {
            new("MSAA", Samples > 1 ? "1" : "0"),
            new("SAMPLES", Samples.ToString(CultureInfo.InvariantCulture)),
        };

        // Local helper shared with the Init methods: compiles one entry point with row-major
        // matrix packing, so System.Numerics matrices can be copied into constant buffers
        // unchanged.
        byte[] Compile(string entry, string profile)
        {
            var compiled = Compiler.Compile(source, macros, null, entry, "Shaders.hlsl", profile,
                ShaderFlags.PackMatrixRowMajor | ShaderFlags.OptimizationLevel3, out var code, out var errors);
            // On failure the compiler's error text, or the result code if there is none, goes into
            // the exception, so a broken shader stops construction with a readable message.
            if (compiled.Failure || code is null)
            {
                var message = errors?.AsString() ?? compiled.ToString();
                errors?.Dispose();
                throw new InvalidOperationException("Shader " + entry + " lässt sich nicht übersetzen:\n" + message);
            }

            // The byte array is copied out before the blobs are disposed.
            var bytes = code.AsBytes();
            code.Dispose();
            errors?.Dispose();
            return bytes;
        }

        _fullscreenVs = Device.CreateVertexShader(Compile("FullscreenVS", "vs_5_0"));
        // The mesh and edge vertex shader bytes are kept in locals because CreateInputLayout
        // checks the layout against that shader's input signature.
        var meshVs = Compile("MeshVS", "vs_5_0");
        _meshVs = Device.CreateVertexShader(meshVs);
        _pointVs = Device.CreateVertexShader(Compile("PointVS", "vs_5_0"));
        _axisVs = Device.CreateVertexShader(Compile("AxisVS", "vs_5_0"));
        _backgroundPs = Device.CreatePixelShader(Compile("BackgroundPS", "ps_5_0"));
        _meshPs = Device.CreatePixelShader(Compile("MeshPS", "ps_5_0"));
        _wirePs = Device.CreatePixelShader(Compile("WirePS", "ps_5_0"));
        _pointPs = Device.CreatePixelShader(Compile("PointPS", "ps_5_0"));
        _compositePs = Device.CreatePixelShader(Compile("CompositePS", "ps_5_0"));
        _axisPs = Device.CreatePixelShader(Compile("AxisPS", "ps_5_0"));
        _arrowVs = Device.CreateVertexShader(Compile("ArrowVS", "vs_5_0"));
        _arrowPs = Device.CreatePixelShader(Compile("ArrowPS", "ps_5_0"));
        var edgeVs = Compile("EdgeVS", "vs_5_0");
        _edgeVs = Device.CreateVertexShader(edgeVs);
        _edgePs = Device.CreatePixelShader(Compile("EdgePS", "ps_5_0"));
        _hiddenEdgePs = Device.CreatePixelShader(Compile("HiddenEdgePS", "ps_5_0"));
        // Edge vertices come from per-instance data: each instance holds two positions and a
        // packed colour, 12 + 12 + 4 = 28 bytes, the stride DrawObjectEdges binds, and each
        // instance is drawn as 6 vertices.
        _edgeLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerInstanceData, 1),
            new InputElementDescription("POSITION", 1, Format.R32G32B32_Float, 12, 0, InputClassification.PerInstanceData, 1),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 24, 0, InputClassification.PerInstanceData, 1),
        }, edgeVs);

        // These set up the view cube, flags, part picking and transparency resources; DrawFlags
        // later borrows the cube's _dsCube and _linearClamp, so InitViewCube has to run here.
        InitViewCube(Compile);
        InitFlags(Compile);
        InitPartPick(Compile);
        InitTransparency(Compile);

        // Five vertex streams in slots 0 to 4: position, normal, colour, deviation and texture
        // coordinate; BindMesh fills slots a mesh does not have with dummy buffers.
        _meshLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 0, 1),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 0, 2),
            new InputElementDescription("DEV", 0, Format.R32_Float, 0, 3),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 0, 4),
        }, meshVs);
        // Buffer sizes come from the marshalled struct sizes, so the C# constant structs and the
        // HLSL cbuffers must stay in the same layout.
        _frameCb = Device.CreateBuffer((uint)Marshal.SizeOf<FrameConstants>(), BindFlags.ConstantBuffer);
        _objectCb = Device.CreateBuffer((uint)Marshal.SizeOf<ObjectConstants>(), BindFlags.ConstantBuffer);

        // Ersatzpuffer für fehlende Vertex-Ströme (Stride 0).
        _dummyNormal = Device.CreateBuffer(new float[4], BindFlags.VertexBuffer);
        // Bound with stride 0, every vertex reads the first element: zero normal, zero colour and
        // zero texture coordinate.
        _dummyColor = Device.CreateBuffer(new uint[4], BindFlags.VertexBuffer);
        // A missing deviation stream reads 1e30 for every vertex.
        _dummyDeviation = Device.CreateBuffer(new[] { 1e30f, 1e30f, 1e30f, 1e30f }, BindFlags.VertexBuffer);
        _dummyTexCoord = Device.CreateBuffer(new float[4], BindFlags.VertexBuffer);
        // Anisotropic filtering with up to 8 samples and wrapping texture coordinates, bound to
        // sampler slot 1 for mesh textures.
        _textureSampler = Device.CreateSamplerState(new SamplerDescription(Filter.Anisotropic, TextureAddressMode.Wrap,
            TextureAddressMode.Wrap, TextureAddressMode.Wrap, 0f, 8, ComparisonFunction.Never, float.MinValue, float.MaxValue));

        // Culling is off for all mesh states, so both sides of a face are drawn.
        _rsSolid = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
            { MultisampleEnable = true, DepthClipEnable = true, FrontCounterClockwise = true });
        _rsSolidPushed = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
        {
            FrontCounterClockwise = true, MultisampleEnable = true, DepthClipEnable = true,
            DepthBias = -2, SlopeScaledDepthBias = -1.5f, DepthBiasClamp = 0f,
        });
        // Wireframe uses antialiased lines and does not take the depth bias of the pushed state.
        _rsWire = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Wireframe)
            { MultisampleEnable = true, AntialiasedLineEnable = true, DepthClipEnable = true });
        _rsPlain = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = false });

        // Umgekehrte Tiefe: 0 ist fern, größere Werte liegen näher.
        _dsWrite = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.All, ComparisonFunction.Greater));
        // GreaterEqual without writing lets a second pass over the same surface pass where its
        // depth equals the stored depth.
        _dsReadOnly = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.Zero, ComparisonFunction.GreaterEqual));
        _dsOff = Device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.Zero, ComparisonFunction.Always));
        _dsBehind = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.Zero, ComparisonFunction.Less));

        // Colour target 0 is alpha-blended while its alpha channel is kept (source alpha zero,
        // destination one); target 1 is written unblended.
        var ghost = new BlendDescription { IndependentBlendEnable = true };
        ghost.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        ghost.RenderTarget[1] = new RenderTargetBlendDescription { RenderTargetWriteMask = ColorWriteEnable.All };
        _blendGhost = Device.CreateBlendState(ghost);

        // Colour target 0 is written, while the second target keeps its contents.
        var arrows = new BlendDescription { IndependentBlendEnable = true };
        arrows.RenderTarget[0] = new RenderTargetBlendDescription { RenderTargetWriteMask = ColorWriteEnable.All };
        arrows.RenderTarget[1] = new RenderTargetBlendDescription { RenderTargetWriteMask = ColorWriteEnable.None };
        _blendArrows = Device.CreateBlendState(arrows);

        // The inverse of the arrow state: no colour, but the second target and the depth buffer
        // are still written.
        var depthOnly = new BlendDescription { IndependentBlendEnable = true };
        depthOnly.RenderTarget[0] = new RenderTargetBlendDescription { RenderTargetWriteMask = ColorWriteEnable.None };
        depthOnly.RenderTarget[1] = new RenderTargetBlendDescription { RenderTargetWriteMask = ColorWriteEnable.All };
        _blendDepthOnly = Device.CreateBlendState(depthOnly);
    }

    /// <summary>
    /// Width and height below 1 become 1, so a collapsed window still gets valid textures.
    /// </summary>
    public RenderTargets CreateTargets(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var targets = new RenderTargets { Width = width, Height = height };
        try
        {
            // If any creation fails, the textures made so far are released before the exception
            // goes on, so no partial target set leaks.
            FillTargets(targets, width, height);
        }
        catch
        {
            targets.Dispose();
            throw;
        }

        return targets;
    }

    /// <summary>
    /// Everything here depends only on size and sample count, so a resize needs a new set.
    /// </summary>
    private void FillTargets(RenderTargets t, int width, int height)
    {
        // Multisampled colour target that all scene passes draw into.
        t.ColorMs = Device.CreateTexture2D(new Texture2DDescription(OutputFormat, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, Samples, 0));
        t.ColorMsRtv = Device.CreateRenderTargetView(t.ColorMs);
        // Second multisampled target of two floats, written next to the colour and later read by
        // the composite shader.
        t.DepthKind = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_Float, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, Samples, 0));
        t.DepthKindRtv = Device.CreateRenderTargetView(t.DepthKind);
        t.DepthKindSrv = Device.CreateShaderResourceView(t.DepthKind);
        // Multisampled depth buffer, cleared to 0 because depth is reversed.
        t.DepthStencil = Device.CreateTexture2D(new Texture2DDescription(Format.D32_Float, (uint)width, (uint)height, 1, 1,
            BindFlags.DepthStencil, ResourceUsage.Default, CpuAccessFlags.None, Samples, 0));
        t.Dsv = Device.CreateDepthStencilView(t.DepthStencil);
        // Single-sample copy of the colour, made by resolve or copy, which the composite pass
        // reads.
        t.Resolved = Device.CreateTexture2D(new Texture2DDescription(OutputFormat, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0));
        t.ResolvedSrv = Device.CreateShaderResourceView(t.Resolved);
        // Single-sample two-float target written during the composite pass; PickDepth and
        // ReadDepthImage read its first channel.
        t.Pick = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_Float, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0));
        t.PickRtv = Device.CreateRenderTargetView(t.Pick);
        // One-pixel staging texture PickDepth copies into and maps to read a single depth value.
        t.PickStaging = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_Float, 1, 1, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0));
    }

    /// <summary>
    /// Pass order: background, opaque meshes, picked parts, mesh selections, points, point
    /// selections, arrows, transparent meshes, edges, highlighted parts on top, resolve, composite,
    /// axis cross, overlays and view cube; later passes depend on depth and states left by earlier
    /// ones.
    /// </summary>
    public void Render(RenderTargets t, ID3D11RenderTargetView output, Camera camera, Scene scene, ViewSettings settings)
    {
        var ctx = Context;
        // Scene bounds feed the projection, the depth colouring range and the height range in the
        // frame constants.
        var bounds = scene.Bounds(true);
        var aspect = (double)t.Width / t.Height;
        // Adjusts the camera before its view matrix is read, so every pass of this frame uses the
        // same camera.
        camera.KeepOrthoEyeClear(bounds);
        var view = camera.ViewMatrix;
        var upView = Vector3.TransformNormal(Vector3.UnitZ, view);
        _overlayCamera = camera;
        // Coarse meshes are allowed only without FullDetail; _coarseDrawn is reset here and set by
        // DrawMesh.
        _drawCoarse = !settings.FullDetail;
        _coarseDrawn = false;
        var dark = settings.DarkBackground;
        // Frame-constant values for colouring by distance, limited to the depth range around the
        // focus point; see DepthColorRange.
        var (depthNear, depthFar) = DepthColorRange(camera, bounds, view);
        // Wireframe is the drawing style: faces leave no colour, only their lines are drawn.
        var drawingStyle = settings.Shading == ShadingMode.Wireframe;
        // Flags packs four bits: 1 flat shading, 2 highlighted back faces, 4 orthographic camera,
        // 8 complementary back faces; flat shading with an orthographic camera gives 5.
        var frame = new FrameConstants
        {
            View = view,
            Proj = camera.ProjectionMatrix(aspect, bounds),
            Viewport = new Vector2(t.Width, t.Height),
            PointSize = settings.PointSize,
            EdlStrength = settings.EyeDomeLighting ? settings.EdlStrength : 0f,
            UpView = upView,
            Flags = (uint)((settings.FlatShading ? 1 : 0) | (settings.HighlightBackfaces ? 2 : 0)
                           | (camera.Perspective ? 0 : 4) | (settings.BackfaceComplementary ? 8 : 0)),
            DepthNear = depthNear,
            DepthFar = depthFar,
            DevBand = (uint)settings.ToleranceBand,
            DevSteps = (uint)Math.Max(0, settings.DeviationSteps),
            HeightMin = bounds.IsEmpty ? 0f : (float)bounds.Min.Z,
            HeightMax = bounds.IsEmpty ? 1f : (float)bounds.Max.Z,
            PointColorMode = (uint)settings.PointColors,
            ColorMap = (uint)settings.ColorScale,
            ArrowLength = settings.ArrowLength,
            EdgeWidth = settings.EdgeWidth,
            EdgeDash = settings.EdgeWidth * 3f,
            HiddenEdgeColor = drawingStyle ? (dark ? Rgb(0x6E8CA3) : Rgb(0x7F93A3)) : new Vector4(0.28f, 0.32f, 0.38f, 1f),
            ClipPlane = settings.ClipPlane,
            MeshEdlFactor = 0.25f,
            BgTop = dark ? Rgb(0x1E3A56) : Rgb(0xFBFCFD),
            BgBottom = dark ? Rgb(0x08131E) : Rgb(0xC5D1DC),
            WireColor = drawingStyle ? (dark ? Rgb(0x8EC5EA) : Rgb(0x0E5580)) : new Vector4(0.1f, 0.13f, 0.17f, 1f),
            OutlineColor = dark ? new Vector4(0.01f, 0.02f, 0.04f, 0.9f) : new Vector4(0.08f, 0.1f, 0.13f, 0.75f),
            DrawingColor = dark ? Rgb(0xE8EEF4) : Rgb(0x111820),
        };
        // Written once here; PickPart overwrites this buffer, which is why every Render rewrites
        // it.
        ctx.UpdateSubresource(in frame, _frameCb);

        // Both scene targets are bound together, so every mesh and point pass writes colour and
        // the second target at once.
        ctx.OMSetRenderTargets([t.ColorMsRtv, t.DepthKindRtv], t.Dsv);
        // Depth is cleared to 0, the far value under reversed depth, so the Greater tests of
        // _dsWrite let the first surface in.
        ctx.ClearDepthStencilView(t.Dsv, DepthStencilClearFlags.Depth, 0f, 0);
        ctx.RSSetViewport(new Viewport(t.Width, t.Height));
        ctx.VSSetConstantBuffer(0, _frameCb);
        ctx.PSSetConstantBuffer(0, _frameCb);
        ctx.VSSetConstantBuffer(1, _objectCb);
        ctx.PSSetConstantBuffer(1, _objectCb);

        // Hintergrundverlauf als Vollbild-Dreieck.
        ctx.OMSetDepthStencilState(_dsOff);
        // The full-screen triangle needs no vertex buffer, and depth is off so the gradient covers
        // every pixel without touching depth.
        ctx.RSSetState(_rsPlain);
        ctx.IASetInputLayout(null);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_fullscreenVs);
        ctx.PSSetShader(_backgroundPs);
        ctx.Draw(3, 0);

        // Hidden objects are included while a part is focused or hidden objects are shown; the
        // draw helpers then decide which meshes appear.
        var objects = scene.Objects.Where(o => o.Visible || scene.FocusPart.HasValue || scene.ShowHidden).ToList();
        ctx.OMSetDepthStencilState(_dsWrite);
        ctx.IASetInputLayout(_meshLayout);
        ctx.VSSetShader(_meshVs);
        // In the drawing style (Wireframe) faces add no colour; shaded is true for every other
        // shading mode.
        var shaded = !drawingStyle;
        // Ghosting applies only without a focused part and when some object has highlighted parts.
        var ghosting = scene.FocusPart is null && objects.Any(o => o.HighlightedParts.Count > 0);
        // _facesPushed is set here, before the loop reaches DrawGhosted.
        _facesPushed = settings.CadEdges;
        var transparent = new List<SceneObject>();

        // Objekte mit markierten Teilen zuletzt, damit ihre durchscheinende Hülle über dem Rest liegt.
        foreach (var obj in ghosting ? objects.OrderBy(o => o.HighlightedParts.Count > 0).ToList() : objects)
        {
            // The lock keeps the object's meshes and edge lists from changing while their buffers
            // are bound and drawn.
            lock (obj.Sync)
            {
                if (obj.Meshes.Count == 0)
                {
                    continue;
                }

                // An object counts as CAD when it has edge sets; edges are drawn when CadEdges is
                // on or one of its edge sets is a drawing set.
                var cad = obj.Edges.Count > 0;
                var edges = cad && (settings.CadEdges || obj.Edges.Exists(e => e.Drawing));
                var wire = DrawsWire(settings, cad, edges);
                // Object constants are set here with the current _opacity before any of the
                // branches below draw.
                SetObject(scene, obj);
                // Objects with highlighted parts are drawn see-through by DrawGhosted and skip the
                // normal passes; their highlighted parts come back later in DrawSelectedOnTop.
                if (ghosting && shaded && obj.HighlightedParts.Count > 0)
                {
                    DrawGhosted(scene, obj, t);
                    continue;
                }

                var filter = MeshFilter.All;
                // Transparent parts are only split out when shaded and nothing is focused; their
                // opaque meshes are drawn now and the object is queued for DrawTransparent.
                if (shaded && scene.FocusPart is null && HasTransparency(obj, settings))
                {
                    transparent.Add(obj);
                    filter = MeshFilter.Opaque;
                }

                if (shaded)
                {
                    // Faces are pushed back whenever wire lines or edges will lie on them.
                    ctx.RSSetState(wire || edges ? _rsSolidPushed : _rsSolid);
                    ctx.PSSetShader(_meshPs);
                    DrawObjectMeshes(scene, obj, false, filter, settings);
                }
                else if (edges)
                {
                    // In drawing style with edges, faces are drawn pushed with colour target 0
                    // masked: they leave no colour but fill depth and the second target, so edges
                    // behind them are hidden.
                    ctx.RSSetState(_rsSolidPushed);
                    ctx.PSSetShader(_wirePs);
                    ctx.OMSetBlendState(_blendDepthOnly);
                    // No filter here, so transparent parts also block edges in the drawing style.
                    DrawObjectMeshes(scene, obj);
                    ctx.OMSetBlendState(null);
                }

                if (wire)
                {
                    ctx.RSSetState(_rsWire);
                    // Shaded objects keep their face depth and the wire only tests against it; in
                    // drawing style with no edges the wire itself writes depth.
                    ctx.OMSetDepthStencilState(shaded ? _dsReadOnly : _dsWrite);
                    ctx.PSSetShader(_wirePs);
                    DrawObjectMeshes(scene, obj, false, filter, settings);
                    // The default depth state is restored for the next object.
                    ctx.OMSetDepthStencilState(_dsWrite);
                }
            }
        }

        if (shaded)
        {
            // Picked parts get a tinted overlay only when shaded.
            DrawPickedParts(scene, objects);
        }

        // Mesh selections are drawn before points, so point passes still test against the depth
        // the meshes wrote.
        DrawMeshSelections(scene, objects);

        // Points draw from shader resources without an input layout; DrawPointSelections keeps
        // these shaders from here.
        ctx.RSSetState(_rsSolid);
        ctx.IASetInputLayout(null);
        ctx.VSSetShader(_pointVs);
        ctx.PSSetShader(_pointPs);
        DrawPointsWithLod(scene, objects, camera, frame.View * frame.Proj, t, settings);
        DrawPointSelections(scene, objects);
        // The last point cell view is unbound from vertex shader slot 0.
        ctx.VSSetShaderResource(0, null);
        DrawArrows(scene, objects);

        // Checked once after all meshes, taking each object's lock while its edge list is read.
        var drawingEdges = objects.Exists(o =>
        {
            lock (o.Sync)
            {
                return o.Edges.Exists(e => e.Drawing);
            }
        });
        // Transparent meshes come after everything opaque, so they test against full opaque depth
        // without writing it.
        if (transparent.Count > 0)
        {
            DrawTransparent(scene, transparent, camera, bounds, settings, t);
        }

        // The hidden-edge pass runs only when both CadEdges and CadHiddenEdges are on.
        if (settings.CadEdges || drawingEdges)
        {
            DrawEdges(scene, objects, settings.CadEdges, settings.CadEdges && settings.CadHiddenEdges, false);
        }

        // Highlighted parts are drawn after a depth clear, so they show through everything; their
        // edges are drawn again in selected-only mode on the new depth.
        if (ghosting)
        {
            DrawSelectedOnTop(scene, objects, t);
            if (settings.CadEdges || drawingEdges)
            {
                DrawEdges(scene, objects, settings.CadEdges, false, true);
            }
        }

        // With multisampling the colour is resolved to one sample; otherwise both textures have
        // one sample and a plain copy is enough.
        if (Samples > 1)
        {
            ctx.ResolveSubresource(t.Resolved, 0, t.ColorMs, 0, OutputFormat);
        }
        else
        {
            ctx.CopyResource(t.Resolved, t.ColorMs);
        }

        // The composite writes the output and the pick target at once; no depth buffer is bound.
        ctx.OMSetRenderTargets([output, t.PickRtv], (ID3D11DepthStencilView?)null);
        // On the first frame for a target set, one pixel of the pick target is read once and the
        // result dropped.
        if (!t.Settled)
        {
            t.Settled = true;
            PickDepth(t, 0, 0);
        }

        ctx.OMSetDepthStencilState(_dsOff);
        ctx.RSSetState(_rsPlain);
        ctx.VSSetShader(_fullscreenVs);
        ctx.PSSetShader(_compositePs);
        // The composite reads the resolved colour and the second target.
        ctx.PSSetShaderResources(0, new[] { t.ResolvedSrv, t.DepthKindSrv });
        ctx.Draw(3, 0);
        // Both inputs are unbound so they are not still bound as shader inputs when the next frame
        // binds them as render targets.
        ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView[2]);

        // Achsenkreuz unten links.
        var axisSize = (int)Math.Clamp(Math.Min(t.Width, t.Height) * 0.12, 70d, 120d);
        // Sized to 12 % of the shorter side, clamped to 70 to 120 pixels: 1000 × 800 gives 96. The
        // viewport sits 8 pixels from the left and bottom edges, and the shaders produce 18
        // vertices from their ids.
        ctx.OMSetRenderTargets(output, (ID3D11DepthStencilView?)null);
        ctx.RSSetViewport(new Viewport(8, t.Height - axisSize - 8, axisSize, axisSize));
        ctx.VSSetShader(_axisVs);
        ctx.PSSetShader(_axisPs);
        ctx.Draw(18, 0);

        // DrawPointsWithLod has already set LastFrameReduced, so coarse meshes can only add to it
        // here.
        if (_coarseDrawn)
        {
            LastFrameReduced = true;
        }

        // Stored for DrawFlags, which clips markers against the plane and draws the pivot marker.
        _clipPlane = settings.ClipPlane;
        _pivotMarker = scene.PivotMarker;
        // With own labels, the caller's overlay lists are swapped out for the label list and empty
        // lists, the overlays are drawn, and the caller's lists are put back afterwards.
        if (scene.OwnLabels is { } own)
        {
            var (flags, segments, markers, lines, dots) = (Flags, Segments, Markers, GeometryLines, GeometryDots);
            (Flags, Segments, Markers, GeometryLines, GeometryDots) = (own, Array.Empty<(Vector3, Vector3)>(),
                Array.Empty<Vector3>(), Array.Empty<GeometryLine>(), Array.Empty<GeometryDot>());
            DrawFlagsGuarded(output, t, frame.View * frame.Proj, dark);
            (Flags, Segments, Markers, GeometryLines, GeometryDots) = (flags, segments, markers, lines, dots);
        }
        else if (scene.FocusPart is null)
        {
            // Without own labels, overlays are drawn only when no part is focused.
            DrawFlagsGuarded(output, t, frame.View * frame.Proj, dark);
        }

        // The view cube comes last so it lies above every overlay.
        DrawViewCube(output, t, settings.DarkBackground);
    }

    /// <summary>Tiefenbereich für die Einfärbung nach Entfernung, auf die Umgebung des Blickpunkts begrenzt.</summary>
    private static (float Near, float Far) DepthColorRange(Camera camera, Bounds3d bounds, Matrix4x4 view)
    {
        // An empty scene gets the range 0 to 1.
        if (bounds.IsEmpty)
        {
            return (0f, 1f);
        }

        // The view-space depth of each of the eight box corners gives the full depth range; bits
        // 1, 2 and 4 of the corner index pick min or max on X, Y and Z.
        var near = double.MaxValue;
        var far = double.MinValue;
        for (var corner = 0; corner < 8; corner++)
        {
            var p = new Vector3(
                (float)((corner & 1) == 0 ? bounds.Min.X : bounds.Max.X),
                (float)((corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y),
                (float)((corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z));
            // View space looks along negative Z, so depth is the negated Z.
            double depth = -Vector3.Transform(p, view).Z;
            near = Math.Min(near, depth);
            far = Math.Max(far, depth);
        }

        // Reach is 1.5 times the visible half height at the focus distance: half the frustum
        // height for perspective, OrthoHalfHeight for orthographic.
        var reach = (camera.Perspective ? camera.FocusDistance * Camera.TanHalfFov : camera.OrthoHalfHeight) * 1.5;
        var focus = camera.FocusDistance;
        // The range is narrowed only when the window around the focus overlaps it. With corner
        // depths 10 to 50, focus 20 and a half height of 10 (reach 15), the window 5 to 35 gives
        // 10 to 35.
        if (focus - reach < far && focus + reach > near)
        {
            near = Math.Max(near, focus - reach);
            far = Math.Min(far, focus + reach);
        }

        // Far is kept at least 1e-6 above near, so the shader never divides by a zero range.
        return ((float)near, (float)Math.Max(far, near + 1e-6));
    }

    /// <summary>
    /// Edge pass helper: the optional hidden pass draws only CAD edge sets behind faces; the
    /// visible pass draws CAD sets when cadEdges is on and drawing sets always, with read-only
    /// depth and colour target 0 only.
    /// </summary>
    private void DrawEdges(Scene scene, List<SceneObject> objects, bool cadEdges, bool hidden, bool selectedOnly)
    {
        var ctx = Context;
        ctx.RSSetState(_rsSolid);
        ctx.IASetInputLayout(_edgeLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_edgeVs);
        // The arrow blend state keeps the second target unchanged, so edges only add colour.
        ctx.OMSetBlendState(_blendArrows);
        if (hidden)
        {
            ctx.OMSetDepthStencilState(_dsBehind);
            ctx.PSSetShader(_hiddenEdgePs);
            foreach (var obj in objects)
            {
                DrawObjectEdges(scene, obj, selectedOnly, true, false);
            }
        }

        ctx.OMSetDepthStencilState(_dsReadOnly);
        ctx.PSSetShader(_edgePs);
        foreach (var obj in objects)
        {
            DrawObjectEdges(scene, obj, selectedOnly, cadEdges, true);
        }

        // Leaves the default blend, depth and layout for whatever runs next.
        ctx.OMSetBlendState(null);
        ctx.OMSetDepthStencilState(_dsWrite);
        ctx.IASetInputLayout(null);
    }

    /// <summary>
    /// Draws one object's edge sets as instanced quads, either all at once or only the part ranges
    /// that Wanted accepts.
    /// </summary>
    private void DrawObjectEdges(Scene scene, SceneObject obj, bool selectedOnly, bool cad, bool drawing)
    {
        // With a focused part only that part counts; otherwise hidden parts are skipped and, in
        // selected-only mode, only highlighted parts remain.
        bool Wanted(int part) => scene.FocusPart is { } focus
            ? part == focus
            : !obj.HiddenParts.Contains(part) && (!selectedOnly || obj.HighlightedParts.Contains(part));

        lock (obj.Sync)
        {
            // Selected-only mode skips objects without highlighted parts before any constants are
            // set.
            if (obj.Edges.Count == 0 || (selectedOnly && obj.HighlightedParts.Count == 0))
            {
                return;
            }

            SetObject(scene, obj);
            foreach (var edges in obj.Edges)
            {
                // Drawing sets follow the drawing flag and all other sets follow the cad flag.
                if (edges.Drawing ? !drawing : !cad)
                {
                    continue;
                }

                Context.IASetVertexBuffer(0, edges.Buffer, 28);
                // With nothing focused, hidden or limited to the selection, the whole set is one
                // draw.
                if (scene.FocusPart is null && !selectedOnly && obj.HiddenParts.Count == 0)
                {
                    Context.DrawInstanced(6, edges.Count, 0, 0);
                    continue;
                }

                // Aufeinanderfolgende gewünschte Bereiche in einem Aufruf zeichnen.
                var first = 0;
                var count = 0;
                // Consecutive wanted ranges merge into one draw: ranges (first 0, count 10), (10,
                // 5) and (20, 4) become 15 instances from 0, then 4 from 20. A skipped range
                // breaks contiguity automatically, since the next wanted range then starts later.
                foreach (var range in edges.Ranges)
                {
                    if (!Wanted(range.Part))
                    {
                        continue;
                    }

                    if (count > 0 && first + count == range.First)
                    {
                        count += range.Count;
                    }
                    else
                    {
                        if (count > 0)
                        {
                            Context.DrawInstanced(6, (uint)count, 0, (uint)first);
                        }

                        first = range.First;
                        count = range.Count;
                    }
                }

                // The last merged run is still open after the loop and is drawn here.
                if (count > 0)
                {
                    Context.DrawInstanced(6, (uint)count, 0, (uint)first);
                }
            }
        }
    }

    /// <summary>
    /// Arrows read their data from a shader resource in vertex shader slot 0 and use 9 vertices per
    /// arrow; states are set only once the first object with shown directions is found.
    /// </summary>
    private void DrawArrows(Scene scene, List<SceneObject> objects)
    {
        var ctx = Context;
        var set = false;
        foreach (var obj in objects)
        {
            lock (obj.Sync)
            {
                if (!obj.ShowDirections || obj.Arrows.Count == 0)
                {
                    continue;
                }

                if (!set)
                {
                    set = true;
                    ctx.RSSetState(_rsSolid);
                    ctx.IASetInputLayout(null);
                    ctx.VSSetShader(_arrowVs);
                    ctx.PSSetShader(_arrowPs);
                    ctx.OMSetBlendState(_blendArrows);
                }

                SetObject(scene, obj);
                foreach (var arrows in obj.Arrows)
                {
                    ctx.VSSetShaderResource(0, arrows.View);
                    ctx.Draw(arrows.Count * 9, 0);
                }
            }
        }

        // Nothing was bound, so nothing needs undoing.
        if (!set)
        {
            return;
        }

        ctx.VSSetShaderResource(0, null);
        ctx.OMSetBlendState(null);
    }

    /// <summary>
    /// Level of detail for loaded clouds: each frustum-visible cell gets a point count from its
    /// screen size, all counts are scaled down together to fit the budget, and the shortfall is
    /// offset by larger points; streamed clouds then draw with the remaining budget.
    /// </summary>
    private void DrawPointsWithLod(Scene scene, List<SceneObject> objects, Camera camera, Matrix4x4 viewProj, RenderTargets t, ViewSettings settings)
    {
        // Frustum planes in scene space, shared by the cell tests and the streamed traversal.
        var planes = FrustumPlanes(viewProj);
        var halfHeightPx = t.Height * 0.5;
        var tan = Camera.TanHalfFov;
        // Each point is taken to cover at least 1 square pixel, so point sizes below 1 do not
        // raise the counts.
        double pointArea = Math.Max(1f, settings.PointSize * settings.PointSize);
        // FullDetail fills cells four times as densely.
        var density = settings.FullDetail ? 14d : 3.5;
        var eye = camera.Eye;
        _visibleCells.Clear();
        long total = 0;
        double wanted = 0;
        foreach (var obj in objects)
        {
            lock (obj.Sync)
            {
                if (obj.PointChunks.Count == 0)
                {
                    continue;
                }

                foreach (var chunk in obj.PointChunks)
                {
                    if (obj.IsEmptyChunk(chunk))
                    {
                        continue;
                    }

                    // Total counts every point of non-empty chunks, visible or not.
                    total += chunk.Count;
                    for (var i = 0; i < chunk.Cells.Length; i++)
                    {
                        var cell = chunk.Cells[i];
                        // Cell bounds are stored in object coordinates and moved into scene space
                        // before the frustum test.
                        var box = scene.ToScene(obj, new Bounds3d
                        {
                            Min = new Vec3d(cell.MinX, cell.MinY, cell.MinZ),
                            Max = new Vec3d(cell.MaxX, cell.MaxY, cell.MaxZ),
                        });
                        if (!BoxVisible(planes, (float)box.Min.X, (float)box.Min.Y, (float)box.Min.Z, (float)box.Max.X, (float)box.Max.Y, (float)box.Max.Z))
                        {
                            continue;
                        }

                        // Bildgröße der Zelle in Pixeln bestimmt, wie viele ihrer Punkte sichtbar etwas beitragen.
                        var radius = Math.Max(cell.Radius, 1e-9);
                        double pixels;
                        // Cell radius projected to pixels; a camera inside the cell's radius
                        // counts as infinitely large.
                        if (camera.Perspective)
                        {
                            var distance = (box.Center - eye).Length;
                            pixels = distance <= radius ? double.MaxValue : radius / (distance * tan) * halfHeightPx;
                        }
                        else
                        {
                            pixels = radius / camera.OrthoHalfHeight * halfHeightPx;
                        }

                        // A cell of 100,000 pixels or more keeps all its points. Otherwise density
                        // × π × pixels² / point area, at least 16 and at most the cell's count: 20
                        // pixels at point size 2 with density 3.5 gives about 1,100 points.
                        double points = pixels >= 100000d
                            ? cell.Count
                            : Math.Min(cell.Count, Math.Max(16d, density * Math.PI * pixels * pixels / pointArea));
                        _visibleCells.Add((obj, chunk, cell, points, i));
                        wanted += points;
                    }
                }
            }
        }

        // FullDetail allows four times the budget from the settings.
        var budget = settings.FullDetail ? settings.PointBudget * 4L : settings.PointBudget;
        // With 30 million wanted and a 10 million budget, scale is 1/3 and every cell draws a
        // third of its points.
        var scale = wanted > budget && budget > 0 ? budget / wanted : 1d;
        // Points grow by the square root of the lost fraction to keep coverage, at most 2.5 times:
        // scale 0.25 gives size factor 2.
        var pointScale = (float)Math.Clamp(Math.Sqrt(1d / scale), 1d, 2.5);
        // The frame counts as reduced when the budget scaled anything down or any cell was already
        // cut by its screen size.
        LastFrameReduced = scale < 1d || _visibleCells.Any(c => c.Points < c.Cell.Count);
        LastPointsTotal = total;
        long drawn = 0;
        SceneObject? current = null;
        foreach (var (obj, chunk, cell, points, index) in _visibleCells)
        {
            // Object constants change only when the object changes; cells arrive grouped by object
            // because they were added object by object.
            if (!ReferenceEquals(obj, current))
            {
                SetObject(scene, obj, pointScale);
                current = obj;
            }

            Context.VSSetShaderResource(0, chunk.CellViews[index]);
            // Deviation values are bound per cell only when the object shows deviation and the
            // chunk has them.
            if (obj.ShowDeviation && chunk.DeviationViews is { } deviation)
            {
                Context.VSSetShaderResource(1, deviation[index]);
            }

            // Each cell draws at least 1 and at most its own count of points, 6 vertices per
            // point.
            var count = (uint)Math.Clamp(Math.Round(points * scale), 1d, cell.Count);
            Context.Draw(count * 6, 0);
            drawn += count;
        }

        _frame++;
        foreach (var obj in objects)
        {
            if (obj.Stream is not { } stream)
            {
                continue;
            }

            // Each streamed cloud gets what is left of the budget, but never less than a quarter
            // of it, so a full in-memory scene cannot starve streaming.
            var (streamed, reduced) = DrawStreamed(scene, obj, stream, camera, planes, t, settings, Math.Max(budget - drawn, budget / 4));
            drawn += streamed;
            // Streamed points add the cloud's full header count to the total, not only what is
            // resident.
            total += stream.Cache.Header.PointCount;
            LastFrameReduced |= reduced;
        }

        // Written again because streamed totals were added after the first assignment.
        LastPointsTotal = total;
        LastPointsDrawn = drawn;
    }

    /// <summary>Gestreamte Wolke: Knoten gröbster zuerst verfeinern, solange Kinder geladen sind und das Budget reicht;
    /// fehlende Knoten werden angefordert.</summary>
    private (long Drawn, bool Reduced) DrawStreamed(Scene scene, SceneObject obj, StreamedCloud stream, Camera camera,
        Vector4[] planes, RenderTargets t, ViewSettings settings, long budget)
    {
        // Traversal order: the queue returns the smallest priority first, the root goes in at
        // double.MinValue, and children go in with their negated pixel spacing, so the node with
        // the largest on-screen spacing is refined first.
        var nodes = stream.Cache.Nodes;
        var eye = camera.Eye;
        var halfHeightPx = t.Height * 0.5;
        var tan = Camera.TanHalfFov;
        // Refinement stops once a node's point spacing drops to 0.35 (FullDetail) or 0.7 point
        // sizes in pixels.
        var target = settings.PointSize * (settings.FullDetail ? 0.35 : 0.7);
        var frame = _frame;
        var queue = new PriorityQueue<int, double>();
        var requests = new List<(int, double)>();
        queue.Enqueue(stream.Cache.Header.Root, double.MinValue);
        long drawn = 0;
        var reduced = false;
        var lastScale = -1f;

        // Node bounds in object coordinates converted into scene space, as for loaded cells.
        Bounds3d SceneBox(in OctreeNode n) => scene.ToScene(obj, new Bounds3d
        {
            Min = new Vec3d(n.MinX, n.MinY, n.MinZ),
            Max = new Vec3d(n.MaxX, n.MaxY, n.MaxZ),
        });

        bool Visible(in OctreeNode n)
        {
            var box = SceneBox(in n);
            return BoxVisible(planes, (float)box.Min.X, (float)box.Min.Y, (float)box.Min.Z, (float)box.Max.X, (float)box.Max.Y, (float)box.Max.Z);
        }

        // Punktabstand des Knotens in Pixeln.
        double Spacing(in OctreeNode n)
        {
            // Average spacing is the cube edge divided by the square root of the point count: edge
            // 10 with 10,000 points gives 0.1. With an orthographic half height of 5 and a
            // half-height of 400 pixels that is 8 pixels.
            var spacing = n.CubeSize / Math.Sqrt(Math.Max(1, n.Count));
            if (!camera.Perspective)
            {
                return spacing / camera.OrthoHalfHeight * halfHeightPx;
            }

            // Perspective measures from the eye to the nearest side of the node's sphere, at least
            // 1e-6, so a camera inside a node gets a very large spacing.
            var distance = Math.Max((SceneBox(in n).Center - eye).Length - n.Radius, 1e-6);
            return spacing / (distance * tan) * halfHeightPx;
        }

        while (queue.TryDequeue(out var index, out _))
        {
            var node = nodes[index];
            // Nodes outside the frustum are dropped together with their whole subtree.
            if (!Visible(in node))
            {
                continue;
            }

            var spacing = Spacing(in node);
            // A node is refined only while it is coarser than the target and the budget is not
            // used up; a leaf, a fine enough node or a full budget draws the node itself.
            if (!node.IsLeaf && spacing > target && drawn < budget)
            {
                var ready = true;
                var children = 0;
                for (var i = 0; i < 8; i++)
                {
                    var child = node.Child(i);
                    // Only children that exist and are visible count and must be resident.
                    if (child < 0 || !Visible(in nodes[child]))
                    {
                        continue;
                    }

                    children++;
                    // A missing visible child blocks refinement and is requested with its spacing
                    // plus radius as priority.
                    if (!stream.IsResident(child))
                    {
                        ready = false;
                        requests.Add((child, Spacing(in nodes[child]) + nodes[child].Radius));
                    }
                }

                // All visible children are resident: every existing child is queued instead of
                // drawing this node, and invisible ones are dropped when dequeued.
                if (ready && children > 0)
                {
                    for (var i = 0; i < 8; i++)
                    {
                        var child = node.Child(i);
                        if (child >= 0)
                        {
                            queue.Enqueue(child, -Spacing(in nodes[child]));
                        }
                    }

                    continue;
                }

                // Refinement was wanted but not possible, so the parent is drawn in place of its
                // children and the frame counts as reduced.
                reduced = true;
            }

            // A node that is not resident itself cannot be drawn; it is requested with priority
            // double.MaxValue / 2 and its area stays empty this frame.
            if (!stream.TryGet(index, frame, out var resident))
            {
                requests.Add((index, double.MaxValue / 2));
                reduced = true;
                continue;
            }

            // Point size follows the node's spacing relative to the set point size, between 1 and
            // 3 times.
            var scale = (float)Math.Clamp(spacing / Math.Max(0.5, settings.PointSize * 0.9), 1d, 3d);
            // Object constants are rewritten only when the scale moves by more than 0.1, which
            // saves most updates between nodes of similar spacing.
            if (Math.Abs(scale - lastScale) > 0.1f)
            {
                SetObject(scene, obj, scale);
                lastScale = scale;
            }

            Context.VSSetShaderResource(0, resident.View);
            Context.Draw(resident.Count * 6, 0);
            drawn += resident.Count;
        }

        // Requests are handed to the cloud after the traversal; Evict receives the same frame
        // number used by TryGet.
        stream.Request(requests);
        stream.Evict(frame);
        return (drawn, reduced || stream.IsLoading);
    }

    /// <summary>
    /// Derives clip planes from the columns of the row-vector view-projection: x and y within ±w, z
    /// ≤ w and z ≥ 0. The planes are not normalised, which is enough for the sign test in
    /// BoxVisible.
    /// </summary>
    private static Vector4[] FrustumPlanes(Matrix4x4 m)
    {
        var c1 = new Vector4(m.M11, m.M21, m.M31, m.M41);
        var c2 = new Vector4(m.M12, m.M22, m.M32, m.M42);
        var c3 = new Vector4(m.M13, m.M23, m.M33, m.M43);
        var c4 = new Vector4(m.M14, m.M24, m.M34, m.M44);
        return new[] { c4 + c1, c4 - c1, c4 + c2, c4 - c2, c4 - c3, c3 };
    }

    /// <summary>
    /// For each plane it tests the box corner lying farthest along the plane normal; if even that
    /// corner is behind the plane the box is outside. Boxes near frustum corners may pass although
    /// outside.
    /// </summary>
    private static bool BoxVisible(Vector4[] planes, float x0, float y0, float z0, float x1, float y1, float z1)
    {
        foreach (var plane in planes)
        {
            var x = plane.X >= 0f ? x1 : x0;
            var y = plane.Y >= 0f ? y1 : y0;
            var z = plane.Z >= 0f ? z1 : z0;
            if (plane.X * x + plane.Y * y + plane.Z * z + plane.W < 0f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Normal matrix: inverse transpose of the world matrix without translation, divided by the
    /// cube root of its 3×3 determinant so uniform scale cancels. World scale 2 gives diagonal 0.5,
    /// determinant 0.125 and cube root 0.5, so the result is the identity.
    /// </summary>
    private static System.Numerics.Matrix4x4 NormalMatrix(System.Numerics.Matrix4x4 world)
    {
        // A singular world matrix has no inverse; normals then pass through unchanged.
        if (!System.Numerics.Matrix4x4.Invert(world, out var inverse))
        {
            return System.Numerics.Matrix4x4.Identity;
        }

        var transposed = System.Numerics.Matrix4x4.Transpose(inverse);
        // Translation and projection terms are cleared, since normals are directions.
        transposed.M14 = transposed.M24 = transposed.M34 = transposed.M41 = transposed.M42 = transposed.M43 = 0;
        transposed.M44 = 1;
        var det = transposed.M11 * (transposed.M22 * transposed.M33 - transposed.M23 * transposed.M32)
                - transposed.M12 * (transposed.M21 * transposed.M33 - transposed.M23 * transposed.M31)
                + transposed.M13 * (transposed.M21 * transposed.M32 - transposed.M22 * transposed.M31);
        // A determinant near zero would blow up the division, so the identity is used below 1e-12.
        var sf = (float)Math.Cbrt(Math.Abs(det));
        return sf < 1e-12f ? System.Numerics.Matrix4x4.Identity : transposed with
        {
            M11 = transposed.M11 / sf, M12 = transposed.M12 / sf, M13 = transposed.M13 / sf,
            M21 = transposed.M21 / sf, M22 = transposed.M22 / sf, M23 = transposed.M23 / sf,
            M31 = transposed.M31 / sf, M32 = transposed.M32 / sf, M33 = transposed.M33 / sf,
        };
    }

    /// <summary>
    /// Writes the object constant buffer for the next draws: world and normal matrices, colour,
    /// intensity, class, deviation and texture switches, plus the current _opacity and
    /// _oitDepthRef.
    /// </summary>
    private void SetObject(Scene scene, SceneObject obj, float pointScale = 1f,
                           Vector4? colorOverride = null, bool plain = false)
    {
        var world = scene.WorldMatrix(obj);
        // An override colour forces uniform colour and turns the texture off; plain turns
        // deviation colouring off; NaN lower tolerances and ranges fall back to the upper ones;
        // the per-object point-colour mode and colour scale are sent as enum value plus one, with
        // 0 meaning "use the frame setting".
        var constants = new ObjectConstants
        {
            World = world,

            // Normals must follow the inverse transpose of the world matrix.
            NormalWorld = NormalMatrix(world),
            HasColor = obj.HasColor || obj.MapVisible ? 1u : 0u,
            BaseColor = colorOverride ?? obj.BaseColor,
            IntensityMin = obj.IntensityMin,
            IntensityMax = obj.IntensityMax,
            HasIntensity = obj.HasIntensity ? 1u : 0u,
            HasClass = obj.HasClassification ? 1u : 0u,
            ForceUniform = obj.UseOwnColor && !obj.MapVisible || colorOverride is not null ? 1u : 0u,
            PointScale = pointScale,
            DevMode = obj.ShowDeviation && !plain ? 1u : 0u,
            DevTolerance = obj.DeviationTolerance,
            DevToleranceBelow = float.IsNaN(obj.DeviationToleranceBelow) ? obj.DeviationTolerance : obj.DeviationToleranceBelow,
            DevRange = obj.DeviationRange,
            DevRangeBelow = float.IsNaN(obj.DeviationRangeBelow) ? obj.DeviationRange : obj.DeviationRangeBelow,
            ObjPointColorMode = obj.PointColors is { } pc ? (uint)pc + 1 : 0,
            ObjColorMap = obj.ColorScale is { } cs ? (uint)cs + 1 : 0,
            ColorByHeight = (uint)(obj.ColorByHeight ? 1 : 0),
            Opacity = _opacity,
            OitDepthRef = _oitDepthRef,
            HasTexture = obj.HasTexture && !obj.MapVisible && !obj.ShowDeviation && !obj.UseOwnColor && !obj.ColorByHeight && colorOverride is null ? 1u : 0u,
        };
        // The constant buffer is replaced whole, so each draw uses the values of the latest
        // SetObject.
        Context.UpdateSubresource(in constants, _objectCb);
    }

    /// <summary>
    /// Draws one object's meshes, skipping hidden parts and, if asked, highlighted parts; with a
    /// filter, only opaque or only transparent parts are drawn, each with its own opacity and part
    /// colour.
    /// </summary>
    private void DrawObjectMeshes(Scene scene, SceneObject obj, bool exceptSelected = false, MeshFilter only = MeshFilter.All, ViewSettings? settings = null)
    {
        // A focused part draws only its meshes, with no filters, part colours or hiding.
        if (scene.FocusPart is { } focus)
        {
            foreach (var mesh in obj.Meshes)
            {
                if (mesh.Part == focus)
                {
                    DrawMesh(mesh);
                }
            }

            return;
        }

        // The common case draws everything with the constants already set by the caller.
        if (obj.HiddenParts.Count == 0 && obj.PartColors.Count == 0 && !exceptSelected && only == MeshFilter.All)
        {
            foreach (var mesh in obj.Meshes)
            {
                DrawMesh(mesh);
            }

            return;
        }

        // set and setTo remember what the constants currently hold, so SetObject runs only when
        // tint or opacity changes between meshes.
        var global = settings?.GlobalTransparency ?? 0f;
        var basic = _opacity;
        Vector4? set = null;
        var setTo = basic;
        var touched = false;
        foreach (var mesh in obj.Meshes)
        {
            // Meshes with a negative part number belong to no part and can never be hidden or
            // highlighted.
            if (mesh.Part >= 0 && obj.HiddenParts.Contains(mesh.Part))
            {
                continue;
            }

            if (exceptSelected && mesh.Part >= 0 && obj.HighlightedParts.Contains(mesh.Part))
            {
                continue;
            }

            var opacity = basic;
            if (only != MeshFilter.All)
            {
                var transparency = TransparencyOf(obj, mesh.Part, global);
                // A part is drawn only when its transparency matches the filter: more than 0 for
                // Transparent, exactly 0 for Opaque.
                if (transparency > 0 != (only == MeshFilter.Transparent))
                {
                    continue;
                }

                opacity = 1f - transparency;
            }

            // Deviation mode shows its own colours, so part colours do not apply there.
            Vector4? tint = obj.ShowDeviation || mesh.Part < 0 || !obj.PartColors.TryGetValue(mesh.Part, out var partColor)
                ? null : partColor;
            // Only the first mesh and changes in tint or opacity cost a buffer update.
            if (tint != set || opacity != setTo)
            {
                set = tint;
                setTo = opacity;
                _opacity = opacity;
                SetObject(scene, obj, colorOverride: tint);
                touched = true;
            }

            DrawMesh(mesh);
        }

        // _opacity is restored, and if the constants were changed the object's plain constants are
        // written back for the caller's following draws.
        _opacity = basic;
        if (touched)
        {
            SetObject(scene, obj);
        }
    }

    /// <summary>
    /// See-through drawing of an object with highlighted parts, leaving those parts out; the depth
    /// pass first ensures only the nearest face of each pixel is blended, instead of every layer.
    /// </summary>
    private void DrawGhosted(Scene scene, SceneObject obj, RenderTargets t)
    {
        var ctx = Context;

        // 1. Depth only, without colour.
        ctx.RSSetState(_facesPushed ? _rsSolidPushed : _rsSolid);
        // No render target and no pixel shader: this pass writes depth only.
        ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, t.Dsv);
        ctx.PSSetShader(null);
        DrawObjectMeshes(scene, obj, true);

        // 2. Colour on top of it, see-through.
        _opacity = GhostOpacity;
        // The ghost opacity takes effect through SetObject.
        SetObject(scene, obj);
        ctx.OMSetRenderTargets([t.ColorMsRtv, t.DepthKindRtv], t.Dsv);
        ctx.PSSetShader(_meshPs);
        ctx.OMSetBlendState(_blendGhost);
        // GreaterEqual with no write passes exactly the faces that won the depth pass, since they
        // have equal depth.
        ctx.OMSetDepthStencilState(_dsReadOnly);
        DrawObjectMeshes(scene, obj, true);

        // Opacity, constants, blend and depth state are put back for the next object.
        _opacity = 1f;
        SetObject(scene, obj);
        ctx.OMSetBlendState(null);
        ctx.OMSetDepthStencilState(_dsWrite);
    }

    /// <summary>
    /// Decides whether the triangle wireframe is drawn: always with ShadedEdges, in Wireframe only
    /// without CAD edges, and otherwise from CadTriangles for CAD objects or MeshLines for plain
    /// meshes.
    /// </summary>
    private static bool DrawsWire(ViewSettings settings, bool cad, bool edges) => settings.Shading switch
    {
        // Shaded with edges lays every triangle wire over the faces; Wireframe draws the wires
        // where the object has no CAD edges to draw instead.
        ShadingMode.ShadedEdges => true,
        ShadingMode.Wireframe => !edges,
        _ => cad ? settings.CadTriangles : settings.MeshLines,
    };

    /// <summary>Draws the highlighted parts in a signal colour over everything drawn so far.</summary>
    private void DrawSelectedOnTop(Scene scene, List<SceneObject> objects, RenderTargets t)
    {
        var ctx = Context;
        // A magenta signal colour overrides every highlighted part.
        var highlight = new Vector4(1.0f, 0.15f, 0.75f, 1f);
        // Clearing depth to the far value lets the highlighted parts win against everything drawn
        // before.
        ctx.ClearDepthStencilView(t.Dsv, DepthStencilClearFlags.Depth, 0f, 0);
        ctx.OMSetDepthStencilState(_dsWrite);
        ctx.RSSetState(_facesPushed ? _rsSolidPushed : _rsSolid);
        ctx.IASetInputLayout(_meshLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_meshVs);
        ctx.PSSetShader(_meshPs);
        foreach (var obj in objects)
        {
            // Objects without highlighted parts are skipped before taking their lock.
            if (obj.HighlightedParts.Count == 0)
            {
                continue;
            }

            lock (obj.Sync)
            {
                SetObject(scene, obj, colorOverride: highlight);
                foreach (var mesh in obj.Meshes)
                {
                    if (mesh.Part >= 0 && obj.HighlightedParts.Contains(mesh.Part) && !obj.HiddenParts.Contains(mesh.Part))
                    {
                        DrawMesh(mesh);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Binds the mesh and picks one of three draws: coarse indices when allowed and available, full
    /// indices, or plain vertices.
    /// </summary>
    private void DrawMesh(GpuMesh m)
    {
        var ctx = Context;
        BindMesh(m);
        // Meshes without coarse indices or with coarse drawing disabled always draw at full
        // detail.
        if (_drawCoarse && m.CoarseIndices is not null && !m.CoarseDisabled)
        {
            ctx.IASetIndexBuffer(m.CoarseIndices, Format.R32_UInt, 0);
            _coarseDrawn = true;
            ctx.DrawIndexed(m.CoarseCount, 0, 0);
        }
        else if (m.Indices is not null)
        {
            ctx.IASetIndexBuffer(m.Indices, Format.R32_UInt, 0);
            ctx.DrawIndexed(m.Count, 0, 0);
        }
        else
        {
            ctx.Draw(m.Count, 0);
        }
    }

    /// <summary>
    /// Slot 0 always holds positions; every other slot falls back to its dummy buffer with stride
    /// 0, so the shared mesh layout fits every mesh.
    /// </summary>
    private void BindMesh(GpuMesh m)
    {
        var ctx = Context;
        ctx.IASetVertexBuffer(0, m.Positions, 12);
        ctx.IASetVertexBuffer(1, m.Normals ?? _dummyNormal, (uint)(m.Normals is null ? 0 : 12));
        // Map colours take precedence over the mesh's own colours.
        var color = m.MapColors ?? m.Colors;
        ctx.IASetVertexBuffer(2, color ?? _dummyColor, (uint)(color is null ? 0 : 4));
        ctx.IASetVertexBuffer(3, m.Deviation ?? _dummyDeviation, (uint)(m.Deviation is null ? 0 : 4));
        ctx.IASetVertexBuffer(4, m.TexCoords ?? _dummyTexCoord, (uint)(m.TexCoords is null ? 0 : 8));
        // Texture slot 5 and sampler 1 are set only for textured meshes; an untextured mesh leaves
        // the previous texture bound, and SetObject's HasTexture flag governs whether it is used.
        if (m.Texture is not null)
        {
            ctx.PSSetShaderResource(5, m.Texture);
            ctx.PSSetSampler(1, _textureSampler);
        }
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour with channels 0 to 1: 0xFF8000 gives (1, 0.502, 0,
    /// 1).
    /// </summary>
    private static Vector4 Rgb(uint rgb) =>
        new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    /// <summary>Szenentiefe unter einem Pixel aus dem Auswahlziel; null, wo nichts gezeichnet wurde.</summary>
    public unsafe double? PickDepth(RenderTargets t, int x, int y)
    {
        // Pixels outside the target give null without touching the GPU.
        if (x < 0 || y < 0 || x >= t.Width || y >= t.Height)
        {
            return null;
        }

        // Copies only the one pixel into the 1×1 staging texture.
        Context.CopySubresourceRegion(t.PickStaging, 0, 0, 0, 0, t.Pick, 0, new Box(x, y, 0, x + 1, y + 1, 1));
        // Mapping for read waits for the GPU to finish the copy; only the first float of the
        // texel, the depth channel, is used.
        var depth = *(float*)Context.Map(t.PickStaging, 0, MapMode.Read, MapFlags.None).DataPointer;
        Context.Unmap(t.PickStaging, 0);
        // Zero, negative, infinite or NaN depth means nothing was drawn there.
        return depth > 0 && float.IsFinite(depth) ? depth : null;
    }

    /// <summary>Wie <see cref="PickDepth"/>, sucht aber in der Umgebung, wenn der Punkt selbst nichts trifft.</summary>
    public double? PickDepthNear(RenderTargets t, int x, int y, int radius = 6)
    {
        // The exact pixel is tried first.
        if (PickDepth(t, x, y) is { } direct)
        {
            return direct;
        }

        // Then rings at distance 2, 4 and so on up to radius, 8 directions each: with radius 6
        // that is up to 24 more pixels, and the first hit wins.
        for (var step = 2; step <= radius; step += 2)
        {
            foreach (var (ox, oy) in new[] { (step, 0), (-step, 0), (0, step), (0, -step), (step, step), (-step, -step), (step, -step), (-step, step) })
            {
                if (PickDepth(t, x + ox, y + oy) is { } depth)
                {
                    return depth;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Single-buffer form of ReadBuffers.
    /// </summary>
    public T[] ReadBuffer<T>(ID3D11Buffer buffer, int count) where T : unmanaged =>
        ReadBuffers<T>([(buffer, count)])[0];

    /// <summary>Liest GPU-Puffer zurück; die Staging-Kopien werden in Gruppen von höchstens 256 MiB angelegt.</summary>
    public unsafe T[][] ReadBuffers<T>(IReadOnlyList<(ID3D11Buffer Buffer, int Count)> sources) where T : unmanaged
    {
        // The result arrays are allocated up front, so a zero count gives an empty array without
        // any GPU work.
        var size = Marshal.SizeOf<T>();
        var result = new T[sources.Count][];
        for (var i = 0; i < sources.Count; i++)
        {
            result[i] = new T[sources[i].Count];
        }

        // Buffers are grouped so that the staging copies of one group take at most 256 MiB; a
        // single larger buffer forms a group of its own. Buffers of 200, 100 and 50 MiB give the
        // groups [200] and [100, 50].
        for (var start = 0; start < sources.Count;)
        {
            var end = start;
            long bytes = 0;
            while (end < sources.Count && (end == start || bytes + (long)sources[end].Count * size <= 256L << 20))
            {
                bytes += (long)sources[end++].Count * size;
            }

            // Staging buffers of a group are created and copied first, then all mapped, so the
            // copies of a group are queued before the first read waits on the GPU.
            var staging = new ID3D11Buffer?[end - start];
            try
            {
                for (var i = start; i < end; i++)
                {
                    var (buffer, count) = sources[i];
                    // Empty entries get no staging buffer and keep their empty array.
                    if (count == 0)
                    {
                        continue;
                    }

                    var length = (uint)(count * size);
                    var copy = Device.CreateBuffer(new BufferDescription(length, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    staging[i - start] = copy;
                    // Copies count × size bytes from the start of the source buffer.
                    Context.CopySubresourceRegion(copy, 0, 0, 0, 0, buffer, 0, new Box(0, 0, 0, (int)length, 1, 1));
                }

                for (var i = start; i < end; i++)
                {
                    if (staging[i - start] is not { } copy)
                    {
                        continue;
                    }

                    // Map waits for the copy; exactly result[i].Length elements are read.
                    new ReadOnlySpan<T>((void*)Context.Map(copy, 0, MapMode.Read, MapFlags.None).DataPointer, result[i].Length).CopyTo(result[i]);
                    Context.Unmap(copy, 0);
                }
            }
            finally
            {
                // Staging buffers are released even if a map throws.
                foreach (var copy in staging)
                {
                    copy?.Dispose();
                }
            }

            start = end;
        }

        return result;
    }

    /// <summary>
    /// Positions come back as three floats per vertex; non-indexed meshes get the indices 0, 1, 2 …
    /// so every entry has a usable index list.
    /// </summary>
    internal List<(float[] Positions, uint[] Indices)> ReadMeshes(SceneObject obj)
    {
        lock (obj.Sync)
        {
            var meshes = obj.Meshes;
            var positions = ReadBuffers<float>(meshes.Select(m => (m.Positions, (int)m.VertexCount * 3)).ToList());
            var indexed = meshes.Where(m => m.Indices is not null).ToList();
            // Only indexed meshes are read; next walks through this list in mesh order, which
            // matches because both keep the order of Meshes.
            var indices = ReadBuffers<uint>(indexed.Select(m => (m.Indices!, (int)m.Count)).ToList());
            var result = new List<(float[], uint[])>(meshes.Count);
            var next = 0;
            for (var i = 0; i < meshes.Count; i++)
            {
                var meshIndices = meshes[i].Indices is null
                    ? Enumerable.Range(0, (int)meshes[i].VertexCount).Select(v => (uint)v).ToArray()
                    : indices[next++];
                result.Add((positions[i], meshIndices));
            }

            return result;
        }
    }

    /// <summary>
    /// One flag per mesh, in mesh order: true when its part is removed; meshes without a part are
    /// never removed.
    /// </summary>
    internal bool[] RemovedMeshes(SceneObject obj)
    {
        lock (obj.Sync)
        {
            return obj.Meshes.Select(m => m.Part >= 0 && obj.RemovedParts.Contains(m.Part)).ToArray();
        }
    }

    /// <summary>
    /// Reads all meshes, then drops those of removed parts; with no removed parts the full list is
    /// returned unchanged.
    /// </summary>
    internal List<(float[] Positions, uint[] Indices)> ReadKeptMeshes(SceneObject obj)
    {
        var meshes = ReadMeshes(obj);
        if (obj.RemovedParts.Count == 0)
        {
            return meshes;
        }

        var removed = RemovedMeshes(obj);
        // Meshes beyond the flag array are kept.
        return meshes.Where((_, i) => i >= removed.Length || !removed[i]).ToList();
    }

    /// <summary>Punktpositionen je Block; ein leerer Block liefert einen einzelnen NaN-Punkt.</summary>
    internal List<Vector3[]> ReadPoints(SceneObject obj)
    {
        lock (obj.Sync)
        {
            var source = obj.PointChunks;
            // One array per chunk; an empty chunk yields one NaN point, so the list keeps one
            // entry for every chunk.
            return ReadBuffers<PackedPoint>(source.Select(p => (p.Buffer, (int)p.Count)).ToList())
                .Select((data, i) => obj.IsEmptyChunk(source[i])
                    ? new[] { new Vector3(float.NaN) }
                    : Array.ConvertAll(data, q => new Vector3(q.X, q.Y, q.Z)))
                .ToList();
        }
    }

    /// <summary>
    /// Same read as ReadPoints, but keeps the packed point records and does not replace empty
    /// chunks.
    /// </summary>
    internal List<PackedPoint[]> ReadPackedPoints(SceneObject obj)
    {
        lock (obj.Sync)
        {
            return ReadBuffers<PackedPoint>(obj.PointChunks.Select(p => (p.Buffer, (int)p.Count)).ToList()).ToList();
        }
    }

    /// <summary>Zeichnet die Szene in ein eigenes Ziel und liefert die Pixel zeilenweise (BGRA).</summary>
    public unsafe byte[] RenderOffscreen(int width, int height, Camera camera, Scene scene, ViewSettings settings)
    {
        // A separate target set and a single-sample output texture, so the window's targets are
        // untouched; all are released at the end.
        using var targets = CreateTargets(width, height);
        using var color = Device.CreateTexture2D(new Texture2DDescription(OutputFormat, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0));
        using var colorRtv = Device.CreateRenderTargetView(color);
        using var staging = Device.CreateTexture2D(new Texture2DDescription(OutputFormat, (uint)width, (uint)height, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0));
        // Render draws into the offscreen output exactly as into a window.
        Render(targets, colorRtv, camera, scene, settings);
        Context.CopyResource(staging, color);
        var map = Context.Map(staging, 0, MapMode.Read, MapFlags.None);
        var pixels = new byte[width * height * 4];
        // Rows are copied one by one because the mapped row pitch can be larger than width × 4
        // bytes: a 100-pixel row is 400 bytes.
        for (var row = 0; row < height; row++)
        {
            new ReadOnlySpan<byte>((void*)(map.DataPointer + (nint)(row * (long)map.RowPitch)), width * 4)
                .CopyTo(pixels.AsSpan(row * width * 4));
        }

        Context.Unmap(staging, 0);
        return pixels;
    }

    /// <summary>
    /// Reads the first channel of the pick target for every pixel, row by row through the row
    /// pitch, two floats per texel.
    /// </summary>
    public unsafe float[] ReadDepthImage(RenderTargets t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_Float, (uint)t.Width, (uint)t.Height, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0));
        Context.CopyResource(staging, t.Pick);
        var map = Context.Map(staging, 0, MapMode.Read, MapFlags.None);
        var depth = new float[t.Width * t.Height];
        for (var row = 0; row < t.Height; row++)
        {
            var line = new ReadOnlySpan<float>((void*)(map.DataPointer + (nint)(row * (long)map.RowPitch)), t.Width * 2);
            for (var x = 0; x < t.Width; x++)
            {
                var d = line[x * 2];
                // Pixels without a valid depth become 0, the same cases PickDepth reports as null.
                depth[row * t.Width + x] = d > 0f && float.IsFinite(d) ? d : 0f;
            }
        }

        Context.Unmap(staging, 0);
        return depth;
    }

    /// <summary>
    /// A second Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var resource in new IDisposable[]
                 {
                     _fullscreenVs, _meshVs, _pointVs, _axisVs, _arrowVs, _edgeVs, _backgroundPs, _meshPs, _wirePs, _pointPs,
                     _compositePs, _axisPs, _arrowPs, _edgePs, _hiddenEdgePs, _blendArrows, _blendDepthOnly, _dsBehind,
                     _meshLayout, _edgeLayout, _frameCb, _objectCb, _dummyNormal, _dummyColor, _dummyDeviation,
                     _dummyTexCoord, _textureSampler, _rsSolid, _rsSolidPushed, _rsWire, _rsPlain, _dsWrite,
                     _dsReadOnly, _dsOff, _blendGhost,
                 })
        {
            resource.Dispose();
        }

        // The feature groups release their own resources and unsubscribe the language event.
        DisposeViewCube();
        DisposeFlags();
        DisposePartPick();
        DisposeTransparency();
        // State is cleared before the context and device go, so no object remains bound.
        Context.ClearState();
        Context.Dispose();
        Device.Dispose();
    }

    // Fahnen, Maße und Gizmo als Bildschirm-Overlay.

    private struct FlagVertex
    {
        /// <summary>
        /// Position in pixels, atlas coordinate and colour: 8 + 8 + 16 = 32 bytes, matching the
        /// offsets 0, 8 and 16 of the flag input layout.
        /// </summary>
        public Vector2 Position;
        public Vector2 Uv;
        public Vector4 Color;

        public FlagVertex(float x, float y, float u, float v, Vector4 color)
        {
            Position = new Vector2(x, y);
            Uv = new Vector2(u, v);
            Color = color;
        }
    }

    /// <summary>
    /// Sets up the overlay pipeline: one shader pair draws every label, line, dot and gizmo stroke
    /// as textured, coloured triangles in pixel coordinates.
    /// </summary>
    private void InitFlags(Func<string, string, byte[]> compile)
    {
        // POSITION: Pixel | TEXCOORD: u,v | COLOR: r,g,b,a
        var flagVs = compile("FlagVS", "vs_5_0");
        _flagVs = Device.CreateVertexShader(flagVs);
        _flagPs = Device.CreatePixelShader(compile("FlagPS", "ps_5_0"));
        _flagLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
            new InputElementDescription("COLOR", 0, Format.R32G32B32A32_Float, 16, 0),
        }, flagVs);

        // Der Atlas ist vormultipliziert (Pbgra32).
        BlendDescription blend = default;
        // Source is added unscaled and the target is scaled by one minus source alpha, which fits
        // colours that are already multiplied by their alpha.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _blendPremultiplied = Device.CreateBlendState(blend);
        // No culling and no depth clipping, so quads and lines of any orientation are drawn.
        _rsFlags = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthClipEnable = false });
    }

    private ID3D11VertexShader? _flagVs;
    private ID3D11PixelShader? _flagPs;
    private ID3D11InputLayout? _flagLayout;
    private ID3D11BlendState? _blendPremultiplied;
    private ID3D11RasterizerState? _rsFlags;
    private ID3D11Texture2D? _flagTexture;
    private ID3D11ShaderResourceView? _flagAtlas;
    private ID3D11Buffer? _flagVb;
    /// <summary>
    /// Number of vertices the overlay buffer can hold; it only grows.
    /// </summary>
    private int _flagVbCapacity;
    /// <summary>
    /// Camera of the last Render, used to place the gizmo.
    /// </summary>
    private Camera? _overlayCamera;
    private Vector3? _pivotMarker;
    /// <summary>
    /// Keeps overlay errors from being logged again on every frame.
    /// </summary>
    private bool _flagFailureLogged;

    /// <summary>
    /// Width in pixels of the atlas: set from the widest label when labels exist, otherwise it
    /// keeps its last value, 512 at first.
    /// </summary>
    private int AtlasWidth = 512;
    private float _overlayScale = 1f;
    /// <summary>
    /// The Flags list the atlas was built for; DrawFlags compares it by reference first, then by
    /// text and background.
    /// </summary>
    private IReadOnlyList<FlagLabel> _atlasFor = Array.Empty<FlagLabel>();
    /// <summary>
    /// Pixel size and top row of each label in the atlas, indexed like Flags.
    /// </summary>
    private (int w, int h)[] _labelSizes = Array.Empty<(int, int)>();
    private int[] _labelTop = Array.Empty<int>();

    /// <summary>Fahne an einer Bildschirmstelle; die zuletzt gezeichnete liegt oben.</summary>
    public FlagPlacement? FlagAt(int x, int y)
    {
        // Checked from the last placement backwards because later flags are drawn over earlier
        // ones; edges count as inside.
        for (var i = FlagPlacements.Count - 1; i >= 0; i--)
        {
            var placement = FlagPlacements[i];
            if (x >= placement.X && x <= placement.X + placement.Width && y >= placement.Y && y <= placement.Y + placement.Height)
            {
                return placement;
            }
        }

        return null;
    }

    /// <summary>
    /// Renders all flag labels with WPF into one bitmap, stacked vertically below the white square,
    /// and uploads it as an immutable texture; sizes and rows are stored for DrawFlags.
    /// </summary>
    private void BuildFlagAtlas()
    {
        _flagAtlas?.Dispose();
        _flagTexture?.Dispose();
        _flagAtlas = null;
        _flagTexture = null;
        // Recorded before the empty check, so an empty list also counts as built.
        _atlasFor = Flags;
        if (Flags.Count == 0)
        {
            return;
        }

        // Labels use Segoe UI semibold.
        var typeface = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var visual = new DrawingVisual();
        _labelSizes = new (int, int)[Flags.Count];
        _labelTop = new int[Flags.Count];
        double top = WhiteBlock;
        // Text is black on backgrounds brighter than 0.55 and white otherwise.
        var texts = Flags.Select(f => new FormattedText(f.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
            14f * Dpi, Brightness(f.Background) > 0.55 ? Brushes.Black : Brushes.White, 1d)).ToList();
        // Width is the widest text plus padding plus 4, clamped to 64 to 4096: text 200 pixels
        // wide at scale 1 gives 200 + 17.5, rounded up to 218, plus 4 = 222.
        AtlasWidth = Math.Clamp((int)Math.Ceiling(texts.Max(t => t.Width) + 14f * Dpi) + 4, 64, 4096);

        using (var dc = visual.RenderOpen())
        {
            // Weißes Feld oben links: Linien und Punkte nehmen es als einfarbige Textur.
            dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0d, 0d, WhiteBlock, WhiteBlock));
            for (var i = 0; i < Flags.Count; i++)
            {
                var text = texts[i];
                // Wider labels are capped at the atlas width minus 2 for the border.
                var w = (int)Math.Min(AtlasWidth - 2, Math.Ceiling(text.Width + 14f * Dpi));
                // 8 × Dpi of padding is added to the text height.
                var h = (int)Math.Ceiling(text.Height + 8f * Dpi);
                _labelTop[i] = (int)top;
                dc.DrawRoundedRectangle(new SolidColorBrush(Flags[i].Background),
                    new Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 24, 30)), 1.2),
                    new System.Windows.Rect(1d, top + 1d, w, h), 5d, 5d);
                dc.DrawText(text, new System.Windows.Point(1d + (w - text.Width) / 2d, top + 1d + (h - text.Height) / 2d));
                // Stored sizes include the 1-pixel border on each side; each label is followed by
                // a 4-pixel gap.
                _labelSizes[i] = (w + 2, h + 2);
                top += h + 4;
            }
        }

        // Two pixels of margin below the last label.
        _atlasHeight = (int)Math.Ceiling(top) + 2;
        // Rendered at 96 DPI so one unit is one pixel; the scaling is already in the font size.
        var bitmap = new RenderTargetBitmap(AtlasWidth, _atlasHeight, 96d, 96d, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[AtlasWidth * _atlasHeight * 4];
        bitmap.CopyPixels(pixels, AtlasWidth * 4, 0);
        // Immutable, so a new label set always means a new texture.
        _flagTexture = Device.CreateTexture2D(pixels, OutputFormat, (uint)AtlasWidth, (uint)_atlasHeight, 1, 1,
            BindFlags.ShaderResource, ResourceOptionFlags.None, ResourceUsage.Immutable);
        _flagAtlas = Device.CreateShaderResourceView(_flagTexture);
    }

    /// <summary>Atlas ohne Fahnen: nur das weiße Feld für Linien und Punkte.</summary>
    private void BuildWhiteAtlas()
    {
        // Only the white square: lines and dots need nothing else when there are no labels.
        _atlasHeight = WhiteBlock;
        // All bytes 255 is opaque white in the premultiplied format.
        var pixels = Enumerable.Repeat((byte)255, AtlasWidth * WhiteBlock * 4).ToArray();
        _flagTexture = Device.CreateTexture2D(pixels, OutputFormat, (uint)AtlasWidth, WhiteBlock, 1, 1,
            BindFlags.ShaderResource, ResourceOptionFlags.None, ResourceUsage.Immutable);
        _flagAtlas = Device.CreateShaderResourceView(_flagTexture);
    }

    /// <summary>
    /// Perceived brightness from 0 to 1 with the common 0.299 / 0.587 / 0.114 weights: white gives
    /// 1, pure blue 0.114.
    /// </summary>
    private static double Brightness(System.Windows.Media.Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255d;

    /// <summary>
    /// Only driver call failures are caught; other exceptions still reach the caller.
    /// </summary>
    private void DrawFlagsGuarded(ID3D11RenderTargetView output, RenderTargets t, Matrix4x4 viewProj, bool dark)
    {
        // Ein Fehler beim Zeichnen der Fahnen wird nur einmal protokolliert und bricht das Bild nicht ab.
        try
        {
            DrawFlags(output, t, viewProj, dark);
        }
        catch (SharpGen.Runtime.SharpGenException failure)
        {
            if (!_flagFailureLogged)
            {
                ErrorLog.Write("Fahnen und Maße zeichnen", failure);
            }

            _flagFailureLogged = true;
        }
    }

    /// <summary>
    /// Collects every overlay into one vertex list in pixel coordinates and draws it in a single
    /// call over the output, with no depth test.
    /// </summary>
    private unsafe void DrawFlags(ID3D11RenderTargetView output, RenderTargets t, Matrix4x4 viewProj, bool dark)
    {
        // The atlas is rebuilt only when the flag list changed; a new list with the same texts and
        // backgrounds at the same positions keeps the texture.
        if (!ReferenceEquals(_atlasFor, Flags))
        {
            var reused =
                _atlasFor.Count == Flags.Count && _atlasFor.Count > 0
                && !Flags.Where((f, i) => f.Text != _atlasFor[i].Text || f.Background != _atlasFor[i].Background).Any();
            if (reused)
            {
                _atlasFor = Flags;
            }
            else
            {
                BuildFlagAtlas();
            }
        }

        // k scales every overlay size in pixels.
        var k = _overlayScale;
        // Placements are gathered only at scale 1; at other scales the earlier list stays.
        if (k == 1f)
        {
            FlagPlacements = Array.Empty<FlagPlacement>();
        }

        // Nothing at all to draw ends the frame's overlay work before any GPU calls.
        if ((Flags.Count == 0 || _flagAtlas is null) && Segments.Count == 0 && Markers.Count == 0
            && Gizmo is null && _pivotMarker is null && SelectionOutline is null
            && GeometryLines.Count == 0 && GeometryDots.Count == 0)
        {
            return;
        }

        // Lines and dots need the white square even when no labels exist.
        if (_flagAtlas is null)
        {
            BuildWhiteAtlas();
        }

        var vertices = new List<FlagVertex>(Flags.Count * 30 + Segments.Count * 24);
        var placed = new List<(float x, float y, float w, float h)>();
        var text = dark ? new Vector4(0.92f, 0.94f, 0.97f, 1f) : new Vector4(0.08f, 0.10f, 0.14f, 1f);

        // Texturkoordinate mitten im weißen Feld.
        var u = 4f / AtlasWidth;
        // 4 pixels into the atlas on each axis is the centre of the 8-pixel white square, so lines
        // and dots sample plain white.
        var uv = 4f / _atlasHeight;
        var segmentColor = new Vector4(1f, 0.78f, 0.15f, 1f);
        var markerColor = new Vector4(0.67f, 0.83f, 0.2f, 1f);

        foreach (var point in Markers)
        {
            // Markers on the clipped side of the clip plane are left out.
            if (Vector4.Dot(new Vector4(point, 1f), _clipPlane) < 0)
            {
                continue;
            }

            // Points at or behind the camera plane (w at most 1e-9) are skipped, since their
            // projection would flip or blow up.
            var ka = Vector4.Transform(new Vector4(point, 1f), viewProj);
            if (ka.W <= 1e-9f)
            {
                continue;
            }

            // Clip space to pixels with y pointing down: x/w = 0.5 on a 800-pixel width gives
            // (0.25 + 0.5) × 800 = 600.
            float mx = (ka.X / ka.W * 0.5f + 0.5f) * t.Width;
            float my = (0.5f - ka.Y / ka.W * 0.5f) * t.Height;
            // A dark square with a smaller coloured square on it gives a framed marker.
            AddQuad(vertices, mx - 4 * k, my - 4 * k, 8 * k, 8 * k, u, uv, u, uv, text);
            AddQuad(vertices, mx - 3 * k, my - 3 * k, 6 * k, 6 * k, u, uv, u, uv, markerColor);
        }

        // Drehpunkt: Fadenkreuz mit Mittelpunkt, dunkel gerändert.
        if (_pivotMarker is { } pivot)
        {
            var ka = Vector4.Transform(new Vector4(pivot, 1f), viewProj);
            if (ka.W > 1e-9f)
            {
                float mx = (ka.X / ka.W * 0.5f + 0.5f) * t.Width;
                float my = (0.5f - ka.Y / ka.W * 0.5f) * t.Height;
                var dark2 = new Vector4(0.02f, 0.03f, 0.05f, 1f);
                var bright = new Vector4(1f, 0.55f, 0.10f, 1f);
                AddLine(vertices, mx - 11 * k, my, mx + 11 * k, my, 4.5f * k, dark2, u, uv);
                AddLine(vertices, mx, my - 11 * k, mx, my + 11 * k, 4.5f * k, dark2, u, uv);
                AddLine(vertices, mx - 10 * k, my, mx + 10 * k, my, 2.2f * k, bright, u, uv);
                AddLine(vertices, mx, my - 10 * k, mx, my + 10 * k, 2.2f * k, bright, u, uv);
                AddQuad(vertices, mx - 3.5f * k, my - 3.5f * k, 7 * k, 7 * k, u, uv, u, uv, dark2);
                AddQuad(vertices, mx - 2.2f * k, my - 2.2f * k, 4.4f * k, 4.4f * k, u, uv, u, uv, bright);
            }
        }

        foreach (var dot in GeometryDots)
        {
            var ka = Vector4.Transform(new Vector4(dot.Position, 1f), viewProj);
            if (ka.W <= 1e-9f)
            {
                continue;
            }

            float mx = (ka.X / ka.W * 0.5f + 0.5f) * t.Width;
            float my = (0.5f - ka.Y / ka.W * 0.5f) * t.Height;
            // Large dots get a frame in text colour; small dots are 3 pixels without frame.
            if (dot.Large)
            {
                AddQuad(vertices, mx - 5 * k, my - 5 * k, 10 * k, 10 * k, u, uv, u, uv, text);
                AddQuad(vertices, mx - 3.5f * k, my - 3.5f * k, 7 * k, 7 * k, u, uv, u, uv, dot.Color);
            }
            else
            {
                AddQuad(vertices, mx - 1.5f * k, my - 1.5f * k, 3 * k, 3 * k, u, uv, u, uv, dot.Color);
            }
        }

        // Bemaßungslinien: dunkler Rahmen darunter.
        var rim = new Vector4(0.02f, 0.03f, 0.05f, 1f);
        foreach (var l in GeometryLines)
        {
            var ka = Vector4.Transform(new Vector4(l.A, 1f), viewProj);
            var kb = Vector4.Transform(new Vector4(l.B, 1f), viewProj);
            if (ka.W <= 1e-9f || kb.W <= 1e-9f)
            {
                continue;
            }

            float ax = (ka.X / ka.W * 0.5f + 0.5f) * t.Width;
            float ay = (0.5f - ka.Y / ka.W * 0.5f) * t.Height;
            float bxx = (kb.X / kb.W * 0.5f + 0.5f) * t.Width;
            float by = (0.5f - kb.Y / kb.W * 0.5f) * t.Height;
            // Each dimension line is drawn twice: a wider dark line under the coloured one.
            AddLine(vertices, ax, ay, bxx, by, 3.2f * k, rim, u, uv);
            AddLine(vertices, ax, ay, bxx, by, 1.8f * k, l.Color, u, uv);
        }

        // Messstrecken: Linie mit Rahmen in Textfarbe, Endpunkte als Quadrate.
        foreach (var (aPoint, bPoint) in Segments)
        {
            var ka = Vector4.Transform(new Vector4(aPoint, 1f), viewProj);
            var kb = Vector4.Transform(new Vector4(bPoint, 1f), viewProj);
            if (ka.W <= 1e-9f || kb.W <= 1e-9f)
            {
                continue;
            }

            float ax = (ka.X / ka.W * 0.5f + 0.5f) * t.Width;
            float ay = (0.5f - ka.Y / ka.W * 0.5f) * t.Height;
            float bxx = (kb.X / kb.W * 0.5f + 0.5f) * t.Width;
            float by = (0.5f - kb.Y / kb.W * 0.5f) * t.Height;
            // Measuring segments have a text-coloured border and framed square ends.
            AddLine(vertices, ax, ay, bxx, by, 4f * k, text, u, uv);
            AddLine(vertices, ax, ay, bxx, by, 2f * k, segmentColor, u, uv);
            foreach (var end in new[] { (ax, ay), (bxx, by) })
            {
                AddQuad(vertices, end.Item1 - 5 * k, end.Item2 - 5 * k, 10 * k, 10 * k, u, uv, u, uv, text);
                AddQuad(vertices, end.Item1 - 3.5f * k, end.Item2 - 3.5f * k, 7 * k, 7 * k, u, uv, u, uv, segmentColor);
            }
        }

        // Null when not at scale 1, so nothing is added to the placement list.
        var placements = k == 1f ? new List<FlagPlacement>() : null;
        // Flags whose anchor is behind the camera keep ok = false and are left out.
        var anchors = new (float x, float y, bool ok)[Flags.Count];
        for (var i = 0; i < Flags.Count; i++)
        {
            var p = Vector4.Transform(new Vector4(Flags[i].ScenePosition, 1f), viewProj);
            if (p.W <= 1e-9f)
            {
                continue;
            }

            anchors[i] = ((p.X / p.W * 0.5f + 0.5f) * t.Width, (0.5f - p.Y / p.W * 0.5f) * t.Height, true);

            // Fahnen mit fester Verschiebung belegen ihren Platz, bevor die übrigen ausweichen.
            if (Flags[i].Offset is { } offset)
            {
                // Flags with a fixed offset reserve their box first, so the automatically placed
                // ones avoid them.
                placed.Add((anchors[i].x + offset.X * k, anchors[i].y + offset.Y * k, _labelSizes[i].w, _labelSizes[i].h));
            }
        }

        // Second pass: automatic placement and drawing of each label with its leader and anchor
        // dot.
        for (var i = 0; i < Flags.Count; i++)
        {
            if (!anchors[i].ok)
            {
                continue;
            }

            var (tx, ty, _) = anchors[i];
            var (w, h) = _labelSizes[i];
            float x, y;
            if (Flags[i].Offset is { } o)
            {
                x = tx + o.X * k;
                y = ty + o.Y * k;
            }
            else
            {
                // Default spot is up and to the right: 28 × k right of the anchor, with the box
                // bottom 44 × k above it.
                x = tx + 28 * k;
                y = ty - 44 * k - h;
                // A box beyond the right edge minus 4 flips to the left of the anchor.
                if (x + w > t.Width - 4)
                {
                    x = tx - 28 * k - w;
                }

                // A box above the top edge moves below the anchor.
                if (y < 4)
                {
                    y = ty + 44 * k;
                }

                // Überlappt die Fahne eine schon gesetzte, rückt sie weiter vom Anker weg.
                for (var push = 0; push < Flags.Count && placed.Any(box =>
                         x < box.x + box.w && box.x < x + w && y < box.y + box.h + 3 && box.y < y + h + 3); push++)
                {
                    // An overlapping box moves away from the anchor by its height plus 4, upward
                    // when above the anchor, at most as many times as there are flags, with 3
                    // pixels of vertical margin in the test.
                    y = y > ty ? y + h + 4 : y - h - 4;
                }

                // The final box is reserved for the following flags.
                placed.Add((x, y, w, h));
            }

            // Only tagged flags can be hit by FlagAt.
            if (Flags[i].Tag is { } tag)
            {
                placements?.Add(new FlagPlacement(tag, x, y, w, h, tx, ty));
            }

            // The leader ends at the anchor point clamped into the label box, 4 pixels inside its
            // border.
            var ax = Math.Clamp(tx, x + 4, x + w - 4);
            var ay = Math.Clamp(ty, y + 4, y + h - 4);
            AddLine(vertices, tx, ty, ax, ay, 2 * k, text, u, uv);
            AddQuad(vertices, tx - 4.5f * k, ty - 4.5f * k, 9 * k, 9 * k, u, uv, u, uv, text);
            var chip = ToVector(Flags[i].Background);
            AddQuad(vertices, tx - 3 * k, ty - 3 * k, 6 * k, 6 * k, u, uv, u, uv, chip);

            // Label size is not multiplied by k because the atlas was already rendered at Dpi.
            var v0 = _labelTop[i] / (float)_atlasHeight;
            // The box corner is rounded to whole pixels so text texels map one to one; v runs from
            // the label's top row.
            AddQuad(vertices, MathF.Round(x), MathF.Round(y), w, h, 0f, v0, w / (float)AtlasWidth, v0 + h / (float)_atlasHeight, Vector4.One);
        }

        if (placements is not null)
        {
            FlagPlacements = placements;
        }

        // The gizmo is drawn only once a Render has stored a camera.
        if (Gizmo is { } gizmo && _overlayCamera is not null)
        {
            AddGizmo(vertices, gizmo, _overlayCamera.GizmoView(t.Width, t.Height), k * (float)gizmo.Scale, u, uv);
        }

        // The selection outline is added last, so it lies over every other overlay.
        AddSelectionOutline(vertices, k, u, uv);

        if (vertices.Count == 0)
        {
            return;
        }

        // The vertex buffer grows to what this frame needs, at least 256 vertices, and never
        // shrinks.
        int needed = vertices.Count;
        if (_flagVb is null || _flagVbCapacity < needed)
        {
            _flagVb?.Dispose();
            _flagVbCapacity = Math.Max(needed, 256);
            _flagVb = Device.CreateBuffer((uint)(_flagVbCapacity * Marshal.SizeOf<FlagVertex>()),
                BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        }

        // WriteDiscard hands out fresh memory, so the previous frame's draw can still read the old
        // contents.
        var map = Context.Map(_flagVb, 0, MapMode.WriteDiscard);
        // Only the first vertices.Count entries are written; the rest of the buffer is not drawn.
        var span = new Span<FlagVertex>((void*)map.DataPointer, _flagVbCapacity);
        for (var i = 0; i < vertices.Count; i++)
        {
            span[i] = vertices[i];
        }
        Context.Unmap(_flagVb, 0);

        Context.OMSetRenderTargets(output, (ID3D11DepthStencilView?)null);
        // The cube's depth state has the depth test off; overlays are drawn without a depth
        // buffer.
        Context.OMSetDepthStencilState(_dsCube);
        Context.OMSetBlendState(_blendPremultiplied);
        Context.RSSetState(_rsFlags);
        Context.RSSetViewport(new Viewport(0, 0, t.Width, t.Height));
        Context.IASetInputLayout(_flagLayout);
        Context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        Context.IASetVertexBuffer(0, _flagVb, (uint)Marshal.SizeOf<FlagVertex>());
        Context.VSSetShader(_flagVs);
        Context.PSSetShader(_flagPs);
        Context.VSSetConstantBuffer(0, _frameCb);
        // Atlas in pixel shader slot 3 with the linear clamp sampler, unbound after the draw.
        Context.PSSetShaderResource(3, _flagAtlas);
        Context.PSSetSampler(0, _linearClamp);
        Context.Draw((uint)vertices.Count, 0);
        Context.PSSetShaderResource(3, null);
        Context.OMSetBlendState(null);
        Context.IASetInputLayout(null);
    }

    /// <summary>
    /// Draws the transform gizmo from its projected strokes: rotation rings first, then move arrows
    /// with axis letters; while a part is being dragged, only that part is drawn.
    /// </summary>
    private static void AddGizmo(List<FlagVertex> v, GizmoOverlay gizmo, GizmoView view, float k, float u, float uv)
    {
        // Each stroke is drawn over a dark outline 2 × k wider unless outline is off.
        void Seg(double x0, double y0, double x1, double y1, float width, Vector4 color, bool outline = true)
        {
            if (outline)
            {
                AddLine(v, (float)x0, (float)y0, (float)x1, (float)y1, width + 2f * k, GizmoOutline, u, uv);
            }

            AddLine(v, (float)x0, (float)y0, (float)x1, (float)y1, width, color, u, uv);
        }

        var strokes = TransformGizmo.Strokes(in view, gizmo.Center, k);
        // Holding means a part is active; all others disappear until it is released.
        var holding = gizmo.Active != GizmoPart.None;

        // Drehringe: verdeckte Abschnitte dünn und gedämpft.
        foreach (var s in strokes.Where(s => !TransformGizmo.IsMove(s.Part)))
        {
            if (holding && s.Part != gizmo.Active)
            {
                continue;
            }

            var axis = TransformGizmo.AxisIndex(s.Part);
            var hot = s.Part == gizmo.Hover || s.Part == gizmo.Active;
            var tint = hot ? GizmoHighlight : AxisColors[axis];
            // Ring sections facing away are drawn thin and at 45 % brightness, without outline.
            var dim = tint * 0.45f;
            for (var i = 0; i + 1 < s.Points.Length; i++)
            {
                (double x0, double y0) = s.Points[i];
                (double x1, double y1) = s.Points[i + 1];
                // A section is drawn in front only when both its points are in front; a hovered or
                // active ring is drawn whole in front.
                if (s.Front[i] && s.Front[i + 1] || hot)
                {
                    Seg(x0, y0, x1, y1, (hot ? 3.2f : 2.2f) * k, tint);
                }
                else
                {
                    Seg(x0, y0, x1, y1, 1.2f * k, dim, false);
                }
            }
        }

        // Verschiebepfeile mit Achsbuchstaben.
        foreach (var s in strokes.Where(s => TransformGizmo.IsMove(s.Part)))
        {
            if (holding && s.Part != gizmo.Active)
            {
                continue;
            }

            var axis = TransformGizmo.AxisIndex(s.Part);
            var hot = s.Part == gizmo.Hover || s.Part == gizmo.Active;
            var tint = hot ? GizmoHighlight : AxisColors[axis];
            (double x0, double y0) = s.Points[0];
            (double x1, double y1) = s.Points[1];
            // Arrow direction on screen; arrows that project to almost a point are skipped.
            var dx = x1 - x0;
            var dy = y1 - y0;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6)
            {
                continue;
            }

            dx /= len;
            dy /= len;

            // Beim Ziehen zeigt eine lange Linie die Achse.
            if (gizmo.Active == s.Part)
            {
                const double huge = 5000d;
                Seg(x1 - dx * huge * k, y1 - dy * huge * k, x1 + dx * huge * k, y1 + dy * huge * k, 1.2f * k, tint * 0.6f, false);
            }

            // Arrowhead length is 16 × k but at most 40 % of the arrow, so short arrows keep a
            // visible shaft.
            var ah = Math.Min(16f * k, len * 0.4);
            var half = 6.5 * k;
            var fx = x1 - dx * ah;
            var fy = y1 - dy * ah;
            Seg(x0, y0, fx, fy, (hot ? 4f : 3f) * k, tint);
            // The head is filled with cross lines every k pixels whose half width shrinks from 6.5
            // × k at the base to 0 at the tip.
            for (var t = 0d; t < ah; t += 1d * k)
            {
                var r = half * (1 - t / ah);
                var bx = fx + dx * t;
                var by = fy + dy * t;
                AddLine(v, (float)(bx - dy * r), (float)(by + dx * r), (float)(bx + dy * r), (float)(by - dx * r), 1.4f * k, tint, u, uv);
            }

            // Achsbuchstabe hinter der Pfeilspitze.
            (double cx, double cy) = (x1 + dx * 12 * k, y1 + dy * 12 * k);
            var w = 1.8f * k;
            var r0 = 4.5 * k;
            var bright = hot ? GizmoHighlight : AxisColors[axis];
            // Letters are drawn as strokes 12 × k beyond the tip: two crossing lines for X, three
            // lines meeting in the middle for Y, and a zigzag of three lines for Z.
            switch (axis)
            {
                case 0: // X
                    Seg(cx - r0, cy - r0, cx + r0, cy + r0, w, bright);
                    Seg(cx + r0, cy - r0, cx - r0, cy + r0, w, bright);
                    break;
                case 1: // Y
                    Seg(cx - r0, cy - r0, cx, cy, w, bright);
                    Seg(cx + r0, cy - r0, cx, cy, w, bright);
                    Seg(cx, cy, cx, cy + r0, w, bright);
                    break;
                default: // Z
                    Seg(cx - r0, cy - r0, cx + r0, cy - r0, w, bright);
                    Seg(cx + r0, cy - r0, cx - r0, cy + r0, w, bright);
                    Seg(cx - r0, cy + r0, cx + r0, cy + r0, w, bright);
                    break;
            }
        }
    }

    /// <summary>
    /// Opaque colour from WPF bytes, alpha ignored.
    /// </summary>
    private static Vector4 ToVector(System.Windows.Media.Color c) => new(c.R / 255f, c.G / 255f, c.B / 255f, 1f);

    /// <summary>
    /// Two triangles from the four corners, with the atlas rectangle u0, v0 to u1, v1 stretched
    /// over them.
    /// </summary>
    private static void AddQuad(List<FlagVertex> v, float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 c)
    {
        var topLeft = new FlagVertex(x, y, u0, v0, c);
        var topRight = new FlagVertex(x + w, y, u1, v0, c);
        var bottomLeft = new FlagVertex(x, y + h, u0, v1, c);
        var bottomRight = new FlagVertex(x + w, y + h, u1, v1, c);
        v.Add(topLeft);
        v.Add(bottomLeft);
        v.Add(topRight);
        v.Add(topRight);
        v.Add(bottomLeft);
        v.Add(bottomRight);
    }

    /// <summary>
    /// A line becomes a quad offset by half the width to each side along the perpendicular; lines
    /// shorter than 0.001 pixels are skipped because their direction is undefined.
    /// </summary>
    private static void AddLine(List<FlagVertex> v, float x0, float y0, float x1, float y1, float width, Vector4 c, float u, float uv)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 0.001f)
        {
            return;
        }

        var nx = -dy / length * width * 0.5f;
        var ny = dx / length * width * 0.5f;
        var a = new FlagVertex(x0 + nx, y0 + ny, u, uv, c);
        var b = new FlagVertex(x1 + nx, y1 + ny, u, uv, c);
        var d = new FlagVertex(x0 - nx, y0 - ny, u, uv, c);
        var e = new FlagVertex(x1 - nx, y1 - ny, u, uv, c);
        v.Add(a);
        v.Add(d);
        v.Add(b);
        v.Add(b);
        v.Add(d);
        v.Add(e);
    }

    /// <summary>
    /// Draws the current selection shape in pixels: a rectangle, a brush path with a translucent
    /// swath, or a polyline that can close; every edge has a dark underlay.
    /// </summary>
    private void AddSelectionOutline(List<FlagVertex> v, float k, float u, float uv)
    {
        // No outline or no points means nothing to draw.
        if (SelectionOutline is not { Points.Count: > 0 } outline)
        {
            return;
        }

        var dark = new Vector4(0.02f, 0.03f, 0.05f, 1f);
        // The colour differs between removing and adding selections.
        var color = outline.Remove ? new Vector4(0.35f, 0.75f, 1f, 1f) : new Vector4(1f, 0.86f, 0.2f, 1f);

        void Line(Vector2 a, Vector2 b)
        {
            AddLine(v, a.X, a.Y, b.X, b.Y, 3.4f * k, dark, u, uv);
            AddLine(v, a.X, a.Y, b.X, b.Y, 1.6f * k, color, u, uv);
        }

        var points = outline.Points;
        // A rectangle is spanned by the first and last point only; the points between are ignored.
        if (outline.Rectangle && points.Count >= 2)
        {
            var first = points[0];
            var last = points[points.Count - 1];
            Line(first, new Vector2(last.X, first.Y));
            Line(new Vector2(last.X, first.Y), last);
            Line(last, new Vector2(first.X, last.Y));
            Line(new Vector2(first.X, last.Y), first);
            return;
        }

        // Pinselauswahl: die überstrichene Fläche halbtransparent.
        if (outline.BrushWidth > 0f)
        {
            // Multiplying all four channels by 0.28 gives premultiplied colour at 28 % coverage
            // under the overlay blend state.
            var brush = color * 0.28f;
            for (var i = 0; i + 1 < points.Count; i++)
            {
                AddLine(v, points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y, outline.BrushWidth, brush, u, uv);
            }

            // Square caps at both ends fill the corners that the flat line ends leave.
            foreach (var end in new[] { points[0], points[points.Count - 1] })
            {
                AddQuad(v, end.X - outline.BrushWidth / 2f, end.Y - outline.BrushWidth / 2f, outline.BrushWidth, outline.BrushWidth, u, uv, u, uv, brush);
            }
        }

        for (var i = 0; i + 1 < points.Count; i++)
        {
            Line(points[i], points[i + 1]);
        }

        // Closing needs more than two points, otherwise the closing line would repeat the only
        // edge.
        if (outline.Closed && points.Count > 2)
        {
            Line(points[points.Count - 1], points[0]);
        }
    }

    /// <summary>
    /// Every overlay resource may be null or already released, hence the null checks.
    /// </summary>
    private void DisposeFlags()
    {
        foreach (var resource in new IDisposable?[] { _flagVs, _flagPs, _flagLayout, _blendPremultiplied, _rsFlags, _flagAtlas, _flagTexture, _flagVb })
        {
            resource?.Dispose();
        }
    }

    // Würfel zur Ausrichtung der Ansicht.

    private struct CubeConstants
    {
        /// <summary>
        /// A uint and a 12-byte pad fill the first 16 bytes; three colours follow, 64 bytes in all,
        /// matching the 16-byte rows of a constant buffer.
        /// </summary>
        public uint HoverRegion;
        public Vector3 Pad;
        public Vector4 Face;
        public Vector4 Hover;
        public Vector4 Text;
    }

    private struct PartPickConstants
    {
        // Part id (0 = nothing); the rest pads the buffer to 16 bytes.
        public uint Id;
        /// <summary>
        /// Padding brings the struct to 16 bytes, the smallest size of a Direct3D 11 constant
        /// buffer.
        /// </summary>
        public uint Pad0, Pad1, Pad2;
    }

    private ID3D11VertexShader? _cubeVs;
    private ID3D11PixelShader? _cubePs;
    private ID3D11InputLayout? _cubeLayout;
    private ID3D11Buffer? _cubeVb, _cubeCb;
    private ID3D11Texture2D? _cubeTexture;
    private ID3D11ShaderResourceView? _cubeLabels;
    /// <summary>
    /// Also used by DrawFlags for the atlas.
    /// </summary>
    private ID3D11SamplerState? _linearClamp;
    private ID3D11RasterizerState? _rsCube;
    /// <summary>
    /// Depth test off; DrawFlags uses it too.
    /// </summary>
    private ID3D11DepthStencilState? _dsCube;
    private int _cubeVertexCount;
    /// <summary>
    /// Labels built when the language changes wait here until the next view cube draw uploads them.
    /// </summary>
    private object? _pendingCubeLabels;

    /// <summary>
    /// Replaces the label texture; the old view and texture are released first.
    /// </summary>
    private void CreateCubeLabels((byte[] pixels, int width, int height) labels)
    {
        _cubeLabels?.Dispose();
        _cubeTexture?.Dispose();
        _cubeTexture = Device.CreateTexture2D(labels.pixels, OutputFormat, (uint)labels.width, (uint)labels.height, 1, 1,
            BindFlags.ShaderResource, ResourceOptionFlags.None, ResourceUsage.Immutable);
        _cubeLabels = Device.CreateShaderResourceView(_cubeTexture);
    }

    /// <summary>
    /// Builds the bitmap only; GPU upload happens in DrawViewCube on the rendering side.
    /// </summary>
    private void OnLanguageChanged()
    {
        // Die neuen Beschriftungen werden beim nächsten Zeichnen des Würfels hochgeladen.
        _pendingCubeLabels = ViewCube.BuildLabels();
    }

    /// <summary>
    /// Creates the cube's shaders, vertex buffer, label texture, sampler and states, and subscribes
    /// to language changes so the labels can be rebuilt.
    /// </summary>
    private void InitViewCube(Func<string, string, byte[]> compile)
    {
        var cubeVs = compile("CubeVS", "vs_5_0");
        _cubeVs = Device.CreateVertexShader(cubeVs);
        _cubePs = Device.CreatePixelShader(compile("CubePS", "ps_5_0"));
        // Stride is 12 + 12 + 8 + 4 = 36 bytes; REGION lets the pixel shader compare against the
        // hovered region.
        _cubeLayout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 24, 0),
            new InputElementDescription("REGION", 0, Format.R32_UInt, 32, 0),
        }, cubeVs);
        var vertices = ViewCube.BuildVertices();
        _cubeVertexCount = vertices.Length;
        _cubeVb = Device.CreateBuffer(vertices, BindFlags.VertexBuffer);
        _cubeCb = Device.CreateBuffer((uint)Marshal.SizeOf<CubeConstants>(), BindFlags.ConstantBuffer);
        CreateCubeLabels(ViewCube.BuildLabels());
        // Unsubscribed in DisposeViewCube.
        L.Changed += OnLanguageChanged;
        _linearClamp = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
        // Back faces are culled with counter-clockwise front faces, so only the cube faces turned
        // to the viewer are drawn.
        _rsCube = Device.CreateRasterizerState(new RasterizerDescription(CullMode.Back, FillMode.Solid)
            { FrontCounterClockwise = true, DepthClipEnable = false, MultisampleEnable = false });
        _dsCube = Device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.Zero, ComparisonFunction.Always));
    }

    /// <summary>
    /// Draws the cube into its own square viewport on the output; it reads the frame constants of
    /// the last Render for its rotation.
    /// </summary>
    private void DrawViewCube(ID3D11RenderTargetView output, RenderTargets t, bool dark)
    {
        var ctx = Context;
        // Interlocked.Exchange takes the pending labels and clears the slot in one step, so labels
        // set by another thread are neither lost nor uploaded twice; anything other than the
        // expected tuple is ignored.
        if (System.Threading.Interlocked.Exchange(ref _pendingCubeLabels, null) is ValueTuple<byte[], int, int> labels)
        {
            CreateCubeLabels(labels);
        }

        (var ox, var oy, var side) = ViewCube.Rect(t.Width, t.Height);
        var constants = new CubeConstants
        {
            HoverRegion = (uint)ViewCubeHover,
            Face = dark ? new Vector4(0.62f, 0.70f, 0.78f, 1f) : new Vector4(0.86f, 0.90f, 0.94f, 1f),
            Hover = new Vector4(0.35f, 0.69f, 0.88f, 1f),
            Text = dark ? new Vector4(0.06f, 0.12f, 0.19f, 1f) : new Vector4(0.05f, 0.33f, 0.50f, 1f),
        };
        ctx.UpdateSubresource(in constants, _cubeCb);

        ctx.OMSetRenderTargets(output, (ID3D11DepthStencilView?)null);
        ctx.OMSetDepthStencilState(_dsCube);
        ctx.RSSetState(_rsCube);
        // The cube's place and size come from ViewCube.Rect for the current target size.
        ctx.RSSetViewport(new Viewport(ox, oy, side, side));
        ctx.IASetInputLayout(_cubeLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _cubeVb, (uint)Marshal.SizeOf<ViewCube.Vertex>());
        ctx.VSSetShader(_cubeVs);
        ctx.PSSetShader(_cubePs);
        // Frame constants go to the vertex shader and cube constants to pixel slot 2, with labels
        // in texture slot 2.
        ctx.VSSetConstantBuffer(0, _frameCb);
        ctx.PSSetConstantBuffer(2, _cubeCb);
        ctx.PSSetShaderResource(2, _cubeLabels);
        ctx.PSSetSampler(0, _linearClamp);
        ctx.Draw((uint)_cubeVertexCount, 0);
        ctx.PSSetShaderResource(2, null);
        ctx.IASetInputLayout(null);
    }

    /// <summary>
    /// Unsubscribing first keeps a later language change from queuing labels for a disposed
    /// renderer.
    /// </summary>
    private void DisposeViewCube()
    {
        L.Changed -= OnLanguageChanged;
        _cubeVs?.Dispose();
        _cubePs?.Dispose();
        _cubeLayout?.Dispose();
        _cubeVb?.Dispose();
        _cubeCb?.Dispose();
        _cubeLabels?.Dispose();
        _cubeTexture?.Dispose();
        _linearClamp?.Dispose();
        _rsCube?.Dispose();
        _dsCube?.Dispose();
    }

    // Teileauswahl per Maus.

    private ID3D11PixelShader? _partIdPs;
    private ID3D11Buffer? _partPickCb;
    /// <summary>
    /// One-pixel colour, staging and depth textures: PickPart renders only the pixel under the
    /// cursor.
    /// </summary>
    private ID3D11Texture2D? _partTarget, _partStaging, _partDepth;
    private ID3D11RenderTargetView? _partRtv;
    private ID3D11DepthStencilView? _partDsv;

    /// <summary>
    /// The part target stores two uints per pixel: the pick id and, as the doc comment of PickPart
    /// says, the depth bits.
    /// </summary>
    private void InitPartPick(Func<string, string, byte[]> compile)
    {
        _partIdPs = Device.CreatePixelShader(compile("PartIdPS", "ps_5_0"));
        _partPickCb = Device.CreateBuffer((uint)Marshal.SizeOf<PartPickConstants>(), BindFlags.ConstantBuffer);
        _partTarget = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_UInt, 1, 1, 1, 1, BindFlags.RenderTarget));
        _partRtv = Device.CreateRenderTargetView(_partTarget);
        _partStaging = Device.CreateTexture2D(new Texture2DDescription(Format.R32G32_UInt, 1, 1, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        // Its own 1×1 depth buffer, so picking never touches the window's targets.
        _partDepth = Device.CreateTexture2D(new Texture2DDescription(Format.D32_Float, 1, 1, 1, 1, BindFlags.DepthStencil));
        _partDsv = Device.CreateDepthStencilView(_partDepth);
    }

    private void DisposePartPick()
    {
        _partIdPs?.Dispose();
        _partPickCb?.Dispose();
        _partRtv?.Dispose();
        _partTarget?.Dispose();
        _partStaging?.Dispose();
        _partDsv?.Dispose();
        _partDepth?.Dispose();
    }

    /// <summary>Topmost mesh under a screen point (viewport-local pixels), with its view depth (the
    /// distance along the view direction, as PartIdPS writes it in raw float bits), the same measure
    /// that <see cref="PickDepth"/> returns; hidden parts are never picked.</summary>
    public unsafe (SceneObject Obj, int Part, double Depth)? PickPart(int width, int height, Camera camera, Scene scene, Vector4 clipPlane, int x, int y, float globalTransparency = 0f)
    {
        // Out-of-range pixels and focused views return no part.
        if (x < 0 || y < 0 || x >= width || y >= height || scene.FocusPart is not null)
        {
            return null;
        }

        var ctx = Context;
        // Only the fields needed for picking are filled; everything else stays zero.
        var frame = new FrameConstants
        {
            View = camera.ViewMatrix,
            Proj = camera.ProjectionMatrix(width / (double)height, scene.Bounds(true)),
            Viewport = new Vector2(width, height),
            ClipPlane = clipPlane,
            HeightMax = 1f,
        };
        ctx.UpdateSubresource(in frame, _frameCb);
        // Rendering goes to the 1×1 targets only; later Render calls rebind everything they need.
        ctx.OMSetRenderTargets(_partRtv, _partDsv);
        ctx.OMSetBlendState(null);
        // Normal depth test, so the nearest mesh wins the pixel.
        ctx.OMSetDepthStencilState(_dsWrite);
        // Shifting the viewport puts the pixel under the cursor onto the 1×1 target.
        ctx.RSSetViewport(new Viewport(-x, -y, width, height));
        // Faces are not pushed for picking.
        ctx.RSSetState(_rsSolid);
        ctx.IASetInputLayout(_meshLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_meshVs);
        ctx.PSSetShader(_partIdPs);
        ctx.VSSetConstantBuffer(0, _frameCb);
        ctx.PSSetConstantBuffer(0, _frameCb);
        ctx.VSSetConstantBuffer(1, _objectCb);
        ctx.PSSetConstantBuffer(1, _objectCb);
        // The pick id goes to pixel constant slot 3.
        ctx.PSSetConstantBuffer(3, _partPickCb);

        // Picking uses the full meshes, not the reduced ones.
        var coarse = _drawCoarse;
        // Coarse meshes would hit different pixels than the full ones; the flag is restored after
        // picking.
        _drawCoarse = false;
        // Each drawn mesh gets id = its list position + 1, so a cleared pixel (0) means nothing
        // was hit.
        var drawn = new List<(SceneObject, int)>();

        // Set during the first pass if any drawn mesh is transparent, which decides whether a
        // second pass is needed.
        bool anyTransparent = false;
        (uint id, uint bits) Pick(bool skipTransparent)
        {
            // Id cleared to 0 and depth to the far value before each pass.
            ctx.ClearRenderTargetView(_partRtv, new Color4(0, 0, 0, 0));
            ctx.ClearDepthStencilView(_partDsv, DepthStencilClearFlags.Depth, 0f, 0);
            drawn.Clear();
            foreach (var obj in scene.Objects)
            {
                // Hidden objects take part only when hidden objects are shown.
                if (!obj.Visible && !scene.ShowHidden)
                {
                    continue;
                }

                lock (obj.Sync)
                {
                    if (obj.Meshes.Count == 0)
                    {
                        continue;
                    }

                    SetObject(scene, obj);
                    foreach (var mesh in obj.Meshes)
                    {
                        if (mesh.Part >= 0 && obj.HiddenParts.Contains(mesh.Part))
                        {
                            continue;
                        }

                        // Transparency is counted even for skipped meshes, so a second pass knows
                        // it could hit something.
                        if (TransparencyOf(obj, mesh.Part, globalTransparency) > 0)
                        {
                            anyTransparent = true;
                            if (skipTransparent)
                            {
                                continue;
                            }
                        }

                        drawn.Add((obj, mesh.Part));
                        // Each mesh writes its id before its draw, so the id in the pixel belongs
                        // to the last mesh that passed the depth test.
                        var idc = new PartPickConstants { Id = (uint)drawn.Count };
                        ctx.UpdateSubresource(in idc, _partPickCb);
                        DrawMesh(mesh);
                    }
                }
            }

            // The copy and map wait for all pick draws to finish, then both uints are read.
            ctx.CopyResource(_partStaging, _partTarget);
            var r = (uint*)ctx.Map(_partStaging, 0, MapMode.Read, MapFlags.None).DataPointer;
            (uint id, uint bits) result = (*r, r[1]);
            ctx.Unmap(_partStaging, 0);
            return result;
        }

        // Opaque parts first; if only transparent parts lie under the cursor, pick those.
        var (idRaw, bits) = Pick(true);
        // A miss on opaque meshes is repeated with transparent ones only if any exist.
        if (idRaw == 0 && anyTransparent)
        {
            (idRaw, bits) = Pick(false);
        }

        _drawCoarse = coarse;
        ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, (ID3D11DepthStencilView?)null);
        // Zero or an id beyond the list means no part.
        if (idRaw == 0 || idRaw > drawn.Count)
        {
            return null;
        }

        (SceneObject picked, int part) = drawn[(int)idRaw - 1];
        // The id selects object and part; the second channel is reinterpreted as a float depth.
        return (picked, part, BitConverter.UInt32BitsToSingle(bits));
    }

    private static readonly Vector4 PickedTint = new(0.05f, 0.7f, 1f, 1f);
    private const float PickedOpacity = 0.75f;
    private static readonly Vector4 SelectionTint = new(1f, 0.16f, 0.24f, 1f);
    private const float SelectionOpacity = 0.82f;

    /// <summary>
    /// Tints the picked part of each object with a translucent blue, blended over the faces already
    /// drawn at the same depth.
    /// </summary>
    private void DrawPickedParts(Scene scene, List<SceneObject> objects)
    {
        if (scene.FocusPart is not null)
        {
            return;
        }

        var ctx = Context;
        var set = false;
        foreach (var obj in objects)
        {
            // Objects with no picked part or a hidden one are skipped.
            if (obj.PickedPart is not { } part || obj.HiddenParts.Contains(part))
            {
                continue;
            }

            // States and opacity are set once, when the first picked part is found.
            if (!set)
            {
                set = true;
                ctx.RSSetState(_rsSolid);
                ctx.PSSetShader(_meshPs);
                ctx.OMSetBlendState(_blendGhost);
                // GreaterEqual without writing lets the tint pass on the faces of the same part.
                ctx.OMSetDepthStencilState(_dsReadOnly);
                _opacity = PickedOpacity;
            }

            lock (obj.Sync)
            {
                SetObject(scene, obj, colorOverride: PickedTint);
                foreach (var mesh in obj.Meshes)
                {
                    if (mesh.Part == part)
                    {
                        DrawMesh(mesh);
                    }
                }
            }
        }

        if (!set)
        {
            return;
        }
        // Opacity and states are restored only when something was drawn.
        _opacity = 1f;
        ctx.OMSetBlendState(null);
        ctx.OMSetDepthStencilState(_dsWrite);
    }

    /// <summary>
    /// Draws selected triangles of meshes in a translucent red over the faces, using each mesh's
    /// own selection index buffer.
    /// </summary>
    private void DrawMeshSelections(Scene scene, List<SceneObject> objects)
    {
        if (scene.FocusPart is not null)
        {
            return;
        }

        var ctx = Context;
        var set = false;
        foreach (var obj in objects)
        {
            // Objects without a selection overlay are skipped without locking.
            if (!obj.HasSelectionOverlay)
            {
                continue;
            }

            lock (obj.Sync)
            {
                foreach (var mesh in obj.Meshes)
                {
                    if (mesh.SelectionIndices is null || mesh.SelectionCount == 0)
                    {
                        continue;
                    }

                    if (mesh.Part >= 0 && obj.HiddenParts.Contains(mesh.Part))
                    {
                        continue;
                    }

                    // States are set on the first selected mesh found.
                    if (!set)
                    {
                        set = true;
                        ctx.IASetInputLayout(_meshLayout);
                        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                        ctx.VSSetShader(_meshVs);
                        ctx.RSSetState(_rsSolid);
                        ctx.PSSetShader(_meshPs);
                        ctx.OMSetBlendState(_blendGhost);
                        ctx.OMSetDepthStencilState(_dsReadOnly);
                        _opacity = SelectionOpacity;
                    }

                    // plain turns off deviation colouring so the tint shows as set.
                    SetObject(scene, obj, colorOverride: SelectionTint, plain: true);
                    BindMesh(mesh);
                    // The selection index buffer replaces the mesh's own indices; the vertex
                    // streams stay those of BindMesh.
                    ctx.IASetIndexBuffer(mesh.SelectionIndices, Format.R32_UInt, 0);
                    ctx.DrawIndexed(mesh.SelectionCount, 0, 0);
                }
            }
        }

        if (!set)
        {
            return;
        }

        _opacity = 1f;
        ctx.OMSetBlendState(null);
        ctx.OMSetDepthStencilState(_dsWrite);
    }

    /// <summary>
    /// Redraws selected points 1.6 times larger in the selection colour, with the point shaders the
    /// caller left bound.
    /// </summary>
    private void DrawPointSelections(Scene scene, List<SceneObject> objects)
    {
        var ctx = Context;
        var set = false;
        foreach (var obj in objects)
        {
            if (!obj.HasSelectionOverlay)
            {
                continue;
            }

            lock (obj.Sync)
            {
                foreach (var selected in obj.SelectedPoints)
                {
                    // Chunks without a selection have null entries.
                    if (selected is null)
                    {
                        continue;
                    }

                    if (!set)
                    {
                        set = true;
                        // Depth read-only, so the selection only shows where its points are
                        // visible.
                        ctx.OMSetDepthStencilState(_dsReadOnly);
                    }

                    // Point scale 1.6, selection tint, plain colour without deviation.
                    SetObject(scene, obj, 1.6f, SelectionTint, true);
                    ctx.VSSetShaderResource(0, selected.View);
                    ctx.Draw(selected.Count * 6, 0);
                }
            }
        }

        if (set)
        {
            ctx.OMSetDepthStencilState(_dsWrite);
        }
    }

    // Reihenfolgeunabhängige Transparenz (gewichtetes Mischen).

    private ID3D11PixelShader? _oitPs;
    /// <summary>
    /// Weighted blended transparency: transparent meshes add into an accumulation target and
    /// multiply a revealage target, then one full-screen pass blends the result over the opaque
    /// colour.
    /// </summary>
    private ID3D11PixelShader? _oitCompositePs;
    private ID3D11BlendState? _blendOitAccum;
    private ID3D11BlendState? _blendOitComposite;

    /// <summary>
    /// Compiles the two transparency shaders and builds the blend states for accumulating and
    /// compositing.
    /// </summary>
    private void InitTransparency(Func<string, string, byte[]> compile)
    {
        _oitPs = Device.CreatePixelShader(compile("OitPS", "ps_5_0"));
        _oitCompositePs = Device.CreatePixelShader(compile("OitCompositePS", "ps_5_0"));

        var accum = new BlendDescription { IndependentBlendEnable = true };
        // Target 0 sums colour and alpha of all fragments, whatever their order.
        accum.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.One,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        // Target 1 is multiplied by one minus each fragment's output: starting from 1, outputs 0.4
        // and 0.5 leave 0.6 × 0.5 = 0.3.
        accum.RenderTarget[1] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.Zero,
            DestinationBlend = Blend.InverseSourceColor,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _blendOitAccum = Device.CreateBlendState(accum);

        BlendDescription composite = default;
        // The composite adds the shader's colour and scales the opaque colour below by one minus
        // its alpha; the alpha channel of the colour target is kept.
        composite.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _blendOitComposite = Device.CreateBlendState(composite);
    }

    /// <summary>
    /// Each may be null if its creation failed, hence the checks.
    /// </summary>
    private void DisposeTransparency()
    {
        foreach (var resource in new IDisposable?[] { _oitPs, _oitCompositePs, _blendOitAccum, _blendOitComposite })
        {
            resource?.Dispose();
        }
    }

    /// <summary>Transparenz eines Teils (Teil, sonst Objekt, sonst global); unter 0,5 % gilt als deckend, höchstens 95 %.</summary>
    internal static float TransparencyOf(SceneObject obj, int part, float global)
    {
        // A part's own value wins, then the object's value if the object is marked transparent,
        // then the global setting.
        var value = part >= 0 && obj.PartTransparency.TryGetValue(part, out var own)
            ? own
            : obj.Transparent ? obj.Transparency : global;
        // Below 0.005 counts as opaque and values are capped at 0.95: 0.003 gives 0, 0.99 gives
        // 0.95.
        return value < 0.005f ? 0f : Math.Min(value, 0.95f);
    }

    /// <summary>
    /// True when anything about the object could make a part transparent: the global setting, the
    /// object's own value, or any part value of at least 0.005.
    /// </summary>
    internal static bool HasTransparency(SceneObject obj, ViewSettings settings)
    {
        if (settings.GlobalTransparency >= 0.005f || (obj.Transparent && obj.Transparency >= 0.005f))
        {
            return true;
        }

        foreach (var value in obj.PartTransparency.Values)
        {
            if (value >= 0.005f)
            {
                return true;
            }
        }

        return false;
    }

    private bool EnsureOit(RenderTargets t)
    {
        // The transparency targets are created once per target set, on first use.
        if (t.OitAccum is not null && t.OitReveal is not null && t.OitRevealSrv is not null)
        {
            return true;
        }

        // After one failure they are not tried again for this set, so a failing driver is not
        // asked every frame.
        if (t.OitFailed)
        {
            return false;
        }

        try
        {
            t.OitAccum = Device.CreateTexture2D(new Texture2DDescription(Format.R16G16B16A16_Float, (uint)t.Width, (uint)t.Height, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, Samples, 0));
            t.OitAccumRtv = Device.CreateRenderTargetView(t.OitAccum);
            t.OitAccumSrv = Device.CreateShaderResourceView(t.OitAccum);
            t.OitReveal = Device.CreateTexture2D(new Texture2DDescription(Format.R16_Float, (uint)t.Width, (uint)t.Height, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, Samples, 0));
            t.OitRevealRtv = Device.CreateRenderTargetView(t.OitReveal);
            t.OitRevealSrv = Device.CreateShaderResourceView(t.OitReveal);
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException failure)
        {
            // Partly created textures are released before the failure is recorded and logged.
            t.DisposeOit();
            t.OitFailed = true;
            ErrorLog.Write("Puffer für Transparenz", failure);
            return false;
        }
    }

    /// <summary>
    /// Draws the queued transparent parts: accumulate into the two transparency targets with the
    /// opaque depth as read-only test, then composite once into the multisampled colour target.
    /// </summary>
    private void DrawTransparent(Scene scene, List<SceneObject> objects, Camera camera, Bounds3d bounds, ViewSettings settings, RenderTargets t)
    {
        var ctx = Context;
        if (!EnsureOit(t))
        {
            return;
        }

        // Accumulation starts at zero and revealage at one, meaning nothing covers the pixel yet.
        ctx.ClearRenderTargetView(t.OitAccumRtv, new Color4(0f, 0f, 0f, 0f));
        ctx.ClearRenderTargetView(t.OitRevealRtv, new Color4(1f, 1f, 1f, 1f));
        ctx.OMSetRenderTargets([t.OitAccumRtv, t.OitRevealRtv], t.Dsv);
        ctx.OMSetBlendState(_blendOitAccum);
        // Transparent surfaces test against opaque depth but do not write it, so all their layers
        // contribute.
        ctx.OMSetDepthStencilState(_dsReadOnly);
        ctx.RSSetState(_rsSolid);
        ctx.IASetInputLayout(_meshLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_meshVs);
        ctx.PSSetShader(_oitPs);

        // Bezugstiefe für die Gewichtung: Abstand zur Szenenmitte.
        _oitDepthRef = (float)Math.Max(1e-6, bounds.IsEmpty ? camera.FocusDistance : (bounds.Center - camera.Eye).Length);
        // The opaque parts of these objects were drawn in the main loop; here only transparent
        // parts are drawn.
        foreach (var obj in objects)
        {
            lock (obj.Sync)
            {
                SetObject(scene, obj);
                DrawObjectMeshes(scene, obj, false, MeshFilter.Transparent, settings);
            }
        }

        // The composite writes colour only; no depth is bound.
        ctx.OMSetRenderTargets(t.ColorMsRtv, (ID3D11DepthStencilView?)null);
        ctx.OMSetBlendState(_blendOitComposite);
        ctx.OMSetDepthStencilState(_dsOff);
        ctx.RSSetState(_rsPlain);
        ctx.IASetInputLayout(null);
        ctx.VSSetShader(_fullscreenVs);
        ctx.PSSetShader(_oitCompositePs);
        // Both transparency targets are read in the composite and unbound right after the draw.
        ctx.PSSetShaderResources(0, new[] { t.OitAccumSrv, t.OitRevealSrv });
        ctx.Draw(3, 0);
        ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView[2]);

        // The main scene targets and default states are restored for the edge passes that follow.
        ctx.OMSetRenderTargets([t.ColorMsRtv, t.DepthKindRtv], t.Dsv);
        ctx.OMSetBlendState(null);
        ctx.OMSetDepthStencilState(_dsWrite);
        ctx.RSSetState(_rsSolid);
    }
}
