using System.Diagnostics;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.PlcStudio.Tests;

public class VirtualPlcRuntimeTests
{
    // The compiled logic is downloaded behind the 92-byte firmware header, as the programming port
    // does, and the CPU is put in RUN.
    private static VirtualPlcEngine Load(params string[] lines)
    {
        var rows = new List<MitsubishiCsvInstructionRow>();
        int step = 0;
        foreach (var line in lines)
        {
            var row = MitsubishiSevenColumnCsvExporter.ParseEditedRow(step, "", line);
            rows.Add(row);
            step += FxProgramStepRules.GetLength(row.Mnemonic, row.Operands) ?? throw new InvalidOperationException(line);
        }
        var result = Fx3uMachineCodeCompiler.Compile(rows);
        Assert.True(result.Succeeded, string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        var engine = new VirtualPlcEngine();
        engine.BeginProgramDownload();
        engine.WriteProgramBlock(92, result.ProgramImage!.Value.Span);
        engine.CommitProgramDownload("test");
        engine.Run();
        return engine;
    }

    [Fact]
    public void OutputFollowsInput()
    {
        using var engine = Load("LD X0", "OUT Y0", "LDI X0", "OUT Y1", "END");
        engine.ScanOnce();
        Assert.Equal((false, true), (engine.Memory.GetOutput(0), engine.Memory.GetOutput(1)));
        engine.Memory.SetInput(0, true);
        engine.ScanOnce();
        Assert.Equal((true, false), (engine.Memory.GetOutput(0), engine.Memory.GetOutput(1)));
        engine.Memory.SetInput(0, false);
        engine.ScanOnce();
        Assert.False(engine.Memory.GetOutput(0));
    }

    [Fact]
    public void TimerReachesPresetOverScans()
    {
        // T200 counts 10 ms units, so K5 is reached after 50 ms of scans with X0 on.
        using var engine = Load("LD X0", "OUT T200 K5", "LD T200", "OUT Y0", "END");
        engine.Memory.SetInput(0, true);
        engine.ScanOnce();
        Assert.False(engine.Memory.GetTimerContact(200));
        var clock = Stopwatch.StartNew();
        while (!engine.Memory.GetTimerContact(200) && clock.ElapsedMilliseconds < 2000)
        {
            Thread.Sleep(5);
            engine.ScanOnce();
        }
        engine.ScanOnce();
        Assert.Equal((true, (ushort)5, true), (engine.Memory.GetTimerContact(200), engine.Memory.GetTimer(200), engine.Memory.GetOutput(0)));
        engine.Memory.SetInput(0, false);
        engine.ScanOnce();
        Assert.Equal((false, (ushort)0), (engine.Memory.GetTimerContact(200), engine.Memory.GetTimer(200)));
    }

    [Fact]
    public void SetResetAndCounter()
    {
        using var engine = Load("LD X0", "SET M0", "LD X1", "RST M0", "LD X2", "OUT C0 K3", "LD C0", "OUT Y0", "LD X3", "RST C0", "END");
        void Scan(int input, bool on) { engine.Memory.SetInput(input, on); engine.ScanOnce(); }

        Scan(0, true);
        Scan(0, false);
        Assert.True(engine.Memory.GetM(0));
        Scan(1, true);
        Assert.False(engine.Memory.GetM(0));

        // The counter counts rising edges of X2 only: a held input counts once.
        for (var pulse = 0; pulse < 3; pulse++)
        {
            Scan(2, true);
            Scan(2, true);
            Scan(2, false);
        }
        Assert.Equal((ushort)3, engine.Memory.GetCounter(0));
        Assert.True(engine.Memory.GetOutput(0));
        Scan(3, true);
        Assert.Equal(((ushort)0, false), (engine.Memory.GetCounter(0), engine.Memory.GetCounterContact(0)));
    }
}
