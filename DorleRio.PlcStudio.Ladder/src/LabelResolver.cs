/*
 * Resolves project labels to PLC device addresses and rewrites ladder programs to use those
 * addresses. Resolve first validates the allocation ranges and every label definition. It then
 * collects the cells already used by ST direct devices and ladder operands, and marks as dynamic
 * any area reached through index registers or instructions whose access range it cannot bound.
 * Explicit devices are placed next, then still-valid earlier allocations, then fresh ones found
 * with a per-area, per-width cursor. The resulting per-program name-to-address maps feed
 * Translate, which substitutes the addresses into each cell's operands.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>项目标签解析及自动分配。</summary>
public static partial class LabelResolver
{
    /// <summary>
    /// A label name starts with a letter or underscore, followed by letters, digits or underscores.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}_][\p{L}\p{N}_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();

    /// <summary>
    /// Groups: 1 is the K digit-count prefix, 2 the area letter, 3 the device number, 4 the hex bit
    /// index after a dot, and 5 a Z/V index-register suffix; for example K2M10 or D100.3Z1.
    /// </summary>
    [GeneratedRegex(@"^(?:K([1-8]))?([XYMDTCSR])([0-9]+)(?:\.([0-9A-F]))?([ZV][0-7])?$", RegexOptions.CultureInvariant)]
    private static partial Regex AddressPattern();

    /// <summary>
    /// Because the physical check ignores case, names such as "d100", "k5" or "true" are rejected
    /// even though they match the identifier pattern.
    /// </summary>
    public static bool IsIdentifier(string token) => NamePattern().IsMatch(token) && !IsPhysicalToken(token);
    [GeneratedRegex(@"^(?:[XYMDTCSRPNUZV][0-9]+(?:\.[0-9A-F])?(?:[ZV][0-7])?|K[1-8][XYMS][0-9]+|K[+-]?[0-9]+|H[0-9A-F]+|E[+-]?[0-9]+(?:\.[0-9]+)?(?:E[+-]?[0-9]+)?)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PhysicalPattern();
    public static bool IsPhysicalToken(string token) => PhysicalPattern().IsMatch(token) || token.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || token.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Trims and upper-cases the type and maps BIT to BOOL; any other text passes through
    /// unchanged, so "int " becomes "INT".
    /// </summary>
    public static string NormalizeType(string type) => type.Trim().ToUpperInvariant() switch { "BIT" => "BOOL", "WORD" => "WORD", var v => v };
    public static (char Area, int Width) Storage(string type)
    {
        if (LabelArrayType.TryParse(type, out LabelArrayType array))
        {
            // An array takes its area from its element type and its width from the array's total
            // storage, so an array of DINT lands in D with the array's whole width.
            return (Storage(array.ElementType).Area, array.StorageWidth);
        }

        // Width counts consecutive cells: DINT, REAL and DWORD take two D words, while BOOL takes
        // one M bit. Any other type throws, and Resolve relies on that to reject unsupported
        // types.
        return NormalizeType(type) switch { "BOOL" => ('M', 1), "WORD" or "INT" => ('D', 1), "DINT" or "REAL" or "DWORD" => ('D', 2), "TIMER" => ('T', 1), "COUNTER" => ('C', 1), _ => throw new FormatException($"数据类型 {type} 暂不支持编译；当前支持BOOL、INT、DINT、WORD、DWORD、REAL、TIMER、COUNTER。") };
    }
    public static LabelResolution Resolve(IReadOnlyList<LadderGridProgram> programs, ProjectSymbolsData symbols, CancellationToken token = default)
    {
        LabelAllocationSettings settings = symbols.Allocation;
        // Each configured auto-allocation window must lie inside its fixed bounds and have start ≤
        // end.
        ValidateRange(settings.MStart, settings.MEnd, 0, 7679, "M");
        ValidateRange(settings.DStart, settings.DEnd, 0, 7999, "D");
        ValidateRange(settings.TStart, settings.TEnd, 0, 199, "T（100ms）");
        ValidateRange(settings.CStart, settings.CEnd, 0, 199, "C（16位）");
        HashSet<Guid> programIds = programs.Select(p => p.DocumentId).ToHashSet();
        // Label IDs must be non-empty and unique, and at most 65536 labels are accepted.
        if (symbols.Labels.Length > 65536 || symbols.Labels.Any(l => l.Id == Guid.Empty) || symbols.Labels.Select(l => l.Id).Distinct().Count() != symbols.Labels.Length) throw new FormatException("标签ID重复或标签数量超限。");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (LabelDefinition label in symbols.Labels)
        {
            token.ThrowIfCancellationRequested();
            // A name must be at most 64 characters, a valid identifier, not in StReservedNames,
            // and free of surrounding whitespace.
            if (label.Name.Length > 64 || !IsIdentifier(label.Name) || StReservedNames.Contains(label.Name) || label.Name != label.Name.Trim()) throw new FormatException($"标签名 {label.Name} 无效，不能与软元件、常量、ST关键字或PLC指令同名。");
            if (label.ProgramId is { } labelProgram && !programIds.Contains(labelProgram)) throw new FormatException($"标签 {label.Name} 所属程序不存在。");
            // The key joins scope and name, and the comparer ignores case; the same name may
            // therefore exist once globally and once per program, but "Motor" and "MOTOR" clash
            // within one scope.
            if (!names.Add($"{label.ProgramId}:{label.Name}")) throw new FormatException($"标签 {label.Name} 在同一作用域重复。");
            // Global labels must be VAR_GLOBAL or VAR_GLOBAL_CONSTANT, and program-local labels
            // must be VAR or VAR_CONSTANT.
            if (label.Class != (label.ProgramId == null ? "VAR_GLOBAL" : "VAR") && label.Class != (label.ProgramId == null ? "VAR_GLOBAL_CONSTANT" : "VAR_CONSTANT")) throw new FormatException($"标签 {label.Name} 的类与作用域不匹配。");
            // Called only so that an unsupported data type throws here, before any allocation
            // starts.
            Storage(label.DataType);
            if (!label.IsConstant && label.Constant.Length > 0) throw new FormatException($"变量 {label.Name} 不能填写常量值。");
        }
        HashSet<string> occupied = new(StringComparer.OrdinalIgnoreCase);
        HashSet<char> dynamicAreas = [];
        foreach (LadderGridProgram program in programs.Where(p => p.Language == "st"))
        {
            // Each device referenced directly in ST source reserves a single cell.
            foreach (string scanned in StDirectDevices.Scan(program.SourceText)) occupied.UnionWith(AddressCells(scanned, 1));
        }
        foreach (LadderGridProgram program in programs)
        {
            // OfType drops empty cells, since a null element is not a LadderElement.
            foreach (LadderElement instruction in program.Rows.SelectMany(r => r.Cells).Select(c => c.Element!).OfType<LadderElement>())
            {
                token.ThrowIfCancellationRequested();
                IReadOnlyList<string> operands = instruction.AllOperands;
                for (int i = 0; i < operands.Count; i++)
                {
                    Match address = AddressPattern().Match(operands[i].ToUpperInvariant());
                    if (!address.Success) continue;
                    char storageArea = address.Groups[2].Value[0];
                    // An index-register suffix means the real address is computed at run time, so
                    // the whole area becomes unsafe for automatic placement.
                    if (address.Groups[5].Success) dynamicAreas.Add(storageArea);
                    string mnemonic = LadderMnemonicFormatter.Format(instruction).Split(' ')[0];
                    // Mnemonics outside the bounded list, and MOV variants such as BMOV or FMOV,
                    // also mark their operand's area as dynamic.
                    if (!HasBoundedMemoryAccess(mnemonic)) dynamicAreas.Add(storageArea);
                    string mn = instruction.Mnemonic;
                    if (mn.Contains("MOV", StringComparison.Ordinal) && mn is not ("MOV" or "DMOV" or "MOVP" or "DMOVP")) dynamicAreas.Add(storageArea);
                    // Each operand reserves as many cells as OperandWidth gives, so a DMOV target
                    // at D10 reserves D10 and D11.
                    foreach (string occupiedCell in AddressCells(operands[i], OperandWidth(instruction, operands, i))) occupied.Add(occupiedCell);
                }
            }
        }
        Dictionary<string, string> explicitOwner = new(StringComparer.OrdinalIgnoreCase);
        foreach (LabelDefinition label in symbols.Labels.Where(l => !l.IsConstant && l.Device.Length > 0))
        {
            (char area, int width) = Storage(label.DataType);
            ValidateDevice(label, label.Device, (area, width));
            Match bitMatch = AddressPattern().Match(label.Device.Trim().ToUpperInvariant());
            // Keeps the bit part, for example ".3" from D100.3, so different bits of one word do
            // not count as overlapping.
            string suffix = bitMatch.Groups[4].Success ? "." + bitMatch.Groups[4].Value : "";
            foreach (string cell in AddressCells(label.Device, width))
            {
                // A bit label also marks its word under "cell.", so a whole-word label finds it
                // without scanning every key.
                string? owner = explicitOwner.GetValueOrDefault(cell + suffix) ?? explicitOwner.GetValueOrDefault(suffix.Length > 0 ? cell : cell + ".");
                if (owner != null) throw new FormatException($"标签 {label.Name} 与 {owner} 的地址 {cell} 重叠。");
                // Bit labels are stored under "D100.3"-style keys and whole-word labels under the
                // bare cell.
                explicitOwner[cell + suffix] = label.Name;
                if (suffix.Length > 0) explicitOwner.TryAdd(cell + ".", label.Name);
                occupied.Add(cell);
            }
        }
        Dictionary<Guid, string> targets = [];
        // Labels without an explicit device keep their previous AllocatedDevice when it is still
        // valid, so addresses stay stable between runs.
        foreach (LabelDefinition label in symbols.Labels.Where(l => !l.IsConstant && l.Device.Length == 0 && l.AllocatedDevice.Length > 0))
        {
            (char area, int width) = Storage(label.DataType);
            (int lower, int upper) = Range(settings, area);
            // Skipped here, because the allocation loop below throws for any dynamic area anyway.
            if (dynamicAreas.Contains(area)) continue;
            Match allocated = AddressPattern().Match(label.AllocatedDevice);
            // The stored address must parse and begin with the label's storage area; otherwise the
            // label is allocated again.
            if (!allocated.Success || label.AllocatedDevice[0] != area) continue;
            int start = int.Parse(allocated.Groups[3].Value, CultureInfo.InvariantCulture);
            string[] cells = AddressCells(label.AllocatedDevice, width).ToArray();
            // The kept address must fit inside the current window and must not collide with any
            // occupied cell.
            if (start < lower || start + width - 1 > upper || cells.Any(occupied.Contains)) continue;
            targets[label.Id] = label.AllocatedDevice;
            occupied.UnionWith(cells);
        }
        List<LabelDefinition> allocatedLabels = [];
        Dictionary<(char, int), int> cursor = [];
        foreach (LabelDefinition label in symbols.Labels)
        {
            token.ThrowIfCancellationRequested();
            string device;
            if (label.IsConstant)
            {
                if (label.Device.Length > 0) throw new FormatException($"常量 {label.Name} 不能指定软元件。");
                device = ConstantValue(label);
            }
            else if (label.Device.Length > 0)
            {
                device = label.Device.Trim().ToUpperInvariant();
            }
            else if (!targets.TryGetValue(label.Id, out device!))
            {
                (char area, int width) = Storage(label.DataType);
                if (dynamicAreas.Contains(area)) throw new FormatException($"{label.Name} 无法自动分配：程序中存在 {area} 区变址或缓冲区访问，请为此标签显式指定安全地址。");
                (int lower, int upper) = Range(settings, area);
                device = "";
                // The cursor resumes after the last allocation of the same area and width. For
                // example, INT labels get D0 and then D1, and a DINT afterwards starts its own
                // search at the window start and takes the first two free words.
                for (int start = cursor.GetValueOrDefault((area, width), lower); start + width - 1 <= upper; start++)
                {
                    string candidate = $"{area}{start.ToString(CultureInfo.InvariantCulture)}";
                    string[] cells = AddressCells(candidate, width).ToArray();
                    if (cells.Any(occupied.Contains)) continue;
                    device = candidate;
                    occupied.UnionWith(cells);
                    // Only the cursor for this width advances; other widths still scan from their
                    // own positions.
                    cursor[(area, width)] = start + width;
                    break;
                }
                if (device.Length == 0) throw new FormatException($"标签 {label.Name} 分配失败，{area} 区没有连续 {width} 个可用地址。");
            }
            targets[label.Id] = device;
            // Constants keep an empty AllocatedDevice, but targets holds their literal (such as
            // K5), so bindings replace the name with that value.
            allocatedLabels.Add(label with { DataType = NormalizeType(label.DataType), AllocatedDevice = label.IsConstant ? "" : device });
        }
        Dictionary<Guid, IReadOnlyDictionary<string, string>> bindings = programs.ToDictionary(p => p.DocumentId, p =>
        {
            Dictionary<string, string> globals = new(StringComparer.OrdinalIgnoreCase);
            // Program-local labels are written after globals, so a local label overrides a global
            // label of the same name, ignoring case.
            foreach (LabelDefinition label in symbols.Labels.Where(l => l.ProgramId == null)) globals[label.Name] = targets[label.Id];
            foreach (LabelDefinition label in symbols.Labels.Where(l => l.ProgramId == p.DocumentId)) globals[label.Name] = targets[label.Id];
            return (IReadOnlyDictionary<string, string>)globals;
        });
        return new(allocatedLabels.ToArray(), bindings);
    }
    private static void ValidateRange(int start, int end, int min, int max, string area)
    {
        // Throws on the first violation with the area's allowed bounds.
        if (start < min || end > max || start > end) throw new FormatException($"{area} 自动分配范围应在 {min}–{max} 以内，起始值不能大于结束值。");
    }
    public static bool HasBoundedMemoryAccess(string mnemonic)
    {
        string canonical = mnemonic.Trim().ToUpperInvariant();
        if (MitsubishiSevenColumnCsvExporter.IsGxContact(canonical)) return true;
        // Strips the pulse suffix P before the lookup, so MOVP checks as MOV; SWAP itself is kept
        // intact.
        if (canonical.EndsWith('P') && canonical != "SWAP") canonical = canonical[..^1];
        return canonical is "OUT" or "SET" or "STL" or "SUB" or "RST" or "RET" or "PLS" or "PLF" or "MCR" or
            "MOV" or "MUL" or "ADD" or "DIV" or "DEC" or "INC" or "NEG" or "WOR" or "XCH" or "MC" or
            "DMOV" or "DDIV" or "DADD" or "WAND" or "DSUB" or "DMUL" or "DINC" or "DDEC" or "DNEG" or "DWOR" or "WXOR" or
            "DXCH" or "SWAP" or "DWAND" or "DEADD" or "DWXOR" or "DESUB" or "DEMUL" or "DEMOV" or "DEDIV" or "DENEG";
    }
    /// <summary>
    /// Only M, D, T and C have windows; arrays whose element type is stored elsewhere cannot reach
    /// here, because Storage yields only these areas.
    /// </summary>
    private static (int Lower, int Upper) Range(LabelAllocationSettings s, char area) => area switch { 'M' => (s.MStart, s.MEnd), 'D' => (s.DStart, s.DEnd), 'T' => (s.TStart, s.TEnd), 'C' => (s.CStart, s.CEnd), _ => throw new FormatException("不支持的地址区") };
    private static void ValidateDevice(LabelDefinition label, string address, (char Area, int Width) storage)
    {
        string value = address.Trim().ToUpperInvariant();
        Match match = AddressPattern().Match(value);
        if (!match.Success || match.Groups[1].Success || match.Groups[5].Success) throw new FormatException($"{label.Name} 的软元件必须是直接地址。");
        char area = match.Groups[2].Value[0];
        // BOOL labels may sit on X, Y, M or S, or on a bit of a D word such as D100.3. Other types
        // must use their own area, where D-stored types may also use R, T, C, Z or V, and they may
        // not carry a bit suffix.
        if (storage.Area == 'M' ? !"XYMS".Contains(area) && !(area == 'D' && match.Groups[4].Success && storage.Width == 1) : (area != storage.Area && !(storage.Area == 'D' && "DRTCZV".Contains(area))) || match.Groups[4].Success) throw new FormatException($"{label.Name} 的类型 {label.DataType} 与地址 {value} 不匹配。");
        // X and Y numbers are read as octal; the end of the label's span must stay within the
        // area's fixed limit, with 511 for areas not listed.
        int start = Convert.ToInt32(match.Groups[3].Value, area is 'X' or 'Y' ? 8 : 10), limit = area switch { 'M' => 8511, 'D' => 8511, 'R' => 32767, 'T' => 511, 'C' => 255, 'S' => 4095, 'V' or 'Z' => 7, _ => 511 };
        if (start + storage.Width - 1 > limit) throw new FormatException($"{label.Name} 地址范围越界。");
    }
    /// <summary>
    /// Cells operands[index] of an instruction occupies; operands is instruction.AllOperands.
    /// </summary>
    public static int OperandWidth(LadderElement instruction, IReadOnlyList<string> operands, int index)
    {
        // 32-bit instructions, and any mnemonic starting with D, take two cells per operand.
        int width = instruction.BitWidth == 32 || instruction.Mnemonic.StartsWith('D') ? 2 : 1;
        string mn = instruction.Mnemonic;
        // The last operand of MUL and DIV holds a double-width result: 2 cells for MUL and 4 for
        // DMUL.
        if (index == operands.Count - 1 && mn is "MUL" or "DMUL" or "DIV" or "DDIV") width *= 2;
        // For block moves with a K count, operands span count × width cells; with BMOV D0 D100
        // K10, D0 and D100 each reserve 10 cells.
        if (operands.Count >= 3 && mn is "BMOV" or "FMOV" or "DFMOV" && operands[^1].StartsWith('K') && int.TryParse(operands[^1].AsSpan(1), out int count)) width = Math.Max(width, count * width);
        return width;
    }
    public static IEnumerable<string> AddressCells(string token, int width)
    {
        Match match = AddressPattern().Match(token.Trim().ToUpperInvariant());
        if (!match.Success) yield break;
        char area = match.Groups[2].Value[0];
        // X and Y are parsed in octal but emitted in decimal, so AddressCells("X10", 2) yields X8
        // and X9.
        int start = Convert.ToInt32(match.Groups[3].Value, area is 'X' or 'Y' ? 8 : 10);
        // A K prefix overrides the width with four bits per digit, so K2M0 yields M0 through M7.
        // Bit and index suffixes are ignored, so D100.3 yields D100.
        if (match.Groups[1].Success) width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 4;
        for (int i = 0; i < width; i++) yield return $"{area}{(start + i).ToString(CultureInfo.InvariantCulture)}";
    }
    private static string ConstantValue(LabelDefinition label)
    {
        string value = label.Constant.Trim();
        // TRUE or 1 maps to M8000 and FALSE or 0 maps to M8001; any other value throws.
        if (NormalizeType(label.DataType) == "BOOL") return value.ToUpperInvariant() is "TRUE" or "1" ? "M8000" : value.ToUpperInvariant() is "FALSE" or "0" ? "M8001" : throw new FormatException($"BOOL常量 {label.Name} 只能填写TRUE/FALSE。");
        if (NormalizeType(label.DataType) == "REAL")
        {
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) || !float.IsFinite(real)) throw new FormatException($"REAL常量 {label.Name} 无效。");
            // The round-trip format keeps the full float value, so 1.5 becomes E1.5.
            return "E" + real.ToString("R", CultureInfo.InvariantCulture);
        }
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)) throw new FormatException($"常量 {label.Name} 应填写十进制整数。");
        (long min, long max) = NormalizeType(label.DataType) switch { "INT" => (-32768L, 32767L), "WORD" => (0L, 65535L), "DINT" => (-2147483648L, 2147483647L), "DWORD" => (0L, 4294967295L), _ => throw new FormatException($"{label.Name} 的类型不能定义常量。") };
        // Range is checked per type, so an INT constant of 40000 throws, while 100 becomes K100.
        if (number < min || number > max) throw new FormatException($"常量 {label.Name} 超出 {label.DataType} 范围。");
        return "K" + number.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Replaces operand, parameter and additional operands that appear in the map, leaving other
    /// tokens unchanged, and clears LabelBindings on the translated copy.
    /// </summary>
    public static LadderGridProgram Translate(LadderGridProgram source, IReadOnlyDictionary<string, string> map) => source with { LabelBindings = null, Rows = source.Rows.Select(r => r with { Cells = [.. r.Cells.Select(c => c.Element is { } e ? c with { Element = e with { Operand = map.GetValueOrDefault(e.Operand, e.Operand), Parameter = map.GetValueOrDefault(e.Parameter, e.Parameter), AdditionalOperands = [.. e.AdditionalOperands.Select(o => map.GetValueOrDefault(o, o))] } } : c)] }).ToArray() };
}
