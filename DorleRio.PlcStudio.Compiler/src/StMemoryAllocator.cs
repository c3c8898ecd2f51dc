/*
 * Reserves scratch M and D cells for compiled ST code. The constructor marks as occupied every
 * cell used by non-constant labels, ST direct addresses and ladder operands. Allocate then hands
 * out runs of free cells and marks them occupied as well, so calls on the same instance never
 * return overlapping cells. Cells that are reserved and cells that are handed out are all plain
 * string keys, and the constructor builds its keys through LabelResolver.AddressCells.
 */
using System.Globalization;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// ST编译的临时软元件分配：在标签自动分配的 M/D 范围内取址，避开已分配标签、梯形图操作数和
/// ST源码直接使用的软元件。一次编译的所有ST程序共用一个分配器，临时地址互不重叠。
/// </summary>
public sealed class StMemoryAllocator
{
    /// <summary>
    /// One key per unit, such as "M100" or "D7". The comparison is ordinal, so the keys Allocate
    /// builds must match the form AddressCells produces.
    /// </summary>
    private readonly HashSet<string> occupied = new(StringComparer.Ordinal);
    private readonly LabelAllocationSettings allocation;

    public StMemoryAllocator(IEnumerable<LadderGridProgram> programs, LabelDefinition[] labels, LabelAllocationSettings allocation)
    {
        ArgumentNullException.ThrowIfNull(programs);
        ArgumentNullException.ThrowIfNull(labels);
        this.allocation = allocation ?? throw new ArgumentNullException(nameof(allocation));
        // Constants take no memory. A label with an allocated device is reserved at that device,
        // otherwise at its declared device, over the storage width of its data type.
        foreach (var label in labels.Where(l => !l.IsConstant))
            Occupy(label.AllocatedDevice.Length > 0 ? label.AllocatedDevice : label.Device, LabelResolver.Storage(label.DataType).Width);
        foreach (var program in programs)
        {
            // ST源码里的直接地址可能按32位访问，每个按两个单元保留。
            if (program.Language == "st")
                foreach (var device in StDirectDevices.Scan(program.SourceText)) Occupy(device, 2);
            foreach (var element in program.Rows.SelectMany(r => r.Cells).Select(c => c.Element).OfType<LadderElement>())
            {
                // Same widths as LabelResolver.
                var operands = element.AllOperands;
                for (var i = 0; i < operands.Count; i++) Occupy(operands[i], LabelResolver.OperandWidth(element, operands, i));
            }
        }
    }

    /// <summary>
    /// 取 area 区（M 或 D）连续 width 个空闲单元，返回首地址；从范围上端向下找，与从下端起的标签
    /// 自动分配错开。
    /// </summary>
    public string Allocate(char area, int width)
    {
        // Any area other than 'M' uses the D range.
        var (lower, upper) = area == 'M' ? (allocation.MStart, allocation.MEnd) : (allocation.DStart, allocation.DEnd);
        // The search scans windows from the top of the range downwards. Example: MStart 0, MEnd 7,
        // width 2 tries M6–M7 first, then M5–M6, and so on down to M0–M1. A window is skipped if
        // any one of its cells is taken.
        for (var start = upper - width + 1; start >= lower; start--)
        {
            var cells = Enumerable.Range(start, width).Select(n => area + n.ToString(CultureInfo.InvariantCulture)).ToArray();
            if (cells.Any(occupied.Contains)) continue;
            occupied.UnionWith(cells);
            return cells[0];
        }
        // Also reached when width is larger than the range, because then the loop body never runs.
        throw new FormatException($"ST临时软元件分配失败，{area} 区没有连续 {width} 个可用地址。");
    }

    // X/Y are octal, the same cell keys LabelResolver uses; a Kn group covers n*4 bits.
    private void Occupy(string token, int width) => occupied.UnionWith(LabelResolver.AddressCells(token, width));
}
