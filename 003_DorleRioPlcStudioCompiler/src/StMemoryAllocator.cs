using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// ST编译的临时软元件分配：在标签自动分配的 M/D 范围内取址，避开已分配标签、梯形图操作数和
/// ST源码直接使用的软元件。一次编译的所有ST程序共用一个分配器，临时地址互不重叠。
/// </summary>
public sealed partial class StMemoryAllocator
{
    [GeneratedRegex(@"^(?:K([1-8]))?([XYMDTCSR])([0-9]+)(?:\.[0-9A-F])?(?:[ZV][0-7])?$", RegexOptions.CultureInvariant)]
    private static partial Regex AddressPattern();

    private readonly HashSet<string> occupied = new(StringComparer.Ordinal);
    private readonly LabelAllocationSettings allocation;

    public StMemoryAllocator(IEnumerable<LadderGridProgram> programs, LabelDefinition[] labels, LabelAllocationSettings allocation)
    {
        ArgumentNullException.ThrowIfNull(programs);
        ArgumentNullException.ThrowIfNull(labels);
        this.allocation = allocation ?? throw new ArgumentNullException(nameof(allocation));
        foreach (var label in labels.Where(l => !l.IsConstant))
            Occupy(label.AllocatedDevice.Length > 0 ? label.AllocatedDevice : label.Device, LabelResolver.Storage(label.DataType).Width);
        foreach (var program in programs)
        {
            // ST源码里的直接地址可能按32位访问，每个按两个单元保留。
            if (program.Language == "st")
                foreach (var device in StDirectDevices.Scan(program.SourceText)) Occupy(device, 2);
            foreach (var element in program.Rows.SelectMany(r => r.Cells).Select(c => c.Element).OfType<LadderElement>())
            {
                var operands = element.AllOperands;
                var mn = element.Mnemonic;
                for (var i = 0; i < operands.Count; i++)
                {
                    // Same widths as LabelResolver: 32-bit forms take two cells, a MUL/DIV result
                    // twice its source width, and block moves count times the element width.
                    var width = element.BitWidth == 32 || mn.StartsWith('D') ? 2 : 1;
                    if (i == operands.Count - 1 && mn is "MUL" or "DMUL" or "DIV" or "DDIV") width *= 2;
                    if (operands.Count >= 3 && mn is "BMOV" or "FMOV" or "DFMOV" && operands[^1].StartsWith('K') &&
                        int.TryParse(operands[^1].AsSpan(1), out var count)) width = Math.Max(width, count * width);
                    Occupy(operands[i], width);
                }
            }
        }
    }

    /// <summary>
    /// 取 area 区（M 或 D）连续 width 个空闲单元，返回首地址；从范围上端向下找，与从下端起的标签
    /// 自动分配错开。
    /// </summary>
    public string Allocate(char area, int width)
    {
        var (lower, upper) = area == 'M' ? (allocation.MStart, allocation.MEnd) : (allocation.DStart, allocation.DEnd);
        for (var start = upper - width + 1; start >= lower; start--)
        {
            var cells = Enumerable.Range(start, width).Select(n => area + n.ToString(CultureInfo.InvariantCulture)).ToArray();
            if (cells.Any(occupied.Contains)) continue;
            occupied.UnionWith(cells);
            return cells[0];
        }
        throw new FormatException($"ST临时软元件分配失败，{area} 区没有连续 {width} 个可用地址。");
    }

    private void Occupy(string token, int width)
    {
        var match = AddressPattern().Match(token.Trim().ToUpperInvariant());
        if (!match.Success) return;
        var area = match.Groups[2].Value[0];
        // X/Y are octal, the same cell keys LabelResolver uses; a Kn group covers n*4 bits.
        var start = Convert.ToInt32(match.Groups[3].Value, area is 'X' or 'Y' ? 8 : 10);
        if (match.Groups[1].Success) width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 4;
        for (var i = 0; i < width; i++) occupied.Add(area + (start + i).ToString(CultureInfo.InvariantCulture));
    }
}
