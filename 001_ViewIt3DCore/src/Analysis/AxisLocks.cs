/*
 * Bit flags that lock movement or rotation per axis; AllMoves and AllTurns each combine three
 * bits.
 */
using System;

namespace ViewIt3D.Core.Analysis;

[Flags]
public enum AxisLocks
{
    None = 0,
    MoveX = 1,
    MoveY = 2,
    MoveZ = 4,
    TurnX = 8,
    TurnY = 16,
    TurnZ = 32,
    AllMoves = MoveX | MoveY | MoveZ,
    AllTurns = TurnX | TurnY | TurnZ,
}
