// Shaders.hlsl: the renderer's shader source, embedded as the manifest resource "Shaders.hlsl".
// Renderer.cs compiles each entry point with vs_5_0 / ps_5_0, PackMatrixRowMajor and the macros
// MSAA (0 or 1) and SAMPLES (the sample count of the scene targets).
// Constant buffers match FrameConstants / ObjectConstants (ShaderConstants.cs) and the
// CubeConstants / PartPickConstants structs in Renderer.cs field for field.
// Depth is reversed (1 near, 0 far). The scene's second target (DepthKind, R32G32) holds the
// linear view depth and the surface kind: 0 background, 1 surface, 2 point.

#ifndef MSAA
#define MSAA 0
#endif
#ifndef SAMPLES
#define SAMPLES 1
#endif

// ---- constant buffers ----------------------------------------------------------------------

cbuffer Frame : register(b0)
{
    row_major float4x4 View;
    row_major float4x4 Proj;
    float2 Viewport;          // target size in pixels
    float PointSize;          // pixels
    float EdlStrength;        // 0 = eye-dome lighting off
    float3 UpView;            // world +Z in view space
    uint Flags;               // 1 flat, 2 highlight backfaces, 4 orthographic, 8 complementary backfaces
    float DepthNear;          // view-depth range of the depth colouring
    float DepthFar;
    uint DevBand;             // ToleranceBand: 0 green, 1 green shades, 2 none
    uint DevSteps;            // 0 = continuous deviation colours
    float HeightMin;          // scene z range of the height colouring
    float HeightMax;
    uint PointColorMode;      // PointColorMode of the view
    uint ColorMap;            // ColorScale of the view
    float ArrowLength;        // pixels
    float EdgeWidth;          // pixels
    float EdgeDash;           // dash length of hidden edges, pixels
    float MeshEdlFactor;      // share of the eye-dome lighting on surfaces
    float4 HiddenEdgeColor;
    float4 ClipPlane;         // keep dot(scene position, plane) >= 0
    float4 BgTop;
    float4 BgBottom;
    float4 WireColor;
    float4 OutlineColor;      // silhouette against the background; alpha = strength
    float4 DrawingColor;      // uncoloured drawing lines
};

cbuffer Object : register(b1)
{
    row_major float4x4 World;
    row_major float4x4 NormalWorld;
    float4 BaseColor;
    uint HasColor;
    uint HasIntensity;
    uint HasClass;
    uint ForceUniform;        // BaseColor only (own colour or a tint)
    float IntensityMin;
    float IntensityMax;
    float PointScale;
    float Opacity;
    uint DevMode;             // 1 = deviation colours
    float DevTolerance;
    float DevToleranceBelow;
    float DevRange;
    float DevRangeBelow;
    uint ObjPointColorMode;   // object's mode + 1, 0 = view setting
    uint ObjColorMap;         // object's scale + 1, 0 = view setting
    uint ColorByHeight;
    float OitDepthRef;        // view distance that weighs 1 in the transparency pass
    uint HasTexture;
    float2 ObjectPad;
};

cbuffer Cube : register(b2)
{
    uint HoverRegion;
    float CubePad0, CubePad1, CubePad2;
    float4 CubeFace;
    float4 CubeHover;
    float4 CubeText;
};

cbuffer PartPick : register(b3)
{
    uint PartId;
    uint PartPad0, PartPad1, PartPad2;
};

// ---- resources -----------------------------------------------------------------------------

struct PackedPoint { float3 Position; uint Color; uint Attr; };   // 20 bytes, PackedPoint.cs
struct Arrow { float3 Position; float3 Direction; };               // 24 bytes, AddDirections

StructuredBuffer<PackedPoint> Points : register(t0);   // PointVS: one point cell
StructuredBuffer<float> PointDeviation : register(t1); // PointVS: the same cell's deviations
StructuredBuffer<Arrow> Arrows : register(t0);         // ArrowVS

Texture2D<float4> ResolvedColor : register(t0);        // CompositePS
#if MSAA
Texture2DMS<float2, SAMPLES> DepthKind : register(t1); // CompositePS
Texture2DMS<float4, SAMPLES> OitAccum : register(t0);  // OitCompositePS
Texture2DMS<float, SAMPLES> OitReveal : register(t1);
#else
Texture2D<float2> DepthKind : register(t1);
Texture2D<float4> OitAccum : register(t0);
Texture2D<float> OitReveal : register(t1);
#endif
Texture2D<float4> CubeLabels : register(t2);
Texture2D<float4> FlagAtlas : register(t3);
Texture2D<float4> MeshTexture : register(t5);
SamplerState LinearClamp : register(s0);
SamplerState TextureSampler : register(s1);

// ---- helpers -------------------------------------------------------------------------------

float4 Unpack(uint c)   // R8G8B8A8 packed as Rgba.Pack (red in the low byte)
{
    return float4(c & 255u, (c >> 8) & 255u, (c >> 16) & 255u, c >> 24) / 255.0;
}

float3 MapColor(float t, uint map)   // ColorScale: 0 Turbo, 1 Rainbow, 2 Gray, 3 Viridis, 4 CoolWarm
{
    t = saturate(t);
    if (map == 1u)
        return saturate(abs(frac((1.0 - t) * (2.0 / 3.0) + float3(1.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0) - 1.0);
    if (map == 2u)
        return t.xxx;
    if (map == 3u)
    {
        float s = t * 4.0;
        float3 c0 = float3(0.267, 0.005, 0.329), c1 = float3(0.229, 0.322, 0.546), c2 = float3(0.128, 0.567, 0.551);
        float3 c3 = float3(0.369, 0.789, 0.383), c4 = float3(0.993, 0.906, 0.144);
        return s < 1.0 ? lerp(c0, c1, s) : s < 2.0 ? lerp(c1, c2, s - 1.0) : s < 3.0 ? lerp(c2, c3, s - 2.0) : lerp(c3, c4, s - 3.0);
    }
    if (map == 4u)
        return t < 0.5 ? lerp(float3(0.23, 0.30, 0.75), float3(0.87, 0.87, 0.87), t * 2.0)
                       : lerp(float3(0.87, 0.87, 0.87), float3(0.71, 0.02, 0.15), t * 2.0 - 1.0);
    // Turbo, polynomial approximation.
    float4 v = float4(1.0, t, t * t, t * t * t);
    float2 v2 = v.zw * v.z;
    return saturate(float3(
        dot(v, float4(0.13572138, 4.61539260, -42.66032258, 132.13108234)) + dot(v2, float2(-152.94239396, 59.28637943)),
        dot(v, float4(0.09140261, 2.19418839, 4.84296658, -14.18503333)) + dot(v2, float2(4.27729857, 2.82956604)),
        dot(v, float4(0.10667330, 12.64194608, -60.58204836, 110.36276771)) + dot(v2, float2(-89.90310912, 27.34824973))));
}

uint ActiveMap() { return ObjColorMap > 0u ? ObjColorMap - 1u : ColorMap; }

float HeightT(float z) { return (z - HeightMin) / max(HeightMax - HeightMin, 1e-6); }

// Deviation colour, the same as the panel's legend (MainViewModel.DeviationColor): inside the
// tolerance green (band 1: lighter towards plus, darker towards minus), outside from the
// tolerance edge to the range edge yellow, orange, red above and mint, blue, navy below, in
// DevSteps steps per side; band 2 has no green band. 1e30 marks a missing value.
float3 DeviationColor(float d)
{
    if (d > 1e20)
        return float3(0.55, 0.55, 0.58);
    float3 green = float3(0.20, 0.78, 0.32);
    float tolA = max(DevTolerance, 1e-9), tolB = max(DevToleranceBelow, 1e-9);
    if (DevBand == 2u)
    {
        tolA = 0.0;
        tolB = 0.0;
    }
    else if (d <= tolA && d >= -tolB)
    {
        if (DevBand == 0u)
            return green;
        return d >= 0.0 ? lerp(green, float3(0.74, 0.96, 0.60), saturate(d / tolA))
                        : lerp(green, float3(0.04, 0.36, 0.14), saturate(-d / tolB));
    }
    float tol = d > 0.0 ? tolA : tolB;
    float range = max(d > 0.0 ? DevRange : DevRangeBelow, tol * 1.001 + 1e-9);
    float t = saturate((abs(d) - tol) / (range - tol));
    if (DevSteps > 1u)
        t = min(floor(t * DevSteps), DevSteps - 1.0) / (DevSteps - 1.0);
    float3 lo = d > 0.0 ? float3(0.98, 0.93, 0.20) : float3(0.25, 0.90, 0.95);
    float3 mid = d > 0.0 ? float3(1.00, 0.55, 0.10) : float3(0.15, 0.55, 0.95);
    float3 hi = d > 0.0 ? float3(0.88, 0.10, 0.10) : float3(0.12, 0.18, 0.80);
    return t < 0.5 ? lerp(lo, mid, t * 2.0) : lerp(mid, hi, (t - 0.5) * 2.0);
}

float3 ClassColor(uint c)   // LAS classes
{
    if (c == 2u) return float3(0.62, 0.47, 0.30);   // ground
    if (c == 3u) return float3(0.60, 0.82, 0.40);   // low vegetation
    if (c == 4u) return float3(0.35, 0.70, 0.30);   // medium vegetation
    if (c == 5u) return float3(0.12, 0.50, 0.18);   // high vegetation
    if (c == 6u) return float3(0.85, 0.35, 0.25);   // building
    if (c == 7u || c == 18u) return float3(1.0, 0.0, 1.0);   // noise
    if (c == 9u) return float3(0.20, 0.45, 0.90);   // water
    return float3(0.70, 0.70, 0.70);
}

// A screen-space offset in pixels added to a clip-space position.
float4 OffsetPixels(float4 clip, float2 pixels)
{
    clip.xy += pixels * 2.0 / Viewport * clip.w;
    return clip;
}

// ---- fullscreen, background, composite -----------------------------------------------------

struct FullscreenOut { float4 Position : SV_Position; float2 Uv : TEXCOORD0; };

FullscreenOut FullscreenVS(uint id : SV_VertexID)
{
    FullscreenOut o;
    float2 p = float2(id == 2u ? 3.0 : -1.0, id == 1u ? 3.0 : -1.0);
    o.Position = float4(p, 0.0, 1.0);
    o.Uv = float2(p.x * 0.5 + 0.5, 0.5 - p.y * 0.5);
    return o;
}

struct SceneOut { float4 Color : SV_Target0; float2 DepthKind : SV_Target1; };

// Gradient from BgTop to BgBottom; also clears the depth/kind target.
SceneOut BackgroundPS(FullscreenOut i)
{
    SceneOut o;
    o.Color = float4(lerp(BgTop.rgb, BgBottom.rgb, saturate(i.Uv.y)), 1.0);
    o.DepthKind = float2(0.0, 0.0);
    return o;
}

// Nearest depth over the pixel's samples, with its kind; (0, 0) where nothing was drawn.
float2 LoadDepthKind(int2 p)
{
    p = clamp(p, int2(0, 0), int2(Viewport) - 1);
#if MSAA
    float2 best = float2(0.0, 0.0);
    [unroll] for (int s = 0; s < SAMPLES; s++)
    {
        float2 v = DepthKind.Load(p, s);
        if (v.x > 0.0 && (best.x <= 0.0 || v.x < best.x))
            best = v;
    }
    return best;
#else
    return DepthKind.Load(int3(p, 0));
#endif
}

struct CompositeOut { float4 Color : SV_Target0; float2 Pick : SV_Target1; };

// Resolved colour with eye-dome lighting (full on points, MeshEdlFactor on surfaces) and a
// silhouette outline on surfaces; writes the view depth to the pick target.
CompositeOut CompositePS(FullscreenOut i)
{
    int2 p = int2(i.Position.xy);
    float3 color = ResolvedColor.Load(int3(p, 0)).rgb;
    float2 center = LoadDepthKind(p);
    if (center.x > 0.0)
    {
        float response = 0.0;
        bool silhouette = false;
        const int2 offsets[4] = { int2(1, 0), int2(-1, 0), int2(0, 1), int2(0, -1) };
        [unroll] for (int k = 0; k < 4; k++)
        {
            float2 n = LoadDepthKind(p + offsets[k]);
            if (n.x > 0.0)
                response += max(0.0, log2(center.x) - log2(n.x));
            else
                silhouette = true;
        }
        float strength = center.y > 1.5 ? EdlStrength : EdlStrength * MeshEdlFactor;
        color *= exp(-response * 25.0 * strength);
        if (silhouette && center.y > 0.5 && center.y < 1.5)
            color = lerp(color, OutlineColor.rgb, OutlineColor.a);
    }
    CompositeOut o;
    o.Color = float4(color, 1.0);
    o.Pick = center;
    return o;
}

// ---- meshes --------------------------------------------------------------------------------

struct MeshIn
{
    float3 Position : POSITION;
    float3 Normal : NORMAL;      // zero when the mesh has none
    float4 Color : COLOR;        // zero when the mesh has none
    float Deviation : DEV;       // 1e30 when missing
    float2 Uv : TEXCOORD0;
};

struct MeshOut
{
    float4 Position : SV_Position;
    float3 ViewPos : TEXCOORD0;
    float3 ViewNormal : TEXCOORD1;
    float4 Color : COLOR;
    float Deviation : TEXCOORD2;
    float2 Uv : TEXCOORD3;
    float Height : TEXCOORD4;
    float Clip : SV_ClipDistance0;
};

MeshOut MeshVS(MeshIn v)
{
    MeshOut o;
    float4 world = mul(float4(v.Position, 1.0), World);
    float4 view = mul(world, View);
    o.Position = mul(view, Proj);
    o.ViewPos = view.xyz;
    o.ViewNormal = mul(float4(mul(float4(v.Normal, 0.0), NormalWorld).xyz, 0.0), View).xyz;
    o.Color = v.Color;
    o.Deviation = v.Deviation;
    o.Uv = v.Uv;
    o.Height = world.z;
    o.Clip = dot(float4(world.xyz, 1.0), ClipPlane);
    return o;
}

// Surface colour before lighting: deviation, tint/own colour, texture, height, vertex colour.
float3 SurfaceColor(MeshOut i)
{
    if (DevMode != 0u)
        return DeviationColor(i.Deviation);
    if (ForceUniform != 0u)
        return BaseColor.rgb;
    if (HasTexture != 0u)
        return MeshTexture.Sample(TextureSampler, i.Uv).rgb;
    if (ColorByHeight != 0u)
        return MapColor(HeightT(i.Height), ActiveMap());
    if (HasColor != 0u && i.Color.a > 0.0)
        return i.Color.rgb;
    return BaseColor.rgb;
}

// Headlight plus a sky/ground ambient; back faces optionally in a signal or complementary colour.
float3 Shade(MeshOut i, bool front)
{
    float3 color = SurfaceColor(i);
    float3 toEye = (Flags & 4u) != 0u ? float3(0.0, 0.0, 1.0) : normalize(-i.ViewPos);
    float3 face = cross(ddy(i.ViewPos), ddx(i.ViewPos));   // outside flow control for fxc
    float3 n = (Flags & 1u) != 0u || dot(i.ViewNormal, i.ViewNormal) < 1e-12 ? face : i.ViewNormal;
    n = normalize(n);
    if (dot(n, toEye) < 0.0)
        n = -n;
    if (!front && (Flags & 2u) != 0u)
        color = (Flags & 8u) != 0u ? 1.0 - color : float3(0.85, 0.45, 0.30);
    float diffuse = saturate(dot(n, toEye));
    float sky = dot(n, UpView) * 0.5 + 0.5;
    float specular = pow(diffuse, 40.0) * 0.15;
    return color * (0.25 + 0.10 * sky + 0.65 * diffuse) + specular;
}

SceneOut MeshPS(MeshOut i, bool front : SV_IsFrontFace)
{
    SceneOut o;
    o.Color = float4(Shade(i, front), Opacity);
    o.DepthKind = float2(-i.ViewPos.z, 1.0);
    return o;
}

// Wire lines; in drawing style also the faces that only fill depth and the second target.
SceneOut WirePS(MeshOut i)
{
    SceneOut o;
    o.Color = float4(WireColor.rgb, 1.0);
    o.DepthKind = float2(-i.ViewPos.z, 1.0);
    return o;
}

// Part picking: the part id and the view depth (as raw bits) into an R32G32_UInt target.
uint2 PartIdPS(MeshOut i) : SV_Target
{
    return uint2(PartId, asuint(-i.ViewPos.z));
}

// ---- transparency (weighted blended) --------------------------------------------------------

struct OitOut { float4 Accum : SV_Target0; float4 Reveal : SV_Target1; };

OitOut OitPS(MeshOut i, bool front : SV_IsFrontFace)
{
    float a = Opacity;
    float z = -i.ViewPos.z / max(OitDepthRef, 1e-6);
    float w = a * clamp(3.0 / (1e-5 + pow(abs(z) * 0.5, 4.0)), 1e-2, 3e3);
    OitOut o;
    o.Accum = float4(Shade(i, front) * a, a) * w;
    o.Reveal = a.xxxx;
    return o;
}

// Resolves the accumulated layers over the opaque image (blend One, InvSrcAlpha).
float4 OitCompositePS(FullscreenOut i) : SV_Target
{
    int2 p = int2(i.Position.xy);
#if MSAA
    float4 accum = 0.0;
    float reveal = 0.0;
    [unroll] for (int s = 0; s < SAMPLES; s++)
    {
        accum += OitAccum.Load(p, s);
        reveal += OitReveal.Load(p, s);
    }
    accum /= SAMPLES;
    reveal /= SAMPLES;
#else
    float4 accum = OitAccum.Load(int3(p, 0));
    float reveal = OitReveal.Load(int3(p, 0));
#endif
    float alpha = 1.0 - reveal;
    if (alpha < 1e-4)
        discard;
    return float4(accum.rgb / max(accum.a, 1e-5) * alpha, alpha);
}

// ---- points --------------------------------------------------------------------------------

struct PointOut
{
    float4 Position : SV_Position;
    float4 Color : COLOR;
    float2 Corner : TEXCOORD0;
    float Depth : TEXCOORD1;
    float Clip : SV_ClipDistance0;
};

static const float2 QuadCorners[6] =
{
    float2(-1.0, -1.0), float2(1.0, -1.0), float2(1.0, 1.0),
    float2(-1.0, -1.0), float2(1.0, 1.0), float2(-1.0, 1.0),
};

// PointColorMode: 0 Auto, 1 Rgb, 2 Intensity, 3 Height, 4 Classification, 5 Uniform, 6 Depth,
// 7 HeightContours, 8 IntensityColored.
float3 PointColor(PackedPoint p, uint index, float height, float depth)
{
    if (DevMode != 0u)
        return DeviationColor(PointDeviation[index]);
    if (ForceUniform != 0u)
        return BaseColor.rgb;
    uint mode = ColorByHeight != 0u ? 3u : ObjPointColorMode > 0u ? ObjPointColorMode - 1u : PointColorMode;
    float3 rgb = HasColor != 0u ? Unpack(p.Color).rgb : BaseColor.rgb;
    float intensity = saturate(((p.Attr & 0xFFFFu) - IntensityMin) / max(IntensityMax - IntensityMin, 1.0));
    if (mode == 2u && HasIntensity != 0u)
        return intensity.xxx;
    if (mode == 3u || mode == 7u)
    {
        float t = saturate(HeightT(height));
        float3 c = MapColor(t, ActiveMap());
        return mode == 7u && frac(t * 20.0) < 0.1 ? c * 0.55 : c;
    }
    if (mode == 4u && HasClass != 0u)
        return ClassColor((p.Attr >> 16) & 0xFFu);
    if (mode == 5u)
        return float3(0.72, 0.72, 0.72);
    if (mode == 6u)
        return MapColor((depth - DepthNear) / max(DepthFar - DepthNear, 1e-6), ActiveMap());
    if (mode == 8u && HasIntensity != 0u)
        return rgb * (0.2 + 0.8 * intensity);
    return rgb;
}

// Six vertices per point: a screen-aligned square of PointSize * PointScale pixels.
PointOut PointVS(uint id : SV_VertexID)
{
    uint index = id / 6u;
    float2 corner = QuadCorners[id % 6u];
    PackedPoint p = Points[index];
    float4 world = mul(float4(p.Position, 1.0), World);
    float4 view = mul(world, View);
    PointOut o;
    o.Position = OffsetPixels(mul(view, Proj), corner * PointSize * PointScale * 0.5);
    o.Depth = -view.z;
    o.Color = float4(PointColor(p, index, world.z, o.Depth), 1.0);
    o.Corner = corner;
    o.Clip = dot(float4(world.xyz, 1.0), ClipPlane);
    return o;
}

// Round points.
SceneOut PointPS(PointOut i)
{
    if (dot(i.Corner, i.Corner) > 1.0)
        discard;
    SceneOut o;
    o.Color = i.Color;
    o.DepthKind = float2(i.Depth, 2.0);
    return o;
}

// ---- direction arrows ------------------------------------------------------------------------

struct ColorOut
{
    float4 Position : SV_Position;
    float4 Color : COLOR;
    float Clip : SV_ClipDistance0;
};

// Nine vertices per arrow: a shaft quad and a head triangle, ArrowLength pixels on screen,
// foreshortened with the direction's tilt towards the viewer; coloured by direction.
ColorOut ArrowVS(uint id : SV_VertexID)
{
    static const float2 shape[9] =   // (along 0..1, across in pixels)
    {
        float2(0.0, -1.0), float2(0.7, -1.0), float2(0.7, 1.0),
        float2(0.0, -1.0), float2(0.7, 1.0), float2(0.0, 1.0),
        float2(0.7, -4.0), float2(1.0, 0.0), float2(0.7, 4.0),
    };
    Arrow a = Arrows[id / 9u];
    float2 s = shape[id % 9u];
    float4 world = mul(float4(a.Position, 1.0), World);
    float3 dir = mul(float4(a.Direction, 0.0), World).xyz;
    dir /= max(length(dir), 1e-12);
    float3 dirView = mul(float4(dir, 0.0), View).xyz;
    float len = length(dirView.xy);
    float2 along = len > 1e-6 ? dirView.xy / len : float2(1.0, 0.0);
    float2 across = float2(-along.y, along.x);
    ColorOut o;
    o.Position = OffsetPixels(mul(mul(world, View), Proj), along * s.x * ArrowLength * len + across * s.y);
    o.Color = float4(0.25 + 0.75 * abs(dir), 1.0);
    o.Clip = dot(float4(world.xyz, 1.0), ClipPlane);
    return o;
}

float4 ArrowPS(ColorOut i) : SV_Target
{
    return i.Color;
}

// ---- edges ---------------------------------------------------------------------------------

struct EdgeIn
{
    float3 A : POSITION0;
    float3 B : POSITION1;
    float4 Color : COLOR0;   // alpha 0: uncoloured CAD edge; alpha 1/255: uncoloured drawing line
    uint Vertex : SV_VertexID;
};

struct EdgeOut
{
    float4 Position : SV_Position;
    float4 Color : COLOR;
    noperspective float Along : TEXCOORD0;   // pixels from the start, for dashes
    float Clip : SV_ClipDistance0;
};

// Six vertices per edge instance: a quad EdgeWidth pixels wide, cut at the near plane.
EdgeOut EdgeVS(EdgeIn v)
{
    float2 s = QuadCorners[v.Vertex % 6u];   // x: -1 start, 1 end; y: side
    float4 wa = mul(float4(v.A, 1.0), World), wb = mul(float4(v.B, 1.0), World);
    float4 ca = mul(mul(wa, View), Proj), cb = mul(mul(wb, View), Proj);
    const float nearW = 1e-5;
    if (ca.w < nearW) { float t = (nearW - ca.w) / (cb.w - ca.w); ca = lerp(ca, cb, t); wa = lerp(wa, wb, t); }
    if (cb.w < nearW) { float t = (nearW - cb.w) / (ca.w - cb.w); cb = lerp(cb, ca, t); wb = lerp(wb, wa, t); }
    float2 pa = ca.xy / ca.w * Viewport * 0.5, pb = cb.xy / cb.w * Viewport * 0.5;
    float2 d = pb - pa;
    float len = length(d);
    d = len > 1e-6 ? d / len : float2(1.0, 0.0);
    bool atEnd = s.x > 0.0;
    EdgeOut o;
    o.Position = OffsetPixels(atEnd ? cb : ca, float2(-d.y, d.x) * s.y * EdgeWidth * 0.5);
    o.Along = atEnd ? len : 0.0;
    float4 c = v.Color;
    o.Color = c.a == 0.0 ? WireColor : c.a < 1.5 / 255.0 ? DrawingColor : float4(c.rgb, 1.0);
    o.Clip = dot(float4((atEnd ? wb : wa).xyz, 1.0), ClipPlane);
    return o;
}

float4 EdgePS(EdgeOut i) : SV_Target
{
    return i.Color;
}

// Edges behind surfaces: dashed, in HiddenEdgeColor.
float4 HiddenEdgePS(EdgeOut i) : SV_Target
{
    if (frac(i.Along / (2.0 * max(EdgeDash, 1.0))) > 0.5)
        discard;
    return HiddenEdgeColor;
}

// ---- axis cross ----------------------------------------------------------------------------

// 18 vertices: one thick line per axis from the centre of its small viewport, turned by View.
ColorOut AxisVS(uint id : SV_VertexID)
{
    uint axis = id / 6u;
    float2 s = QuadCorners[id % 6u];
    float3 unit = float3(axis == 0u, axis == 1u, axis == 2u);
    float3 d = mul(float4(unit, 0.0), View).xyz;
    float2 dir = length(d.xy) > 1e-4 ? normalize(d.xy) : float2(1.0, 0.0);
    float2 p = d.xy * 0.75 * (s.x * 0.5 + 0.5) + float2(-dir.y, dir.x) * s.y * 0.035;
    ColorOut o;
    o.Position = float4(p, 0.5, 1.0);
    o.Color = axis == 0u ? float4(0.93, 0.33, 0.30, 1.0) : axis == 1u ? float4(0.45, 0.82, 0.30, 1.0) : float4(0.30, 0.60, 0.98, 1.0);
    o.Clip = 1.0;
    return o;
}

float4 AxisPS(ColorOut i) : SV_Target
{
    return i.Color;
}

// ---- overlay flags, measures, gizmo (premultiplied) -----------------------------------------

struct FlagIn { float2 Position : POSITION; float2 Uv : TEXCOORD0; float4 Color : COLOR; };
struct FlagOut { float4 Position : SV_Position; float2 Uv : TEXCOORD0; float4 Color : COLOR; };

FlagOut FlagVS(FlagIn v)   // Position in pixels, origin top left
{
    FlagOut o;
    o.Position = float4(v.Position.x / Viewport.x * 2.0 - 1.0, 1.0 - v.Position.y / Viewport.y * 2.0, 0.0, 1.0);
    o.Uv = v.Uv;
    o.Color = v.Color;
    return o;
}

float4 FlagPS(FlagOut i) : SV_Target
{
    return FlagAtlas.Sample(LinearClamp, i.Uv) * i.Color;
}

// ---- view cube -----------------------------------------------------------------------------

struct CubeIn { float3 Position : POSITION; float3 Normal : NORMAL; float2 Uv : TEXCOORD0; uint Region : REGION; };
struct CubeOut
{
    float4 Position : SV_Position;
    float3 Normal : NORMAL;
    float2 Uv : TEXCOORD0;
    nointerpolation uint Region : REGION;
};

static const float CubeScale = 0.55;   // ViewCube.Scale

CubeOut CubeVS(CubeIn v)
{
    CubeOut o;
    float3 p = mul(float4(v.Position, 0.0), View).xyz * CubeScale;
    o.Position = float4(p.xy, 0.5, 1.0);
    o.Normal = mul(float4(v.Normal, 0.0), View).xyz;
    o.Uv = v.Uv;
    o.Region = v.Region;
    return o;
}

// Face centres bright, edges and corners darker, the hovered region highlighted, labels on top.
float4 CubePS(CubeOut i) : SV_Target
{
    int3 r = int3(i.Region / 9u, i.Region / 3u % 3u, i.Region % 3u) - 1;
    int axes = abs(r.x) + abs(r.y) + abs(r.z);
    float3 color = i.Region == HoverRegion ? CubeHover.rgb : CubeFace.rgb * (axes == 1 ? 1.0 : axes == 2 ? 0.88 : 0.78);
    color *= 0.75 + 0.25 * saturate(normalize(i.Normal).z);
    float label = CubeLabels.Sample(LinearClamp, i.Uv).a;   // U = -1 marks quads without a label
    if (i.Uv.x >= 0.0)
        color = lerp(color, CubeText.rgb, label);
    return float4(color, 1.0);
}
