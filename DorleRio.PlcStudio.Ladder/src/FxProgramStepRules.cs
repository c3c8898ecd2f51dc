/*
 * Works out how many program steps a ladder instruction takes, from its mnemonic and its operand
 * texts. GetLength trims and upper-cases everything, then tries a fixed sequence of special forms
 * and returns the first match. Those forms are comparisons, pointers, interrupts, no-operand
 * instructions, MCR, STL, MC, timer and counter OUT, register-bit operands and plain device
 * operands. Anything left goes to TryGetInstructionFamilyLength, which reads a table loaded once
 * from an embedded JSON resource, then two small fixed tables. It also derives the P-suffix and
 * D-prefix variants from a base entry. A null or false result means the step count for that form
 * is not known.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// 三菱 FX3U 指令目录的步长规则。
/// </summary>
public static class FxProgramStepRules
{
    /// <summary>
    /// Must match the embedded resource name exactly. If no resource matches, the static
    /// initializer throws, and the first use of the class fails with a TypeInitializationException.
    /// </summary>
    private const string CatalogResource =
        "DorleRio.PlcStudio.Ladder.Resources.Fx3uInstructionCatalog.json";

    /// <summary>
    /// Keys are trimmed, upper-case mnemonics compared ordinally, so every lookup has to normalize
    /// its input first.
    /// </summary>
    private static readonly FrozenDictionary<string, int> CatalogLengths = LoadCatalogLengths();

    /// <summary>
    /// Used only when a mnemonic is not itself a catalog key. The target must be a catalog key, or
    /// the alias resolves to nothing.
    /// </summary>
    private static readonly FrozenDictionary<string, string> CompatibleAliases =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["WD3A"] = "WR3A",
            ["INT"] = "DINT",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    // 不在 CSV 目录中的指令的已核实步长：DEXTR 为 17 步。
    private static readonly FrozenDictionary<string, int> VerifiedCompatibleLengths =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["DEXTR"] = 17,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// 内嵌目录中的指令条数（250 条）。
    /// </summary>
    public static int CatalogInstructionCount => CatalogLengths.Count;

    /// <summary>
    /// The order of the checks decides the result, because earlier special forms take priority over
    /// the catalog. For example, OUT T0 K10 is answered by the timer rule and never reaches the
    /// catalog lookup.
    /// </summary>
    public static int? GetLength(string mnemonic, IReadOnlyList<string> operands)
    {
        ArgumentNullException.ThrowIfNull(mnemonic);
        ArgumentNullException.ThrowIfNull(operands);
        string normalized = mnemonic.Trim().ToUpperInvariant();
        // Every operand is trimmed and upper-cased here, so a null element throws a
        // NullReferenceException.
        string[] cells = operands.Select(value => value.Trim().ToUpperInvariant()).ToArray();

        if (cells.Length == 2 &&
            LadderOperand.TryComparisonMnemonic(normalized, out _, out int width, out _))
        {
            // A comparison contact needs exactly two operands. The 32-bit form takes 9 steps and
            // any other width takes 5.
            return width == 32 ? 9 : 5;
        }

        if (cells.Length == 0 && TryPointerLabel(normalized, out int pointer))
        {
            // P0 to P127 take one step and P128 to P4095 take two, so P200 gives 2.
            return pointer <= 127 ? 1 : 2;
        }

        // Interrupt pointers I000 to I899 take 1 step.
        if (cells.Length == 0 && normalized.Length == 4 && normalized[0] == 'I' &&
            int.TryParse(normalized.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int interrupt) &&
            interrupt <= 899)
        {
            return 1;
        }

        if (cells.Length == 0 &&
            normalized is "ANB" or "ORB" or "MPS" or "MRD" or "MPP" or "MEP" or "MEF" or
                "INV" or "NOP" or "END" or "RET" or "WDT" or "SRET" or "IRET" or
                "FEND" or "NEXT" or "EI" or "DI")
        {
            return 1;
        }

        // Needs a single nesting operand from N0 to N7.
        if (normalized == "MCR" && cells.Length == 1 && IsNesting(cells[0]))
        {
            return 2;
        }

        // For an S state device, an indexed operand takes 3 steps. S0 to S1023 take 1 step, S1024
        // to S4095 take 2, and higher numbers give null.
        if (normalized == "STL" && cells.Length == 1 &&
            TryDevice(cells[0], out DeviceOperand stateDevice) && stateDevice.Kind == 'S')
        {
            if (stateDevice.Indexed)
            {
                return 3;
            }

            if (stateDevice.Number <= 1023)
            {
                return 1;
            }

            return stateDevice.Number <= 4095 ? 2 : null;
        }

        if (normalized == "MC" && cells.Length == 2 && IsNesting(cells[0]) &&
            TryDevice(cells[1], out DeviceOperand controlDevice) &&
            controlDevice.Kind is 'M' or 'Y')
        {
            // Takes the control device length plus one, with a minimum of 3. M100 (1) gives 3,
            // M2000 (2) gives 3, and M4000 (3) gives 4. A device with no known length gives null.
            int? argumentLength = BasicDeviceLength(controlDevice);
            return argumentLength is int controlLength ? Math.Max(3, controlLength + 1) : null;
        }

        if (normalized == "OUT" && cells.Length == 2 &&
            TryDevice(cells[0], out DeviceOperand outDevice) &&
            outDevice.Kind is 'C' or 'T' &&
            IsTimerCounterPreset(cells[1]))
        {
            // The 200-and-above rule applies only to counters. OUT C235 K100 gives 5, and OUT T0Z
            // K10 gives 3 + 1 = 4.
            int presetArgumentLength = outDevice.Kind == 'C' && outDevice.Number >= 200 ? 5 : 3;
            return outDevice.Indexed ? presetArgumentLength + 1 : presetArgumentLength;
        }

        // 寄存器位地址作操作数时，基本位指令一律三步。
        if (cells.Length == 1 &&
            Domain.Engineering.DRegisterBitAddress.TryParse(
                cells[0], out _, out int registerBit))
        {
            // This check runs before the device rules. If the operand is a register bit but the
            // mnemonic is not a basic bit instruction, control falls through to the later checks.
            if (normalized is "LD" or "LDI" or "LDP" or "LDF" or
                "AND" or "ANI" or "ANDP" or "ANDF" or
                "OR" or "ORI" or "ORP" or "ORF" or
                "OUT" or "SET" or "RST" or "PLS" or "PLF")
            {
                return 3;
            }
        }

        // RST 的 T0、C200 形式两步；标准 RST D100 三步，变址形式四步。
        if (cells.Length == 1 && TryDevice(cells[0], out DeviceOperand resetRegister) &&
            normalized == "RST" &&
            resetRegister.Kind is 'D' or 'R')
        {
            return resetRegister.Indexed ? 4 : 3;
        }

        // Covers plain bit devices; GetBasicLength returns null for combinations it does not
        // support.
        if (cells.Length == 1 &&
            TryDevice(cells[0], out DeviceOperand basicDevice) &&
            GetBasicLength(normalized, basicDevice) is int basicLength)
        {
            return basicLength;
        }

        if (cells.Length == 1 &&
            TryDevice(cells[0], out _) &&
            normalized is "LD" or "LDI" or "LDP" or "LDF" or
                "AND" or "ANI" or "ANDP" or "ANDF" or
                "OR" or "ORI" or "ORP" or "ORF" or
                "OUT" or "SET" or "RST" or "PLS" or "PLF")
        {
            // A basic bit instruction whose device GetBasicLength rejected stops here instead of
            // reaching the catalog. LD M7700 lies outside every M range, so it gives null.
            return null;
        }

        // The operand count is checked only when that catalog knows the mnemonic; a mismatch gives
        // null.
        if (Fx3uInstructionCatalog.TryGetOperandCount(normalized, out int catalogCount) &&
            catalogCount != cells.Length)
        {
            return null;
        }

        return TryGetInstructionFamilyLength(normalized, out int length) ? length : null;
    }

    /// <summary>
    /// 返回指令族步长：依次查目录、已核实长度、别名、P 后缀形式与 D 前缀 32 位形式。
    /// </summary>
    public static bool TryGetInstructionFamilyLength(string mnemonic, out int length)
    {
        // Normalized again because this method is also public.
        string normalized = mnemonic.Trim().ToUpperInvariant();
        if (CatalogLengths.TryGetValue(normalized, out length))
        {
            return true;
        }

        if (VerifiedCompatibleLengths.TryGetValue(normalized, out length) ||
            (CompatibleAliases.TryGetValue(normalized, out string? canonical) &&
             CatalogLengths.TryGetValue(canonical, out length)))
        {
            return true;
        }

        // Strips one trailing P and resolves the rest recursively, so DMOVP resolves through DMOV
        // and then the D-prefix rule.
        if (normalized.Length > 1 && normalized.EndsWith('P') &&
            TryGetInstructionFamilyLength(normalized[..^1], out length))
        {
            return true;
        }

        // The base must come from the catalog itself (not the alias or verified tables) and must
        // be longer than one step. Its length L becomes 2L − 1, so a 5-step base gives 9.
        if (normalized.Length > 1 && normalized[0] == 'D' &&
            CatalogLengths.TryGetValue(normalized[1..], out int baseLength) &&
            baseLength > 1)
        {
            // checked throws an OverflowException instead of wrapping.
            length = checked(baseLength * 2 - 1);
            return true;
        }

        // The out value is always reset to 0 when the method returns false.
        length = 0;
        return false;
    }

    /// <summary>
    /// Gives the step count for a basic bit instruction on a single device. BasicDeviceLength
    /// already returns 3 for any indexed device, so the indexed branch returns fixed values.
    /// </summary>
    private static int? GetBasicLength(string mnemonic, DeviceOperand device)
    {
        int? deviceLength = BasicDeviceLength(device);
        if (deviceLength is null)
        {
            return null;
        }

        // Indexed operands allow contacts on any device kind, outputs only on M or Y, and reset
        // only on C or T; all of these take 3 steps.
        if (device.Indexed)
        {
            if (mnemonic is "LD" or "OR" or "LDI" or "ANI" or "ORI" or
                "AND" or "LDP" or "ORP" or "LDF" or "ORF" or "ANDP" or "ANDF")
            {
                return 3;
            }

            if ((mnemonic == "OUT" || mnemonic == "SET" || mnemonic == "RST" ||
                 mnemonic == "PLS" || mnemonic == "PLF") &&
                device.Kind is 'M' or 'Y')
            {
                return 3;
            }

            return mnemonic == "RST" && device.Kind is 'C' or 'T' ? 3 : null;
        }

        if (mnemonic is "LD" or "LDI" or "AND" or "ANI" or "OR" or "ORI")
        {
            return deviceLength;
        }

        // Edge contacts take at least 2 steps, so LDP X0 gives Math.Max(2, 1) = 2.
        if (mnemonic is "LDP" or "LDF" or "ANDP" or "ANDF" or "ORP" or "ORF")
        {
            return Math.Max(2, deviceLength.Value);
        }

        if (mnemonic is "PLS" or "PLF" && device.Kind is 'M' or 'Y')
        {
            return Math.Max(2, deviceLength.Value);
        }

        if (mnemonic is "RST" && device.Kind is 'C' or 'T')
        {
            return 2;
        }

        if (mnemonic is "OUT" or "SET" or "RST" && device.Kind is 'M' or 'Y')
        {
            return deviceLength.Value;
        }

        if (mnemonic is "OUT" or "SET" or "RST" && device.Kind == 'S')
        {
            return Math.Max(2, deviceLength.Value);
        }

        return null;
    }

    /// <summary>
    /// Gives the per-device step cost, or null when the number is outside the listed ranges. M7680
    /// to M7999 and M8512 and above fall outside them.
    /// </summary>
    private static int? BasicDeviceLength(DeviceOperand device)
    {
        if (device.Indexed)
        {
            return 3;
        }

        return device.Kind switch
        {
            'X' or 'Y' when device.Number <= 367 &&
                device.Digits.All(character => character is >= '0' and <= '7') => 1,
            'M' when device.Number is <= 1535 => 1,
            'M' when device.Number is <= 3583 => 2,
            'M' when device.Number is <= 7679 => 3,
            'M' when device.Number is >= 8000 and <= 8255 => 1,
            'M' when device.Number is >= 8256 and <= 8511 => 2,
            'S' when device.Number <= 1023 => 1,
            'S' when device.Number <= 4095 => 2,
            'T' when device.Number <= 511 => 1,
            'C' when device.Number <= 255 => 1,
            _ => null,
        };
    }

    /// <summary>
    /// A preset is a C, D, R or T device, or a constant: K followed by a decimal value (a sign is
    /// allowed) or H followed by hex digits. K100 and H1F both pass.
    /// </summary>
    private static bool IsTimerCounterPreset(string value) =>
        TryDevice(value, out DeviceOperand device)
            ? device.Kind is 'C' or 'D' or 'R' or 'T'
            : value.Length > 1 && value[0] is 'H' or 'K' &&
              long.TryParse(
                  value[1..],
                  value[0] == 'H' ? NumberStyles.HexNumber : NumberStyles.Integer,
                  CultureInfo.InvariantCulture,
                  out _);

    /// <summary>
    /// Parses a device kind letter, then decimal digits, then an optional Z or V index followed by
    /// one or more digits. D100Z2 gives Kind D, Number 100 and Indexed, while D100Z is rejected.
    /// Digits that overflow int also fail.
    /// </summary>
    private static bool TryDevice(string value, out DeviceOperand operand)
    {
        operand = default;
        string normalized = value.Trim().ToUpperInvariant();
        if (normalized.Length < 2 || !"XYMSTCDR".Contains(normalized[0], StringComparison.Ordinal))
        {
            return false;
        }

        // The search starts at position 1 so the kind letter itself is never taken as an index
        // marker.
        int zIndex = normalized.IndexOfAny(['Z', 'V'], 1);
        string numberText = zIndex < 0 ? normalized : normalized[..zIndex];
        if (zIndex >= 0 &&
            (zIndex + 1 >= normalized.Length ||
             !normalized[(zIndex + 1)..].All(char.IsAsciiDigit)))
        {
            return false;
        }

        // The raw digit text is kept so that BasicDeviceLength can check X and Y operands for
        // octal digits.
        string digits = numberText[1..];
        if (!digits.All(char.IsAsciiDigit) ||
            !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
        {
            return false;
        }

        operand = new DeviceOperand(normalized[0], number, digits, zIndex >= 0);
        return true;
    }

    /// <summary>
    /// Accepts P followed by one to four digits with a value of at most 4095.
    /// </summary>
    private static bool TryPointerLabel(string value, out int number)
    {
        number = 0;
        int length = value.Length;
        return length is >= 2 and <= 5 && value[0] == 'P' &&
               value[1..].All(char.IsAsciiDigit) &&
               int.TryParse(
                   value.AsSpan(1),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out number) &&
               number <= 4095;
    }

    private static bool IsNesting(string value) =>
        value.Length == 2 && value[0] == 'N' &&
        value[1] is >= '0' and <= '7';

    /// <summary>
    /// Reads the "instructions" array; each entry supplies a mnemonic and a positive step count. An
    /// empty mnemonic, a non-positive count, a duplicate after normalization, or any total other
    /// than 250 entries throws. A missing property makes GetProperty throw a KeyNotFoundException.
    /// </summary>
    private static FrozenDictionary<string, int> LoadCatalogLengths()
    {
        using Stream stream = typeof(FxProgramStepRules).Assembly
            .GetManifestResourceStream(CatalogResource) ??
            throw new InvalidOperationException($"找不到内嵌 FX3U 步长目录：{CatalogResource}");
        using JsonDocument document = JsonDocument.Parse(stream);
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (JsonElement element in document.RootElement.GetProperty("instructions").EnumerateArray())
        {
            string mnemonic = element.GetProperty("csv_mnemonic").GetString()?.Trim().ToUpperInvariant()
                              ?? string.Empty;
            int length = element.GetProperty("steps_for_csv_example").GetInt32();
            if (mnemonic.Length == 0 || length <= 0 || !values.TryAdd(mnemonic, length))
            {
                throw new InvalidOperationException(
                    $"FX3U 步长目录包含空值、重复项或无效步数：{mnemonic}");
            }
        }

        if (values.Count != 250)
        {
            throw new InvalidOperationException($"FX3U 步长目录应包含 250 条，实际 {values.Count} 条。");
        }

        return values.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Indexed is true when the text carried a Z or V index suffix.
    /// </summary>
    private readonly record struct DeviceOperand(
        char Kind,
        int Number,
        string Digits,
        bool Indexed);
}
