/*
 * Holds the opcode tables and operand codecs for FX3U program words. Instruction constants and
 * tables map words to mnemonics. FunctionTable is parsed once, when the type is initialised, into
 * lookups by name and by FNC number, and TryResolveFunction strips the D prefix and P suffix
 * before lookup. Device text is parsed with generated regexes into Device values. Those values map
 * to bit numbers, to one-word forms or to two-word packed forms, and each form has a reader that
 * inverts it. TryEncodeValue appends operand words to a list and rolls them back on error, and
 * TryReadValue turns 2 or 4 words back into operand text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// FX3U 程序存储器字格式：编译器与反编译器共用的指令码表与操作数编码。每步一个小端 16 位字；
/// 操作数字的高字节为类型/区段，低字节为数值。格式与虚拟 PLC 的解码器一致。
/// </summary>
internal static partial class Fx3uMachineCodeFormat
{
    /// <summary>
    /// The decoder stops at the first word equal to this value.
    /// </summary>
    internal const ushort End = 0x000F;
    /// <summary>
    /// Fills the unused words of 32-bit operands; as a bare instruction word it decodes as NOP.
    /// </summary>
    internal const ushort Padding = 0x8000;

    // 基本触点：类型半字节 2..7；扩展形式 0x01C0 + 索引（边沿触点 10..15 只有扩展形式）。
    internal static readonly string[] Contacts = ["", "", "LD", "LDI", "AND", "ANI", "OR", "ORI", "", "", "LDP", "LDF", "ANDP", "ANDF", "ORP", "ORF"];
    // 线圈：类型半字节 C/D/E；扩展形式 0x0002..0x0004。
    internal static readonly string[] Coils = ["OUT", "SET", "RST"];
    /// <summary>
    /// Operand-less single-word instructions keyed by exact word. The decoder also reaches ANB..INV
    /// and RET here by setting the top nibble of 0x0FF8..0x0FFD and 0x07FF.
    /// </summary>
    internal static readonly Dictionary<ushort, string> SingleWords = new()
    {
        [0xFFF8] = "ANB", [0xFFF9] = "ORB", [0xFFFA] = "MPS", [0xFFFB] = "MRD", [0xFFFC] = "MPP", [0xFFFD] = "INV",
        [0x0FFF] = "NOP", [0xF7FF] = "RET", [0x001C] = "FEND", [0x000F] = "END", [0x0264] = "MEP", [0x0266] = "MEF",
        [0x0014] = "SRET", [0x0016] = "IRET", [0x0018] = "EI", [0x001A] = "DI", [0x0022] = "NEXT", [0x001E] = "WDT",
    };

    /// <summary>
    /// The decoder also accepts 0x02xx variants of these low opcodes.
    /// </summary>
    internal const ushort Mc = 0x000A, Mcr = 0x000B, Pls = 0x0008, Plf = 0x0009, RstTimerCounter = 0x000C, RstWord = 0x000D;
    internal const ushort Cj = 0x0010, Call = 0x0012, For = 0x0020;

    // 应用指令：操作码 = 0x10 + 2 × FNC，32 位 +1，脉冲执行 |0x1000。条目为 名称:FNC:操作数个数。
    private const string FunctionTable =
        "CMP:10:3 ZCP:11:4 MOV:12:2 SMOV:13:5 CML:14:2 BMOV:15:3 FMOV:16:3 XCH:17:2 BCD:18:2 BIN:19:2 " +
        "ADD:20:3 SUB:21:3 MUL:22:3 DIV:23:3 INC:24:1 DEC:25:1 WAND:26:3 WOR:27:3 WXOR:28:3 NEG:29:1 " +
        "ROR:30:2 ROL:31:2 RCR:32:2 RCL:33:2 SFTR:34:4 SFTL:35:4 WSFR:36:4 WSFL:37:4 SFWR:38:3 SFRD:39:3 " +
        "ZRST:40:2 DECO:41:3 ENCO:42:3 SUM:43:2 BON:44:3 MEAN:45:3 ANS:46:3 ANR:47:0 SQR:48:2 FLT:49:2 " +
        "REF:50:2 REFF:51:1 MTR:52:4 HSCS:53:3 HSCR:54:3 HSZ:55:4 SPD:56:3 PLSY:57:3 PWM:58:3 PLSR:59:4 " +
        "IST:60:3 SER:61:4 ABSD:62:4 INCD:63:4 TTMR:64:2 STMR:65:3 ALT:66:1 RAMP:67:4 ROTC:68:4 SORT:69:5 " +
        "TKY:70:3 HKY:71:4 DSW:72:4 SEGD:73:2 SEGL:74:3 ARWS:75:4 ASC:76:2 PR:77:2 FROM:78:4 TO:79:4 " +
        "RS:80:4 PRUN:81:2 ASCI:82:3 HEX:83:3 CCD:84:3 VRRD:85:2 VRSC:86:2 RS2:87:5 PID:88:4 ZPUSH:102:1 ZPOP:103:1 " +
        "ECMP:110:3 EZCP:111:4 EMOV:112:2 ESTR:116:3 EVAL:117:2 EBCD:118:2 EBIN:119:2 EADD:120:3 ESUB:121:3 " +
        "EMUL:122:3 EDIV:123:3 EXP:124:2 LOGE:125:2 LOG10:126:2 ESQR:127:2 ENEG:128:1 INT:129:2 SIN:130:2 " +
        "COS:131:2 TAN:132:2 ASIN:133:2 ACOS:134:2 ATAN:135:2 RAD:136:2 DEG:137:2 WSUM:140:3 WTOB:141:3 " +
        "BTOW:142:3 UNI:143:3 DIS:144:3 SWAP:147:1 SORT2:149:5 DSZR:150:4 DVIT:151:4 TBL:152:2 ABS:155:3 " +
        "ZRN:156:4 PLSV:157:3 DRVI:158:4 DRVA:159:4 TCMP:160:5 TZCP:161:4 TADD:162:3 TSUB:163:3 HTOS:164:2 " +
        "STOH:165:2 TRD:166:1 TWR:167:1 HOUR:169:3 GRY:170:2 GBIN:171:2 RD3A:176:3 WR3A:177:3 COMRD:182:2 " +
        "RND:184:1 DUTY:186:3 CRC:188:3 HCMOV:189:3 BK+:192:4 BK-:193:4 BKCMP=:194:4 BKCMP>:195:4 " +
        "BKCMP<:196:4 BKCMP<>:197:4 BKCMP<=:198:4 BKCMP>=:199:4 STR:200:3 VAL:201:3 $+:202:3 LEN:203:2 " +
        "RIGHT:204:3 LEFT:205:3 MIDR:206:3 MIDW:207:3 INSTR:208:4 $MOV:209:2 FDEL:210:3 FINS:211:3 POP:212:3 " +
        "SFR:213:2 SFL:214:2 LIMIT:256:4 BAND:257:4 ZONE:258:4 SCL:259:3 DABIN:260:2 BINDA:261:2 SCL2:269:3 " +
        "IVCK:270:4 IVDR:271:4 IVRD:272:4 IVWR:273:4 IVBWR:274:4 IVMC:275:5 ADPRW:276:5 RBFM:278:5 WBFM:279:5 HSCT:280:5 " +
        "LOADR:290:2 SAVER:291:3 INITR:292:2 LOGR:293:5 RWER:294:2 INITER:295:2 FLCRT:300:3 FLDEL:301:3 FLWR:302:4 FLRD:303:4 " +
        "FLCMD:304:2 FLSTRD:305:3";

    // 可直接取位软元件（X/Y/M/S）作操作数的应用指令；其余指令的位软元件须写成 Kn 位组。规则表中的指令按其操作数形式。
    internal static readonly HashSet<string> BitOperandFunctions = [.. "ZRST ALT PR PLSY PWM PLSR SPD HSCS HSCR HSZ REF MTR TKY HKY DSW SEGL ARWS ABS ZRN PLSV DRVI DRVA DSZR DVIT ECMP EZCP DUTY HSCT".Split(' ')];

    // 最后一个操作数为写入目标（不能是常数）的应用指令。
    internal static readonly HashSet<string> DestinationFunctions = [.. "MOV CML XCH BCD BIN ADD SUB MUL DIV INC DEC WAND WOR WXOR NEG SQR FLT EMOV EADD ESUB EMUL EDIV INT".Split(' ')];

    /// <summary>
    /// One application instruction: its base name, FNC number and the number of operand slots.
    /// </summary>
    internal sealed record Function(string Name, int Fnc, int OperandCount);

    /// <summary>
    /// Each entry splits on ':' into name, FNC and count, so "MOV:12:2" becomes Function("MOV", 12,
    /// 2). ToDictionary throws on a repeated name, which would fail type initialisation.
    /// </summary>
    internal static readonly Dictionary<string, Function> FunctionsByName = FunctionTable
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(entry => entry.Split(':'))
        .Select(parts => new Function(parts[0], int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture)))
        .ToDictionary(item => item.Name, StringComparer.Ordinal);

    /// <summary>
    /// Keyed by FNC, so a repeated FNC number would also throw during initialisation.
    /// </summary>
    internal static readonly Dictionary<int, Function> FunctionsByFnc = FunctionsByName.Values.ToDictionary(item => item.Fnc);

    // 比较触点 LD= 等：0x01D0/0x01E0/0x01F0 + 2 × 关系序号，32 位 +1。
    internal static readonly string[] CompareOperators = ["=", ">", "<", "", "<>", "<=", ">="];
    internal static readonly string[] ComparePrefixes = ["LD", "AND", "OR"];

    /// <summary>
    /// 解析 FX 应用指令名称（含 D 前缀与 P 后缀）。
    /// </summary>
    internal static bool TryResolveFunction(string mnemonic, out Function function, out bool isDouble, out bool pulse)
    {
        // The exact name is tried before stripping P, so "SWAP" stays non-pulsed while "SWAPP"
        // resolves to SWAP with pulse.
        pulse = false;
        if (TryResolveWidth(mnemonic, out function, out isDouble)) return true;
        pulse = mnemonic.Length > 1 && mnemonic.EndsWith('P');
        return pulse && TryResolveWidth(mnemonic[..^1], out function, out isDouble);
    }

    /// <summary>
    /// The exact name is tried before stripping D, so "DSZR" and "DEC" resolve as themselves and
    /// "DDEC" becomes DEC with isDouble.
    /// </summary>
    private static bool TryResolveWidth(string mnemonic, out Function function, out bool isDouble)
    {
        isDouble = false;
        if (FunctionsByName.TryGetValue(mnemonic, out function!)) return true;
        isDouble = mnemonic.Length > 1 && mnemonic[0] == 'D';
        return isDouble && FunctionsByName.TryGetValue(mnemonic[1..], out function!);
    }

    /// <summary>
    /// Index is '\0' when the device has no V/Z suffix; IndexNumber is then 0.
    /// </summary>
    internal readonly record struct Device(char Kind, int Number, char Index, int IndexNumber)
    {
        public bool Indexed => Index != '\0';
        public bool IsBit => Kind is 'X' or 'Y' or 'M' or 'S';
    }

    /// <summary>
    /// Device letter, one to five digits, and an optional V0..V7 or Z0..Z7 suffix.
    /// </summary>
    [GeneratedRegex(@"^([XYMSTCDR])([0-9]{1,5})(?:([VZ])([0-7]))?$")]
    private static partial Regex DevicePattern();

    /// <summary>
    /// Kn bit group: K1..K8 followed by a bit device and an optional index.
    /// </summary>
    [GeneratedRegex(@"^K([1-8])([XYMS])([0-9]{1,5})(?:([VZ])([0-7]))?$")]
    private static partial Regex GroupPattern();

    /// <summary>
    /// Decimal K (optionally negative) or hexadecimal H constant, optionally indexed.
    /// </summary>
    [GeneratedRegex(@"^(K-?[0-9]{1,10}|H[0-9A-F]{1,8})(?:([VZ])([0-7]))?$")]
    private static partial Regex ConstantPattern();

    internal static bool TryParseDevice(string text, out Device device)
    {
        device = default;
        var match = DevicePattern().Match(text);
        return match.Success && TryMakeDevice(match.Groups[1].Value[0], match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value, out device);
    }

    private static bool TryMakeDevice(char kind, string digits, string index, string indexNumber, out Device device)
    {
        device = default;
        // X/Y 为八进制编号。
        bool octal = kind is 'X' or 'Y';
        // X and Y numbers are octal, so X17 is 15 and X18 is rejected.
        if (octal && digits.Any(c => c > '7')) return false;
        int number = octal ? Convert.ToInt32(digits, 8) : int.Parse(digits, CultureInfo.InvariantCulture);
        device = new Device(kind, number, index.Length == 0 ? '\0' : index[0], index.Length == 0 ? 0 : indexNumber[0] - '0');
        return true;
    }

    /// <summary>
    /// Inverse of TryMakeDevice: X/Y numbers are written back in octal, so X number 15 prints as
    /// X17.
    /// </summary>
    internal static string Name(Device device)
    {
        var number = device.Kind is 'X' or 'Y'
            ? Convert.ToString(device.Number, 8)
            : device.Number.ToString(CultureInfo.InvariantCulture);
        return device.Kind + number + (device.Indexed ? device.Index.ToString() + device.IndexNumber.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// 位软元件的 FX 位编号：S0.. 0，X 1024，Y 1280，T 1536，M 2048，C 3584，M8000 3840；M1536..M7679 为 0x2200 + 编号。
    /// </summary>
    internal static int BitRaw(Device device) => (device.Kind, device.Number) switch
    {
        ('S', <= 1023) => device.Number,
        ('X', <= 255) => 1024 + device.Number,
        ('Y', <= 255) => 1280 + device.Number,
        ('T', <= 511) => 1536 + device.Number,
        ('M', <= 1535) => 2048 + device.Number,
        ('C', <= 255) => 3584 + device.Number,
        ('M', >= 8000 and <= 8255) => 3840 + device.Number - 8000,
        ('M', >= 1536 and <= 7679) => 0x2200 + device.Number,
        _ => -1,
    };

    /// <summary>
    /// Inverse of BitRaw: the ranges are consecutive, so 2100 gives M52. Values from 4096 to 0x27FF
    /// and negative values fail.
    /// </summary>
    internal static bool TryBitFromRaw(int raw, out Device device)
    {
        device = raw switch
        {
            >= 0 and <= 1023 => new('S', raw, '\0', 0),
            <= 1279 => new('X', raw - 1024, '\0', 0),
            <= 1535 => new('Y', raw - 1280, '\0', 0),
            <= 2047 => new('T', raw - 1536, '\0', 0),
            <= 3583 => new('M', raw - 2048, '\0', 0),
            <= 3839 => new('C', raw - 3584, '\0', 0),
            <= 4095 => new('M', 8000 + raw - 3840, '\0', 0),
            >= 0x2800 and <= 0x3FFF => new('M', raw - 0x2200, '\0', 0),
            _ => default,
        };
        // A default Device has Kind '\0', which marks failure.
        return device.Kind != '\0';
    }

    /// <summary>
    /// 单字扩展位操作数：S 0x8000，X 0x8400，Y 0x8500，T 0x8600，M 0x8800..0x8D00，C 0x8E00，M8000 0x8F00，
    /// M8256 0x9000，M1536..M3583 为 0xA200 + 编号；不能用一字表示时返回 -1。
    /// </summary>
    internal static int SingleBitWord(Device device) => device.Indexed ? -1 : (device.Kind, device.Number) switch
    {
        ('S', <= 1023) => 0x8000 + device.Number,
        ('X', <= 255) => 0x8400 + device.Number,
        ('Y', <= 255) => 0x8500 + device.Number,
        ('T', <= 511) => 0x8600 + device.Number,
        ('M', <= 1535) => 0x8800 + device.Number,
        ('C', <= 255) => 0x8E00 + device.Number,
        ('M', >= 8000 and <= 8511) => 0x8F00 + device.Number - 8000,
        ('M', >= 1536 and <= 3583) => 0xA200 + device.Number,
        _ => -1,
    };

    /// <summary>
    /// Inverse of the single-word encoding: T spans two pages, M spans six, and pages 0x8F/0x90
    /// cover M8000..M8511. 0x8905 gives M261, and 0xA800..0xBFFF gives M1536..M7679.
    /// </summary>
    internal static bool TryBitFromSingleWord(ushort word, out Device device)
    {
        device = default;
        if (word is >= 0xA800 and <= 0xBFFF)
        {
            device = new('M', word - 0xA200, '\0', 0);
            return true;
        }

        int page = word >> 8, number = word & 0xFF;
        if (page is >= 0x80 and <= 0x83) device = new('S', word - 0x8000, '\0', 0);
        else if (page is 0x84 or 0x85) device = new(page == 0x84 ? 'X' : 'Y', number, '\0', 0);
        else if (page is 0x86 or 0x87) device = new('T', (page - 0x86) * 256 + number, '\0', 0);
        else if (page is >= 0x88 and <= 0x8D) device = new('M', (page - 0x88) * 256 + number, '\0', 0);
        else if (page == 0x8E) device = new('C', number, '\0', 0);
        else if (page is 0x8F or 0x90) device = new('M', 8000 + (page - 0x8F) * 256 + number, '\0', 0);
        return device.Kind != '\0';
    }

    /// <summary>
    /// 双字位操作数：高字节 0x84（变址 V 为 0x94、Z 为 0xA4）与 0x80 | 变址号第 3 位，低字节拼成位编号；
    /// 变址号低两位在位编号的第 14、15 位。
    /// </summary>
    internal static bool TryPackedBit(Device device, List<ushort> output)
    {
        // M10 (raw 0x80A) becomes 0x840A, 0x8008. With V5, register bits 0 and 1 go into bit 14 of
        // the raw number, and bit 2 raises the bank byte to 0x81.
        int raw = BitRaw(device);
        // An indexed bit must fit in 14 bits, because bits 14 and 15 carry the register number.
        if (raw < 0 || (device.Indexed && raw > 0x3FFF)) return false;
        int area = device.Index switch { 'V' => 0x94, 'Z' => 0xA4, _ => 0x84 };
        int raw16 = raw | ((device.IndexNumber & 3) << 14);
        output.Add((ushort)((area << 8) | (raw16 & 0xFF)));
        output.Add((ushort)(((0x80 | (device.IndexNumber >> 2)) << 8) | (raw16 >> 8)));
        return true;
    }

    internal static bool TryReadPackedBit(ushort first, ushort second, out Device device)
    {
        device = default;
        int area = first >> 8, bank = second >> 8;
        int raw16 = (first & 0xFF) | ((second & 0xFF) << 8);
        // The plain form needs bank 0x80 and uses all 16 bits as the bit number; indexed forms
        // allow bank 0x80 or 0x81.
        if (!(area is 0x84 && bank is 0x80 || area is 0x94 or 0xA4 && bank is 0x80 or 0x81)) return false;
        if (area == 0x84) return TryBitFromRaw(raw16, out device);
        if (!TryBitFromRaw(raw16 & 0x3FFF, out var baseBit)) return false;
        device = baseBit with { Index = area == 0x94 ? 'V' : 'Z', IndexNumber = ((raw16 >> 14) & 3) | ((bank & 1) << 2) };
        return true;
    }

    internal static bool TryReadBitOperand(ushort[] words, int start, out Device device, out int consumed)
    {
        consumed = 2;
        // The two-word packed form is tried first; consumed reports which form matched.
        if (start + 1 < words.Length && TryReadPackedBit(words[start], words[start + 1], out device)) return true;
        consumed = 1;
        device = default;
        return start < words.Length && TryBitFromSingleWord(words[start], out device);
    }

    private static void AddPair(List<ushort> output, int first, int second, int raw16)
    {
        // The low byte of the first word holds bits 0–7 of the value and the low byte of the
        // second word holds bits 8–15.
        output.Add((ushort)((first << 8) | (raw16 & 0xFF)));
        output.Add((ushort)((second << 8) | ((raw16 >> 8) & 0xFF)));
    }

    /// <summary>
    /// 编码一个字操作数（K/H/E 常数、变址常数、Kn 位组、D/R/T/C、Z/V 及其变址形式）。16 位占 2 字，
    /// 32 位占 4 字：常数的 4 个低字节拼成 32 位值，其余形式在 2 字后补 0x8000。
    /// </summary>
    internal static string? TryEncodeValue(string text, bool isDouble, bool address, List<ushort> output)
    {
        int start = output.Count;
        string? error = EncodeValue(text, isDouble, address, output);
        // On error, every word this call appended is removed, leaving the list as it was. A 32-bit
        // operand that produced only 2 words gets two Padding words so it always occupies 4.
        if (error is not null) output.RemoveRange(start, output.Count - start);
        else if (isDouble && output.Count - start == 2) { output.Add(Padding); output.Add(Padding); }
        return error;
    }

    private static string? EncodeValue(string text, bool isDouble, bool address, List<ushort> output)
    {
        var constant = ConstantPattern().Match(text);
        if (constant.Success)
        {
            if (address) return "目标操作数不能是常数";
            string literal = constant.Groups[1].Value;
            bool hex = literal[0] == 'H';
            // H digits are parsed without a sign and K digits with an optional sign.
            if (!long.TryParse(literal[1..], hex ? NumberStyles.AllowHexSpecifier : NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value)) return "常数无效";
            // K covers the signed 16- or 32-bit range; H covers 0..0xFFFF or 0..0xFFFFFFFF.
            long min = hex ? 0 : isDouble ? int.MinValue : short.MinValue;
            long max = hex ? (isDouble ? uint.MaxValue : ushort.MaxValue) : isDouble ? int.MaxValue : short.MaxValue;
            if (value < min || value > max) return "常数超出范围";
            if (constant.Groups[2].Success)
            {
                if (isDouble) return "32 位指令不支持变址常数";
                // K5V2 becomes 0x9005, 0x8200; hexadecimal constants add 2 to the first byte.
                int family = (constant.Groups[2].Value == "V" ? 0x90 : 0xA0) + (hex ? 2 : 0);
                AddPair(output, family, 0x80 + constant.Groups[3].Value[0] - '0', (int)value);
                return null;
            }

            if (!isDouble)
            {
                // K100 becomes 0x8064, 0x8000.
                AddPair(output, hex ? 0x82 : 0x80, 0x80, (int)value);
                return null;
            }

            // The unchecked cast keeps the bit pattern of H values above int.MaxValue.
            AddWide(output, hex ? 0x82 : 0x80, 0x80, unchecked((int)value));
            return null;
        }

        if (text.Length > 1 && text[0] == 'E')
        {
            if (!isDouble) return "实数常数只能用于 32 位指令";
            if (address) return "目标操作数不能是常数";
            if (!float.TryParse(text[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out float real) || !float.IsFinite(real)) return "实数常数无效";
            // A real constant is stored as its IEEE single-precision bits, tagged 0x82/0x90.
            AddWide(output, 0x82, 0x90, BitConverter.SingleToInt32Bits(real));
            return null;
        }

        var group = GroupPattern().Match(text);
        if (group.Success)
        {
            int digits = group.Groups[1].Value[0] - '0';
            // K5..K8 need more than 16 bits, so they are only allowed for 32-bit operands.
            if (!isDouble && digits > 4) return "16 位指令的位组最多 K4";
            if (!TryMakeDevice(group.Groups[2].Value[0], group.Groups[3].Value, group.Groups[4].Value, group.Groups[5].Value, out var bit)) return "位组起始软元件无效";
            int raw = BitRaw(bit);
            int width = digits * 4;
            if (raw < 0) return "位组起始软元件超出范围";
            if (!bit.Indexed)
            {
                // The second byte is 0x80 + 2n, so K4M0 (raw 0x800) becomes 0x8400, 0x8808.
                AddPair(output, 0x84, 0x80 + digits * 2, raw);
                return null;
            }

            // 变址位组：变址号低两位在位编号的第 13、14 位（宽度超过 16 位时为 14、15 位），第 3 位加在宽度字节上。
            int shift = width > 16 ? 14 : 13;
            // The bit number must stay below the bits that hold the register number.
            if (raw >= 1 << shift) return "变址位组的起始软元件超出范围";
            AddPair(output, bit.Index == 'V' ? 0x94 : 0xA4, 0x80 + digits * 2 + (bit.IndexNumber >> 2), raw | ((bit.IndexNumber & 3) << shift));
            return null;
        }

        if (text.Length == 2 && text[0] is 'Z' or 'V' && text[1] is >= '0' and <= '7')
        {
            // 变址寄存器按其特殊数据寄存器编码：Z0 = D8028，V0 = D8029，Zn = D8182 + 2(n-1)，Vn = D8183 + 2(n-1)。
            int n = text[1] - '0';
            // V3 maps to D8187 and Z0 to D8028; Z0's offset of 56 encodes as 0x8638, 0x8000.
            int d = n == 0 ? 8028 + (text[0] == 'V' ? 1 : 0) : 8182 + 2 * (n - 1) + (text[0] == 'V' ? 1 : 0);
            AddPair(output, 0x86, 0x80, (d - 8000) * 2);
            return null;
        }

        if (!TryParseDevice(text, out var device)) return "无法识别的操作数";
        if (device.IsBit) return "此处需要字软元件、位组或常数";
        int number = device.Number;
        // Indexed word devices use first byte 0x96 for V or 0xA6 for Z. The area bank gets bit 2
        // of the register, and the word offset ×2 gets the low register bits in bits 14–15. D10Z3
        // becomes 0xA614, 0x86C0.
        if (device.Indexed)
        {
            int bank;
            switch (device.Kind)
            {
                case 'D' when number >= 8000 && number <= 8511: bank = 0x80; number -= 8000; break;
                case 'D' when number <= 7999: bank = 0x86; break;
                case 'T' when number <= 511: bank = 0x82; break;
                case 'C' when number <= 255: bank = 0x84; break;
                case 'R' when number <= 8191: bank = 0x8A; break;
                default: return "变址软元件超出范围";
            }

            // The 14-bit mask leaves room for the register bits; the largest allowed offset, R8191
            // ×2 = 16382, fits.
            AddPair(output, device.Index == 'V' ? 0x96 : 0xA6, bank + (device.IndexNumber >> 2), ((number * 2) & 0x3FFF) | ((device.IndexNumber & 3) << 14));
            return null;
        }

        // Plain word devices use first byte 0x86, a second byte that selects the area, and twice
        // the number, so D100 becomes 0x86C8, 0x8600.
        switch (device.Kind)
        {
            case 'D' when number <= 7999: AddPair(output, 0x86, 0x86, number * 2); return null;
            case 'D' when number is >= 8000 and <= 8511: AddPair(output, 0x86, 0x80, (number - 8000) * 2); return null;
            case 'T' when number <= 511: AddPair(output, 0x86, 0x82, number * 2); return null;
            // 计数器当前值：C0..C143 一格，C144 起每个计数器占两格。
            case 'C' when number <= 255: AddPair(output, 0x86, 0x84, (number < 0x90 ? number : 0x90 + (number - 0x90) * 2) * 2); return null;
            case 'R' when number <= 32767: AddPair(output, 0x86, 0x8A, number * 2); return null;
            default: return "软元件编号超出范围";
        }
    }

    private static void AddWide(List<ushort> output, int first, int second, int value)
    {
        // The third and fourth words carry bytes 2 and 3 of the value, each tagged 0x80.
        output.Add((ushort)((first << 8) | (value & 0xFF)));
        output.Add((ushort)((second << 8) | ((value >> 8) & 0xFF)));
        output.Add((ushort)(0x8000 | ((value >> 16) & 0xFF)));
        output.Add((ushort)(0x8000 | ((value >> 24) & 0xFF)));
    }

    /// <summary>
    /// 读回一个字操作数；32 位形式总是占 4 字。
    /// </summary>
    internal static bool TryReadValue(ushort[] words, int start, bool isDouble, out string text)
    {
        // The forms are tried in this order: bit groups, 32-bit constants, 16-bit constants,
        // indexed constants, indexed devices, then plain 0x86 devices.
        text = string.Empty;
        int size = isDouble ? 4 : 2;
        if (start + size > words.Length) return false;
        int first = words[start] >> 8, second = words[start + 1] >> 8;
        int raw16 = (words[start] & 0xFF) | ((words[start + 1] & 0xFF) << 8);
        if (first is 0x84 or 0x94 or 0xA4 && second is >= 0x82 and <= 0x91)
        {
            // Second bytes 0x82..0x91 give digits 1..8. The plain form needs an even second byte,
            // while indexed forms use bit 0 of it as register bit 2.
            int digits = (second - 0x80) >> 1;
            if (first == 0x84)
            {
                if ((second & 1) != 0 || !TryBitFromRaw(raw16, out var plain)) return false;
                text = "K" + digits + Name(plain);
                return true;
            }

            int shift = digits > 4 ? 14 : 13;
            if (!TryBitFromRaw(raw16 & ((1 << shift) - 1), out var bit)) return false;
            text = "K" + digits + Name(bit with { Index = first == 0x94 ? 'V' : 'Z', IndexNumber = ((raw16 >> shift) & 3) | ((second & 1) << 2) });
            return true;
        }

        if (isDouble && first is 0x80 or 0x82 && second is 0x80 or 0x90)
        {
            // The third and fourth words add bytes 2 and 3. Second byte 0x90 marks a real number,
            // so the pairing 0x80/0x90 is the only one rejected.
            int value = raw16 | ((words[start + 2] & 0xFF) << 16) | ((words[start + 3] & 0xFF) << 24);
            text = second == 0x90
                ? "E" + BitConverter.Int32BitsToSingle(value).ToString(CultureInfo.InvariantCulture)
                : first == 0x82 ? "H" + ((uint)value).ToString("X", CultureInfo.InvariantCulture) : "K" + value.ToString(CultureInfo.InvariantCulture);
            return first == 0x82 || second == 0x80;
        }

        if (!isDouble && first is 0x80 or 0x82 && second == 0x80)
        {
            // The short cast restores the sign, so 0xFFFF reads as K-1.
            text = first == 0x82 ? "H" + raw16.ToString("X", CultureInfo.InvariantCulture) : "K" + ((short)raw16).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (!isDouble && first is 0x90 or 0x92 or 0xA0 or 0xA2 && second is >= 0x80 and <= 0x87)
        {
            string index = (first is 0x90 or 0x92 ? "V" : "Z") + (second - 0x80);
            text = (first is 0x92 or 0xA2 ? "H" + raw16.ToString("X", CultureInfo.InvariantCulture) : "K" + ((short)raw16).ToString(CultureInfo.InvariantCulture)) + index;
            return true;
        }

        if (first is 0x96 or 0xA6 && second is >= 0x80 and <= 0x8B)
        {
            // Bits 1–13 hold the number, and the register comes from bits 14–15 plus bit 0 of the
            // second byte; clearing that bit selects the area, with 0x88 meaning D1000 and up.
            int number = (raw16 >> 1) & 0x1FFF;
            char index = first == 0x96 ? 'V' : 'Z';
            int register = ((raw16 >> 14) & 3) | ((second & 1) << 2);
            Device? device = (second & 0xFE) switch
            {
                0x80 => new('D', 8000 + number, index, register),
                0x82 => new('T', number, index, register),
                0x84 => new('C', number, index, register),
                0x86 => new('D', number, index, register),
                0x88 => new('D', 1000 + number, index, register),
                0x8A => new('R', number, index, register),
                _ => null,
            };
            if (device is null) return false;
            text = Name(device.Value);
            return true;
        }

        // Plain device words need first byte 0x86 and an even raw value, since numbers are stored
        // doubled.
        if (first != 0x86 || (raw16 & 1) != 0) return false;
        int n = raw16 / 2;
        switch (second)
        {
            case 0x80 when n < 512:
                int d = 8000 + n;
                // The inverse of the Z/V encoding: n = 28 gives Z0 and n = 187 (D8187) gives V3.
                text = d switch
                {
                    8028 => "Z0",
                    8029 => "V0",
                    >= 8182 and <= 8195 => ((d - 8182) % 2 == 0 ? "Z" : "V") + ((d - 8182) / 2 + 1),
                    _ => "D" + d,
                };
                return true;
            case 0x86 when n <= 7999: text = "D" + n; return true;
            case 0x88 when n <= 6999: text = "D" + (1000 + n); return true;
            case 0x82 when n <= 511: text = "T" + n; return true;
            // The inverse of the counter slot layout: n = 256 gives 144 + 112 / 2 = C200.
            case 0x84 when n < 368: text = "C" + (n < 0x90 ? n : 0x90 + (n - 0x90) / 2); return true;
            case 0x8A or 0x98: text = "R" + n; return true;
            default: return false;
        }
    }
}
