/*
 * Holds a named group of ST library items and whether it is expanded.
 */
using System.Collections.Generic;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// ST 指令库中的功能分组。
/// </summary>
public sealed record StLibraryGroup(
    string Name,
    IReadOnlyList<StLibraryItem> Items,
    bool IsExpanded)
{
    /// <summary>
    /// Uses full-width parentheses, so a group named Math with 3 items reads Math（3）.
    /// </summary>
    public string Header => $"{Name}（{Items.Count}）";
}
