/*
 * Turns the text of a seven-column instruction-list CSV into a ladder grid program. ImportText
 * splits and parses the lines, and GroupInstructions folds operand and comment continuation rows
 * into CsvInstruction entries. The main loop then gathers contacts and outputs into rungs and
 * flushes a rung when a load follows an output. Each rung goes through BuildOutputPaths, which
 * rebuilds every output's condition from the block and branch stacks, and then through a Layout
 * that places it into grid rows. With continueOnError, bad rows and failing rungs become marked
 * blank rows plus diagnostics instead of stopping the import.
 */
namespace DorleRio.PlcStudio.Ladder;

using System.Globalization;
using System.Linq;

public static partial class LadderCsvImporter
{
    /// <summary>
    /// Imports the decoded text of a seven-column CSV: three header rows, then one instruction per
    /// row with further operands and comments on continuation rows.
    /// </summary>
    public static LadderCsvImportResult ImportText(
        string text,
        int columns = LadderGridProgram.DefaultColumnCount,
        bool continueOnError = false,
        bool autoExpand = false,
        IProgress<LadderImportProgress>? progress = null,
        CancellationToken token = default,
        bool trimStructuralWire = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Columns must lie between 2 and LadderGridProgram.MaximumColumnCount.
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, LadderGridProgram.MaximumColumnCount);
        // Two bytes per UTF-16 code unit, the same limit Import applies to the file.
        if (text.Length > MaximumCsvBytes / 2) throw new FormatException("CSV 超出 32 MB 导入上限。");
        progress?.Report(new(0, "读取 CSV"));
        // Splitting on LF and trimming CR accepts both CRLF and bare LF line ends.
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // The closing CRLF of the last record leaves one empty piece behind.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count > MaximumCsvRows) throw new FormatException($"CSV 超出 {MaximumCsvRows} 行导入上限。");
        // All three header rows are required; the data starts at index 3, the first line
        // GroupInstructions reads.
        if (lines.Count < 3) throw new FormatException("CSV 缺少标题、PLC 信息和列标题三行表头。");

        var rowErrors = new string?[lines.Count];
        var sourceRows = new string[lines.Count][];
        for (var index = 0; index < lines.Count; index++)
        {
            // A header row (index below 3) that fails to parse throws at once. A later bad row
            // keeps its raw text as a single field together with its error, so GroupInstructions
            // can report it.
            try { sourceRows[index] = ParseRow(lines[index]); }
            catch (FormatException exception) when (index >= 3)
            {
                sourceRows[index] = [lines[index]];
                rowErrors[index] = exception.Message;
            }
        }
        if (sourceRows[2].Length != 7) throw new FormatException("CSV 第 3 行不是七列表头，请使用编程软件导出的七列 CSV。");
        var title = sourceRows[0][0].Trim();
        // The PLC info is the last non-blank field of the second row, or empty when that row has
        // none.
        var plcInfo = sourceRows[1].LastOrDefault(field => field.Trim().Length > 0)?.Trim() ?? string.Empty;

        var instructions = GroupInstructions(sourceRows, rowErrors, continueOnError);
        progress?.Report(new(10, "解析指令", 0, instructions.Count));

        var grid = new List<LadderGridRow>();
        var labels = new List<LadderPointerLabel>();
        var diagnostics = new List<LadderCsvDiagnostic>();
        var rung = new List<CsvInstruction>();
        // Set once an output joins the rung; a later load then may start a new rung.
        var afterOutput = false;
        // Counts open MPS minus MPP, so a load inside an open branch stays in the current rung.
        var stackDepth = 0;
        var ended = false;
        var done = 0;

        // Rebuilds the raw text of the unit, from the first instruction's Line to the last one's
        // LastLine, with each row tab-joined, for the error row and the diagnostic.
        string SourceText(IReadOnlyList<CsvInstruction> unit) => string.Join("\n",
            Enumerable.Range(unit[0].Line, unit[^1].LastLine - unit[0].Line + 1).Select(line => string.Join('\t', sourceRows[line])));

        // Builds one unit; a failure becomes a marked blank row when continuing on error.
        void Emit(IReadOnlyList<CsvInstruction> unit, Func<LadderGridRow[]> build)
        {
            try { grid.AddRange(build()); }
            catch (FormatException exception)
            {
                // Takes the first step found in the unit; an error entry at the front has no step.
                var step = unit.Select(item => item.Step).FirstOrDefault(item => item is not null);
                var message = $"第 {unit[0].Line + 1} 行{(step is null ? "" : $"（步 {step}）")}：{exception.Message}";
                if (!continueOnError) throw new FormatException(message, exception);
                var source = SourceText(unit);
                // The blank row carries the message, source text and step, and its RowId ties the
                // diagnostic to it.
                var row = LadderGridRow.CreateBlank(columns) with { ImportError = message, ImportSource = source, SourceStep = step };
                grid.Add(row);
                diagnostics.Add(new(unit[0].Line + 1, step, source, message, row.RowId));
            }
        }

        void Flush()
        {
            if (rung.Count > 0)
            {
                var unit = rung.ToArray();
                Emit(unit, () => BuildRung(unit));
            }
            // Per-rung state is reset even when the rung was empty.
            rung.Clear();
            afterOutput = false;
            stackDepth = 0;
        }

        LadderGridRow[] BuildRung(IReadOnlyList<CsvInstruction> unit)
        {
            var paths = BuildOutputPaths(unit);
            // needed is the widest condition plus one, so condition widths of 3 and 5 give 6.
            var needed = paths.Max(path => path.Condition.Width) + 1;
            if (needed > columns)
            {
                // Auto-expand widens every completed row to the next standard width that fits.
                var wider = AutomaticColumnCounts.FirstOrDefault(count => count >= needed && count > columns);
                // Without autoExpand, or when no standard width reaches needed, the rung fails,
                // and Emit then records it as an error row or rethrows.
                if (!autoExpand || wider == 0) throw new FormatException($"梯级需要 {needed} 列，超出当前 {columns} 列。");
                ExpandCompletedRows(grid, columns, wider);
                // columns is captured by the local functions, so every later row, the end row and
                // the program itself use the widened count.
                columns = wider;
            }
            // A rung whose first instruction has no step starts at step 0.
            return new Layout(columns, token).PlaceOutputs(paths, unit[0].Step ?? 0);
        }

        foreach (var instruction in instructions)
        {
            token.ThrowIfCancellationRequested();
            // Progress is reported every 256 instructions, scaled into the 10–90 range; for
            // example, 512 of 1024 done reports 50.
            if (++done % 256 == 0)
                progress?.Report(new(10 + 80 * done / instructions.Count, "生成梯形图", done, instructions.Count));
            var mnemonic = instruction.Mnemonic;
            // An error entry joins the current rung, so BuildOutputPaths throws its error and Emit
            // reports the whole rung.
            if (instruction.Error is not null) { rung.Add(instruction); continue; }
            // A pointer label without operands closes the rung. It is kept aside with its step and
            // attached after all rows are built.
            if (IsPointerLabel(mnemonic) && instruction.Operands.Count == 0)
            {
                Flush();
                labels.Add(new LadderPointerLabel(mnemonic, instruction.Step!.Value, instruction.Comment));
                continue;
            }
            if (mnemonic == "END")
            {
                Flush();
                Emit([instruction], () =>
                {
                    var end = LadderGridProgram.CreateEndRow(columns, instruction.Step);
                    // The END row's elements take the CSV step of END as their SourceStep.
                    return [end with { Cells = end.Cells.Select(cell => cell.Element is null ? cell
                        : cell with { Element = cell.Element with { SourceStep = instruction.Step } }).ToArray() }];
                });
                ended = true;
                // Nothing after END is imported. Without END, an end row is appended after the
                // loop.
                break;
            }
            if (!MitsubishiSevenColumnCsvExporter.IsGxContact(mnemonic))
            {
                // An instruction without a condition, or FOR/NEXT/FEND after an output, stands in
                // its own row, as the exporter writes it.
                if (rung.Count == 0 || afterOutput && mnemonic is "FOR" or "NEXT" or "FEND")
                {
                    Flush();
                    Emit([instruction], () => [CreateStandaloneRow(columns, CreateElement(instruction, mnemonic), instruction.Step ?? 0)]);
                    continue;
                }
                rung.Add(instruction);
                // Further outputs share the rung's condition.
                afterOutput = true;
                continue;
            }
            // A load is LD, LDI, LDP, LDF, or a comparison contact whose prefix is LD.
            var load = mnemonic is "LD" or "LDI" or "LDP" or "LDF"
                || LadderOperand.TryComparisonMnemonic(mnemonic, out var prefix, out _, out _) && prefix == "LD";
            // A load after an output opens the next rung unless a stacked branch is still open or
            // an ANB/ORB later joins it back into the current condition.
            if (load && afterOutput && stackDepth == 0 && !RejoinsPreviousCondition(sourceRows, instruction.Line)) Flush();
            rung.Add(instruction);
            afterOutput = false;
            // Only MPS and MPP change the depth; MRD reads a branch without closing it.
            if (mnemonic == "MPS") stackDepth++;
            else if (mnemonic == "MPP") stackDepth--;
        }
        // Flushes the last rung when the CSV has no END.
        Flush();
        if (!ended) grid.Add(LadderGridProgram.CreateEndRow(columns));
        progress?.Report(new(90, "整理标签和声明", instructions.Count, instructions.Count));

        // Labels are attached in step order.
        AttachPointerLabels(grid, labels.OrderBy(label => label.SourceStep).ToList());
        AttachStatements(grid, sourceRows);
        // An empty title names the program MAIN.
        var program = new LadderGridProgram(Guid.NewGuid(), title.Length == 0 ? "MAIN" : title, columns, grid.ToArray());
        progress?.Report(new(95, "校验梯形图"));
        var validation = LadderGridValidator.Validate(program, token);
        progress?.Report(new(100, "导入完成", instructions.Count, instructions.Count));
        // For each error-free instruction, the summary reports the first operand as the operand
        // and the rest, joined by spaces, as Parameter.
        return new(program, title, plcInfo,
            instructions.Where(item => item.Error is null).Select(item => new LadderCsvInstruction(
                item.Step ?? 0, item.Mnemonic, item.Operands.FirstOrDefault() ?? string.Empty, item.Comment)
                { Parameter = string.Join(' ', item.Operands.Skip(1)) }).ToArray(),
            sourceRows)
        {
            Diagnostics = diagnostics.ToArray(),
            ValidationDiagnostics = validation,
        };
    }

    /// <summary>One instruction with the operand and comment rows that follow it.</summary>
    private sealed class CsvInstruction(int line, int? step, string mnemonic, string? error = null)
    {
        public int Line { get; } = line;
        /// <summary>
        /// LastLine advances as continuation rows are folded in; SourceText spans Line to LastLine.
        /// </summary>
        public int LastLine { get; set; } = line;
        public int? Step { get; } = step;
        public string Mnemonic { get; } = mnemonic;
        public List<string> Operands { get; } = [];
        public string Comment { get; set; } = string.Empty;
        public string? Error { get; } = error;
    }

    private static List<CsvInstruction> GroupInstructions(string[][] rows, string?[] rowErrors, bool continueOnError)
    {
        var result = new List<CsvInstruction>();
        CsvInstruction? current = null;
        // Starts at index 3, past the three header rows.
        for (var line = 3; line < rows.Length; line++)
        {
            var row = rows[line];
            // Blank lines carry nothing.
            if (rowErrors[line] is null && row.All(field => field.Trim().Length == 0)) continue;
            // A parse error from ImportText takes precedence over a wrong column count.
            var error = rowErrors[line] ?? (row.Length != 7 ? $"应为 7 列，实际 {row.Length} 列。" : null);
            var mnemonic = error is null ? row[2].Trim().ToUpperInvariant() : string.Empty;
            int? step = null;
            // Only rows with a mnemonic need a step. NumberStyles.None rejects signs and group
            // separators, so "-1" and "1,000" are invalid.
            if (error is null && mnemonic.Length > 0)
            {
                if (int.TryParse(row[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)) step = parsed;
                else error = $"步号“{row[0]}”无效。";
            }
            if (error is not null)
            {
                if (!continueOnError) throw new FormatException($"第 {line + 1} 行：{error}");
                // An error row becomes its own entry and also the current one, so the continuation
                // rows that follow it are rejected below.
                result.Add(current = new CsvInstruction(line, null, string.Empty, error));
                continue;
            }
            if (mnemonic.Length > 0)
            {
                // Field layout: 0 is the step, 2 the mnemonic, 3 an operand and 6 the comment.
                // Operands are stored upper-cased.
                result.Add(current = new CsvInstruction(line, step, mnemonic) { Comment = row[6].Trim() });
                if (row[3].Trim().Length > 0) current.Operands.Add(row[3].Trim().ToUpperInvariant());
                continue;
            }
            // Statement rows (step and statement only) are read later by AttachStatements.
            if (row[3].Trim().Length == 0 && row[6].Trim().Length == 0) continue;
            // A continuation row needs a preceding valid instruction to attach to.
            if (current is null || current.Error is not null)
            {
                if (!continueOnError) throw new FormatException($"第 {line + 1} 行：续行前没有指令。");
                result.Add(current = new CsvInstruction(line, null, string.Empty, "续行前没有指令。"));
                continue;
            }
            if (row[3].Trim().Length > 0) current.Operands.Add(row[3].Trim().ToUpperInvariant());
            // Each continuation row's comment is merged into the instruction's comment through
            // AppendComment.
            current.Comment = AppendComment(current.Comment, row[6]);
            current.LastLine = line;
        }
        return result;
    }

    /// <summary>
    /// Rebuilds the condition of every output of one rung from the LD/AND/OR block stack and the
    /// MPS/MRD/MPP branch stack.
    /// </summary>
    private static List<OutputPath> BuildOutputPaths(IReadOnlyList<CsvInstruction> rung)
    {
        var blocks = new List<Expression>();
        var branches = new Stack<Expression>();
        var paths = new List<OutputPath>();
        // True while a contact or block merge has no output after it yet; if it is still true at
        // the end, the rung fails.
        var pendingCondition = false;
        foreach (var instruction in rung)
        {
            if (instruction.Error is not null) throw new FormatException(instruction.Error);
            var mnemonic = instruction.Mnemonic;
            switch (mnemonic)
            {
                case "ANB" or "ORB":
                    // Example: LD X0, LD X1, ORB leaves the single block X0 OR X1. A second ORB
                    // then fails because fewer than two blocks remain.
                    if (blocks.Count < 2) throw new FormatException(mnemonic + " 前没有两个可合并的条件块。");
                    var right = blocks[^1];
                    blocks.RemoveAt(blocks.Count - 1);
                    blocks[^1] = new Expression(null, blocks[^1], right, mnemonic == "ORB");
                    pendingCondition = true;
                    continue;
                case "MPS" or "MRD" or "MPP":
                    if (blocks.Count == 0 || mnemonic != "MPS" && branches.Count == 0)
                        throw new FormatException(mnemonic + " 没有可用的分支条件。");
                    if (mnemonic == "MPS")
                    {
                        // At most 11 branches may be saved, so a twelfth nested MPS fails.
                        if (branches.Count >= 11) throw new FormatException("MPS 嵌套超过 11 层。");
                        branches.Push(blocks[^1]);
                    }
                    else blocks[^1] = mnemonic == "MRD" ? branches.Peek() : branches.Pop();
                    continue;
            }
            if (MitsubishiSevenColumnCsvExporter.IsGxContact(mnemonic))
            {
                // Contacts are parsed in their LD form so the element carries no AND/OR prefix.
                var loadForm = LadderOperand.TryComparisonMnemonic(mnemonic, out var prefix, out _, out _)
                    ? "LD" + mnemonic[prefix.Length..]
                    : mnemonic switch
                    {
                        "AND" or "OR" => "LD",
                        "ANI" or "ORI" => "LDI",
                        "ANDP" or "ORP" => "LDP",
                        "ANDF" or "ORF" => "LDF",
                        _ => mnemonic,
                    };
                var contact = new Expression(CreateElement(instruction, loadForm));
                // An LD form pushes a new block, an AND form chains onto the top block in series
                // and an OR form in parallel. For example, LD X0, AND X1, OR X2 gives (X0 AND X1)
                // OR X2.
                if (mnemonic.StartsWith("LD", StringComparison.Ordinal)) blocks.Add(contact);
                else if (blocks.Count == 0) throw new FormatException(mnemonic + " 前没有 LD 条件。");
                else blocks[^1] = new Expression(null, blocks[^1], contact, mnemonic.StartsWith("OR", StringComparison.Ordinal));
                pendingCondition = true;
                continue;
            }
            var output = CreateElement(instruction, mnemonic);
            if (!LadderInstructionSemantics.IsTerminal(output.Kind)) throw new FormatException(mnemonic + " 不能作为输出指令。");
            // Each output needs exactly one remaining condition block.
            if (blocks.Count != 1) throw new FormatException(blocks.Count == 0 ? mnemonic + " 前没有条件。" : "输出前仍有未用 ANB/ORB 合并的条件块。");
            // The block stays on the stack, so consecutive outputs after one condition share it.
            paths.Add(new OutputPath(blocks[0], output));
            pendingCondition = false;
        }
        // A rung with no output, or with a condition left after its last output, fails.
        if (paths.Count == 0 || pendingCondition) throw new FormatException("条件之后没有输出指令。");
        if (branches.Count > 0) throw new FormatException("MPS 没有以 MPP 结束。");
        return paths;
    }

    /// <summary>Parses one instruction (in the given mnemonic form) into a ladder element.</summary>
    private static LadderElement CreateElement(CsvInstruction instruction, string mnemonic)
    {
        // Operands are joined after the mnemonic into one line of text, such as "MOV K10 D0", and
        // parsed as if typed.
        var parsed = LadderMnemonicParser.Parse(string.Join(' ', instruction.Operands.Prepend(mnemonic)));
        // A parse failure surfaces as FormatException, which Emit catches for the rung.
        if (!parsed.Succeeded || parsed.Kind is not { } kind) throw new FormatException(parsed.Error);
        return new LadderElement(Guid.NewGuid(), kind, parsed.Operand, parsed.Parameter, instruction.Comment)
        {
            SourceStep = instruction.Step,
            BitWidth = parsed.BitWidth,
            ComparisonOperator = parsed.ComparisonOperator,
            Mnemonic = parsed.Mnemonic,
            AdditionalOperands = parsed.AdditionalOperands,
            InstructionCategory = parsed.InstructionCategory,
            RequiresModule = parsed.RequiresModule,
        };
    }
}
