namespace DorleRio.PlcStudio.Compiler;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;

internal static class Fx3uGeneralMachineCodeRules
{
    private static readonly Rule[] Rules =
    [
        new("CMP", 0x24, Form.Value2, Form.Value2, Form.Address2),
        new("ZCP", 0x26, Form.Value2, Form.Value2, Form.Value2, Form.Address2),
        new("SMOV", 0x2A, Form.Value2, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("SFTR", 0x54, Form.Address2, Form.Address2, Form.Value2, Form.Value2),
        new("SFTL", 0x56, Form.Address2, Form.Address2, Form.Value2, Form.Value2),
        new("WSFR", 0x58, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("WSFL", 0x5A, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("SFWR", 0x5C, Form.Value2, Form.Value2, Form.Value2),
        new("SFRD", 0x5E, Form.Value2, Form.Value2, Form.Value2),
        new("DECO", 0x62, Form.BitOrValue2, Form.BitOrValue2, Form.Value2),
        new("ENCO", 0x64, Form.BitOrValue2, Form.BitOrValue2, Form.Value2),
        new("SUM", 0x66, Form.Value2, Form.Value2),
        new("BON", 0x68, Form.Value2, Form.Address2, Form.Value2),
        new("MEAN", 0x6A, Form.Value2, Form.Value2, Form.Value2),
        new("ANS", 0x6C, Form.Value2, Form.Value2, Form.Address2),
        new("ANR", 0x6E),
        new("FLT", 0x72, Form.Value2, Form.Value2),
        new("SER", 0x8A, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("ABSD", 0x8C, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("INCD", 0x8E, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("TTMR", 0x90, Form.Value2, Form.Value2),
        new("STMR", 0x92, Form.Value2, Form.Value2, Form.Address2),
        new("RAMP", 0x96, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("SORT", 0x9A, Form.Value2, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("PRUN", 0xB2, Form.Value2, Form.Value2),
        new("ASCI", 0xB4, Form.Value2, Form.Value2, Form.Value2),
        new("HEX", 0xB6, Form.Value2, Form.Value2, Form.Value2),
        new("ZPUSH", 0xDC, Form.Value2),
        new("ZPOP", 0xDE, Form.Value2),
        new("DEBCD", 0xFD, Form.Value4, Form.Value4),
        new("DEBIN", 0xFF, Form.Value4, Form.Value4),
        new("WSUM", 0x128, Form.Value2, Form.Value2, Form.Value2),
        new("WTOB", 0x12A, Form.Value2, Form.Value2, Form.Value2),
        new("BTOW", 0x12C, Form.Value2, Form.Value2, Form.Value2),
        new("UNI", 0x12E, Form.Value2, Form.Value2, Form.Value2),
        new("DIS", 0x130, Form.Value2, Form.Value2, Form.Value2),
        new("SWAP", 0x136, Form.Value2),
        new("TCMP", 0x150, Form.Value2, Form.Value2, Form.Value2, Form.Value2, Form.Address2),
        new("TZCP", 0x152, Form.Value2, Form.Value2, Form.Value2, Form.Address2),
        new("TADD", 0x154, Form.Value2, Form.Value2, Form.Value2),
        new("TSUB", 0x156, Form.Value2, Form.Value2, Form.Value2),
        new("HTOS", 0x158, Form.Value2, Form.Value2),
        new("STOH", 0x15A, Form.Value2, Form.Value2),
        new("TWR", 0x15E, Form.Value2),
        new("GRY", 0x164, Form.Value2, Form.Value2),
        new("GBIN", 0x166, Form.Value2, Form.Value2),
        new("RND", 0x180, Form.Value2),
        new("BK+", 0x190, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("BK-", 0x192, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("BKCMP=", 0x194, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("BKCMP>", 0x196, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("BKCMP<", 0x198, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("BKCMP<>", 0x19A, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("BKCMP<=", 0x19C, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("BKCMP>=", 0x19E, Form.Value2, Form.Value2, Form.Address2, Form.Value2),
        new("STR", 0x1A0, Form.Value2, Form.Value2, Form.Value2),
        new("VAL", 0x1A2, Form.Value2, Form.Value2, Form.Value2),
        new("$+", 0x1A4, Form.Value2, Form.Value2, Form.Value2),
        new("LEN", 0x1A6, Form.Value2, Form.Value2),
        new("RIGHT", 0x1A8, Form.Value2, Form.Value2, Form.Value2),
        new("LEFT", 0x1AA, Form.Value2, Form.Value2, Form.Value2),
        new("MIDR", 0x1AC, Form.Value2, Form.Value2, Form.Value2),
        new("MIDW", 0x1AE, Form.Value2, Form.Value2, Form.Value2),
        new("INSTR", 0x1B0, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("$MOV", 0x1B2, Form.Value2, Form.Value2),
        new("FDEL", 0x1B4, Form.Value2, Form.Value2, Form.Value2),
        new("FINS", 0x1B6, Form.Value2, Form.Value2, Form.Value2),
        new("POP", 0x1B8, Form.Value2, Form.Value2, Form.Value2),
        new("SFR", 0x1BA, Form.Value2, Form.Value2),
        new("SFL", 0x1BC, Form.Value2, Form.Value2),
        new("LIMIT", 0x210, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("BAND", 0x212, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("ZONE", 0x214, Form.Value2, Form.Value2, Form.Value2, Form.Value2),
        new("SCL", 0x216, Form.Value2, Form.Value2, Form.Value2),
        new("DABIN", 0x218, Form.Value2, Form.Value2),
        new("BINDA", 0x21A, Form.Value2, Form.Value2),
        new("SCL2", 0x22A, Form.Value2, Form.Value2, Form.Value2)
    ];

    internal static readonly FrozenDictionary<string, string> Unsupported = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["IST"] = "底层仅跳过操作数，未实现初始化状态功能。",
        ["ROTC"] = "底层指令分发表指向 PROG_ERR_Ex，未实现旋转工作台控制。",
        ["SORT2"] = "底层指令分发表指向 PROG_ERR_Ex，未实现二维排序。",
        ["HOUR"] = "底层指令分发表指向 PROG_ERR_Ex，未实现累计运行时间。",
        ["DESTR"] = "底层仅跳过 12 个操作数字，未实现浮点数转字符串。",
        ["DEVAL"] = "底层仅跳过 8 个操作数字，未实现字符串转浮点数。",
        ["ASC"] = "当前 ASC 寄存器源形式尚未支持；底层 ASC 使用内嵌字符串常量，不能把 D100 当作字符串常量。"
    }.ToFrozenDictionary(StringComparer.Ordinal);

    internal static readonly FrozenDictionary<string, Rule> ByName = Rules.ToFrozenDictionary(r => r.Mnemonic, StringComparer.Ordinal);
    internal static readonly FrozenDictionary<ushort, Rule> ByOpcode = Rules.ToFrozenDictionary(r => r.Opcode);

    internal enum Form
    {
        Value2,
        Value4,
        Address2,
        BitOrValue2
    }

    internal sealed record Rule(string Mnemonic, ushort Opcode, params Form[] Operands);
}
