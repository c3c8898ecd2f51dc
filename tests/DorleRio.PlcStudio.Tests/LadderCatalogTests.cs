/*
 * These tests check the ladder instruction catalog. Parsing a mnemonic line must give the expected
 * element kind, accept any letter case, flag instructions that need an extra module, and refuse
 * unknown mnemonics or wrong operand counts. Formatting writes elements back out in upper case.
 * FxProgramStepRules computes step lengths for application instructions. StDirectDevices.Scan
 * pulls direct device references out of ST source text.
 */
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public class LadderCatalogTests
{
    [Theory]
    [InlineData("LD X0", LadderElementKind.NormallyOpenContact)]
    [InlineData("OUT T0 K10", LadderElementKind.TimerOnDelay)]
    [InlineData("CJ P0", LadderElementKind.ApplicationInstruction)]
    [InlineData("DMOV K1 D0", LadderElementKind.ApplicationInstruction)]
    [InlineData("FOR K3", LadderElementKind.ApplicationInstruction)]
    [InlineData("ddrvi K1000 K2000 Y0 Y4", LadderElementKind.ApplicationInstruction)]
    public void ParseAcceptsMnemonic(string input, LadderElementKind kind)
    {
        var result = LadderMnemonicParser.Parse(input);
        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(kind, result.Kind);
    }

    [Fact]
    public void FormatWritesElementAsMnemonic()
    {
        // The lower-case t0 comes back as T0, and the comment is appended after " ; ".
        Assert.Equal("OUT T0 K10 ; 延时", LadderMnemonicFormatter.Format(LadderElement.Create(LadderElementKind.TimerOnDelay, "t0", "K10", "延时")));
        Assert.Equal("LDD>= D0 K5", LadderMnemonicFormatter.Format(LadderElement.Create(LadderElementKind.Comparison, "D0", "K5") with { BitWidth = 32, ComparisonOperator = ">=" }));
        Assert.Equal("BMOV D0 D10 K5", LadderMnemonicFormatter.Format(LadderElement.CreateApplication("bmov", ["D0", "D10", "K5"])));
    }

    [Theory]
    [InlineData("FOO D0")]
    [InlineData("DMOV K1")]
    [InlineData("NEXT K1")]
    [InlineData("DZRST M0 M10")]
    public void ParseRefusesUnknownMnemonicOrOperandCount(string input) =>
        Assert.False(LadderMnemonicParser.Parse(input).Succeeded);

    [Fact]
    public void ParseMarksModuleInstruction()
    {
        var result = LadderMnemonicParser.Parse("DRVI K100 K1000 Y0 Y4");
        Assert.True(result.RequiresModule);
        Assert.Equal("定位控制", result.InstructionCategory);
        // CALLP parses, but unlike DRVI it does not require a module.
        Assert.False(LadderMnemonicParser.Parse("CALLP P1").RequiresModule);
    }

    /// <summary>
    /// The expected lengths follow one pattern: one step for the instruction, plus two per operand
    /// for 16-bit forms and four per operand for D forms. MOV with 2 operands is 1 + 2 * 2 = 5, and
    /// DDRVI with 4 operands is 1 + 4 * 4 = 17. A wrong operand count, as in DMOV K1, gives null.
    /// </summary>
    [Theory]
    [InlineData("MOV", "K1 D0", 5)]
    [InlineData("DMOV", "K1 D0", 9)]
    [InlineData("DMOVP", "K1 D0", 9)]
    [InlineData("BMOV", "D0 D10 K5", 7)]
    [InlineData("DADD", "D0 D2 D4", 13)]
    [InlineData("CJ", "P0", 3)]
    [InlineData("FOR", "K3", 3)]
    [InlineData("NEXT", "", 1)]
    [InlineData("ZRSTP", "M0 M10", 5)]
    [InlineData("DINC", "D0", 5)]
    [InlineData("DHSCS", "K100 C235 Y0", 13)]
    [InlineData("DDRVI", "K1000 K2000 Y0 Y4", 17)]
    [InlineData("DSWAP", "D0", 5)]
    [InlineData("DMOV", "K1", null)]
    public void StepLengthOfApplicationInstruction(string mnemonic, string operands, int? steps) =>
        Assert.Equal(steps, FxProgramStepRules.GetLength(mnemonic, operands.Split(' ', StringSplitOptions.RemoveEmptyEntries)));

    [Fact]
    public void ScanFindsDirectDevicesOutsideCommentsAndStrings()
    {
        const string source = """
            (* X1 Y2 *) // Y7
            IF x0 AND NOT M100 THEN D200 := D200 + K4M0; D100.F := TRUE; END_IF;
            msg := 'Y0$'Y1'; Motor1 := X8; A_D0 := T5 + C3;
            """;
        // Devices inside (* *) comments, after //, inside string literals (including the $'
        // escape), and inside names such as Motor1 and A_D0 are all skipped. X8 is also absent
        // from the expected list. Results keep their order of first appearance and are
        // upper-cased, so x0 comes back as X0.
        Assert.Equal(["X0", "M100", "D200", "K4M0", "D100.F", "T5", "C3"], StDirectDevices.Scan(source));
    }
}
