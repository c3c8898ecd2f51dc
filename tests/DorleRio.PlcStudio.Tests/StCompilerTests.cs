/*
 * These tests compile Structured Text into instruction rows, resolving labels and allocating
 * temporaries the way the studio does. The large program is then linked, compiled to machine code
 * and run for one scan on the virtual PLC to check its results. The theory tests pin the exact
 * rows for CASE, WHILE, REPEAT, XOR and MOD. The error tests check the message, line and column
 * reported for undefined labels, type mismatches, writes to constants, out-of-range literals and
 * an unclosed WHILE.
 */
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public class StCompilerTests
{
    private static StCompileResult Compile(string text, out LadderGridProgram program)
    {
        // Each call builds a fresh empty program, so labels are scoped to its own DocumentId.
        program = LadderGridProgram.CreateEmpty() with { Name = "ST1", Language = "st", SourceText = text };
        var id = program.DocumentId;
        LabelDefinition Label(string name, string type, string constant = "") => new()
        {
            ProgramId = id, Class = constant.Length > 0 ? "VAR_CONSTANT" : "VAR", Name = name, DataType = type, Constant = constant
        };
        // Labels are allocated in declaration order. The expected rows put count at D500, start at
        // M3840, stop at M3841 and run at M3842. Word temporaries must fit in D500 to D530.
        var symbols = new ProjectSymbolsData
        {
            Labels = [Label("start", "BOOL"), Label("stop", "BOOL"), Label("run", "BOOL"), Label("count", "INT"),
                Label("i", "INT"), Label("total", "DINT"), Label("speed", "REAL"), Label("maxCount", "INT", "100")],
            Allocation = new LabelAllocationSettings { DStart = 500, DEnd = 530 }
        };
        // Same path as the studio: resolve labels, then allocate ST temporaries around them.
        var resolution = LabelResolver.Resolve([program], symbols);
        var scope = resolution.Labels.ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        // The allocator gets the resolved labels so the temporaries it takes avoid words already
        // allocated to labels.
        var memory = new StMemoryAllocator([program], resolution.Labels, symbols.Allocation);
        return StLadderCompiler.Compile(program, memory, scope, true);
    }

    [Fact]
    public void ProgramCompilesToLinkableInstructionRows()
    {
        const string text = """
            (* 计数并累加 *)
            count := count + 1;
            IF start AND NOT stop OR count > maxCount THEN
                run := TRUE;
            ELSIF speed >= 1.5 THEN
                count := 0;
            ELSE
                run := FALSE;
            END_IF;
            FOR i := 1 TO 10 DO
                total := total + INT_TO_DINT(i * 2 + D530);
            END_FOR;
            MOV(run, count, D529);
            """;
        var result = Compile(text, out var program);
        Assert.True(result.Succeeded, result.Diagnostic?.Message);
        var stc = result.Compilation!;
        var rows = stc.Csv.Instructions;
        var listing = string.Join("\n", rows.Select(r => r.DisplayText));
        Assert.Equal("END", rows[^1].Mnemonic);
        Assert.Contains("CJ", listing);
        Assert.Contains("LD> D", listing);
        Assert.Contains("DECMP", listing);
        Assert.Contains("DADD", listing);
        Assert.Contains("LD M", listing);
        Assert.Contains("MOV D", listing);
        // Temporaries stay clear of the direct devices D529/D530 used in the text.
        Assert.NotEmpty(stc.TemporaryDevices);
        // D529 and D530 are written directly in the ST text, so the allocator must skip them even
        // though they lie inside the D500 to D530 range.
        Assert.DoesNotContain(stc.TemporaryDevices, d => d is "D529" or "D530");
        Assert.Equal(rows.Select(r => r.Step), stc.Locations.Select(l => l.Step));
        var link = ProgramLinker.Link([new ProgramLinkInput(program.DocumentId, program.Name, rows)]);
        // Linking a single program must not shift any step numbers.
        Assert.Equal(rows.Select(r => r.Step), link.Csv.Instructions.Select(r => r.Step));
        var machine = Fx3uMachineCodeCompiler.Compile(link.Csv.Instructions);
        Assert.True(machine.Succeeded, string.Join("; ", machine.Diagnostics.Select(d => d.Message)));
        // One scan runs the loop body ten times through the backward jump: total = 2 * (1 + ... + 10).
        using var engine = TestPrograms.Load(machine.ProgramImage!.Value.Span);
        engine.ScanOnce();
        // count starts at 0 and becomes 1. After the FOR loop i is 11. D530 reads 0, so total = 2
        // * (1 + ... + 10) = 110. count, i and total sit in D500, D501 and D502 in declaration
        // order.
        Assert.Equal((1, 11, 110), (engine.Memory.GetDRegister(500), engine.Memory.GetDRegister(501), engine.Memory.GetDRegister(502)));
    }

    [Theory]
    [InlineData("CASE count OF 1, 2: run := TRUE; 3..5: run := FALSE; END_CASE;",
        "LD<> D500 K1|AND<> D500 K2|CJ P1|LD M8000|OUT M3842|LD M8000|CJ P0|P1|LD< D500 K3|OR> D500 K5|CJ P2|LD M8001|OUT M3842|LD M8000|CJ P0|P2|P0|END")]
    [InlineData("WHILE count < 10 DO count := count + 1; END_WHILE;", "P0|LD>= D500 K10|CJ P1|LD M8000|ADD D500 K1 D500|CJ P0|P1|END")]
    [InlineData("REPEAT count := count - 1; UNTIL count <= 0 END_REPEAT;", "P0|LD M8000|SUB D500 K1 D500|LD> D500 K0|CJ P0|P1|END")]
    [InlineData("run := start XOR stop;", "LD M3840|ANI M3841|LDI M3840|AND M3841|ORB|OUT M3842|END")]
    [InlineData("count := count * 3 MOD 4;", "LD M8000|MUL D500 K3 D529|DIV D529 K4 D527|MOV D528 D500|END")]
    public void ControlFlowAndOperatorsGiveInstructionRows(string text, string expected)
    {
        var result = Compile(text, out _);
        Assert.True(result.Succeeded, result.Diagnostic?.Message);
        Assert.Equal(expected, string.Join("|", result.Compilation!.Csv.Instructions.Select(r => r.DisplayText)));
    }

    [Theory]
    [InlineData("run := TRUE;\n  count := nothing + 1;", 2, 12, "未定义标签 nothing")]
    [InlineData("IF start THEN\n    run := count;\nEND_IF;", 2, 12, "类型不匹配")]
    [InlineData("total := speed + count;", 1, 16, "类型不匹配")]
    [InlineData("maxCount := 5;", 1, 1, "不能写入")]
    [InlineData("count := 70000 + count;", 1, 10, "超出 INT 范围")]
    [InlineData("ADD(start, count, 1, X0);", 1, 22, "不能写入")]
    [InlineData("WHILE start DO\n  run := TRUE;\n", 3, 1, "缺少 END_WHILE")]
    public void ErrorsCarryLineAndColumn(string text, int line, int column, string message)
    {
        var result = Compile(text, out _);
        Assert.False(result.Succeeded);
        Assert.Contains(message, result.Diagnostic!.Message);
        Assert.Equal((line, column), (result.Diagnostic.Line, result.Diagnostic.Column));
    }
}
