using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.PlcStudio.Tests;

/// <summary>Ladder programs written as instruction lines, compiled the way the studio compiles them.</summary>
internal static class TestPrograms
{
    // Rows are parsed and numbered the way the CSV exporter numbers them: by the step rules.
    public static List<MitsubishiCsvInstructionRow> Rows(params string[] lines)
    {
        var rows = new List<MitsubishiCsvInstructionRow>();
        int step = 0;
        foreach (var line in lines)
        {
            var row = MitsubishiSevenColumnCsvExporter.ParseEditedRow(step, "", line);
            rows.Add(row);
            step += FxProgramStepRules.GetLength(row.Mnemonic, row.Operands) ?? throw new InvalidOperationException(line);
        }
        return rows;
    }

    public static byte[] Compile(params string[] lines)
    {
        var result = Fx3uMachineCodeCompiler.Compile(Rows(lines));
        Assert.True(result.Succeeded, string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        return result.ProgramImage!.Value.ToArray();
    }

    // The compiled logic is downloaded behind the 92-byte firmware header, as the programming port
    // does, and the CPU is put in RUN.
    public static VirtualPlcEngine Load(params string[] lines) => Load(Compile(lines));

    public static VirtualPlcEngine Load(ReadOnlySpan<byte> logic)
    {
        var engine = new VirtualPlcEngine();
        engine.BeginProgramDownload();
        engine.WriteProgramBlock(92, logic);
        engine.CommitProgramDownload("test");
        engine.Run();
        return engine;
    }
}
