/*
 * Builds, once when the type is first used, a frozen lookup from mnemonic to operand count and
 * descriptor for instructions outside the general catalog. Build first expands three
 * space-separated lists of general-catalog bases into their D, P and DP forms, taking each operand
 * count from Fx3uGeneralInstructionCatalog. It then expands the Groups table, whose entries carry
 * their own counts and a descriptor per category. The public lookups trim and upper-case the
 * mnemonic before an ordinal lookup, so " movp " finds MOVP.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// FX3U instructions the general catalog lacks: program flow, high-speed, positioning, external
/// device and module instructions, and the D (32-bit) and P (pulse) forms of every application
/// instruction that has them. Keys are trimmed, upper-case and compared ordinally, as in the
/// general catalog.
/// </summary>
public static class Fx3uExtendedInstructionCatalog
{
    // 通用目录中指令的派生形式：D 为 32 位形式，P 为脉冲执行形式；基本形式仍由通用目录提供。
    private const string GeneralWithDAndP =
        "CMP ZCP MOV CML FMOV XCH BCD BIN ADD SUB MUL DIV INC DEC WAND WOR WXOR NEG ROR ROL RCR RCL " +
        "SUM BON MEAN SQR FLT SER PRUN WSUM SWAP HTOS STOH GRY GBIN BK+ BK- BKCMP= BKCMP> BKCMP< " +
        "BKCMP<> BKCMP<= BKCMP>= STR VAL LIMIT BAND ZONE SCL DABIN BINDA SCL2";

    /// <summary>
    /// These bases get only a P form. Names that already start with D here are themselves bases, so
    /// DEMOV yields DEMOVP and never DDEMOV.
    /// </summary>
    private const string GeneralWithP =
        "SMOV BMOV SFTR SFTL WSFR WSFL SFWR SFRD ZRST DECO ENCO ANR ALT ASCI HEX ZPUSH ZPOP WTOB BTOW " +
        "UNI DIS TCMP TZCP TADD TSUB TRD TWR RND $+ LEN RIGHT LEFT MIDR MIDW INSTR $MOV FDEL FINS POP " +
        "SFR SFL DECMP DEZCP DEMOV DESTR DEVAL DEBCD DEBIN DEADD DESUB DEMUL DEDIV DEXP DLOGE DLOG10 " +
        "DESQR DENEG DINT DSIN DCOS DTAN DASIN DACOS DATAN DRAD DDEG";

    /// <summary>
    /// These bases get only the D form, so HOUR yields DHOUR.
    /// </summary>
    private const string GeneralWithD = "ABSD HOUR SORT2";

    // 通用目录缺少的指令，每项为“助记符:操作数个数[:形式]”；只有 32 位形式的指令直接写 D 开头的名称。
    private static readonly (string Category, bool RequiresModule, string Entries)[] Groups =
    [
        ("程序流程", false, "CJ:1:P CALL:1:P SRET:0 IRET:0 EI:0 DI:0 FEND:0 WDT:0:P FOR:1 NEXT:0"),
        ("高速处理", false, "REF:2:P REFF:1:P MTR:4"),
        ("高速处理", true, "DHSCS:3 DHSCR:3 DHSZ:4 SPD:3:D PLSY:3:D PWM:3 PLSR:4:D"),
        ("外部设备 I/O", true, "TKY:3:D HKY:4:D DSW:4 SEGD:2:P SEGL:3 ARWS:4 PR:2 FROM:4:DP TO:4:DP"),
        ("外部设备通信", false, "CCD:3:P PID:4"),
        ("外部设备通信", true, "RS:4 VRRD:2:P VRSC:2:P RS2:5 IVCK:4 IVDR:4 IVRD:4 IVWR:4 IVBWR:4 IVMC:5 ADPRW:5"),
        ("定位控制", true, "DSZR:4 DVIT:4:D DTBL:2 DABS:3 ZRN:4:D PLSV:3:D DRVI:4:D DRVA:4:D"),
        ("外部设备", false, "COMRD:2:P DUTY:3 CRC:3:P DHCMOV:3"),
        ("外部设备", true, "RD3A:3:P WR3A:3:P"),
        ("数据传送 3", true, "RBFM:5 WBFM:5"),
        ("高速处理 2", true, "DHSCT:5"),
        ("扩展文件寄存器控制", true, "LOADR:2:P SAVER:3 INITR:2:P LOGR:5:P RWER:2:P INITER:2:P"),
        ("FX3U-CF-ADP 应用指令", true, "FLCRT:3:P FLDEL:3:P FLWR:4:P FLRD:4:P FLCMD:2:P FLSTRD:3:P"),
    ];

    /// <summary>
    /// A base missing from the general catalog or a name added twice makes this initializer throw,
    /// and with it the first use of the type.
    /// </summary>
    private static readonly FrozenDictionary<string, (int Count, Fx3uInstructionDescriptor Descriptor)> Entries = Build();

    /// <summary>
    /// Holds every generated form plus the bases from Groups that the general catalog lacks.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = Entries.Keys;

    public static bool TryGetOperandCount(string mnemonic, out int count)
    {
        bool found = Entries.TryGetValue(mnemonic.Trim().ToUpperInvariant(), out var entry);
        // On a miss, entry is the default tuple, so count is 0. The return value must be checked
        // before the count is used.
        count = entry.Count;
        return found;
    }

    public static bool Contains(string mnemonic) => Entries.ContainsKey(mnemonic.Trim().ToUpperInvariant());

    public static bool TryGetDescriptor(string mnemonic, out Fx3uInstructionDescriptor descriptor)
    {
        bool found = Entries.TryGetValue(mnemonic.Trim().ToUpperInvariant(), out var entry);
        // On a miss the descriptor is null.
        descriptor = entry.Descriptor;
        return found;
    }

    private static FrozenDictionary<string, (int, Fx3uInstructionDescriptor)> Build()
    {
        var entries = new Dictionary<string, (int, Fx3uInstructionDescriptor)>(StringComparer.Ordinal);
        // The D, P and DP forms take the base's operand count and descriptor; a base the general
        // catalog already holds is not repeated here. Add throws on a name listed twice.
        void AddForms(string name, int count, string forms, Fx3uInstructionDescriptor descriptor)
        {
            // Example: "CJ:1:P" adds CJ and CJP, both with one operand. MOV with forms "DP" adds
            // DMOV, MOVP and DMOVP but not MOV itself, since the general catalog already has it.
            if (!Fx3uGeneralInstructionCatalog.Contains(name)) entries.Add(name, (count, descriptor));
            if (forms.Contains('D')) entries.Add("D" + name, (count, descriptor));
            if (forms.Contains('P')) entries.Add(name + "P", (count, descriptor));
            // Only the exact form string "DP" yields the name with both prefix and suffix. "D" or
            // "P" on its own never does.
            if (forms == "DP") entries.Add("D" + name + "P", (count, descriptor));
        }

        // One shared descriptor with a fixed category and no module requirement covers every
        // derived form of a general instruction.
        var general = new Fx3uInstructionDescriptor("通用应用指令", false);
        foreach ((string list, string forms) in new[] { (GeneralWithDAndP, "DP"), (GeneralWithP, "P"), (GeneralWithD, "D") })
        {
            foreach (string name in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // All three lists may name only general-catalog instructions, because the count of
                // each base is read from there.
                if (!Fx3uGeneralInstructionCatalog.TryGetOperandCount(name, out int count))
                    throw new InvalidOperationException("通用目录缺少指令：" + name);
                AddForms(name, count, forms, general);
            }
        }

        foreach ((string category, bool requiresModule, string list) in Groups)
        {
            var descriptor = new Fx3uInstructionDescriptor(category, requiresModule);
            foreach (string[] parts in list.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Split(':')))
                AddForms(parts[0], int.Parse(parts[1], CultureInfo.InvariantCulture), parts.Length > 2 ? parts[2] : string.Empty, descriptor);
        }

        return entries.ToFrozenDictionary(StringComparer.Ordinal);
    }
}
