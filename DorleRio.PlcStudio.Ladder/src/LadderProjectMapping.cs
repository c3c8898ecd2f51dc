/*
 * Maps the ladder editor model (LadderGridProgram) to its persisted form (GridProgramData) and
 * back. Capture always builds fresh DTOs from the model. It copies Extra data from an earlier
 * snapshot by matching rows by RowId, and then, inside the matched old row, pointer labels by
 * Name, cells by Column and elements by ElementId. Restore rebuilds the model without any Extra
 * data, so Extra survives a save only when the previously loaded data is passed back to Capture.
 * Element kinds are stored as enum names and are parsed back by ToLadderElement.
 */
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>梯形图模型与工程持久化 DTO 的显式双向映射。</summary>
public static class LadderProjectMapping
{
    /// <summary>从编辑器模型捕获工程数据（保留注释行的文档锚点）。</summary>
    public static GridProgramData Capture(LadderGridProgram program, GridProgramData? previous = null)
    {
        // When previous is null the lookup is empty. A duplicate RowId in previous makes
        // ToDictionary throw.
        var oldRows = previous?.Rows.ToDictionary(r => r.RowId) ?? [];
        return new()
        {
            Language = program.Language,
            SourceText = program.SourceText,
            DocumentId = program.DocumentId,
            Name = program.Name,
            ColumnCount = program.ColumnCount,
            IsNumberingCurrent = program.IsNumberingCurrent,
            Extra = previous?.Extra,
            Rows = [.. program.Rows.Select(r =>
            {
                // A row with no earlier counterpart leaves old as null, so every Extra inside that
                // row ends up null.
                oldRows.TryGetValue(r.RowId, out var old);
                // Extra values are matched only within the same old row, so an element moved to
                // another row loses its Extra. Connections are stored as the integer value of the
                // wire flags, and the element Kind is stored as its enum name.
                return new GridRowData
                {
                    RowId = r.RowId,
                    Comment = r.Comment,
                    Statement = r.Statement,
                    SourceStep = r.SourceStep,
                    IsContinuation = r.IsContinuation,
                    ImportError = r.ImportError,
                    ImportSource = r.ImportSource,
                    Extra = old?.Extra,
                    PointerLabels = [.. r.PointerLabels.Select(p => new PointerLabelData(p.Name, p.SourceStep, p.Comment) { Extra = old?.PointerLabels.FirstOrDefault(x => x.Name == p.Name)?.Extra })],
                    Cells = [.. r.Cells.Select(c => new GridCellData
                    {
                        Column = c.Column,
                        Connections = (int)c.Connections,
                        CoveredByColumn = c.CoveredByColumn,
                        Extra = old?.Cells.FirstOrDefault(x => x.Column == c.Column)?.Extra,
                        Element = c.Element is null ? null : new()
                        {
                            ElementId = c.Element.ElementId,
                            Kind = c.Element.Kind.ToString(),
                            Operand = c.Element.Operand,
                            Parameter = c.Element.Parameter,
                            Comment = c.Element.Comment,
                            SourceStep = c.Element.SourceStep,
                            BitWidth = c.Element.BitWidth,
                            ComparisonOperator = c.Element.ComparisonOperator,
                            Mnemonic = c.Element.Mnemonic,
                            AdditionalOperands = [.. c.Element.AdditionalOperands],
                            InstructionCategory = c.Element.InstructionCategory,
                            RequiresModule = c.Element.RequiresModule,
                            GridSpan = c.Element.GridSpan,
                            Extra = old?.Cells.Select(x => x.Element).FirstOrDefault(x => x?.ElementId == c.Element.ElementId)?.Extra
                        }
                    })]
                };
            })]
        };
    }

    /// <summary>从工程数据恢复编辑器模型。</summary>
    public static LadderGridProgram Restore(GridProgramData data) => new(data.DocumentId, data.Name, data.ColumnCount, [.. data.Rows.Select(r => new LadderGridRow(r.RowId, r.Comment, [.. r.Cells.Select(c => new LadderGridCell(c.Column, ToLadderElement(c.Element), (LadderWireConnections)c.Connections) { CoveredByColumn = c.CoveredByColumn })])
    {
        // The row's scalar properties and its pointer labels are set after the row is constructed.
        // The program's numbering flag, language and source text are applied last.
        SourceStep = r.SourceStep,
        IsContinuation = r.IsContinuation,
        Statement = r.Statement,
        ImportError = r.ImportError,
        ImportSource = r.ImportSource,
        PointerLabels = [.. r.PointerLabels.Select(p => new LadderPointerLabel(p.Name, p.SourceStep, p.Comment))]
    })])
    { IsNumberingCurrent = data.IsNumberingCurrent, Language = data.Language, SourceText = data.SourceText };

    internal static LadderElement? ToLadderElement(GridElementData? e)
    {
        if (e is null) return null;
        // Enum.TryParse also accepts numeric strings such as "999". IsDefined rejects those, so
        // only named kinds can be restored.
        if (!Enum.TryParse<LadderElementKind>(e.Kind, out var kind) || !Enum.IsDefined(kind)) throw new FormatException($"不支持的梯形图元件：{e.Kind}");
        // AdditionalOperands is copied into a new collection, so the model does not share the
        // DTO's list.
        return new(e.ElementId, kind, e.Operand, e.Parameter, e.Comment)
        {
            SourceStep = e.SourceStep,
            BitWidth = e.BitWidth,
            ComparisonOperator = e.ComparisonOperator,
            Mnemonic = e.Mnemonic,
            AdditionalOperands = [.. e.AdditionalOperands],
            InstructionCategory = e.InstructionCategory,
            RequiresModule = e.RequiresModule,
            GridSpan = e.GridSpan
        };
    }
}
