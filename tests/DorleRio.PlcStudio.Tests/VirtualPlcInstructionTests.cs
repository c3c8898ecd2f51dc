/*
 * Runs small instruction-list programs through the virtual PLC and checks device values after a
 * single scan. Each data row names an instruction family, gives its program lines and lists
 * expected device values. The test loads the program, scans once, then parses each expectation
 * into a device and a value, reads that device from memory, and compares the two as strings or as
 * ushort words.
 */
using System.Globalization;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;
using static DorleRio.PlcStudio.Tests.TestPrograms;

namespace DorleRio.PlcStudio.Tests;

/// <summary>
/// Each InlineData row is one independent case, so a failing family names itself in the assertion
/// message without hiding results from the other rows.
/// </summary>
public class VirtualPlcInstructionTests
{
    // One program per instruction family, compiled to FX machine code and run for one scan in the
    // virtual CPU. Expectations: "D10=5" (16-bit, K or H), "D2:=123456" (32-bit), "D0:=E3.75"
    // (real), "M10=1", "S20=0" (bits; S read at its Modbus coil, 8192 + n).
    [Theory]
    [InlineData("data transfer", new[] {
        "LD M8000", "MOV K1234 D0", "DMOV K123456 D2", "BMOV D0 D10 K3", "FMOV K7 D20 K3", "MOV K1 D30", "MOV K2 D31",
        "XCH D30 D31", "BCD K1234 D40", "BIN H5678 D41", "MOV HFF00 K4S1016", "END" },
        new[] { "D0=1234", "D2:=123456", "D10=1234", "D11=0", "D12=HE240", "D13=0", "D20=7", "D22=7", "D23=0", "D30=2", "D31=1",
            "D40=H1234", "D41=5678", "S1023=0", "S1024=1" })]
    [InlineData("arithmetic and logic", new[] {
        "LD M8000", "ADD K7 K5 D0", "SUB K7 K5 D1", "MUL K300 K300 D2", "DIV K17 K5 D4", "MOV K10 D6", "INC D6", "MOV K10 D7",
        "DEC D7", "WAND H0FF0 H00FF D8", "WOR H0F00 H00F0 D9", "WXOR H0FF0 H00FF D10", "MOV K5 D11", "NEG D11", "END" },
        new[] { "D0=12", "D1=2", "D2:=90000", "D4=3", "D5=2", "D6=11", "D7=9", "D8=H00F0", "D9=H0FF0", "D10=H0F0F", "D11=K-5" })]
    [InlineData("rotation and shift", new[] {
        "LD M8000", "MOV H0001 D0", "ROR D0 K1", "MOV H8001 D1", "ROL D1 K4", "MOV H00F0 K4M0", "SET M100", "SFTR M100 M0 K8 K1",
        "MOV H000F K4M20", "SFTL M100 M20 K8 K2", "MOV K1 D10", "MOV K2 D11", "MOV K3 D12", "MOV K9 D20", "WSFR D20 D10 K3 K1", "END" },
        new[] { "D0=H8000", "D1=H0018", "M3=1", "M7=1", "M8=0", "M0=0", "M20=1", "M21=0", "M22=1", "M25=1", "M26=0",
            "D10=2", "D11=3", "D12=9" })]
    [InlineData("data processing", new[] {
        "LD M8000", "MOV K5 D0", "MOV K6 D1", "SET M100", "ZRST D0 D1", "ZRST M100 M101", "DECO K3 M10 K3", "MOV K2 D2",
        "DECO D2 D3 K2", "SET M23", "ENCO M20 D4 K3", "SUM H00F3 D5", "BON H0010 M30 K4", "MOV K10 D40", "MOV K20 D41",
        "MOV K33 D42", "MEAN D40 D6 K3", "SQR K100 D7", "FLT K7 D8", "MOV K9 V1", "ZPUSH D60", "DMOV K100000 D50",
        "DMOV K200000 D52", "DMEAN D50 D54 K2", "MOV K-1 D43", "MOV K1 D44", "MEAN D43 D12 K2", "END" },
        new[] { "D0=0", "D1=0", "M100=0", "M13=1", "M12=0", "D3=H0004", "D4=3", "D5=6", "M30=1", "D6=21", "D7=10", "D8:=E7",
            "D60=1", "D64=9", "D54:=150000", "D12=0" })]
    [InlineData("comparisons", new[] {
        "LD M8000", "CMP K5 K3 M40", "ZCP K10 K20 K15 M50", "LD= K5 K5", "OUT M60", "LD M8000", "AND> K5 K3", "OUT M61",
        "LDI M8000", "OR<> K5 K3", "OUT M62", "LD= K5 K6", "OUT M63", "END" },
        new[] { "M40=1", "M41=0", "M42=0", "M50=0", "M51=1", "M52=0", "M60=1", "M61=1", "M62=1", "M63=0" })]
    [InlineData("floating point", new[] {
        "LD M8000", "DEADD E1.5 E2.25 D0", "DEMUL E1.5 E4 D2", "DESQR E16 D4", "INT D0 D6", "END" },
        new[] { "D0:=E3.75", "D2:=E6", "D4:=E4", "D6=3" })]
    [InlineData("flow", new[] {
        "LD M8000", "CJ P0", "MOV K1 D0", "P0", "MOV K2 D1", "LD M8000", "CALL P1", "LD M8000", "FOR K3", "LD M8000", "INC D3",
        "NEXT", "LD M8000", "MC N0 M100", "LD M8000", "MOV K4 D4", "MCR N0", "LDI M8000", "MC N0 M101", "LD M8000", "MOV K5 D5",
        "MCR N0", "LD M8002", "SET S20", "STL S20", "LD M8000", "MOV K6 D6", "OUT S21", "STL S21", "LD M8000", "MOV K7 D7",
        "STL S22", "LD M8000", "MOV K9 D9", "RET", "LD M8000", "MOV K8 D8", "FEND", "P1", "LD M8000", "MOV K3 D2", "SRET", "END" },
        new[] { "D0=0", "D1=2", "D2=3", "D3=3", "D4=4", "M100=1", "D5=0", "M101=0", "D6=6", "S20=0", "S21=1", "D7=7", "D9=0", "D8=8" })]
    [InlineData("text and annunciator", new[] {
        "LD M8000", "MOV H1234 D0", "ASCI D0 D10 K4", "OUT M8049", "END" },
        new[] { "D10=H3231", "D11=H3433", "M8048=0" })]
    [InlineData("alarm set and reset", new[] {
        "LD M8000", "SET M900", "ANS T0 K0 S900", "ANS T1 K0 S901", "ANR", "OUT M8049", "END" },
        new[] { "S900=0", "S901=1", "M900=1", "M8048=1", "D8049=901" })]
    public void EachFamilyRunsItsOwnSemantics(string family, string[] program, string[] expectations)
    {
        // The engine is disposed when the test method ends, so every row gets a fresh engine and
        // fresh memory.
        using var engine = Load(program);
        // Exactly one scan runs, so expectations describe the state after the first scan, when
        // first-scan-only contacts such as M8002 have also acted.
        engine.ScanOnce();
        var memory = engine.Memory;
        foreach (var expectation in expectations)
        {
            // Splits at the first '=', so "D2:=123456" gives device "D2:" and value "123456", and
            // "D11=K-5" gives "D11" and "K-5".
            var (device, expected) = (expectation[..expectation.IndexOf('=')], expectation[(expectation.IndexOf('=') + 1)..]);
            // Drops the trailing ':' marker and the device letter, so "D2:" becomes 2 and "S1024"
            // becomes 1024.
            int number = int.Parse(device.TrimEnd(':')[1..], CultureInfo.InvariantCulture);
            // Case order matters: an 'E' value on a "D0:" device must reach the float branch
            // before the plain 32-bit branch. An S coil counts as "1" only if the Modbus read
            // succeeds and the bit is set.
            object actual = device[0] switch
            {
                'M' => memory.GetM(number) ? "1" : "0",
                'S' => memory.TryReadModbusBit((ushort)(8192 + number), out var s) && s ? "1" : "0",
                _ when expected[0] == 'E' => BitConverter.Int32BitsToSingle(Read32(memory, number)).ToString(CultureInfo.InvariantCulture),
                _ when device.EndsWith(':') => Read32(memory, number).ToString(CultureInfo.InvariantCulture),
                _ => memory.GetDRegister(number),
            };
            // Bits and 32-bit values compare as strings with any leading 'E' removed, so "E3.75"
            // matches the float text "3.75" and "E7" matches "7". A 16-bit value becomes a boxed
            // ushort: "H0FF0" gives 0x0FF0, and "K-5" parses as short -5 and wraps to 65531.
            object wanted = device[0] is 'M' or 'S' || device.EndsWith(':')
                ? expected.TrimStart('E')
                : expected[0] == 'H' ? ushort.Parse(expected[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : unchecked((ushort)short.Parse(expected.TrimStart('K'), CultureInfo.InvariantCulture));
            // The static Equals compares the boxed values by type and value, so a 16-bit read
            // passes only if its boxed type is also ushort.
            Assert.True(Equals(wanted, actual), $"{family}: {device} = {actual}, expected {expected}");
        }
    }

    /// <summary>
    /// The low word sits at D[d] and the high word at D[d+1]. For example, 123456 = 0x0001E240 is
    /// stored as D2 = 0xE240 and D3 = 1, which is why the BMOV copy shows D12 = HE240.
    /// </summary>
    private static int Read32(VirtualPlcMemory memory, int d) => memory.GetDRegister(d) | memory.GetDRegister(d + 1) << 16;

}
