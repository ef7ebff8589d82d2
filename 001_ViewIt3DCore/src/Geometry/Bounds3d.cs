/*
 * Axis-aligned box that grows to hold points or other boxes, starting inverted so the first
 * included point sets both corners.
 */
namespace ViewIt3D.Core.Geometry;

/// <summary>Axis-aligned bounding box.</summary>
public struct Bounds3d
{
   public static Bounds3d Empty => new()
   {
      Min = new Vec3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
      Max = new Vec3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity)
   };

   public Vec3d Min;
   public Vec3d Max;

   /// <summary>
   /// Empty until something is included: the inverted start has Min.X at positive infinity above
   /// Max.X at negative infinity.
   /// </summary>
   public readonly bool IsEmpty => Min.X > Max.X;
   public readonly Vec3d Center => (Min + Max) * 0.5;
   /// <summary>
   /// An empty box reports zero size rather than negative infinite extents.
   /// </summary>
   public readonly Vec3d Size => IsEmpty ? Vec3d.Zero : Max - Min;

   /// <summary>Half of the diagonal: a radius around the center that contains everything.</summary>
   public readonly double Radius => IsEmpty ? 0 : Size.Length * 0.5;

   public void Include(Vec3d p)
   {
      Min = Vec3d.Min(Min, p);
      Max = Vec3d.Max(Max, p);
   }

   public void Include(Bounds3d b)
   {
      if (b.IsEmpty) return;
      Min = Vec3d.Min(Min, b.Min);
      Max = Vec3d.Max(Max, b.Max);
   }

   public readonly Bounds3d Offset(Vec3d d) => IsEmpty ? this : new Bounds3d { Min = Min + d, Max = Max + d };
}
