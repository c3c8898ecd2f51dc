/*
 * Diagnostic severity levels, in rising order: Info, Warning, then Error.
 */
namespace DorleRio.PlcStudio.Compiler;

public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}
