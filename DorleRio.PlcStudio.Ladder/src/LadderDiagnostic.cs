/*
 * Holds one ladder finding: code, severity, message, and optional network and element ids.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderDiagnostic(
    string Code,
    LadderDiagnosticSeverity Severity,
    string Message,
    Guid? NetworkId = null,
    Guid? ElementId = null);
