using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Format = Vortice.DXGI.Format;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// Shared-pose handle: viewers aligned into the same reference frame can share one of these
/// and read the pose through it.
/// </summary>
public sealed class SharedPose
{
    /// <summary>
    /// Both start at identity, so a fresh handle leaves every viewer sharing it unmoved.
    /// </summary>
    public RigidTransform Pose { get; set; } = RigidTransform.Identity;
    public RigidTransform BasePose { get; set; } = RigidTransform.Identity;
}
