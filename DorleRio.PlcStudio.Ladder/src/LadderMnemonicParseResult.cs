/*
 * Carries the outcome of parsing one ladder mnemonic: positional fields plus init-only extras that
 * default to 16-bit width, an "=" comparison and empty values.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderMnemonicParseResult(
    bool Succeeded,
    LadderElementKind? Kind,
    string Operand,
    string Parameter,
    string Comment,
    string Error)
{
    public int BitWidth { get; init; } = 16;

    public string ComparisonOperator { get; init; } = "=";

    public string Mnemonic { get; init; } = string.Empty;

    public IReadOnlyList<string> AdditionalOperands { get; init; } = Array.Empty<string>();

    public string InstructionCategory { get; init; } = string.Empty;

    public bool RequiresModule { get; init; }

    /// <summary>
    /// Error stays empty and the extras keep their defaults; a with-expression can set them.
    /// </summary>
    public static LadderMnemonicParseResult Success(LadderElementKind kind, string operand, string parameter, string comment) =>
        new(true, kind, operand, parameter, comment, string.Empty);

    /// <summary>
    /// Trims the message and leaves Kind null.
    /// </summary>
    public static LadderMnemonicParseResult Failure(string error) =>
        new(false, null, string.Empty, string.Empty, string.Empty, error.Trim());
}
