/*
 * Packs colour channels into a uint with red in the low byte and alpha in the high byte, and
 * converts 0–1 values to bytes with rounding and clamping.
 */
using System;
using System.Runtime.CompilerServices;

namespace ViewIt3D.Core.Import;

internal static class Rgba
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Pack(byte r, byte g, byte b, byte a = 255) => (uint)(r | g << 8 | b << 16 | a << 24);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte FromUnit(double v) => (byte)Math.Clamp((int)(v * 255 + 0.5), 0, 255);
}
