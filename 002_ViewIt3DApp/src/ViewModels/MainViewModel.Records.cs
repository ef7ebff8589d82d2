using System;
using System.Buffers;
using System.Collections.Generic;
using Image = System.Windows.Controls.Image;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ViewIt3D.App.Mvvm;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Matrix = System.Windows.Media.Matrix;
using Point = System.Windows.Point;

namespace ViewIt3D.App.ViewModels;

/// <summary>Application shell state, commands, imports, selection, projection and measurements.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Parameters of one deviation report: header, the stated rows, tolerance and measuring window, map legend, statistics and points.</summary>
    private sealed partial record DeviationReportSource;

    /// <summary>One colour-map application prepared for the report: its statistics, pixel extent and legends.</summary>
    private sealed record ReportMap(
        CsfMapKind Kind,
        string Image,
        ViewIt3D.Core.Analysis.CsfMapStatistics Statistics,
        double Min,
        double Max,
        PdfSharp.Drawing.XColor[] Legend,
        PdfSharp.Drawing.XColor[] Bars,
        double? Above60,
        double? Above45);

    /// <summary>A visibility test to one viewpoint: the z-buffer of the scene with the clipping plane applied.</summary>
    private sealed record ScreenTest(
        ScreenMask Mask,
        float[] Depth,
        int Width,
        int Height,
        System.Numerics.Matrix4x4 View,
        System.Numerics.Matrix4x4 Projection,
        System.Numerics.Vector4 ClipPlane,
        System.Numerics.Vector3 Eye,
        System.Numerics.Vector3 Forward,
        bool Perspective,
        bool Through,
        bool Backface)
    {
        /// <summary>The scene point is seen: inside the selection, not behind the clipping plane and not behind matter.</summary>
        public bool Hit(System.Numerics.Vector3 scene)
        {
            // Points on the negative side of the clipping plane are cut away, so they count as
            // unseen even inside the mask.
            if (System.Numerics.Vector4.Dot(new System.Numerics.Vector4(scene, 1f), ClipPlane) < 0f)
            {
                return false;
            }

            var cam = System.Numerics.Vector3.Transform(scene, View);
            var clip = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(cam, 1f), Projection);
            // A W at or near zero puts the point at or behind the eye, where the divide would blow
            // up or flip the image.
            if (clip.W <= 1e-9f)
            {
                return false;
            }

            // Clip space runs from -1 to 1, so an X of 0 lands at Width/2.
            var x = (clip.X / clip.W * 0.5f + 0.5f) * Width;
            // Y is flipped because pixel rows grow downward; a clip Y of 1 gives row 0.
            var y = (0.5f - clip.Y / clip.W * 0.5f) * Height;
            if (!Mask.Contains(x, y))
            {
                return false;
            }

            // Seeing through matter skips the depth test entirely.
            if (Through)
            {
                return true;
            }

            // The nearest matter at the pixel; a few thousandths of the depth allow for the pixel rasterisation itself.
            var buffered = Depth[System.Math.Clamp((int)y, 0, Height - 1) * Width + System.Math.Clamp((int)x, 0, Width - 1)];
            // The camera looks down negative Z, so the distance along the view is -Z. With a
            // buffered 10, anything up to 10.0401 passes.
            var distance = -cam.Z;
            return buffered <= 0f || distance <= (buffered * 1.004f) + 1e-4f;
        }

        /// <summary>The vertex turns towards the viewpoint at all; a degenerate normal, where the shading has nothing, counts as turned.</summary>
        public bool Facing(System.Numerics.Vector3 scene, System.Numerics.Vector3 normal)
        {
            if (Through || Backface || normal == System.Numerics.Vector3.Zero)
            {
                return true;
            }

            // An orthographic view has parallel rays, so every vertex is tested against the one
            // view direction.
            return System.Numerics.Vector3.Dot(normal, Perspective ? Eye - scene : -Forward) > 0f;
        }
    }


}
