/*
 * Immutable records that carry a ladder CSV import's parsed instructions, raw source rows,
 * resulting grid program, diagnostics and progress reports.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderCsvInstruction(int Step, string Mnemonic, string Operand, string Comment)
{
    /// <summary>
    /// Defaults to empty rather than null when the initializer omits it.
    /// </summary>
    public string Parameter { get; init; } = string.Empty;
}

public sealed record LadderCsvImportResult(
    LadderGridProgram Program,
    string Title,
    string PlcInfo,
    IReadOnlyList<LadderCsvInstruction> Instructions,
    IReadOnlyList<IReadOnlyList<string>> SourceRows)
{
    /// <summary>
    /// Both diagnostic lists default to empty arrays, so callers can enumerate them without null
    /// checks unless explicitly set.
    /// </summary>
    public IReadOnlyList<LadderCsvDiagnostic> Diagnostics { get; init; } = Array.Empty<LadderCsvDiagnostic>();
    public IReadOnlyList<LadderGridDiagnostic> ValidationDiagnostics { get; init; } = Array.Empty<LadderGridDiagnostic>();
};

/// <summary>
/// SourceStep is nullable, so a diagnostic need not carry a step.
/// </summary>
public sealed record LadderCsvDiagnostic(int SourceLine, int? SourceStep, string SourceText, string Message, Guid RowId);

/// <summary>
/// Row counts default to zero when a progress report omits them.
/// </summary>
public sealed record LadderImportProgress(int Percent, string Stage, int CompletedRows = 0, int TotalRows = 0);
