/*
 * Compiles a ladder grid program into Mitsubishi seven-column CSV instructions and accepts the
 * result only after a round trip succeeds. Compile first rewrites label bindings and recurses,
 * then runs the validator and this class's declaration and wire checks, stopping after any stage
 * that leaves an Error diagnostic. It then exports instructions, reimports the exported text,
 * exports that program again, and compares both instruction lists row by row. One diagnostics list
 * is shared by every stage, including the exporter calls, so each error check sees everything
 * reported so far.
 */
using System;
using System.Linq;
using System.Threading;

namespace DorleRio.PlcStudio.Ladder;

public static class LadderGridCompiler
{
    public static LadderGridCompilationResult Compile(
        LadderGridProgram program,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        // When bindings exist, the translated program is compiled instead. On success, only the
        // Program is swapped back to the caller's original, while Exported still holds the
        // translated program's instructions. On failure, the translated diagnostics are returned
        // as they are.
        if (program.LabelBindings is { Count: > 0 } bindings)
        {
            var translated = LabelResolver.Translate(program, bindings);
            var translatedResult = Compile(translated, cancellationToken);
            return translatedResult.Succeeded
                ? translatedResult with { Program = program }
                : translatedResult;
        }
        // Any validator error returns here, before CheckDeclarations and CheckUnusedWires run.
        var diagnostics = LadderGridValidator.Validate(program, cancellationToken).ToList();
        if (diagnostics.Any(item => item.Severity == LadderDiagnosticSeverity.Error))
        {
            // A failed result always carries null for both the program and the export, with the
            // diagnostics explaining why.
            return new(null, null, diagnostics);
        }
        CheckDeclarations(program, diagnostics);
        CheckUnusedWires(program, diagnostics, cancellationToken);
        if (diagnostics.Any(item => item.Severity == LadderDiagnosticSeverity.Error))
        {
            return new(null, null, diagnostics);
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The exporter appends its own diagnostics to the shared list, which is why errors are
            // checked again right after it.
            var exported = MitsubishiSevenColumnCsvExporter.CompileInstructions(
                program,
                diagnostics);
            if (diagnostics.Any(item => item.Severity == LadderDiagnosticSeverity.Error))
            {
                return new(null, null, diagnostics);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The exported CSV text is read back at the original column count to rebuild a
            // normalized program.
            var imported = LadderCsvImporter.ImportText(
                exported.Content,
                program.ColumnCount,
                false,
                true,
                null,
                cancellationToken).Program;
            // Re-exporting the reimported program may add more diagnostics to the same list, and
            // the check before returning catches them.
            var verified = MitsubishiSevenColumnCsvExporter.CompileInstructions(imported, diagnostics);
            var originalRows = exported.Instructions.Select(InstructionKey);
            var reconstructedRows = verified.Instructions.Select(InstructionKey);
            // SequenceEqual compares keys in order. Two identical rows that swap places, or one
            // changed operand, make the sequences differ and raise LC3002.
            if (!originalRows.SequenceEqual(reconstructedRows))
            {
                diagnostics.Add(new(
                    "LC3002",
                    LadderDiagnosticSeverity.Error,
                    "标准化后的指令顺序、操作数或注释发生变化，编译未提交，请检查分支结构。",
                    Guid.Empty));
            }
            if (diagnostics.Any(item => item.Severity == LadderDiagnosticSeverity.Error))
            {
                return new(null, null, diagnostics);
            }
            // The accepted program is the reimported one, not the input, with DocumentId and Name
            // copied from the input and IsNumberingCurrent set to true. The export returned is the
            // first one.
            return new(
                imported with
                {
                    DocumentId = program.DocumentId,
                    Name = program.Name,
                    IsNumberingCurrent = true
                },
                exported,
                diagnostics.AsReadOnly());
        }
        catch (Exception exception) when (
            exception is FormatException or ArgumentException
            or InvalidOperationException or OverflowException)
        {
            // Only these four exception types from the try block become an LC3000 error carrying
            // the exception message. Others propagate, including the cancellation thrown by
            // ThrowIfCancellationRequested.
            diagnostics.Add(new("LC3000", LadderDiagnosticSeverity.Error, exception.Message, Guid.Empty));
            return new(null, null, diagnostics.AsReadOnly());
        }
    }

    /// <summary>
    /// Joins step, mnemonic, every operand, statement and comment with tabs, so a difference in any
    /// of them, or in the number of operands, changes the key.
    /// </summary>
    private static string InstructionKey(MitsubishiCsvInstructionRow row)
    {
        return $"{row.Step}\t{row.Mnemonic}\t{string.Join('\t', row.Operands)}\t{row.Statement}\t{row.Comment}";
    }

    /// <summary>
    /// Reports a bare wire unless its node is in both reach sets: the one computed from the
    /// topology's sources and the one computed from the output nodes with the third argument set to
    /// true.
    /// </summary>
    private static void CheckUnusedWires(
        LadderGridProgram program,
        System.Collections.Generic.List<LadderGridDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        var topology = new LadderTopology(program, cancellationToken);
        var sourceReachable = topology.Reach(topology.Sources, null, false, cancellationToken);
        var outputSupporting = topology.Reach(
            topology.Outputs.Select(output => output.Node),
            null,
            true,
            cancellationToken);
        for (var row = 0; row < program.Rows.Count; row++)
        {
            var rung = program.Rows[row];
            // Rungs that contain an END element are skipped entirely.
            var hasEnd = rung.Cells.Any(cell => cell.Element?.Kind == LadderElementKind.End);
            if (hasEnd)
            {
                continue;
            }
            foreach (var cell in rung.Cells)
            {
                // Only plain wire cells are checked: no element, not covered by a wider element,
                // and at least one connection.
                if (cell.Element is not null
                    || cell.CoveredByColumn is not null
                    || cell.Connections == LadderWireConnections.None)
                {
                    continue;
                }
                // In column 0, a wire with neither the Left nor the Right bit set is not checked.
                if (cell.Column == 0
                    && (cell.Connections & (LadderWireConnections.Left | LadderWireConnections.Right)) == 0)
                {
                    continue;
                }
                var node = topology.Node(row, cell.Column);
                if (sourceReachable.Contains(node) && outputSupporting.Contains(node))
                {
                    continue;
                }
                diagnostics.Add(new(
                    "LC3008",
                    LadderDiagnosticSeverity.Error,
                    "存在没有连接到完整输出回路的线段。",
                    rung.RowId,
                    cell.Column));
                // Stops at the first bad cell, so each rung reports at most one LC3008.
                break;
            }
        }
    }

    /// <summary>
    /// Labels are gathered over every row before any jump target is looked up, so a jump may refer
    /// to a label declared on a later row.
    /// </summary>
    private static void CheckDeclarations(
        LadderGridProgram program,
        System.Collections.Generic.List<LadderGridDiagnostic> diagnostics)
    {
        var labels = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var blockStarts = LadderGridBlocks.FindStartRows(program);
        var endCount = 0;
        for (var rowIndex = 0; rowIndex < program.Rows.Count; rowIndex++)
        {
            var row = program.Rows[rowIndex];
            foreach (var label in row.PointerLabels)
            {
                try
                {
                    var parsed = LadderPointerLabelParser.Parse(label.Name);
                    // Short-circuit order matters here: Add runs only when the parser returns
                    // exactly one name equal to the input. A second declaration of the same name
                    // then fails Add and gets LC3003.
                    if (parsed.Count != 1 || parsed[0] != label.Name || !labels.Add(label.Name))
                    {
                        diagnostics.Add(new(
                            "LC3003",
                            LadderDiagnosticSeverity.Error,
                            $"P 标签 {label.Name} 无效或重复定义。",
                            row.RowId));
                    }
                }
                catch (FormatException exception)
                {
                    diagnostics.Add(new(
                        "LC3003",
                        LadderDiagnosticSeverity.Error,
                        exception.Message,
                        row.RowId));
                }

                // This runs once per label, so a row with two labels inside an open shared block
                // gets two LC3004 diagnostics.
                if (blockStarts[rowIndex] != rowIndex)
                {
                    diagnostics.Add(new(
                        "LC3004",
                        LadderDiagnosticSeverity.Error,
                        "P 标签不能位于尚未结束的共享分支内部。",
                        row.RowId));
                }
            }
            // A row that carries labels must hold at least one element.
            if (row.PointerLabels.Count > 0 && !row.Cells.Any(cell => cell.Element is not null))
            {
                diagnostics.Add(new(
                    "LC3004",
                    LadderDiagnosticSeverity.Error,
                    "P 标签所在梯级尚未输入程序。",
                    row.RowId));
            }
            foreach (var cell in row.Cells)
            {
                if (cell.Element is null)
                {
                    continue;
                }
                if (cell.Element.Kind == LadderElementKind.End)
                {
                    endCount++;
                    // Each END that is not on the last row is flagged. The total count is checked
                    // after the loop.
                    if (rowIndex != program.Rows.Count - 1)
                    {
                        diagnostics.Add(new(
                            "LC3005",
                            LadderDiagnosticSeverity.Error,
                            "END 必须位于程序末尾。",
                            row.RowId,
                            cell.Column,
                            cell.Element.ElementId));
                    }
                }
                // An application instruction passes only in the last column with both the Left and
                // Right bits set. Having just one of them still fails.
                if (cell.Element.Kind == LadderElementKind.ApplicationInstruction
                    && (cell.Column != program.ColumnCount - 1
                        || (cell.Connections & (LadderWireConnections.Left
                            | LadderWireConnections.Right))
                           != (LadderWireConnections.Left | LadderWireConnections.Right)))
                {
                    diagnostics.Add(new(
                        "LC3006",
                        LadderDiagnosticSeverity.Error,
                        "应用指令必须位于输出列并连接输入输出端口。",
                        row.RowId,
                        cell.Column,
                        cell.Element.ElementId));
                }
            }
        }
        // Zero ENDs, or two or more, produce a single program-wide LC3005 with an empty row id.
        if (endCount != 1)
        {
            diagnostics.Add(new(
                "LC3005",
                LadderDiagnosticSeverity.Error,
                "程序必须有且只有一个 END。",
                Guid.Empty));
        }
        foreach (var row in program.Rows)
        {
            foreach (var cell in row.Cells)
            {
                // A null element gives a null mnemonic, which fails this pattern and is skipped
                // along with every other mnemonic.
                if (cell.Element?.Mnemonic is not ("CJ" or "CJP" or "CALL" or "CALLP"))
                {
                    continue;
                }
                // The set holds only names that parsed cleanly, compared ordinally. A target
                // naming a label that failed parsing is reported as undefined.
                if (!labels.Contains(cell.Element.Operand))
                {
                    diagnostics.Add(new(
                        "LC3007",
                        LadderDiagnosticSeverity.Error,
                        $"跳转目标 {cell.Element.Operand} 未定义。",
                        row.RowId,
                        cell.Column,
                        cell.Element.ElementId));
                }
            }
        }
    }
}
