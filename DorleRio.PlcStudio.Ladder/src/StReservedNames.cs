/*
 * Decides whether a name is reserved in ST. It matches the name case-insensitively against a fixed
 * set of keywords, types, operators, conversions and IL mnemonics, or its uppercased form against
 * Fx3uInstructionCatalog.Names.
 */
namespace DorleRio.PlcStudio.Ladder;

//摘要：ST词表与保留字。
public static class StReservedNames
{
    public static bool Contains(string name) {
        return Names.Contains(name) || Fx3uInstructionCatalog.Names.Contains(name.ToUpperInvariant());
    }

    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase) {
        #region 系统结构字
        "IF","THEN","ELSIF","ELSE","END_IF","CASE","OF","END_CASE","FOR","TO","BY","DO","END_FOR",
        "WHILE","END_WHILE","REPEAT","UNTIL","END_REPEAT","RETURN","EXIT","VAR","END_VAR",
        "TRUE","FALSE","BOOL","INT","DINT","WORD","DWORD","REAL","ARRAY","ABS","INT_TO_DINT","DINT_TO_INT",
        "AND","OR","XOR","NOT","MOD",
        #endregion
        #region IL指令
        "LD","LDI","OUT","SET","RST","END","MPS","MRD","MPP","FEND"
        #endregion
    };
}
