/*
 * Byte-sized combinable flags for Top, Side and Inside faces seen.
 */
using System;

namespace ViewIt3D.Core.Analysis;

[Flags]
public enum FaceSeen : byte
{
    None = 0,
    Top = 1,
    Side = 2,
    Inside = 4,
}
