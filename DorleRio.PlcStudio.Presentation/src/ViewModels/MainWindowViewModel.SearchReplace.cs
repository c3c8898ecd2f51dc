/*
 * Finds and replaces text across a ladder program and its global device comments.
 * BuildSearchResults walks each row's annotations, pointer labels, step numbers and cell
 * instructions, then the comment table, and offers every field to Add, which uses the shared
 * FindScan state to decide what is kept. Device addresses are compared through
 * NormalizeSearchOperand, so differently written forms of one device can match. PreviewReplacement
 * fills in each result's replacement text. ReplaceSearchResultsAsync applies it only while the
 * program and comments still match the search snapshots, compiling and re-checking the candidate
 * before committing it as one undoable step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds results in row order, then appends global comments in ordinal address order. Throws
    /// OperationCanceledException when cancelled returns true, checked once per row and once per
    /// comment.
    /// </summary>
    private static List<LadderSearchResultViewModel> BuildSearchResults(
        LadderGridProgram program,
        IReadOnlyList<DeviceComment> comments,
        string query,
        string scope,
        bool matchCase,
        bool whole,
        Func<bool> cancelled)
    {
        List<LadderSearchResultViewModel> result = [];
        // Maps a normalized operand to the first row and column where it appears, so a global
        // comment can be located in the ladder; later occurrences are ignored by TryAdd.
        Dictionary<string, (Guid? rowId, int rowIndex, int? column)> commentRows =
            new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> normalizedOperands = new(StringComparer.OrdinalIgnoreCase);
        string normalizedQuery = Normalize(query);
        // The scan value is passed by ref to Add and WantsField, so the result list, query forms
        // and running sequence are shared across every call in this method.
        FindScan scan = new() { result = result, normalizedOperands = normalizedOperands, scope = scope, query = query,
            normalizedQuery = normalizedQuery, matchCase = matchCase, whole = whole, sequence = 1 };
        // Wraps Add so callers learn whether the candidate was kept, by comparing the list count
        // before and after; comparisonValue falls back to the raw query.
        bool AddResult(
            LadderSearchField field,
            string kind,
            string location,
            string content,
            Guid? rowId,
            int rowIndex,
            int? column,
            Guid? elementId,
            int operandIndex = -1,
            string? comparisonValue = null,
            bool canReplace = true)
        {
            int count = scan.result.Count;
            Add(field, kind, location, content, rowId, rowIndex, column, elementId, operandIndex,
                comparisonValue ?? query, canReplace, ref scan);
            return scan.result.Count > count;
        }

        for (int rowIndex = 0; rowIndex < program.Rows.Count; rowIndex++)
        {
            if (cancelled()) throw new OperationCanceledException();
            LadderGridRow row = program.Rows[rowIndex];
            if (WantsField("annotation", ref scan))
            {
                // Import error and import source text can be found but are marked not replaceable;
                // statement and row comment can be replaced.
                if (row.Statement.Length > 0)
                    AddResult(LadderSearchField.Statement, "梯级声明",
                        Location(row, rowIndex), row.Statement, row.RowId,
                        rowIndex, null, null);
                if (row.Comment.Length > 0)
                    AddResult(LadderSearchField.RowComment, "梯级注释",
                        Location(row, rowIndex), row.Comment, row.RowId,
                        rowIndex, null, null);
                if (row.ImportError.Length > 0)
                    AddResult(LadderSearchField.ImportError, "导入错误",
                        Location(row, rowIndex), row.ImportError, row.RowId,
                        rowIndex, null, null, canReplace: false);
                if (row.ImportSource.Length > 0)
                    AddResult(LadderSearchField.ImportSource, "导入原文",
                        Location(row, rowIndex), row.ImportSource, row.RowId,
                        rowIndex, null, null, canReplace: false);
            }
            // The label's index in PointerLabels is passed as operandIndex so a result can point
            // back to that specific label.
            if (WantsField("label", ref scan))
                for (int index = 0; index < row.PointerLabels.Count; index++)
                {
                    LadderPointerLabel label = row.PointerLabels[index];
                    AddResult(
                        LadderSearchField.PointerName, "P 标签",
                        Location(row, rowIndex, null, label.SourceStep), label.Name,
                        row.RowId, rowIndex, null, null, index);
                    if (label.Comment.Length > 0)
                        AddResult(LadderSearchField.PointerComment,
                            "P 标签注释", Location(row, rowIndex, null, label.SourceStep),
                            label.Comment, row.RowId, rowIndex, null, null, index);
                }
            // Step numbers are only offered while the program's numbering is current. They are
            // formatted with the invariant culture and are never replaceable.
            if (WantsField("step", ref scan) && program.IsNumberingCurrent
                && row.SourceStep is { } numberedStep)
                AddResult(LadderSearchField.Step, "步号",
                    Location(row, rowIndex, null, numberedStep),
                    numberedStep.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    row.RowId, rowIndex, null, null, canReplace: false);
            foreach (LadderGridCell cell in row.Cells.Where(c => c.Element is not null))
            {
                LadderElement element = cell.Element!;
                // The instruction name is the first space-separated token of the formatted text
                // before any ';'. For example, text of the form "LD X0 ; note" yields "LD".
                string mnemonicText = LadderMnemonicFormatter.Format(element);
                int separator = mnemonicText.IndexOf(';');
                string mnemonic = (separator < 0
                    ? mnemonicText
                    : mnemonicText[..separator])
                    .Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                // An element without its own step number inherits the row's step for its location
                // text.
                int? step = element.SourceStep ?? row.SourceStep;
                if (WantsField("instruction", ref scan))
                    AddResult(LadderSearchField.Mnemonic, "指令",
                        Location(row, rowIndex, cell.Column, step), mnemonic,
                        row.RowId, rowIndex, cell.Column, element.ElementId);
                IReadOnlyList<string> operands = element.AllOperands;
                // Operands are recorded for comment lookup whether or not device search is
                // enabled, so comments can still be placed when only annotations are searched.
                foreach (string operand in operands)
                    commentRows.TryAdd(Normalize(operand),
                        (row.RowId, rowIndex, cell.Column));
                // Each operand becomes its own result, carrying its position in AllOperands so a
                // replacement can target exactly that operand.
                if (WantsField("device", ref scan))
                    for (int operandIndex = 0; operandIndex < operands.Count; operandIndex++)
                        AddResult(LadderSearchField.Operand, "软元件/参数",
                            Location(row, rowIndex, cell.Column, step),
                            operands[operandIndex], row.RowId, rowIndex,
                            cell.Column, element.ElementId, operandIndex);
                if (WantsField("annotation", ref scan) && element.Comment.Length > 0)
                    AddResult(LadderSearchField.InstructionNote, "指令注解",
                        Location(row, rowIndex, cell.Column, step), element.Comment,
                        row.RowId, rowIndex, cell.Column, element.ElementId);
                if (WantsField("step", ref scan) && program.IsNumberingCurrent
                    && element.SourceStep is { } elementStep)
                    AddResult(LadderSearchField.Step, "步号",
                        Location(row, rowIndex, cell.Column, elementStep),
                        elementStep.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        row.RowId, rowIndex, cell.Column, element.ElementId,
                        canReplace: false);
            }
        }
        // Global comments are only scanned when annotation or device search is in scope. A comment
        // is reported if its address names the same device as the query, or its text contains the
        // query. Text matching is always a substring match, whatever the whole-field option says.
        if (WantsField("annotation", ref scan) || WantsField("device", ref scan))
            foreach (DeviceComment comment in comments.OrderBy(c => c.Address, StringComparer.Ordinal))
            {
                if (cancelled()) throw new OperationCanceledException();
                if ((WantsField("device", ref scan) && MatchOperand(comment.Address, query, matchCase))
                    || (WantsField("annotation", ref scan) && Matches(comment.Text, query, matchCase, false)))
                {
                    (Guid? rowId, int rowIndex, int? column) =
                        commentRows.GetValueOrDefault(Normalize(comment.Address), (null, -1, null));
                    // Comments whose address never appears in the program get rowId null and
                    // rowIndex -1, and are labelled as belonging to the global table. Otherwise
                    // the location shows a one-based row number.
                    string location = rowId is null
                        ? "全局软元件注释表"
                        : $"全局注释 · 行 {rowIndex + 1} · 列 {column}";
                    // Both comment results use the address as comparisonValue. The address result
                    // is never replaceable; the comment text result is.
                    if (WantsField("device", ref scan))
                        AddResult(LadderSearchField.DeviceCommentAddress,
                            "全局注释地址", location, comment.Address, rowId, rowIndex,
                            column, null, comparisonValue: comment.Address, canReplace: false);
                    if (WantsField("annotation", ref scan))
                        AddResult(LadderSearchField.DeviceCommentText, "全局软元件注释",
                            location, comment.Text, rowId, rowIndex, column, null,
                            comparisonValue: comment.Address);
                }
            }
        return result;

        // Every operand key and lookup goes through the same normalization, so "x010" and "X10"
        // share one commentRows entry.
        string Normalize(string operand) => NormalizeSearchOperand(operand);
    }

    /// <summary>
    /// Canonicalizes a device address so differently written forms compare equal. Text that does
    /// not start with one of the listed letters, or is shorter than two characters, is only trimmed
    /// and upper-cased.
    /// </summary>
    private static string NormalizeSearchOperand(string operand)
    {
        string normalized = operand.Trim().ToUpperInvariant();
        if (normalized.Length < 2 || !"XYMSTDCRZV".Contains(normalized[0], StringComparison.Ordinal))
            return normalized;
        // Addresses with a dot are treated as register bit addresses and reformatted into one
        // canonical form when they parse; otherwise they are left as upper-cased text.
        if (normalized.Contains('.', StringComparison.Ordinal))
            return DRegisterBitAddress.TryParse(normalized, out int register, out int bit)
                ? DRegisterBitAddress.Format(register, bit)
                : normalized;
        // The suffix must be all ASCII digits, and for X and Y every digit must be 0 to 7. Thus
        // "X8" is returned as "X8" without stripping.
        ReadOnlySpan<char> suffix = normalized.AsSpan(1);
        foreach (char ch in suffix)
            if (!char.IsAsciiDigit(ch)
                || ((normalized[0] == 'X' || normalized[0] == 'Y') && ch > '7'))
                return normalized;
        // Leading zeros are dropped but the last digit is kept. For example, "x010" becomes "X10"
        // and "D000" stops at the final index and becomes "D0".
        int start = 1;
        while (start < normalized.Length - 1 && normalized[start] == '0')
            start++;
        return normalized[0] + normalized[start..];
    }

    private static bool SameDevice(string left, string right)
        => NormalizeSearchOperand(left) == NormalizeSearchOperand(right);

    /// <summary>
    /// Treats a value as matching when it is the same device after normalization, or equal to the
    /// query as a whole string. This check never does a substring match.
    /// </summary>
    private static bool MatchOperand(string value, string query, bool matchCase)
        => SameDevice(value, query)
            || value.Equals(query, matchCase
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a whole-value equality test when whole is set, otherwise a substring test, both
    /// ordinal with optional case folding.
    /// </summary>
    private static bool Matches(string value, string query, bool matchCase, bool whole)
    {
        StringComparison comparison = matchCase
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        return whole
            ? value.Equals(query, comparison)
            : value.Contains(query, comparison);
    }

    /// <summary>
    /// In whole mode the entire value is swapped only on an exact match. Otherwise every occurrence
    /// of query is replaced, using the same case rule as Matches.
    /// </summary>
    private static string ReplaceMatch(
        string value, string query, string replacement, bool matchCase, bool whole)
    {
        if (whole)
            return Matches(value, query, matchCase, true) ? replacement : value;
        return value.Replace(query, replacement,
            matchCase
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the ready flag first, so replace stays disabled unless this pass finds a real change.
    /// Stale results, a blank search or no results leave every preview untouched.
    /// </summary>
    private void PreviewReplacement()
    {
        searchPreviewReady = false;
        if (!searchResultsCurrent || string.IsNullOrWhiteSpace(SearchText) || SearchResults.Count == 0)
        {
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        int changed = 0;
        foreach (LadderSearchResultViewModel result in SearchResults)
        {
            // Operands naming the same device as the search get the trimmed, upper-cased
            // replacement wholesale. For example, content "X010" searched as "x10" with
            // replacement "y2" previews "Y2". Operand, comment-address and step fields are
            // otherwise forced into whole-field replacement. Results that cannot be replaced
            // preview as empty.
            result.ReplacementPreview = result.CanReplace
                ? result.Field is LadderSearchField.Operand
                  && SameDevice(result.Content, SearchText.Trim())
                    ? ReplaceText.Trim().ToUpperInvariant()
                    : ReplaceMatch(
                        result.Content, SearchText.Trim(), ReplaceText,
                        SearchMatchCase,
                        SearchWholeField || result.Field is LadderSearchField.Operand
                            or LadderSearchField.DeviceCommentAddress
                            or LadderSearchField.Step)
                : string.Empty;
            // Only replaceable results whose preview differs from the content count as changes;
            // replace is enabled only when this count is above zero.
            if (result.CanReplace && result.ReplacementPreview != result.Content)
                changed++;
            result.NotifyPreview();
        }
        SearchStatus = "找到 " + SearchResults.Count + " 项 · " + changed + " 项会改变 · 替换后内容已自动预览。";
        searchPreviewReady = changed > 0;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Applies replacements as one compiled, undoable transaction. Any compile, layout or
    /// concurrent-change failure is thrown out of this method after the finally block resets the
    /// progress state.
    /// </summary>
    private async Task ReplaceSearchResultsAsync(string mode)
    {
        // The program is compared by reference and the comments by key. Any edit since the search
        // forces a fresh search instead of replacing stale results.
        if (searchProgramSnapshot is null || !ReferenceEquals(searchProgramSnapshot, editor.Program)
            || searchCommentSnapshot != CommentKey(DeviceComments.Snapshot()))
        {
            RefreshSearchNow();
            SearchStatus = "程序或注释已经变化，请按 Enter 或点击“查找”重新搜索后再替换。";
            return;
        }
        if (!searchPreviewReady)
        {
            SearchStatus = "没有可应用的替换内容。";
            return;
        }
        // "current" takes only the selected result, "selected" takes results ticked for
        // replacement, and any other mode takes every result. All are then filtered to replaceable
        // ones.
        LadderSearchResultViewModel[] targets = mode switch
        {
            "current" => SelectedSearchResult is { CanReplace: true } item ? [item] : [],
            "selected" => [.. SearchResults.Where(item => item.SelectedForReplace)],
            _ => [.. SearchResults],
        };
        targets = [.. targets.Where(item => item.CanReplace)];
        if (targets.Length == 0)
        {
            SearchStatus = "没有可应用的替换内容。";
            return;
        }
        LadderGridProgram beforeProgram = editor.Program;
        DeviceComment[] beforeComments = DeviceComments.Snapshot();
        (LadderGridProgram candidate, DeviceComment[] candidateComments) =
            BuildReplacementCandidate(beforeProgram, beforeComments, targets);
        using CancellationTokenSource cancellation = new();
        importing = true;
        ProgramProcessing = true;
        ImportPercent = 10;
        ImportStage = "查找替换 · 校验完整梯形图";
        // Points cancelImport at this run's token source so cancelling the running operation stops
        // the check and view preparation. It is cleared in the finally block before the token
        // source is disposed at the end of the method.
        cancelImport = cancellation.Cancel;
        OnPropertyChanged(nameof(IsImporting));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The candidate is compiled off the UI thread. ConfigureAwait(true) resumes on the
            // captured context so the editor and bound properties below are touched from it.
            AutomationCheck check = await Task.Run(() => AutomationCheck.Run(
                candidate, projectPath, candidateComments), cancellation.Token)
                .ConfigureAwait(true);
            if (!check.Succeeded)
                throw new InvalidOperationException(
                    "替换后的完整程序未通过编译："
                    + string.Join("；", check.Diagnostics.Select(item => item.Message).Distinct()));
            LadderGridProgram normalized = check.Ladder.Program;
            // The compiled program, not the candidate, is what gets laid out, applied and
            // recorded.
            LadderWrappedLayout.Validate(normalized, WrapColumns, LadderTextScale);
            (double[] nextWidths, double nextGutter, List<LadderGridRowViewModel> nextRows) =
                await PrepareImportViewAsync(normalized, cancellation.Token).ConfigureAwait(true);
            cancellation.Token.ThrowIfCancellationRequested();
            // Edits made while awaiting would be overwritten, so the program identity and comment
            // key are checked again just before applying.
            if (!ReferenceEquals(beforeProgram, editor.Program)
                || searchCommentSnapshot != CommentKey(DeviceComments.Snapshot()))
                throw new InvalidOperationException("替换期间程序或注释发生变化，请重新搜索。");
            // The flag is raised only while the compilation and comments are applied, and is
            // cleared even if either throws.
            searchHistoryRestoring = true;
            try
            {
                LadderMonitor.Stop("监控已停止 · 查找替换");
                editor.ApplyCompilation(normalized);
                DeviceComments.RestoreSnapshot(candidateComments);
            }
            finally { searchHistoryRestoring = false; }
            LadderGridProgram afterProgram = editor.Program;
            // Both programs and comment arrays are stored so undo restores them together. A new
            // change invalidates any pending redo.
            searchUndoTransactions.Add(new(
                beforeProgram, afterProgram,
                beforeComments, candidateComments));
            searchRedoTransactions.Clear();
            columnWidths = nextWidths;
            GutterWidth = nextGutter;
            GridRows = new ObservableCollection<LadderGridRowViewModel>(nextRows);
            RefreshLadderDisplayRows(true);
            // Selection moves to the first replaced result's row and column, with the element
            // selection cleared.
            selectedRowId = targets.FirstOrDefault()?.RowId ?? editor.Program.Rows[0].RowId;
            selectedColumn = targets.FirstOrDefault()?.Column ?? 0;
            selectedElementId = null;
            selectedElementKind = null;
            machineCompilation = check.Machine;
            CsvText = check.Ladder.Csv.Content;
            IsDirty = true;
            DocumentTitle = ActiveProgramName + " [梯形图] *";
            DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(
                check.Diagnostics.Select(
                    item => new DiagnosticEntryViewModel(item, check.Ladder.Program)));
            DiagnosticSummary = "替换后编译成功 · "
                + $"{check.Diagnostics.Count(item => item.IsWarning)} 个警告";
            string result = $"已替换 {targets.Length} 项并完成编译，可一次撤销。";
            StatusMessage = result;
            // These properties are raised explicitly because they depend on state assigned through
            // fields above.
            foreach (string property in new[]
            {
                nameof(GridRows), nameof(LadderDisplayRows), nameof(ColumnCount),
                nameof(ColumnHeaders), nameof(GutterWidth), nameof(GridWidth),
                nameof(CompiledProgramImage), nameof(CompiledProgramHash),
                nameof(CompiledProgramTarget), nameof(DiagnosticEntries),
            })
                OnPropertyChanged(property);
            RefreshSelectionSummary();
            // Searching again after the change reflects the new program; the status is then
            // overwritten with the replacement summary.
            RefreshSearchNow();
            SearchStatus = result;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the progress indicators and
            // commands always leave the busy state.
            importing = false;
            cancelImport = null;
            ProgramProcessing = false;
            ImportPercent = 100;
            OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
