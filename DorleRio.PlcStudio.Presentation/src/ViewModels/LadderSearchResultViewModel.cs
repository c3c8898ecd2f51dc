
/*
 * Holds one ladder-diagram search hit. Its public read-only properties feed the result list, while
 * its internal members (row id, column, element id, detail index, device address) let code in the
 * same assembly locate and rewrite the hit. Replacement code sets ReplacementPreview and then
 * calls NotifyPreview so the bound PreviewDisplay refreshes. The event-args type carries row,
 * column and address to the host when the user navigates to a hit.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// 梯形图搜索结果行视图模型。
/// </summary>
public sealed class LadderSearchResultViewModel : ObservableObject
{
    /// <summary>
    /// Defaults to true, so each new hit is included in a replace until the user clears it.
    /// </summary>
    private bool selectedForReplace = true;
    private string replacementPreview = string.Empty;

    internal LadderSearchResultViewModel(
        int sequence,
        LadderSearchField field,
        string kind,
        string location,
        string content,
        Guid? rowId,
        int rowIndex,
        int? column,
        Guid? elementId,
        int detailIndex = -1,
        string? deviceAddress = null,
        bool canReplace = true)
    {
        Sequence = sequence;
        Field = field;
        Kind = kind;
        Location = location;
        Content = content;
        RowId = rowId;
        RowIndex = rowIndex;
        Column = column;
        ElementId = elementId;
        DetailIndex = detailIndex;
        DeviceAddress = deviceAddress;
        CanReplace = canReplace;
    }

    public int Sequence { get; }
    public string Kind { get; }
    public string Location { get; }
    public string Content { get; }
    public bool CanReplace { get; }

    public bool SelectedForReplace
    {
        get => selectedForReplace;
        set => SetProperty(ref selectedForReplace, value);
    }

    public string ReplacementPreview
    {
        get => replacementPreview;
        internal set => SetProperty(ref replacementPreview, value);
    }

    /// <summary>
    /// A read-only hit shows a locate-only note. An empty preview shows a placeholder instead of
    /// blank text.
    /// </summary>
    public string PreviewDisplay =>
        !CanReplace ? "（只读，可定位）" : ReplacementPreview.Length > 0 ? ReplacementPreview : "（空内容）";

    internal LadderSearchField Field { get; }
    internal Guid? RowId { get; }
    internal int RowIndex { get; }
    internal int? Column { get; }
    internal Guid? ElementId { get; }
    internal int DetailIndex { get; }
    internal string? DeviceAddress { get; }

    /// <summary>
    /// Setting ReplacementPreview raises a change only for that property, not for the derived
    /// PreviewDisplay, so this call is needed to refresh it.
    /// </summary>
    internal void NotifyPreview() => OnPropertyChanged(nameof(PreviewDisplay));
}

/// <summary>
/// 双击搜索结果时通知宿主定位梯形图单元格。
/// </summary>
public sealed class LadderSearchNavigationEventArgs(Guid? rowId, int column, string? deviceAddress) : EventArgs
{
    public Guid? RowId { get; } = rowId;
    public int Column { get; } = column;
    public string? DeviceAddress { get; } = deviceAddress;
}
