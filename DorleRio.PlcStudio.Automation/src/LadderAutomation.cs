/*
 * Checks and rewrites ladder programs for automation callers. Check compiles the grid program,
 * then, only when that succeeds, compiles its CSV instructions to FX machine code, and merges both
 * diagnostic sets. Replace does the main work: it parses each statement/text pair into a CSV row,
 * requires exactly one END at the end, writes the rows as CSV, re-imports that CSV as a grid, and
 * restores the original document id, name and label bindings. Patch builds the current instruction
 * list, splices the patches into it and passes the result to Replace. EditGrid instead applies
 * cell-level actions to one editor session, and later actions can refer to rows made by earlier
 * ones through `$` keys.
 */
using System.Text;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Automation;

public static class LadderAutomation
{
    /// <summary>
    /// Caps the instruction count that Replace accepts, and so also the size of any list that Patch
    /// produces.
    /// </summary>
    public const int MaximumInstructions = 30000;

    /// <summary>两段式校验：先编译语义/数据格式，再做 FX 机器码编译。</summary>
    public static AutomationCheck Check(LadderGridProgram program, CancellationToken token)
    {
        LadderGridCompilationResult compiled = LadderGridCompiler.Compile(program, token);
        // When the first stage fails, machine is null and the result carries only the grid
        // compiler's diagnostics.
        CompilationResult? machine = compiled.Succeeded
            ? Fx3uMachineCodeCompiler.Compile(compiled.Csv.Instructions, token)
            : null;
        // Checked after both stages, so a token cancelled during compilation throws instead of
        // returning a result.
        token.ThrowIfCancellationRequested();
        return new AutomationCheck(
            compiled,
            machine,
            compiled.Diagnostics.Select(d => new AutomationDiagnostic(
                    d.Code, d.Severity.ToString(), d.Message, d.RowId, d.Column, d.ElementId))
                .Concat(machine?.Diagnostics.Select(d => new AutomationDiagnostic(
                    d.Code, d.Severity.ToString(), d.Message, d.NetworkId, null, d.ElementId))
                    ?? Array.Empty<AutomationDiagnostic>())
                .ToArray());
    }

    /// <summary>用整段可编辑声明替换程序；保留版本 Guid 和标签绑定。</summary>
    public static LadderGridProgram Replace(LadderGridProgram original,
        IReadOnlyList<AutomationInstruction> instructions, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(instructions);
        if (instructions.Count is < 1 or > MaximumInstructions)
        {
            throw new ArgumentException("程序应包含 1–30000 条指令，并以唯一 END 结束。");
        }
        List<MitsubishiCsvInstructionRow> rows = new(instructions.Count);
        for (int index = 0; index < instructions.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            AutomationInstruction instruction = instructions[index]
                ?? throw new ArgumentException("指令不能为 null。");
            // Statement may be empty but not null, while Text must contain a non-whitespace
            // character; both must be a single line.
            if (string.IsNullOrWhiteSpace(instruction.Text)
                || instruction.Text.Length > 8192
                || instruction.Text.Contains('\n')
                || instruction.Text.Contains('\r')
                || instruction.Statement is null
                || instruction.Statement.Length > 8192
                || instruction.Statement.Contains('\n')
                || instruction.Statement.Contains('\r'))
            {
                throw new ArgumentException($"第 {index} 条指令或声明无效，每项必须是单行且不超过 8192 字符。");
            }
            MitsubishiCsvInstructionRow row = MitsubishiSevenColumnCsvExporter.ParseEditedRow(
                index, instruction.Statement, instruction.Text);
            // Any END that is not at the last index, or that has operands, is rejected here. For
            // example, with three instructions and END at index 1, this throws at index 1.
            if (row.Mnemonic == "END" && (index != instructions.Count - 1 || row.Operands.Count != 0))
            {
                throw new ArgumentException("END 必须唯一、无操作数并位于程序末尾。");
            }
            rows.Add(row);
        }
        // At least one row exists because the count check above requires one or more instructions.
        if (rows[^1].Mnemonic != "END")
        {
            throw new ArgumentException("请显式提供末尾 END，避免意外截断程序。");
        }
        IReadOnlyDictionary<string, string>? bindings = original.LabelBindings;
        // With bindings, an operand that matches a key is written as its bound value and any other
        // operand stays unchanged; for example, `Start` bound to `X0` is written as `X0`.
        string csv = MitsubishiSevenColumnCsvExporter.WriteRows(bindings is null
            ? rows
            : rows.Select(r => r with
            {
                Operands = r.Operands
                    .Select(o => bindings.GetValueOrDefault(o, o))
                    .ToArray()
            }), original.Name);
        // The limit counts UTF-16 bytes: 32 × 1024 × 1024.
        if (Encoding.Unicode.GetByteCount(csv) > 32 * 1024 * 1024)
        {
            throw new ArgumentException("程序超过 32 MB。");
        }
        LadderCsvImportResult imported = LadderCsvImporter.ImportText(
            csv, original.ColumnCount, trimStructuralWire: false, token: token);
        // The CSV was written with bound names, so each cell whose SourceStep indexes rows gets
        // back the unmapped operands. The first operand goes to Operand, the second to Parameter,
        // and the rest to AdditionalOperands. Cells with no element or an out-of-range step keep
        // their imported content.
        LadderGridProgram result = bindings is null
            ? imported.Program
            : imported.Program with
            {
                Rows = imported.Program.Rows.Select(r => r with
                {
                    Cells = r.Cells.Select(c => c.Element?.SourceStep is { } step
                            && step >= 0 && step < rows.Count
                        ? c with
                        {
                            Element = c.Element with
                            {
                                Operand = rows[step].Operands.ElementAtOrDefault(0) ?? "",
                                Parameter = rows[step].Operands.ElementAtOrDefault(1) ?? "",
                                AdditionalOperands = rows[step].Operands.Skip(2).ToArray()
                            }
                        }
                        : c).ToArray()
                }).ToArray()
            };
        // Keeps the original identity and bindings, whatever the import produced.
        return result with { DocumentId = original.DocumentId, Name = original.Name, LabelBindings = bindings };
    }

    /// <summary>按当前声明的零起始索引替换、插入或删除，不依赖展示 step。</summary>
    public static LadderGridProgram Patch(LadderGridProgram original,
        IReadOnlyList<InstructionPatch> patches, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(patches);
        if (patches.Count is < 1 or > 1000) throw new ArgumentException("一次提交需要 1–1000 个补丁。");
        // Patch Start and DeleteCount are indexes into this exported list, not display steps.
        IReadOnlyList<MitsubishiCsvInstructionRow> current =
            MitsubishiSevenColumnCsvExporter.ExportSource(original).Instructions;
        // Null patches sort first with key -1, and the validation loop below then rejects them.
        InstructionPatch[] sorted = patches.OrderBy(p => p?.Start ?? -1).ToArray();
        int previousEnd = -1, previousStart = -1;
        foreach (InstructionPatch patch in sorted)
        {
            // Ranges are checked in start order. If patch A has start 2 and deletes 3, previousEnd
            // becomes 5, so a patch starting at 4 is rejected and one starting at 5 is accepted.
            // Two patches with the same start are rejected even when both only insert.
            if (patch is null || patch.Instructions is null || patch.Start < 0 || patch.DeleteCount < 0
                || patch.Start > current.Count || patch.DeleteCount > current.Count - patch.Start
                || patch.Start < previousEnd || patch.Start == previousStart)
            {
                throw new ArgumentException("补丁范围必须基于读取结果的零起始指令索引，不能越界、重叠或重复起点。");
            }
            previousStart = patch.Start;
            previousEnd = patch.Start + patch.DeleteCount;
        }
        List<AutomationInstruction> next = current
            .Select(i => new AutomationInstruction(i.DisplayText, i.Statement)).ToList();
        // Applying from the highest start down keeps lower indexes valid. A splice at index 5 does
        // not move anything at index 2.
        foreach (InstructionPatch patch in sorted.Reverse())
        {
            token.ThrowIfCancellationRequested();
            next.RemoveRange(patch.Start, patch.DeleteCount);
            next.InsertRange(patch.Start, patch.Instructions);
        }
        // Replace runs the count, END, line and size checks on the spliced list, including on the
        // patch instructions themselves.
        return Replace(original, next, token);
    }

    /// <summary>把不超过 2000 项的原子网格动作合并为一次历史提交。</summary>
    public static LadderGridProgram EditGrid(LadderGridProgram original,
        IReadOnlyList<GridEdit> edits, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(edits);
        if (edits.Count is < 1 or > 2000) throw new ArgumentException("一次提交需要 1–2000 项网格编辑。");
        // All actions change this one session in sequence; each lookup reads session.Program, so
        // it sees rows added by earlier actions.
        var session = new LadderGridEditorSession(original);
        // Maps batch-local `$` keys to the ids of rows recorded by earlier actions.
        var newRows = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (GridEdit edit in edits)
        {
            token.ThrowIfCancellationRequested();
            if (edit is null || edit.Row is null || edit.Text is null
                || edit.NewRowKey is null || edit.Text.Length > 8192)
            {
                throw new ArgumentException("网格编辑参数无效。");
            }
            // Row is either a key recorded earlier in this batch or Guid text; any other text
            // makes Guid.Parse throw a FormatException.
            Guid rowId = newRows.TryGetValue(edit.Row, out Guid created) ? created : Guid.Parse(edit.Row);
            LadderGridRow row = session.Program.Rows.FirstOrDefault(r => r.RowId == rowId)
                ?? throw new ArgumentException("梯形图行不存在，请重新读取。");
            if (edit.Column < 0 || edit.Column >= session.Program.ColumnCount)
            {
                throw new ArgumentException("列号越界。");
            }
            Guid effectiveRow = rowId;
            switch (edit.Kind)
            {
                case "set_instruction":
                    // Label-aware parsing is used only when the original program has at least one
                    // binding.
                    LadderMnemonicParseResult parsed = original.LabelBindings is { Count: > 0 } bindings
                        ? LadderMnemonicParser.ParseWithLabels(edit.Text, bindings)
                        : LadderMnemonicParser.Parse(edit.Text);
                    if (parsed.Kind == LadderElementKind.End || parsed.Mnemonic == "END")
                    {
                        throw new ArgumentException("END 不允许通过单格编辑新增或移动。");
                    }
                    // Reusing the cell's existing element id keeps that id stable when an
                    // instruction is overwritten; the returned row id becomes effectiveRow.
                    effectiveRow = session.CommitMnemonic(rowId, edit.Column, parsed,
                        preserveElementId: row.Cells[edit.Column].Element?.ElementId).Item1;
                    break;
                case "clear_instruction":
                    session.ClearInstruction(rowId, edit.Column); break;
                case "insert_before":
                    effectiveRow = session.AddRowBefore(rowId).RowId; break;
                case "insert_after":
                    effectiveRow = session.AddRowAfter(rowId).RowId; break;
                case "delete_row":
                    // RemoveRow returns false when the row cannot be removed, and that is turned
                    // into an exception here.
                    if (!session.RemoveRow(rowId)) throw new ArgumentException("该行不能删除（END 必须保留）。");
                    break;
                case "branch_down":
                    effectiveRow = session.CreateBranchDown(rowId, edit.Column, edit.EndColumn).RowId; break;
                case "add_horizontal": session.AddHorizontalWire(rowId, edit.Column); break;
                case "remove_horizontal": session.RemoveHorizontalWire(rowId, edit.Column); break;
                case "add_vertical": session.AddVerticalDown(rowId, edit.Column); break;
                case "remove_vertical": session.RemoveVerticalDown(rowId, edit.Column); break;
                case "statement": session.SetStatement(rowId, edit.Text); break;
                case "labels": effectiveRow = session.SetPointerLabels(rowId, edit.Text); break;
                // A note needs an existing element in the target cell.
                case "note": session.SetInstructionNote((row.Cells[edit.Column].Element
                        ?? throw new ArgumentException("该格没有指令。")).ElementId, edit.Text); break;
                default: throw new ArgumentException("未知网格编辑动作：" + edit.Kind);
            }
            // An empty key means nothing is recorded. For actions that create no row, effectiveRow
            // is still the edited row, so the key then refers to that row.
            if (edit.NewRowKey.Length > 0)
            {
                if (!edit.NewRowKey.StartsWith('$') || !newRows.TryAdd(edit.NewRowKey, effectiveRow))
                    throw new ArgumentException("newRowKey 必须为本批次唯一的 $名称，后续动作可用它引用新行。");
            }
        }
        return session.Program;
    }
}
