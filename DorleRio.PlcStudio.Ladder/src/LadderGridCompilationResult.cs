/*
 * Holds a compilation's program, CSV export and diagnostics; success needs both outputs present
 * and no Error-severity diagnostic, so warnings still pass.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderGridCompilationResult(
    LadderGridProgram? Program,
    MitsubishiCsvExportResult? Csv,
    IReadOnlyList<LadderGridDiagnostic> Diagnostics)
{
    public bool Succeeded => Program is not null
        && Csv is not null
        && Diagnostics.All(item => item.Severity != LadderDiagnosticSeverity.Error);
}
