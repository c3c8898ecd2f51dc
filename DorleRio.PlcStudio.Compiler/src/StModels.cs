/*
 * Records that carry ST compile output: a result holds a compilation (CSV export, per-step source
 * locations, temporary devices), a diagnostic with line, column and optional program identity, or
 * both.
 */
using System;
using System.Collections.Generic;

namespace DorleRio.PlcStudio.Compiler;

public sealed record StInstructionLocation(int Step, int Line, int Column);

public sealed record StDiagnostic(string Message, int Line, int Column)
{
    public Guid? ProgramId { get; init; }
    public string ProgramName { get; init; } = "";
}

public sealed record StCompileResult(StCompilation? Compilation, StDiagnostic? Diagnostic)
{
    /// <summary>
    /// Succeeds only when a compilation is present and no diagnostic is set, so a result carrying
    /// both counts as failed.
    /// </summary>
    public bool Succeeded => Compilation is not null && Diagnostic is null;
}

public sealed record StCompilation(
    Ladder.MitsubishiCsvExportResult Csv,
    IReadOnlyList<StInstructionLocation> Locations,
    IReadOnlyList<string> TemporaryDevices);

/// <summary>
/// 链接后程序中的一步对应的ST程序及源码行列。
/// </summary>
public sealed record StProgramLocation(Guid ProgramId, string ProgramName, int Step, int Line, int Column);
