/*
 * Builds the list of instructions that ST code can reference, from the FX3U instruction names plus
 * MOV, DMOV, OUT, SET, RST, PLS and PLF. Each name gets a parameter layout chosen from its name,
 * always starting with a BOOL EN input. Control-flow, logic-stack and comparison mnemonics stay in
 * the list but are flagged as not callable. Find does a case-insensitive linear search over the
 * built list.
 */
using System.Linq;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

public static class StInstructionCatalog
{
    /// <summary>
    /// Case-insensitive, so lowercase mnemonics are also treated as control instructions.
    /// </summary>
    private static readonly HashSet<string> Control = new(StringComparer.OrdinalIgnoreCase)
    {
        "LD","LDI","LDP","LDF","AND","ANI","ANDP","ANDF","OR","ORI","ORP","ORF",
        "MPS","MRD","MPP","ANB","ORB","INV","MEP","MEF","END","FEND","FOR",
        "NEXT","STL","RET","SRET","IRET","CJ","CJP","CALL","CALLP","MC","MCR"
    };
    /// <summary>
    /// Built once. Duplicates are dropped case-insensitively, then names are sorted ordinally
    /// before each is turned into a definition.
    /// </summary>
    public static IReadOnlyList<StInstructionDefinition> All { get; } =
        Fx3uInstructionCatalog.Names.Concat(new[] { "MOV", "DMOV", "OUT", "SET", "RST", "PLS", "PLF" })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.Ordinal)
            .Select(Create)
            .ToArray();

    /// <summary>
    /// Returns null when no definition matches.
    /// </summary>
    public static StInstructionDefinition? Find(string name) =>
        All.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static StInstructionDefinition Create(string name)
    {
        // The lookup's success is not checked, so the count is whatever the call writes; the
        // fixed-layout names below overwrite it.
        Fx3uInstructionCatalog.TryGetOperandCount(name, out var operandCount);
        if (name is "MOV" or "DMOV") operandCount = 2;
        if (name is "OUT" or "SET" or "RST" or "PLS" or "PLF") operandCount = 1;

        var parameters = new List<StParameter> { new("EN", "BOOL", false, false) };

        // A trailing P marks the pulse form, which uses the same layout as its base name. The
        // D-prefix test on the base name decides between 32-bit and 16-bit operands; DIV is the
        // 16-bit divide, whose own name starts with D.
        var baseName = name.EndsWith('P') ? name[..^1] : name;
        var isPulseRealOutput = baseName is "DPLSV" or "PLSV";
        var isDrvRealLayout = baseName is "DDRVA" or "DDRVI" or "DRVA" or "DRVI";
        var isOriginReal = baseName is "DZRN" or "ZRN";
        var isArithmetic = baseName is
            "ADD" or "SUB" or "MUL" or "DIV" or "MOV" or
            "DADD" or "DSUB" or "DMUL" or "DDIV" or "DMOV";
        // For example, DADD and DDIV give ANY32, while DIV and ADDP (base ADD) give ANY16.
        var realOperands = baseName.StartsWith('D') && baseName != "DIV" ? "ANY32" : "ANY16";

        if (isPulseRealOutput)
        {
            parameters.AddRange(new[]
            {
                new StParameter("s", baseName == "DPLSV" ? "ANY32" : "ANY16", false, false),
                new StParameter("d1", "BOOL", true, true),
                new StParameter("d2", "BOOL", true, true)
            });
        }
        else if (isDrvRealLayout)
        {
            // Only the DD-prefixed forms take 32-bit sources; DRVA and DRVI take 16-bit ones.
            parameters.AddRange(new[]
            {
                new StParameter("s1", baseName.StartsWith("DD", StringComparison.Ordinal) ? "ANY32" : "ANY16", false, false),
                new StParameter("s2", baseName.StartsWith("DD", StringComparison.Ordinal) ? "ANY32" : "ANY16", false, false),
                new StParameter("d1", "BOOL", true, true),
                new StParameter("d2", "BOOL", true, true)
            });
        }
        else if (isOriginReal)
        {
            parameters.AddRange(new[]
            {
                new StParameter("s1", baseName == "DZRN" ? "ANY32" : "ANY16", false, false),
                new StParameter("s2", baseName == "DZRN" ? "ANY32" : "ANY16", false, false),
                new StParameter("s3", "BOOL", true, false),
                new StParameter("d", "BOOL", true, true)
            });
        }
        else if (isArithmetic)
        {
            // The last operand is named d and gets both flags set, while earlier ones become s1,
            // s2 and so on. MOV, forced to two operands, gets s1 and d.
            for (var i = 0; i < operandCount; i++)
                parameters.Add(new StParameter(i == operandCount - 1 ? "d" : $"s{i + 1}", realOperands,
                    i == operandCount - 1, i == operandCount - 1));
        }
        else if (name is "OUT" or "SET" or "RST" or "PLS" or "PLF")
        {
            parameters.Add(new StParameter("d", "BOOL", true, true));
        }
        else
        {
            // Generic layout with untyped operand1..operandN; a count of zero leaves only EN.
            for (var i = 0; i < operandCount; i++)
                parameters.Add(new StParameter($"operand{i + 1}", "OPERAND", false, false));
        }
        // Comparison mnemonics recognised by LadderOperand are treated like the control set. Both
        // are marked not callable and get the guidance note instead of the parameter-order note.
        var unsupportedControl = Control.Contains(name) ||
            LadderOperand.TryComparisonMnemonic(name, out _, out _, out _);
        return new StInstructionDefinition(name, parameters, Fx3uInstructionCatalog.Category(name), !unsupportedControl,
            unsupportedControl
                ? "控制流/逻辑栈指令：请使用ST条件和表达式，暂不作为应用指令调用。"
                : "EN为BOOL；其余参数保持原PLC指令顺序。OPERAND的具体编码由原指令规则校验。");
    }
}
