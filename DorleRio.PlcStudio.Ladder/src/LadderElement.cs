/*
 * Defines the ladder element record, for both plain elements and validated FX3U
 * application-instruction blocks. Operand counts, token checks, category and module flags come
 * from Fx3uInstructionCatalog. AllOperands and ColumnSpan are derived from the stored fields when
 * they are read.
 */
namespace DorleRio.PlcStudio.Ladder;

// 梯形图元素，触点、线圈、比较块等均为串联序列中的单元。
public sealed record LadderElement(Guid ElementId, LadderElementKind Kind, string Operand, string Parameter, string Comment)
{
    // 创建梯形图元素。
    public static LadderElement Create(LadderElementKind kind, string operand, string? parameter = null, string? comment = null)
        => new(Guid.NewGuid(), kind, operand.Trim().ToUpperInvariant(), parameter?.Trim() ?? string.Empty, comment?.Trim() ?? string.Empty);

    // 创建三菱功能指令方格。
    public static LadderElement CreateApplication(string mnemonic, IReadOnlyList<string> operands, string? comment = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mnemonic);
        ArgumentNullException.ThrowIfNull(operands);
        // The mnemonic is upper-cased before lookup, so "mov" and "MOV" resolve to the same
        // catalog entry.
        var instruction = mnemonic.Trim().ToUpperInvariant();
        // An unknown mnemonic and a wrong operand count both end up as this ArgumentException.
        if (!Fx3uInstructionCatalog.TryGetOperandCount(instruction, out var operandCount) || operands.Count != operandCount) throw new ArgumentException($"{instruction} 操作数数量应为 {operandCount}。", nameof(operands));
        // Tokens are checked before trimming, so the catalog sees the raw strings.
        if (operands.Any(static item => !Fx3uInstructionCatalog.IsOperandToken(item))) throw new ArgumentException(instruction + " 包含无效操作数。", nameof(operands));
        var normalized = operands.Select(static item => item.Trim().ToUpperInvariant()).ToArray();
        // Operands are split across the fields: for three operands A, B, C, Operand is A,
        // Parameter is B and AdditionalOperands is [C]. With zero operands, Operand and Parameter
        // are empty.
        return new(Guid.NewGuid(), LadderElementKind.ApplicationInstruction, normalized.ElementAtOrDefault(0) ?? string.Empty, normalized.ElementAtOrDefault(1) ?? string.Empty, comment?.Trim() ?? string.Empty) { Mnemonic = instruction, AdditionalOperands = Array.AsReadOnly(normalized.Skip(2).ToArray()), InstructionCategory = Fx3uInstructionCatalog.Category(instruction), RequiresModule = Fx3uInstructionCatalog.IsModuleSpecific(instruction) };
    }

    public int? SourceStep { get; init; }
    /// <summary>
    /// Neither factory sets BitWidth, so it stays 16 unless an init assignment changes it.
    /// </summary>
    public int BitWidth { get; init; } = 16;
    public string ComparisonOperator { get; init; } = "=";
    public string Mnemonic { get; init; } = string.Empty;
    public IReadOnlyList<string> AdditionalOperands { get; init; } = Array.Empty<string>();
    public string InstructionCategory { get; init; } = string.Empty;
    public bool RequiresModule { get; init; }
    // 元素占用的方格数；为空时使用默认宽度（比较指令为 3 格）。
    public int? GridSpan { get; init; }
    /// <summary>
    /// A comparison with no GridSpan spans 3 cells and every other kind spans 1. An explicit
    /// GridSpan overrides this for any kind.
    /// </summary>
    public int ColumnSpan => GridSpan ?? (Kind == LadderElementKind.Comparison ? 3 : 1);

    // 返回元素全部操作数。
    public IReadOnlyList<string> AllOperands
    {
        get
        {
            // Empty Operand or Parameter is skipped, so positions can shift. A timer's "1000 ms"
            // parameter is listed as an operand. A new list is built on each read.
            var items = new List<string>();
            if (Operand.Length > 0) items.Add(Operand);
            if (Parameter.Length > 0) items.Add(Parameter);
            items.AddRange(AdditionalOperands);
            return items.AsReadOnly();
        }
    }
}
