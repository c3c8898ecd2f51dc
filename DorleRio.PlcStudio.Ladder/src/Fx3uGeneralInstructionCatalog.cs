/*
 * Looks up how many operands a Mitsubishi FX3U instruction mnemonic takes, using a fixed table
 * built once into a read-only frozen dictionary. Lookups trim and upper-case the caller's text
 * before matching. IsOperandToken checks only the shape of an operand string and does not consult
 * the table.
 */
using System.Collections.Frozen;

namespace DorleRio.PlcStudio.Ladder;

public static class Fx3uGeneralInstructionCatalog
{
    /// <summary>
    /// Keys are matched ordinally, so they must be written in upper case: input is upper-cased
    /// before lookup, and a lowercase key would never match. The indexer initializer means a
    /// repeated key would overwrite the earlier value instead of throwing.
    /// </summary>
    private static readonly FrozenDictionary<string, int> OperandCounts = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["$+"] = 3,
        ["$MOV"] = 2,
        ["ABSD"] = 4,
        ["ADD"] = 3,
        ["ALT"] = 1,
        ["ANR"] = 0,
        ["ANS"] = 3,
        ["ASC"] = 2,
        ["ASCI"] = 3,
        ["BAND"] = 4,
        ["BCD"] = 2,
        ["BIN"] = 2,
        ["BINDA"] = 2,
        ["BK+"] = 4,
        ["BK-"] = 4,
        ["BKCMP<"] = 4,
        ["BKCMP<="] = 4,
        ["BKCMP<>"] = 4,
        ["BKCMP="] = 4,
        ["BKCMP>"] = 4,
        ["BKCMP>="] = 4,
        ["BMOV"] = 3,
        ["BON"] = 3,
        ["BTOW"] = 3,
        ["CML"] = 2,
        ["CMP"] = 3,
        ["DABIN"] = 2,
        ["DACOS"] = 2,
        ["DASIN"] = 2,
        ["DATAN"] = 2,
        ["DCOS"] = 2,
        ["DDEG"] = 2,
        ["DEADD"] = 3,
        ["DEBCD"] = 2,
        ["DEBIN"] = 2,
        ["DEC"] = 1,
        ["DECMP"] = 3,
        ["DECO"] = 3,
        ["DEDIV"] = 3,
        ["DEMOV"] = 2,
        ["DEMUL"] = 3,
        ["DENEG"] = 1,
        ["DESQR"] = 2,
        ["DESTR"] = 3,
        ["DESUB"] = 3,
        ["DEVAL"] = 2,
        ["DEXP"] = 2,
        ["DEZCP"] = 4,
        ["DINT"] = 2,
        ["DIS"] = 3,
        ["DIV"] = 3,
        ["DLOG10"] = 2,
        ["DLOGE"] = 2,
        ["DRAD"] = 2,
        ["DSIN"] = 2,
        ["DTAN"] = 2,
        ["ENCO"] = 3,
        ["FDEL"] = 3,
        ["FINS"] = 3,
        ["FLT"] = 2,
        ["FMOV"] = 3,
        ["GBIN"] = 2,
        ["GRY"] = 2,
        ["HEX"] = 3,
        ["HOUR"] = 3,
        ["HTOS"] = 2,
        ["INC"] = 1,
        ["INCD"] = 4,
        ["INSTR"] = 4,
        ["IST"] = 3,
        ["LEFT"] = 3,
        ["LEN"] = 2,
        ["LIMIT"] = 4,
        ["MEAN"] = 3,
        ["MIDR"] = 3,
        ["MIDW"] = 3,
        ["MOV"] = 2,
        ["MUL"] = 3,
        ["NEG"] = 1,
        ["POP"] = 3,
        ["PRUN"] = 2,
        ["RAMP"] = 4,
        ["RCL"] = 2,
        ["RCR"] = 2,
        ["RIGHT"] = 3,
        ["RND"] = 1,
        ["ROL"] = 2,
        ["ROR"] = 2,
        ["ROTC"] = 4,
        ["SCL"] = 3,
        ["SCL2"] = 3,
        ["SER"] = 4,
        ["SFL"] = 2,
        ["SFR"] = 2,
        ["SFRD"] = 3,
        ["SFTL"] = 4,
        ["SFTR"] = 4,
        ["SFWR"] = 3,
        ["SMOV"] = 5,
        ["SORT"] = 5,
        ["SORT2"] = 5,
        ["SQR"] = 2,
        ["STMR"] = 3,
        ["STOH"] = 2,
        ["STR"] = 3,
        ["SUB"] = 3,
        ["SUM"] = 2,
        ["SWAP"] = 1,
        ["TADD"] = 3,
        ["TCMP"] = 5,
        ["TRD"] = 1,
        ["TSUB"] = 3,
        ["TTMR"] = 2,
        ["TWR"] = 1,
        ["TZCP"] = 4,
        ["UNI"] = 3,
        ["VAL"] = 3,
        ["WAND"] = 3,
        ["WOR"] = 3,
        ["WSFL"] = 4,
        ["WSFR"] = 4,
        ["WSUM"] = 3,
        ["WTOB"] = 3,
        ["WXOR"] = 3,
        ["XCH"] = 2,
        ["ZCP"] = 4,
        ["ZONE"] = 4,
        ["ZPOP"] = 1,
        ["ZPUSH"] = 1,
        ["ZRST"] = 2
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Counts distinct mnemonics, so comparison variants such as BKCMP&lt; and BKCMP&lt;= each
    /// count separately.
    /// </summary>
    public static int Count => OperandCounts.Count;

    /// <summary>
    /// Keys come back in their stored upper-case form, so each can be passed back to
    /// TryGetOperandCount unchanged.
    /// </summary>
    public static IEnumerable<string> Names => OperandCounts.Keys;

    public static bool TryGetOperandCount(string mnemonic, out int count)
    {
        // For example, " bkcmp<= " becomes "BKCMP<=" and yields 4. A null mnemonic throws at Trim
        // rather than returning false.
        return OperandCounts.TryGetValue(mnemonic.Trim().ToUpperInvariant(), out count);
    }

    public static bool Contains(string mnemonic)
    {
        // Uses the same normalization as TryGetOperandCount, so both methods agree on which inputs
        // are known.
        return OperandCounts.ContainsKey(mnemonic.Trim().ToUpperInvariant());
    }

    public static bool IsOperandToken(string value)
    {
        // This accepts 1 to 64 characters in the printable ASCII range 33 to 126, which excludes
        // space. For example, "D100" passes and "D 100" fails. Null returns false because the
        // first check short-circuits.
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= 64 &&
               value.All(character => character >= (char)33 && character <= (char)126) &&
               !value.Any(char.IsWhiteSpace);
    }
}
