/*
 * Two depth projections, Camera and Grid; Camera is the zero default.
 */
namespace ViewIt3D.Core.Import;

public enum DepthProjection
{
    Camera,
    Grid,
}
