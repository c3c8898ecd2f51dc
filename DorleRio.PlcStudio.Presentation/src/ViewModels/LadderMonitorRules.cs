/*
 * Pure rules for ladder monitoring. Describe turns a grid cell into operands, each tagged with the
 * value format to read, and TryBitGroup, IsConstant and Key classify tokens and build the cache
 * key under which each read is stored. EffectiveToken rewrites indexed tokens such as D10Z1 by
 * looking up the index register's raw word in the same snapshot, under the "W:" key that Key
 * produces for word reads, so index registers have to be read before dependent tokens are
 * resolved. Condition folds the values read for a cell into a displayed true/false, or null when
 * data is missing or not good.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>梯形图监控的纯计算规则。</summary>
public static partial class LadderMonitorRules
{
    /// <summary>
    /// Group 1 is the base address (area D, T, R or C plus a number) and group 2 is the index
    /// register Z or V numbered 0–7, so "D100V3" splits into "D100" and "V3".
    /// </summary>
    [GeneratedRegex("^([DTRC][0-9]+)([ZV][0-7])$", RegexOptions.CultureInvariant)]
    private static partial Regex IndexedPattern();

    /// <summary>从梯形图单元收集全部地址/常量操作数，按各功能实参套用类型规则。</summary>
    public static IReadOnlyList<LadderMonitorOperand> Describe(LadderGridCellViewModel cell, Func<string, string>? resolve = null)
    {
        // 空单元与符号单元不监控。
        if (cell.Kind is null or LadderElementKind.LogicInvert or LadderElementKind.LogicRisingEdge or LadderElementKind.LogicFallingEdge)
        {
            // An empty list means nothing is read for these cells.
            return [];
        }

        // The order Operand, Parameter, then AdditionalOperands fixes the positional index that
        // Format's per-instruction rules test. Empty strings are dropped first, so a blank
        // Parameter shifts later operands down by one.
        var operands = new[] { cell.Operand, cell.Parameter }.Concat(cell.AdditionalOperands).Where(s => s.Length > 0).ToArray();
        if (resolve is not null)
        {
            // Tokens are resolved before any format is chosen, so every rule below sees the
            // resolved token rather than the cell text.
            operands = [.. operands.Select(resolve)];
        }

        var mnemonic = cell.Mnemonic;
        if (mnemonic.Length == 0 && cell.BlockTokens.Count > 0)
        {
            // Block cells with no mnemonic use their first block token as the instruction name.
            mnemonic = cell.BlockTokens[0];
        }
        // Pulse variants are folded onto their base mnemonic by dropping a trailing P (MOVP →
        // MOV). Mnemonics whose own name ends in P are excluded, so CMP is never cut down to CM
        // nor DEXP to DEX.
        if (mnemonic.EndsWith('P') && mnemonic is not ("CMP" or "DCMP" or "ZCP" or "DZCP" or "DECMP" or "DEZCP" or "DEXP"))
        {
            mnemonic = mnemonic[..^1];
        }
        // Comparison cells marked 32-bit read their operands as signed double words unless Native
        // upgrades them anyway.
        var integer = cell.BitWidth == 32 ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord;
        var result = operands.Select(ToOperand).ToList();
        if (cell.Kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp)
        {
            // Timers and counters get an extra entry with index -1 that reads the operand as a
            // bit, beside its word value; Condition looks for exactly this entry. It resolves
            // cell.Operand directly because the filtered array may not start with it.
            result.Add(new(-1, resolve?.Invoke(cell.Operand) ?? cell.Operand, PlcValueFormat.Bit));
        }
        return result;

        // index comes from the indexed Select overload, so it is the token's position in operands.
        LadderMonitorOperand ToOperand(string token, int index) => new(index, token, Format(index, token));

        // Rules run top to bottom and the first match wins, so a D.b token is a bit even inside a
        // word instruction. A null result means the operand is not monitored.
        PlcValueFormat? Format(int index, string token)
        {
            if (DorleRio.PlcStudio.Domain.Engineering.DRegisterBitAddress.TryParse(token, out _, out _))
            {
                return PlcValueFormat.Bit;  // D.b 位只显示状态。
            }
            if (cell.Kind is LadderElementKind.NormallyOpenContact or LadderElementKind.NormallyClosedContact or LadderElementKind.Coil)
            {
                return PlcValueFormat.Bit;
            }
            if (cell.Kind is LadderElementKind.RisingEdgeContact or LadderElementKind.FallingEdgeContact)
            {
                return PlcValueFormat.Bit;
            }
            if (cell.Kind is LadderElementKind.Comparison or LadderElementKind.CompareEqual)
            {
                return Native(token, integer);
            }
            if (cell.Kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp)
            {
                return Native(token, PlcValueFormat.SignedWord);
            }
            if (cell.Kind is LadderElementKind.StepLadder || mnemonic == "STL")
            {
                return PlcValueFormat.Bit;
            }
            if (mnemonic == "ZRST")
            {
                return token.Length > 0 && "XYMSTC".Contains(token[0], StringComparison.Ordinal)
                    ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
            }
            if (mnemonic is "DDRVA" or "DDRVI" or "DRVA" or "DRVI")
            {
                // The first two operands are values, double words for the DD variants and words
                // otherwise; later operands are bits.
                return index < 2 ? (mnemonic.StartsWith("DD", StringComparison.Ordinal) ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord) : PlcValueFormat.Bit;
            }
            if (mnemonic == "ADPRW")
            {
                // The first four operands are words; later ones are bits only when they start with
                // X, Y, M, S, T or C.
                return index < 4 ? PlcValueFormat.SignedWord : token.Length > 0 && "XYMSTC".Contains(token[0], StringComparison.Ordinal) ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
            }
            if (mnemonic is "TRD" or "TWR" or "FOR" or "REF" or "REFF" or "VRRD" or "VRSC")
            {
                return PlcValueFormat.SignedWord;
            }
            if (mnemonic is "DINT" or "INT")
            {
                return index == 0 ? PlcValueFormat.Float : mnemonic == "DINT" ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord;  // INT/DINT 源为浮点，输出为 BIN。
            }
            if (mnemonic is "FLT" or "DFLT")
            {
                return index == 0 ? (mnemonic == "DFLT" ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord) : PlcValueFormat.Float;
            }
            if (mnemonic is "DECMP" or "DEZCP")
            {
                // The last operand of DECMP and DEZCP is the result bit; all earlier ones are
                // floats.
                return index == operands.Length - 1 ? PlcValueFormat.Bit : PlcValueFormat.Float;
            }
            if (RealFamilies.Contains(mnemonic))
            {
                return PlcValueFormat.Float;
            }
            // A leading D counts as the 32-bit prefix only when the name is not itself a word
            // family, so DEC and DIV keep their own names while DMOV becomes MOV, read as a double
            // word.
            var doubled = !WordFamilies.Contains(mnemonic) && mnemonic.StartsWith('D');
            var unprefixed = doubled ? mnemonic[1..] : mnemonic;
            if (WordFamilies.Contains(unprefixed))
            {
                // The last CMP/ZCP operand is the first result bit, not a compared value.
                if (unprefixed is "CMP" or "ZCP" && index == operands.Length - 1)
                {
                    return PlcValueFormat.Bit;
                }
                if (unprefixed == "MUL" && index == 2)
                {
                    return doubled ? null : PlcValueFormat.SignedDoubleWord;  // 16 位 MUL 结果为 32 位；DMUL 结果为 64 位，不监控。
                }
                return Native(token, doubled ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord);
            }
            if (mnemonic is "PLSY" or "DPLSY")
            {
                return index < 2 ? (mnemonic == "DPLSY" ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord) : PlcValueFormat.Bit;
            }
            if (mnemonic is "PLSV" or "DPLSV")
            {
                return index == 0 ? (mnemonic == "DPLSV" ? PlcValueFormat.SignedDoubleWord : PlcValueFormat.SignedWord) : PlcValueFormat.Bit;
            }
            if (mnemonic == "SPD")
            {
                return index == 0 ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
            }
            if (mnemonic == "ANS")
            {
                return index == 2 ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
            }
            if (mnemonic == "ANR")
            {
                return null;
            }
            // Instructions not listed fall back to inferring a format from the token alone, except
            // the UNREGISTERED marker, which is never monitored.
            return !string.Equals(mnemonic, "UNREGISTERED", StringComparison.Ordinal) && TryInferExtendedType(token, out var format)
                ? format : null;
        }
    }

    private static readonly HashSet<string> WordFamilies = new(StringComparer.Ordinal)
    {
        "MOV", "ADD", "SUB", "MUL", "DIV", "INC", "DEC", "NEG", "AND", "OR", "XOR", "WAND", "WOR", "WXOR",
        "CML", "BCD", "BIN", "CMP", "ZCP",
    };

    private static readonly HashSet<string> RealFamilies = new(StringComparer.Ordinal)
    {
        "DEADD", "DESUB", "DEMUL", "DEDIV", "DEMOV", "DENEG", "DESQR", "DSIN", "DCOS", "DTAN",
        "DASIN", "DACOS", "DATAN", "DEXP", "DLOG", "DLOG10",
    };

    /// <summary>仅把通用辅助/应用指令的多态符号地址推断成具体读取格式。</summary>
    private static bool TryInferExtendedType(string token, out PlcValueFormat format)
    {
        // This default is only meaningful when the method returns true.
        format = PlcValueFormat.Bit;
        var upper = token.Trim().ToUpperInvariant();
        // Constants are checked first, so a numeric literal such as K1000 is never taken as a K1
        // bit group.
        if (IsConstant(upper))
        {
            format = PlcValueFormat.SignedWord;
            return true;
        }
        if (DorleRio.PlcStudio.Domain.Engineering.DRegisterBitAddress.TryParse(upper, out _, out _))
        {
            format = PlcValueFormat.Bit;
            return true;
        }
        // A Kn group such as K2Y0 reads as one word, whatever its digit count.
        if (upper.Length >= 4 && upper[0] == 'K' && upper[1] is >= '1' and <= '8'
            && MonitorAddress.TryParse(upper[2..], out var kx) && kx is not null)
        {
            format = PlcValueFormat.SignedWord;
            return true;
        }
        // NumberStyles.None rejects signs and spaces, so only a letter followed by plain digits
        // matches: "D12" reads as a word and "M8000" as a bit.
        if (upper.Length >= 2 && "XYMSTCDRVZ".Contains(upper[0], StringComparison.Ordinal)
            && int.TryParse(upper[1..], NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            format = upper[0] is 'M' or 'S' or 'X' or 'Y' ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
            return true;
        }
        // Anything else must parse as a full monitor address, and its area then decides between
        // bit and word.
        if (!MonitorAddress.TryParse(upper, out var address) || address is null)
        {
            return false;
        }
        format = address.Area is 'M' or 'S' or 'X' or 'Y' ? PlcValueFormat.Bit : PlcValueFormat.SignedWord;
        return true;
    }

    /// <summary>
    /// The given format is kept unless the token parses as an address whose native width is a
    /// double word.
    /// </summary>
    private static PlcValueFormat Native(string token, PlcValueFormat format)
        => MonitorAddress.TryParse(token, out var address) && address.NativeDouble ? PlcValueFormat.SignedDoubleWord : format;

    /// <summary>识别 Kn 位组操作数（KnX/KnY/KnM/KnS），n 的上限取决于读取格式的位宽。</summary>
    public static bool TryBitGroup(string token, PlcValueFormat format, out MonitorAddress? address, out int bits)
    {
        address = null;
        bits = 0;
        // Formats other than word widths give digits = 0, which makes the range check below reject
        // every token. 16-bit words allow K1–K4 and 32-bit double words allow K1–K8.
        var digits = format is PlcValueFormat.SignedWord or PlcValueFormat.UnsignedWord ? 4
            : format is PlcValueFormat.SignedDoubleWord or PlcValueFormat.UnsignedDoubleWord ? 8 : 0;
        // Example: K4M0 as SignedWord passes because '4' is not above '0' + 4, while K8M0 as
        // SignedWord fails and needs a double-word format.
        if (token.Length < 4 || token[0] != 'K' || token[1] < '1' || token[1] > '0' + digits
            || !MonitorAddress.TryParse(token[2..], out address)
            || address is null || address.Area is not ('M' or 'S' or 'X' or 'Y'))
        {
            return false;
        }
        // Each Kn digit stands for four bits, so K4 gives 16 and K8 gives 32.
        bits = (token[1] - '0') * 4;
        return true;
    }

    /// <summary>返回变址词元的索引寄存器（如 "Z0"/"V1"）；非变址词元返回 null。</summary>
    public static string? IndexRegister(string token)
        => IndexedPattern().Match(token) is { Success: true } match ? match.Groups[2].Value : null;

    /// <summary>把变址词元换算成读取时刻的有效地址（D0V0 = D[0 + V0]），
    /// 索引寄存器须已在同一数据快照中读取。</summary>
    public static string EffectiveToken(string token, IReadOnlyDictionary<string, byte[]> data)
    {
        var match = IndexedPattern().Match(token);
        if (!match.Success)
        {
            return token;
        }
        var index = match.Groups[2].Value;
        // The lookup uses the "W:" prefix that Key gives to a word read of a register that is not
        // natively double width.
        if (!data.TryGetValue($"W:{index}", out var raw))
        {
            // 索引寄存器未读取，无法确定地址。
            throw new InvalidOperationException("变址寄存器未读取");
        }
        if (!MonitorAddress.TryParse(match.Groups[1].Value, out var baseAddress))
        {
            throw new InvalidOperationException("变址基地址无效");
        }
        // The register value is a signed 16-bit little-endian word, so raw must hold at least two
        // bytes and the offset can be negative.
        var offset = BinaryPrimitives.ReadInt16LittleEndian(raw);
        var address = baseAddress.Next(offset);
        // A negative offset larger than the base number gives a negative address, which is
        // rejected instead of being read.
        if (address.Number < 0)
        {
            throw new InvalidOperationException("变址结果为负地址");
        }
        return address.Name;
    }

    /// <summary>K/H/E 开头的数字串是常数项（如 Z >= K3），不按寄存器读取。</summary>
    public static bool IsConstant(string token)
        => token.Length >= 2 && (token[0] == 'H'
            ? long.TryParse(token.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            : token[0] is 'E' or 'K' && double.TryParse(token.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture, out _));

    /// <summary>去重缓存键：同一寄存器的位读取与字读取缓存互不覆盖。</summary>
    public static string Key(MonitorAddress address, PlcValueFormat format)
        => (format == PlcValueFormat.Bit ? "B:" : address.NativeDouble ? "C:" : "W:") + address.Name;

    /// <summary>单元的显示真值：接点按位状态，比较按六种运算符；
    /// 数据不全或质量不佳时返回 null。</summary>
    public static bool? Condition(LadderGridCellViewModel cell, IReadOnlyList<LadderMonitorValue> values)
    {
        // Timers and counters depend only on their -1 bit entry, so a bad quality on their word
        // values does not hide the contact state.
        if (cell.Kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp)
        {
            var argument = values.FirstOrDefault(v => v.OperandIndex == -1);
            return argument?.Quality == MonitorQuality.Good ? argument.Number != 0 : null;
        }
        // An empty list or any value that is not good makes the whole cell unknown.
        if (values.Count == 0 || values.Any(v => v.Quality != MonitorQuality.Good))
        {
            return null;
        }
        if (cell.Kind is LadderElementKind.NormallyOpenContact or LadderElementKind.Coil or LadderElementKind.StepLadder)
        {
            return values[0].Number != 0;
        }
        if (cell.Kind is LadderElementKind.NormallyClosedContact)
        {
            return values[0].Number == 0;
        }
        if (cell.Kind is not (LadderElementKind.Comparison or LadderElementKind.CompareEqual))
        {
            return null;
        }
        // A comparison needs both sides; only the first two values are compared.
        if (values.Count < 2)
        {
            return null;
        }
        // Example: ">=" with values 5 and 5 yields true. An operator outside these six yields
        // null.
        return cell.ComparisonOperator switch
        {
            "=" => values[0].Number == values[1].Number,
            "<>" => values[0].Number != values[1].Number,
            ">" => values[0].Number > values[1].Number,
            "<" => values[0].Number < values[1].Number,
            ">=" => values[0].Number >= values[1].Number,
            "<=" => values[0].Number <= values[1].Number,
            _ => null,
        };
    }
}
