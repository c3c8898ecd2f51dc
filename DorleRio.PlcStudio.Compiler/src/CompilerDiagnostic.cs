/*
 * One compiler message, optionally tied to a network or element by id.
 */
namespace DorleRio.PlcStudio.Compiler;

public sealed record CompilerDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    Guid? NetworkId = null,
    Guid? ElementId = null);
