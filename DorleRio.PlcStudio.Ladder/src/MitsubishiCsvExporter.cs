/*
 * Holds CSV export output: the content text and its instruction rows, each able to render one
 * display line.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record MitsubishiCsvInstructionRow(
    int Step,
    string Statement,
    string Mnemonic,
    IReadOnlyList<string> Operands,
    string Comment)
{
    /// <summary>
    /// E.g. mnemonic LD, operands [X0] and comment "start" give "LD X0 ; start"; a blank or
    /// whitespace comment adds no suffix.
    /// </summary>
    public string DisplayText =>
        (Operands.Count == 0
            ? Mnemonic
            : Mnemonic + " " + string.Join(' ', Operands)) + (string.IsNullOrWhiteSpace(Comment) ? "" : " ; " + Comment);
}

public sealed record MitsubishiCsvExportResult(
    string Content,
    IReadOnlyList<MitsubishiCsvInstructionRow> Instructions);
