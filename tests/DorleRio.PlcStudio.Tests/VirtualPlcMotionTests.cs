using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;
using static DorleRio.PlcStudio.Tests.TestPrograms;

namespace DorleRio.PlcStudio.Tests;

public class VirtualPlcMotionTests
{
    // DRVI K100 K1000 Y0 Y4 runs on scan time: busy (M8340) while moving, then D8340/D8341 holds 100,
    // the busy flag drops and M8029 reports completion; the pulse output Y0 is left off.
    [Fact]
    public void RelativePositioningReachesItsTarget()
    {
        using var engine = Load("LD M8000", "DRVI K100 K1000 Y0 Y4", "END");
        var memory = engine.Memory;
        engine.ScanOnce();
        Assert.True(memory.GetM(8340) && memory.GetM(8348) && !memory.GetM(8029));
        for (var scan = 0; scan < 1000 && !memory.GetM(8029); scan++)
        {
            Thread.Sleep(2);
            engine.ScanOnce();
        }
        Assert.Equal(100, memory.GetDRegister(8340) | memory.GetDRegister(8341) << 16);
        Assert.True(memory.GetM(8029) && !memory.GetM(8340) && memory.GetM(8348) && !memory.GetOutput(0));
    }

    // C235 counts rising edges of X0 set through the input image; DHSCS K3 C235 Y10 sets Y10 when the
    // count reaches 3 (Y10 is output 8, octal), and the C235 contact (Y11) turns on at the OUT C235 K5 preset.
    // RST (X1) and ZRST (X2) clear the bank's own count too, so C235 stays 0 on the scans after.
    [Fact]
    public void HighSpeedCounterCountsInputEdgesAndCompares()
    {
        using var engine = Load("LD M8000", "OUT C235 K5", "LD M8000", "DHSCS K3 C235 Y10", "LD C235", "OUT Y11", "LD X1", "RST C235",
            "LD X2", "ZRST C235 C235", "END");
        var memory = engine.Memory;
        engine.ScanOnce();
        for (var edge = 1; edge <= 5; edge++)
        {
            memory.SetInput(0, true);
            engine.ScanOnce();
            memory.SetInput(0, false);
            engine.ScanOnce();
            Assert.Equal((edge, edge >= 3, edge >= 5), (memory.GetCounter32(235), memory.GetOutput(8), memory.GetOutput(9)));
        }
        foreach (var reset in new[] { 1, 2 })
        {
            memory.SetInput(0, true);
            engine.ScanOnce();
            memory.SetInput(0, false);
            memory.SetInput(reset, true);
            engine.ScanOnce();
            engine.ScanOnce();
            memory.SetInput(reset, false);
            Assert.Equal((0, false), (memory.GetCounter32(235), memory.GetOutput(9)));
        }
    }

}
