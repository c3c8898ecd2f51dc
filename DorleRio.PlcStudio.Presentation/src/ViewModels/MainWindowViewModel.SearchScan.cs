/*
 * Supports searching a ladder program. A FindScan value carries one pass's options, an operand
 * cache and its results, and is passed by ref so that cache entries and the sequence counter
 * persist across calls. Add tests each candidate field and appends a numbered result only when it
 * matches.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed record ProgramUiState(ObservableCollection<LadderGridRowViewModel> GridRows,
        ObservableCollection<object> DisplayRows, double[] ColumnWidths, double GutterWidth,
        double DisplayContentWidth, Guid SelectedRowId, int SelectedColumn, Guid? SelectedElementId,
        LadderElementKind? SelectedElementKind);

    private sealed record SearchReplaceTransaction(LadderGridProgram BeforeProgram, LadderGridProgram AfterProgram,
        DeviceComment[] BeforeComments, DeviceComment[] AfterComments);

    /// <summary>
    /// Text after the first semicolon is ignored, so "end ; stop" counts as END, while "END1" does
    /// not.
    /// </summary>
    internal static bool IsEndInstructionText(string text)
    {
        var comment = text.IndexOf(';');
        var code = comment >= 0 ? text[..comment] : text;
        return code.Trim().Equals("END", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One search pass: the options, the operand cache and the results found so far.</summary>
    private struct FindScan
    {
        public List<LadderSearchResultViewModel> result;
        public Dictionary<string, string> normalizedOperands;
        public string scope, query, normalizedQuery;
        public bool matchCase, whole;
        public int sequence;
    }

    private sealed class ProgramCompilationException(string message) : FormatException(message);

    /// <summary>
    /// Each distinct operand is normalized once per scan; repeated operands reuse the cached value.
    /// </summary>
    private static string NormalizedOperand(string operand, ref FindScan scan)
    {
        if (!scan.normalizedOperands.TryGetValue(operand, out var normalized))
        { normalized = NormalizeSearchOperand(operand); scan.normalizedOperands[operand] = normalized; }
        return normalized;
    }

    /// <summary>
    /// The scope "all" accepts every category; any other scope accepts only its own category.
    /// </summary>
    private static bool WantsField(string category, ref FindScan scan) => scan.scope == "all" || scan.scope == category;

    /// <summary>
    /// Whole-word matching applies if the scan requests it or the field forces it.
    /// </summary>
    private static bool MatchesQuery(string text, bool fieldWhole, ref FindScan scan) =>
        Matches(text, scan.query, scan.matchCase, scan.whole | fieldWhole);

    /// <summary>
    /// The step is shown when given or stored on the row, and the row is shown one-based. Step 12,
    /// row index 3, column 2 gives "步 12 · 行 4 · 列 2".
    /// </summary>
    internal static string Location(LadderGridRow row, int rowIndex, int? column = null, int? step = null) =>
        (step ?? row.SourceStep) is { } s ? $"步 {s} · 行 {rowIndex + 1}" + (column is { } c ? $" · 列 {c}" : "")
            : $"行 {rowIndex + 1}" + (column is { } fallbackColumn ? $" · 列 {fallbackColumn}" : "");

    private static void Add(LadderSearchField field, string kind, string location, string content,
        Guid? rowId, int rowIndex, int? column, Guid? elementId, int detail, string? address,
        bool replaceable, ref FindScan scan)
    {
        // Operand and device-address fields need full equality after normalization, not a
        // substring match. Step fields always match whole words. The sequence number advances only
        // when a result is added.
        if (field is LadderSearchField.Operand or LadderSearchField.DeviceCommentAddress
            ? NormalizedOperand(content, ref scan).Equals(scan.normalizedQuery, StringComparison.OrdinalIgnoreCase)
            : MatchesQuery(content, field == LadderSearchField.Step, ref scan))
            scan.result.Add(new LadderSearchResultViewModel(scan.sequence++, field, kind, location, content,
                rowId, rowIndex, column, elementId, detail, address, replaceable));
    }
}
