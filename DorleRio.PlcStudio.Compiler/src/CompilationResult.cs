/*
 * Carries the diagnostics, the optional program image and the input hash from one compilation.
 */
namespace DorleRio.PlcStudio.Compiler;

public sealed record CompilationResult(
    IReadOnlyList<CompilerDiagnostic> Diagnostics,
    ReadOnlyMemory<byte>? ProgramImage,
    string InputHash,
    string? TargetDescriptor = null,
    string? InstructionSet = null,
    string? CompilerVersion = null)
{
    /// <summary>
    /// True only when an image exists and no diagnostic has Error severity; warnings alone do not
    /// fail it.
    /// </summary>
    public bool Succeeded
        => ProgramImage is not null && Diagnostics.All(item => item.Severity != DiagnosticSeverity.Error);
}
