/*
 * Holds one diagnostic for a grid row, optionally narrowed to a column or element.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderGridDiagnostic(
    string Code,
    LadderDiagnosticSeverity Severity,
    string Message,
    Guid RowId,
    int? Column = null,
    Guid? ElementId = null);
