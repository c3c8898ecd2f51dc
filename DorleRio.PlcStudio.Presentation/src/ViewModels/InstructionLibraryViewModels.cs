/*
 * Immutable records that hold instruction-library groups and entries with derived display text,
 * plus a positioned device comment slot.
 */
using System.Collections.Generic;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed record InstructionLibraryGroup(
    string Name,
    IReadOnlyList<InstructionLibraryEntry> Items,
    bool IsExpanded)
{
    /// <summary>
    /// Shows the item count in full-width parentheses, so a group holding 3 items reads Name（3）.
    /// </summary>
    public string Header => $"{Name}（{Items.Count}）";
}

public sealed record InstructionLibraryEntry(
    string Name,
    string Category,
    string Description,
    string Status,
    bool CanInput,
    string InputText,
    string Hint)
{
    /// <summary>
    /// InputText and Hint are not part of the search text.
    /// </summary>
    public string SearchText => $"{Name} {Category} {Description} {Status}";
    public string Label => Name + "  " + Description;
}

public sealed record DeviceCommentSlot(string Text, double Left, double Width);
