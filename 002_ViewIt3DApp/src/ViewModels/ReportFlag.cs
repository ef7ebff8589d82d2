using System.Windows.Media;

using ViewIt3D.Core.Geometry;

namespace ViewIt3D.App.ViewModels;

// one flag as drawn and serialised — where it sits and which colour and number it is
public sealed record ReportFlag(
    int Number, double Value,
    Color Color, Vec3d World);
