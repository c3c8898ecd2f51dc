/*
 * Loads compiled ladder programs into an in-process engine through TestPrograms.Load and scans
 * them one cycle at a time. Between scans the tests change inputs in the memory image, then check
 * outputs, timers, counters and an interrupt routine. The timer tests depend on real elapsed time,
 * so they sleep between scans and bound how long they wait. The last test runs the Modbus TCP
 * server over a bare memory object instead of an engine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;
using static DorleRio.PlcStudio.Tests.TestPrograms;

namespace DorleRio.PlcStudio.Tests;

public class VirtualPlcRuntimeTests
{
    [Fact]
    public void OutputFollowsInput()
    {
        using var engine = Load("LD X0", "OUT Y0", "LDI X0", "OUT Y1", "END");
        engine.ScanOnce();
        // The first scan already evaluates both rungs: with X0 off, Y0 is off and Y1 (LDI X0) is
        // on.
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
        // After one more scan the value still reads 5, the preset, and Y0 follows the timer
        // contact.
        Assert.Equal((true, (ushort)5, true), (engine.Memory.GetTimerContact(200), engine.Memory.GetTimer(200), engine.Memory.GetOutput(0)));
        engine.Memory.SetInput(0, false);
        engine.ScanOnce();
        // Dropping X0 resets the non-retentive T200 within one scan: contact off and value 0.
        Assert.Equal((false, (ushort)0), (engine.Memory.GetTimerContact(200), engine.Memory.GetTimer(200)));
    }

    [Fact]
    public void ZoneResetClearsRetentiveTimeLikeRst()
    {
        // T250 is retentive with a 100 ms base: 350 ms gives 3 or more; after ZRST the coil starts again from 0.
        using var engine = Load("LD X0", "OUT T250 K100", "LD X1", "ZRST T250 T250", "END");
        engine.Memory.SetInput(0, true);
        engine.ScanOnce();
        Thread.Sleep(350);
        engine.ScanOnce();
        Assert.True(engine.Memory.GetTimer(250) >= 3);
        engine.Memory.SetInput(0, false);
        engine.Memory.SetInput(1, true);
        // With X0 off the retentive T250 keeps its count; only the ZRST rung on X1 clears it.
        // Switching X0 on again then starts from 0 rather than resuming.
        engine.ScanOnce();
        engine.Memory.SetInput(1, false);
        engine.Memory.SetInput(0, true);
        engine.ScanOnce();
        Assert.Equal((ushort)0, engine.Memory.GetTimer(250));
    }

    [Fact]
    public void SetResetAndCounter()
    {
        using var engine = Load("LD X0", "SET M0", "LD X1", "RST M0", "LD X2", "OUT C0 K3", "LD C0", "OUT Y0", "LD X3", "RST C0", "LD X2", "OUT C200 K9", "END");
        // Each call sets one input and runs one scan, so two calls with the same value model an
        // input held across two scans.
        void Scan(int input, bool on) { engine.Memory.SetInput(input, on); engine.ScanOnce(); }

        Scan(0, true);
        Scan(0, false);
        // SET latches M0, so it stays on after X0 drops.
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
        // Three pulses, each held for two scans, count 3 and not 6. That reaches the K3 preset, so
        // C0's contact drives Y0.
        Assert.Equal((ushort)3, engine.Memory.GetCounter(0));
        Assert.True(engine.Memory.GetOutput(0));
        // Modbus serves C200's low word at 41992, right after C199.
        Assert.True(engine.Memory.TryReadModbusWord(41992, out var c200) && c200 == 3);
        Scan(3, true);
        // RST C0 clears both the count and the contact in the scan that sees X3.
        Assert.Equal(((ushort)0, false), (engine.Memory.GetCounter(0), engine.Memory.GetCounterContact(0)));
    }

    [Fact]
    public void InputInterruptRunsItsRoutine()
    {
        // I001 runs on a rising edge of X0 once EI has enabled interrupts; the main program never reaches it.
        using var engine = Load("EI", "FEND", "I001", "LD M8000", "SET Y0", "IRET", "END");
        engine.ScanOnce();
        Assert.False(engine.Memory.GetOutput(0));
        engine.Memory.SetInput(0, true);
        // The rising edge of X0 runs I001, so Y0 is on after this scan.
        engine.ScanOnce();
        Assert.True(engine.Memory.GetOutput(0));
    }

    [Fact]
    public async Task ModbusTcpSlaveServesMemory()
    {
        var memory = new VirtualPlcMemory();
        // The port is found free by binding it briefly on loopback, then handed to the server.
        var port = VirtualPlcHostProcess.FreePort(IPAddress.Loopback);
        using var server = new VirtualPlcModbusTcpServer(memory);
        await server.StartAsync(IPAddress.Loopback, port, 1);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(TimeSpan.FromSeconds(5));
        var stream = client.GetStream();
        Task<byte[]> Request(params byte[] pdu) => VirtualPlcHostProcess.ModbusAsync(stream, pdu);

        // Write D0..D1, read them back; force coil Y0 (Modbus bit 13056); an address in the gap
        // 13248–13311 is refused with exception 2.
        Assert.Equal([16, 0, 0, 0, 2], await Request(16, 0, 0, 0, 2, 4, 0x12, 0x34, 0xAB, 0xCD));
        // Function 16 takes big-endian byte pairs: 0x12, 0x34 becomes D0 = 0x1234.
        Assert.Equal(((ushort)0x1234, (ushort)0xABCD), (memory.GetDRegister(0), memory.GetDRegister(1)));
        Assert.Equal([3, 4, 0x12, 0x34, 0xAB, 0xCD], await Request(3, 0, 0, 0, 2));
        // 0x3300 is 13056, Y0's coil; FF00 forces it on, and the reply echoes the request.
        Assert.Equal([5, 0x33, 0x00, 0xFF, 0x00], await Request(5, 0x33, 0x00, 0xFF, 0x00));
        Assert.True(memory.GetOutput(0));
        // 0x33C0 is 13248, the first address of the gap, so the reply is function 1 with the error
        // bit set (0x81) and exception code 2.
        Assert.Equal([0x81, 2], await Request(1, 0x33, 0xC0, 0, 1));
        // All four requests count as received frames; only the refused read counts as an error
        // frame.
        Assert.Equal((4L, 1L), (server.RxFrames, server.ErrorFrames));
    }
}
