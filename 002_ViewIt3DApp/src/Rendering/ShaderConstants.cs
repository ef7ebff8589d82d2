using System.Numerics;
using System.Runtime.InteropServices;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Per-frame constants, cbuffer Frame (b0) in Shaders.hlsl. Fields are ordered so that no vector
/// crosses a 16-byte register; the size (320 bytes) is a multiple of 16, as constant buffers need.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FrameConstants
{
    public Matrix4x4 View;
    public Matrix4x4 Proj;
    public Vector2 Viewport;
    public float PointSize;
    public float EdlStrength;
    public Vector3 UpView;
    /// <summary>1 flat shading, 2 highlight backfaces, 4 orthographic, 8 complementary backfaces.</summary>
    public uint Flags;
    public float DepthNear;
    public float DepthFar;
    public uint DevBand;
    public uint DevSteps;
    public float HeightMin;
    public float HeightMax;
    public uint PointColorMode;
    public uint ColorMap;
    public float ArrowLength;
    public float EdgeWidth;
    public float EdgeDash;
    public float MeshEdlFactor;
    public Vector4 HiddenEdgeColor;
    public Vector4 ClipPlane;
    public Vector4 BgTop;
    public Vector4 BgBottom;
    public Vector4 WireColor;
    public Vector4 OutlineColor;
    public Vector4 DrawingColor;
}

/// <summary>
/// Per-object constants, cbuffer Object (b1) in Shaders.hlsl; 224 bytes, the last two floats pad.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ObjectConstants
{
    public Matrix4x4 World;
    public Matrix4x4 NormalWorld;
    public Vector4 BaseColor;
    public uint HasColor;
    public uint HasIntensity;
    public uint HasClass;
    public uint ForceUniform;
    public float IntensityMin;
    public float IntensityMax;
    public float PointScale;
    public float Opacity;
    public uint DevMode;
    public float DevTolerance;
    public float DevToleranceBelow;
    public float DevRange;
    public float DevRangeBelow;
    /// <summary>The object's PointColorMode plus one; 0 takes the frame's.</summary>
    public uint ObjPointColorMode;
    /// <summary>The object's ColorScale plus one; 0 takes the frame's.</summary>
    public uint ObjColorMap;
    public uint ColorByHeight;
    public float OitDepthRef;
    public uint HasTexture;
    public float Pad0, Pad1;
}
