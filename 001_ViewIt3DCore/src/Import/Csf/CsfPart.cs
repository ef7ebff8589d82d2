/*
 * Seven categories of CSF content part, from LaserPoints at zero to Other.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using ViewIt3D.Core.Analysis;

namespace ViewIt3D.Core.Import.Csf;

public enum CsfPart
{
    LaserPoints,
    FrameData,
    Photos,
    Meshes,
    Calibration,
    Encrypted,
    Other,
}
