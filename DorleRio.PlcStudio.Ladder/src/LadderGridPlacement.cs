/*
 * Pairs a row and column with a target row and column, plus a width.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderGridPlacement(
    int Row,
    int Column,
    int TargetRow,
    int TargetColumn,
    int Width);
