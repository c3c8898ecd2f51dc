/*
 * Works out where device comments sit under a ladder grid cell and how tall the comment area must
 * be. Slots steps through the block tokens from left to right, with the block right-aligned in the
 * cell. Height measures each slot and takes the tallest.
 */
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public static class LadderDeviceCommentLayout
{
    public static IReadOnlyList<DeviceCommentSlot> Slots(LadderGridCellViewModel cell)
    {
        if (cell.IsEmpty) return [];
        var slots = new List<DeviceCommentSlot>();
        // This right-aligns the block. For a cell width of 100 and a block width of 60, x starts
        // at 40; a block wider than the cell starts at 0.
        var x = Math.Max(0, cell.Width - cell.BlockWidth);
        if (cell.BlockTokens.Count > 0)
        {
            for (var index = 0; index < cell.BlockTokens.Count; index++)
            {
                var token = cell.BlockTokens[index];
                var width = LadderInstructionLayout.SlotWidth(token, index, cell.TextScale);
                // The first token moves x forward but gets no comment slot.
                if (index > 0) slots.Add(new(DeviceCommentCsv.Lookup(cell.DeviceCommentValues, token), x, width));
                x += width;
            }
        }
        else
        {
            var terminal = cell.Kind is { } kind && LadderInstructionSemantics.IsTerminal(kind);
            // With no tokens, a terminal kind puts one comment under the block only; any other
            // kind spans the whole cell from 0.
            slots.Add(new(DeviceCommentCsv.Lookup(cell.DeviceCommentValues, cell.Operand), terminal ? x : 0, terminal ? cell.BlockWidth : cell.Width));
        }
        return slots;
    }

    /// <summary>
    /// Each width is floored at 12 for measuring, and a cell with no slots gives a height of 0.
    /// </summary>
    public static double Height(LadderGridCellViewModel cell) => Slots(cell).Select(slot => LadderInstructionLayout.CommentHeight(slot.Text, Math.Max(12, slot.Width), cell.TextScale)).DefaultIfEmpty(0).Max();
}
