using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// The instruction word put before an operand typed alone in the mnemonic editor; the mode with
/// an empty prefix takes the text as a whole instruction and replaces the element.
/// </summary>
public sealed record MnemonicInputMode(string Prefix, string Text)
{
    public static MnemonicInputMode ReplaceElement { get; } = new(string.Empty, "指令");
    public static IReadOnlyList<MnemonicInputMode> All { get; } =
    [
        ReplaceElement, new("LD", "常开 LD"), new("LDI", "常闭 LDI"), new("LDP", "上升沿 LDP"), new("LDF", "下降沿 LDF"),
        new("OUT", "输出 OUT"), new("SET", "置位 SET"), new("RST", "复位 RST")
    ];
    public override string ToString() => Text;
}

/// <summary>Which fields a ladder search looks at; Key is the category BuildSearchResults tests.</summary>
public sealed record LadderSearchScope(string Key, string Text)
{
    public static IReadOnlyList<LadderSearchScope> All { get; } =
    [
        new("all", "全部"), new("device", "软元件"), new("instruction", "指令"), new("annotation", "注释/声明"),
        new("label", "P 标签"), new("step", "步号")
    ];
    public override string ToString() => Text;
}

public sealed record BatchDeviceTypeOption(string Prefix, string Text, bool IsBit)
{
    public override string ToString() => $"{Prefix} · {Text}";
}

public sealed record FreeWatchDataTypeOption(PlcValueFormat Value, string Text)
{
    public override string ToString() => Text;
}

public sealed record FreeWatchRadixOption(FreeWatchRadix Value, string Text)
{
    public override string ToString() => Text;
}

public sealed record RegisterRadixOption(int Value, string Text)
{
    public override string ToString() => Text;
}

/// <summary>A run of consecutive devices to add to a watch table.</summary>
public sealed record BatchWatchAddRequest(string Prefix, int Start, int Count, PlcValueFormat DataType);

/// <summary>One program in the project explorer and the execution order list.</summary>
public sealed record ProgramTreeEntry(Guid DocumentId, string Name, string Kind, string Language);

public sealed record LabelSuggestion(string Name, string Detail);

/// <summary>One instruction of the ladder toolbox; inserting it passes Kind to InsertInstruction.</summary>
public sealed record LadderInstructionItemViewModel(LadderElementKind Kind)
{
    public string Name => LadderInstructionPresentation.GetName(Kind);
    public string Symbol => LadderInstructionPresentation.GetSymbol(Kind);
}
