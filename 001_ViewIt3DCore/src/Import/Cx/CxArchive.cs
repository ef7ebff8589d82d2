using System.Numerics;

namespace ViewIt3D.Core.Import.Cx;
