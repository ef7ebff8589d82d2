/*
 * Holds one fixed measurement from A to B and builds its display texts from it: the distance,
 * signed per-axis deltas, an optional angle and a localized kind name. DetailText and Label put
 * these pieces together differently for point–point and plane-based kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using ViewIt3D.Core.Analysis;
using ViewIt3D.Core.Geometry;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.ViewModels;

// one measurement from A to B — between two points, or taken from planes with an optional angle
public sealed class Measurement
{
    public Measurement(int number, Vec3d a, Vec3d b, MeasureKind kind = MeasureKind.PointPoint,
        double? angleDegrees = null, IReadOnlyList<GeometryElement>? planes = null)
    {
        Kind = kind;
        AngleDegrees = angleDegrees;
        // A null planes list becomes an empty array, so Planes is never null.
        Planes = planes ?? Array.Empty<GeometryElement>();
        Number = number;
        A = a;
        B = b;
    }

    public MeasureKind Kind { get; }
    public double? AngleDegrees { get; }
    public IReadOnlyList<GeometryElement> Planes { get; }

    /// <summary>
    /// Every kind other than the two plane kinds falls back to the point–point text.
    /// </summary>
    public string KindText => Kind switch
    {
        MeasureKind.PlanePoint => L.T("Ebene – Punkt"),
        MeasureKind.PlanePlane => L.T("Ebene – Ebene"),
        _ => L.T("Punkt – Punkt"),
    };

    /// <summary>
    /// Two decimals in the current culture, so 45.678 gives "45.68°" where the decimal separator is
    /// a dot; empty when there is no angle.
    /// </summary>
    public string AngleText => AngleDegrees is { } angle
        ? angle.ToString("0.00", CultureInfo.CurrentCulture) + "°"
        : "";

    public string DetailText
    {
        get
        {
            if (Kind == MeasureKind.PointPoint)
                return DeltaText;

            // Plane kinds lead with the kind name, and add the angle only when one is set.
            return AngleDegrees.HasValue
                ? $"{KindText}   {L.T("Winkel")} {AngleText}   {DeltaText}"
                : KindText + "   " + DeltaText;
        }
    }

    public Measurement Copy() => new(Number, A, B, Kind, AngleDegrees, Planes);

    public int Number { get; }
    public Vec3d A { get; }
    public Vec3d B { get; }

    /// <summary>
    /// For A (0,0,0) and B (3,4,0) the distance is 5; Dx, Dy and Dz keep their sign as B minus A.
    /// </summary>
    public double Distance => (B - A).Length;
    public double Dx => B.X - A.X;
    public double Dy => B.Y - A.Y;
    public double Dz => B.Z - A.Z;

    public string DistanceText => MeasureFormat.LengthText(Distance);

    public string DeltaText =>
        $"ΔX {MeasureFormat.SignedLength(Dx)}   ΔY {MeasureFormat.SignedLength(Dy)}   ΔZ {MeasureFormat.SignedLength(Dz)}";

    /// <summary>
    /// Two lines: number and distance first, then the deltas for point–point or the kind name
    /// otherwise.
    /// </summary>
    public string Label => Kind == MeasureKind.PointPoint
        ? $"M{Number}   {DistanceText}\n{DeltaText}"
        : $"M{Number}   {DistanceText}{(AngleDegrees.HasValue ? "   " + AngleText : "")}\n{KindText}";

    public string Points =>
        $"A  {MeasureFormat.Length(A.X)} / {MeasureFormat.Length(A.Y)} / {MeasureFormat.Length(A.Z)}\n" +
        $"B  {MeasureFormat.Length(B.X)} / {MeasureFormat.Length(B.Y)} / {MeasureFormat.Length(B.Z)}";
}
