using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;
using static DorleRio.PlcStudio.Tests.TestPrograms;

namespace DorleRio.PlcStudio.Tests;

public class FxMachineCodeTests
{
    /// <summary>
    /// The program covers basic contacts and block logic, stack instructions, timers and counters
    /// with constant or register set values, index suffixes (Z, V), 16- and 32-bit and pulse
    /// application instructions, master control, subroutines, STL, jumps and a FOR/NEXT loop. It
    /// ends with FEND, a subroutine and END.
    /// </summary>
    private static readonly string[] Program =
    [
        "LD X0", "OR Y0", "LDI X1", "AND M2000", "ORB", "LD X2", "ORI M4000", "ANB", "OUT Y0",
        "LDP X3", "OUT T0 K10", "LD T0", "OUT C0 K5", "LD C0", "OUT C200 K100000", "OUT T5Z1 D20",
        "LD X4", "MPS", "AND X17", "SET M10", "MPP", "RST C0", "LD M8000", "MOV K10 D0", "DMOV H12345 D10",
        "ADD D0 K1 D1Z0", "MOVP K4X0 D100V1", "ADD K10Z1 D2 D3", "DADD K100000 D20 D22", "LDD> D20 K5",
        "PLS M11", "MC N0 M100", "LDF M4000", "OUT M2000", "MEP", "INV", "RST T5Z1", "MCR N0", "OUT C201 D40",
        "DCMP D0 K5 M30", "ZRST M0 M10", "WDTP", "CALL P200", "STL S10", "OUT S11", "RET", "CJ P10", "FOR K3", "INC D5", "NEXT", "P10", "LD= D0 K10", "CMP K1 D0 M20", "RST D0", "FEND", "P200", "SRET", "END",
    ];

    [Fact]
    public void CompilesProgramAndDecodesSameRows()
    {
        var rows = Rows(Program);
        var result = Fx3uMachineCodeCompiler.Compile(rows);
        Assert.True(result.Succeeded, string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        var image = result.ProgramImage!.Value.ToArray();
        // Each step is two bytes. A program whose END is at step n therefore fills (n + 1) * 2
        // bytes.
        Assert.Equal((rows[^1].Step + 1) * 2, image.Length);
        // The image ends in the two-byte END word, the same word that LoneEndDecodesAsBlankProgram
        // decodes as END.
        Assert.Equal([0x0F, 0x00], image[^2..]);
        Assert.Equal(("FX3U", "DorleRio.FX3U"), (result.TargetDescriptor, result.InstructionSet));
        Assert.NotNull(result.CompilerVersion);
        Assert.NotEmpty(result.InputHash);
        // The virtual CPU loads the image with its own decoders.
        VirtualPlcEngine.ValidateLogic(image);

        // Trailing erased memory after END is not part of the program.
        var decoded = Fx3uMachineCodeDecoder.Decode([.. image, 0xFF, 0xFF], "MAIN");
        Assert.True(decoded.Succeeded);
        Assert.Equal(rows.Select(r => (r.Step, r.Mnemonic, string.Join(' ', r.Operands))),
            decoded.Instructions.Select(r => (r.Step, r.Mnemonic, string.Join(' ', r.Operands))));
        Assert.Equal(image, decoded.CanonicalProgramImage!.Value.ToArray());
        Assert.Equal((image.Length, rows[^1].Step), (decoded.ActiveByteCount, decoded.EndStep));
        Assert.Equal(MitsubishiSevenColumnCsvExporter.WriteRows(decoded.Instructions, "MAIN"), decoded.CsvContent);
        // Recompiling the decoded rows must reproduce the image byte for byte, so the decoder
        // loses nothing the compiler needs.
        Assert.Equal(image, Fx3uMachineCodeCompiler.Compile(decoded.Instructions).ProgramImage!.Value.ToArray());
    }

    [Fact]
    public void LoneEndDecodesAsBlankProgram()
    {
        var decoded = Fx3uMachineCodeDecoder.Decode([0x0F, 0x00], "MAIN");
        Assert.True(decoded.Succeeded);
        Assert.Equal("END", Assert.Single(decoded.Instructions).Mnemonic);
        Assert.Equal(0, decoded.EndStep);
    }

    /// <summary>
    /// FX3003 covers operands that do not fit the instruction: a constant or an input as a
    /// destination, a word device on a bit contact, and K99999, which is outside the 16-bit range
    /// MOV takes. FX3001 is for an unknown mnemonic. IST gets its own code, FX3002.
    /// </summary>
    [Theory]
    [InlineData("MOV K10 K20", "FX3003")]
    [InlineData("OUT X0", "FX3003")]
    [InlineData("MOV K10 X0", "FX3003")]
    [InlineData("LD D0", "FX3003")]
    [InlineData("MOV K99999 D0", "FX3003")]
    [InlineData("FOO D0", "FX3001")]
    [InlineData("IST X0 S20 S40", "FX3002")]
    public void BadRowsGiveDiagnostics(string line, string code)
    {
        // Each bad row is followed by a valid END at step 1, so the only fault left is in the row
        // under test.
        var rows = new List<MitsubishiCsvInstructionRow>
        {
            MitsubishiSevenColumnCsvExporter.ParseEditedRow(0, "", line),
            new(1, "", "END", [], ""),
        };
        var result = Fx3uMachineCodeCompiler.Compile(rows);
        Assert.False(result.Succeeded);
        Assert.Null(result.ProgramImage);
        Assert.Contains(result.Diagnostics, d => d.Code == code);
    }

    /// <summary>
    /// FX3004: LD X0 takes one step, so END at step 2 leaves step 1 unfilled. FX3005: a row comes
    /// after END. FX3006: there is no END at all. The code under test must be the first diagnostic
    /// reported.
    /// </summary>
    [Theory]
    [InlineData("FX3004", "0 LD X0", "2 END")]
    [InlineData("FX3005", "0 END", "1 LD X0")]
    [InlineData("FX3006", "0 LD X0")]
    public void ProgramShapeErrorsGiveDiagnostics(string code, params string[] lines)
    {
        var rows = lines.Select(line => line.Split(' ', 2))
            .Select(parts => MitsubishiSevenColumnCsvExporter.ParseEditedRow(int.Parse(parts[0]), "", parts[1])).ToList();
        var result = Fx3uMachineCodeCompiler.Compile(rows);
        Assert.Null(result.ProgramImage);
        Assert.Equal(code, result.Diagnostics[0].Code);
    }

    [Fact]
    public void ProgramOver64000BytesIsRefused()
    {
        // 32,000 one-step NOPs plus END make 32,001 steps, which is 64,002 bytes at two bytes a
        // step, just over the 64,000-byte limit.
        var rows = Enumerable.Range(0, 32_000).Select(step => new MitsubishiCsvInstructionRow(step, "", "NOP", [], ""))
            .Append(new MitsubishiCsvInstructionRow(32_000, "", "END", [], "")).ToList();
        Assert.Contains(Fx3uMachineCodeCompiler.Compile(rows).Diagnostics, d => d.Code == "FX3007");
    }

    [Theory]
    [InlineData(new byte[] { 0x00, 0x24 })]
    [InlineData(new byte[] { 0x01, 0x00, 0x0F, 0x00 })]
    public void UndecodableImagesFail(byte[] image)
    {
        var decoded = Fx3uMachineCodeDecoder.Decode(image, "MAIN");
        Assert.False(decoded.Succeeded);
        Assert.NotEmpty(decoded.Diagnostics[0].Message);
    }
}
