/*
 * These tests drive the ladder CSV pipeline end to end. Instruction lines are written as
 * seven-column CSV and imported into a grid program, and the result must export back to the same
 * text, survive project capture and restore, and compile. Faulty rungs or rows throw by default;
 * with continueOnError they are kept as rows carrying an error instead. Further tests cover
 * auto-widening, label resolution and the label CSV, the linker's pointer renumbering, and undo in
 * the grid editor session.
 */
using System.Globalization;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public sealed class LadderCsvTests
{
    // Branch program: seal-in (OR), ORB of two series blocks joined by ANB, MPS/MRD/MPP with a
    // MOV on the last branch, a jump to a pointer label, a statement and a comment, nested MPS,
    // comparison/edge/INV/MEP contacts, timer and counter outputs, and a FOR/NEXT loop.
    private static readonly string[] BranchProgram =
    [
        "#起保停", "LD X0", "OR Y0", "ANI X1", "OUT Y0;运行",
        "LD X2", "AND X3", "LD X4", "AND X5", "ORB", "LD M0", "OR M1", "ANB",
        "MPS", "AND M2", "OUT Y1", "MRD", "AND M3", "OUT Y2", "MPP", "MOV K10 D0", "LD X7", "CJ P0",
        "P0", "LDP X6", "SET M10",
        "LD X0", "MPS", "AND X1", "MPS", "AND X2", "OUT Y3", "MPP", "AND X3", "OUT Y4", "MPP", "AND X4", "OUT Y5",
        "LD X0", "AND>= D0 K5", "INV", "OUT T0 K10", "LDD< D2 D4", "OR X1", "MEP", "OUT C0 K3",
        "LD X2", "ANDP X3", "ORF M5", "RST C0", "FOR K3", "LD M0", "INC D0", "NEXT", "END",
    ];

    /// <summary>Writes instruction lines as the exporter does, numbering steps by step length.</summary>
    private static string Csv(params string[] lines)
    {
        // A line starting with # sets the statement for the next instruction only. Text after ';'
        // becomes that row's comment.
        var rows = new List<MitsubishiCsvInstructionRow>();
        var step = 0;
        var statement = "";
        foreach (var line in lines)
        {
            if (line.StartsWith('#')) { statement = line[1..]; continue; }
            var parts = line.Split(';');
            var tokens = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            rows.Add(new(step, statement, tokens[0], tokens[1..], parts.Length > 1 ? parts[1] : ""));
            // The statement is cleared after use so it does not repeat on later rows.
            statement = "";
            // Mnemonics that GetLength does not know, such as basic contacts and pointer labels,
            // count as one step here.
            step += FxProgramStepRules.GetLength(tokens[0], tokens[1..]) ?? 1;
        }
        return MitsubishiSevenColumnCsvExporter.WriteRows(rows);
    }

    [Fact]
    public void BranchProgramRoundTripsThroughTheGridAndCompiles()
    {
        var text = Csv(BranchProgram);
        var imported = LadderCsvImporter.ImportText(text);

        Assert.Empty(imported.Diagnostics);
        Assert.DoesNotContain(imported.ValidationDiagnostics, item => item.Severity == LadderDiagnosticSeverity.Error);
        Assert.Equal(BranchProgram.Count(line => !line.StartsWith('#')), imported.Instructions.Count);
        Assert.Contains(imported.Program.Rows, row => row.PointerLabels.Any(label => label.Name == "P0"));
        Assert.Contains(imported.Program.Rows, row => row.Statement == "起保停");
        // An export straight after import must reproduce the input text exactly, which proves the
        // grid holds everything the CSV held.
        Assert.Equal(text, MitsubishiSevenColumnCsvExporter.Export(imported.Program).Content);
        // The project file keeps the grid: capture and restore give back the same program text.
        var restored = LadderProjectMapping.Restore(LadderProjectMapping.Capture(imported.Program));
        Assert.Equal(text, MitsubishiSevenColumnCsvExporter.Export(restored).Content);

        var compiled = LadderGridCompiler.Compile(imported.Program);
        Assert.True(compiled.Succeeded, string.Join("\n", compiled.Diagnostics.Select(item => item.Message)));
        Assert.Equal(text, compiled.Csv!.Content);
    }

    /// <summary>
    /// Each faulty rung is followed by a valid rung and END, so the test can check that import goes
    /// on past the fault.
    /// </summary>
    [Theory]
    [InlineData("LD X0|ANB|OUT Y0")]       // ANB with a single block
    [InlineData("LD X0|LD X1|OUT Y1")]     // block left unjoined before the output
    [InlineData("LD X0|MRD|OUT Y1")]       // MRD without MPS
    [InlineData("LD X0|OUT X1")]           // OUT to an input
    [InlineData("LD X0|FOO K1")]           // unknown instruction
    public void MalformedRungIsReportedAndSkippedOrThrows(string rung)
    {
        var text = Csv([.. rung.Split('|'), "LD X2", "OUT Y2", "END"]);

        // Without continueOnError any fault aborts the import. With it, the fault becomes exactly
        // one diagnostic, tied by RowId to a row that keeps the error message and the original
        // source lines.
        Assert.Throws<FormatException>(() => LadderCsvImporter.ImportText(text));
        var imported = LadderCsvImporter.ImportText(text, continueOnError: true);
        var diagnostic = Assert.Single(imported.Diagnostics);
        var bad = imported.Program.Rows.Single(row => row.RowId == diagnostic.RowId);
        Assert.Equal(diagnostic.Message, bad.ImportError);
        Assert.Contains("LD", bad.ImportSource);
        Assert.Contains(imported.ValidationDiagnostics, item => item.Code == "CSV0001");
        // The rung after the faulty one is still imported.
        Assert.Contains(imported.Program.Rows, row => row.Cells.Any(cell => cell.Element?.Operand == "Y2"));
    }

    [Fact]
    public void MalformedCsvRowIsADiagnosticOnlyWhenContinuing()
    {
        // Removing the empty statement field from the step-1 row leaves that row one tab-separated
        // column short.
        var text = Csv("LD X0", "OUT Y0", "END").Replace("\"1\"\t\"\"\t\"OUT\"", "\"1\"\t\"OUT\"", StringComparison.Ordinal);

        Assert.Throws<FormatException>(() => LadderCsvImporter.ImportText(text));
        var imported = LadderCsvImporter.ImportText(text, continueOnError: true);
        var diagnostic = Assert.Single(imported.Diagnostics);
        Assert.Equal(4, diagnostic.SourceLine);
        Assert.Contains("7 列", diagnostic.Message);
    }

    [Fact]
    public void WideRungExpandsOnlyWithAutoExpand()
    {
        // LD X0 followed by 12 AND contacts needs more columns than the default grid allows, so a
        // plain import throws.
        var contacts = Enumerable.Range(0, 12).Select(index => "AND M" + index.ToString(CultureInfo.InvariantCulture));
        var text = Csv(["LD X0", .. contacts, "OUT Y0", "END"]);

        Assert.Throws<FormatException>(() => LadderCsvImporter.ImportText(text));
        var progress = new List<LadderImportProgress>();
        // SyncProgress reports on the calling thread, so the last entry in the list is the final
        // report.
        var imported = LadderCsvImporter.ImportText(text, autoExpand: true, progress: new SyncProgress(progress.Add));
        Assert.Equal(16, imported.Program.ColumnCount);
        Assert.Equal(100, progress[^1].Percent);
        Assert.Equal(text, MitsubishiSevenColumnCsvExporter.Export(imported.Program).Content);
    }

    [Fact]
    public void LabelsResolveAndTheLabelCsvRoundTrips()
    {
        var program = LadderCsvImporter.ImportText(Csv("LD X0", "OUT Y0", "END")).Program;
        // Y0 is swapped for the label RUN, so resolution has a label actually used in the program
        // to allocate.
        var rows = program.Rows.Select(row => row with
        {
            Cells = row.Cells.Select(cell => cell.Element is { Operand: "Y0" } element
                ? cell with { Element = element with { Operand = "RUN" } } : cell).ToArray(),
        }).ToArray();
        program = program with { Rows = rows };
        LabelDefinition[] labels =
        [
            new() { Name = "RUN", DataType = "BOOL" },
            new() { Name = "MaxSpeed", Class = "VAR_GLOBAL_CONSTANT", DataType = "INT", Constant = "100", Comment = "上限\t\"值\"" },
            new() { Name = "Lamp", DataType = "BOOL", Device = "D10.3" },
            new() { Name = "Horn", DataType = "BOOL", Device = "D10.4" },
        ];

        // RUN has no Device of its own and is expected to be allocated M3840. Lamp and Horn name
        // fixed bits of D10.
        var resolution = LabelResolver.Resolve([program], new ProjectSymbolsData { Labels = labels });
        Assert.Equal("M3840", resolution.Programs[program.DocumentId]["RUN"]);
        Assert.Equal("M3840", resolution.Labels[0].AllocatedDevice);
        // Two BOOL labels on different bits of one word do not overlap.
        Assert.Equal("D10.4", resolution.Labels[3].AllocatedDevice);

        // The label CSV round trip must keep a tab and quotes inside a comment.
        var read = LabelCsv.Read(LabelCsv.Write(labels, null, "全局标签"), null);
        Assert.Equal(labels.Select(label => (label.Name, label.Class, label.DataType, label.Constant, label.Comment)),
            read.Select(label => (label.Name, label.Class, label.DataType, label.Constant, label.Comment)));
    }

    [Fact]
    public void LinkerRenumbersClashingPointersAndKeepsOneEnd()
    {
        // Both inputs are the same program, so their P0 labels clash. The linker must renumber the
        // second one to P1 and keep a single END at the end.
        static ProgramLinkInput Input(string name) => new(Guid.NewGuid(), name,
            MitsubishiSevenColumnCsvExporter.Export(LadderCsvImporter.ImportText(Csv("P0", "LD X0", "OUT Y0", "END")).Program).Instructions);

        var linked = ProgramLinker.Link([Input("A"), Input("B")]);

        Assert.Equal(["P0", "LD", "OUT", "P1", "LD", "OUT", "END"], linked.Csv.Instructions.Select(row => row.Mnemonic));
        Assert.Equal([0, 1, 2, 3, 4, 5, 6], linked.Csv.Instructions.Select(row => row.Step));
        Assert.Equal("B", linked.Sources[3].ProgramName);
    }

    [Fact]
    public void EditorEditAndDeleteCellsUndoAsSingleSteps()
    {
        // The rung is an ANB of two blocks, X0 and X1 OR X2, so the grid has a lower branch row
        // with vertical wires.
        var session = new LadderGridEditorSession(LadderCsvImporter.ImportText(Csv("LD X0", "LD X1", "OR X2", "ANB", "OUT Y0", "END")).Program);
        var original = session.Program;
        var rung = original.Rows[0];

        session.CommitMnemonic(rung.RowId, 0, LadderMnemonicParser.Parse("LDI X7"));
        Assert.Equal(LadderElementKind.NormallyClosedContact, session.Program.Rows[0].Cells[0].Element!.Kind);
        Assert.True(session.Undo());
        // Undo restores the very same program instance, not an equal copy.
        Assert.Same(original, session.Program);

        // Deleting the lower branch contact also drops the vertical wire pair that fed it.
        session.DeleteCells([new LadderGridPlacement(1, 1, 0, 0, 1), new LadderGridPlacement(original.Rows.Count - 1, 11, 1, 0, 1)]);
        Assert.Null(session.Program.Rows[1].Cells[1].Element);
        Assert.False(session.Program.Rows[0].Cells[1].Connections.HasFlag(LadderWireConnections.Down));
        Assert.Contains(session.Program.Rows[^1].Cells, cell => cell.Element?.Kind == LadderElementKind.End);
        Assert.True(session.Undo());
        Assert.Same(original, session.Program);
        Assert.False(session.CanUndo);

        var unchanged = session.Program;
        // Deleting only the END cell is expected to change nothing, leaving the same program
        // instance.
        session.DeleteCells([new LadderGridPlacement(original.Rows.Count - 1, 11, 0, 0, 1)]);
        Assert.Same(unchanged, session.Program);
    }

    private sealed class SyncProgress(Action<LadderImportProgress> report) : IProgress<LadderImportProgress>
    {
        public void Report(LadderImportProgress value) => report(value);
    }
}
