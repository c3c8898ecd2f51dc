/*
 * Holds one immutable ladder-grid program snapshot and applies grid edits by building a modified
 * copy of the affected rows and cells, then passing it to a commit step. That step checks the grid
 * shape, pushes the previous snapshot onto a bounded undo list, clears the redo list and
 * normalises the result so that one END row sits last. Each cell carries an optional element and
 * wire flags for its four sides; the inner cells of a wide block also point back to the block's
 * first column, and most edits first redirect a clicked column to that first cell. A vertical wire
 * is stored as a Down flag on the upper cell paired with an Up flag on the cell below, so
 * insertions, deletions and pastes change both halves together and trim halves left without a
 * partner. Compound edits on END rows or parallel contacts run their steps in a throwaway session
 * and commit the finished program here as one undo step.
 */
namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// 维护固定起点母线且带撤销/重做能力的多行梯形图编辑会话。
/// </summary>
public sealed class LadderGridEditorSession
{
    /// <summary>
    /// Snapshots reachable by Redo, newest at the end; every commit path clears it, so it only
    /// holds snapshots moved there by Undo.
    /// </summary>
    private readonly List<LadderGridProgram> redoHistory = [];
    /// <summary>
    /// Previous snapshots, newest at the end; PushBounded keeps it at MaximumHistoryDepth by
    /// dropping the oldest entry.
    /// </summary>
    private readonly List<LadderGridProgram> undoHistory = [];
    /// <summary>
    /// With 100 entries stored, the next push evicts the oldest one, so at most 100 undo steps are
    /// available.
    /// </summary>
    private const int MaximumHistoryDepth = 100;
    /// <summary>
    /// Current snapshot; it is replaced wholesale rather than mutated, which lets the history lists
    /// hold plain references to earlier snapshots.
    /// </summary>
    private LadderGridProgram program;

    public LadderGridEditorSession(LadderGridProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // The starting program is checked and normalised but not recorded, so a new session starts
        // with empty undo and redo lists.
        ValidateShape(program);
        this.program = Freeze(program);
    }

    public LadderGridProgram Program => program;
    public bool CanUndo => undoHistory.Count > 0;
    public bool CanRedo => redoHistory.Count > 0;

    /// <summary>标签绑定只翻译显示与编译符号，不作为逻辑编辑推进撤销历史。</summary>
    public void BindLabels(IReadOnlyDictionary<string, string> bindings)
    {
        // Equal bindings (same count and every key mapping to the same value) return early so
        // nothing is rewritten; if either side is null, the comparison is skipped and the argument
        // is assigned.
        IReadOnlyDictionary<string, string>? current = program.LabelBindings;
        if (current is not null && bindings is not null
            && current.Count == bindings.Count
            && current.All(pair => bindings.TryGetValue(pair.Key, out string? value) && value == pair.Value))
        {
            return;
        }

        program = program with { LabelBindings = bindings };
        // The bindings are written into every undo and redo snapshot too, so stepping through
        // history never brings back an older binding table; no history entry is added.
        for (int index = 0; index < undoHistory.Count; index++)
        {
            undoHistory[index] = undoHistory[index] with { LabelBindings = bindings };
        }

        for (int index = 0; index < redoHistory.Count; index++)
        {
            redoHistory[index] = redoHistory[index] with { LabelBindings = bindings };
        }
    }

    public void Rename(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Whitespace-only names are rejected. The trimmed name goes into the current snapshot and
        // every history snapshot, so a rename is not itself an undo step and is not reverted by
        // Undo.
        string value = name.Trim();
        program = program with { Name = value };
        for (int i = 0; i < undoHistory.Count; i++)
        {
            undoHistory[i] = undoHistory[i] with { Name = value };
        }

        for (int i = 0; i < redoHistory.Count; i++)
        {
            redoHistory[i] = redoHistory[i] with { Name = value };
        }
    }

    /// <summary>修改梯级的声明文本；作为注解提交，不改变编号状态。</summary>
    public void SetStatement(Guid rowId, string text)
    {
        // Texts longer than 65536 characters are rejected before the row lookup.
        if (text.Length > 65536)
        {
            throw new ArgumentException("声明内容过长。", nameof(text));
        }

        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0)
        {
            throw new ArgumentException("所选行已不存在。", nameof(rowId));
        }

        // An unchanged statement returns without touching history.
        if (program.Rows[rowIndex].Statement == text)
        {
            return;
        }

        LadderGridRow[] rows = [.. program.Rows];
        rows[rowIndex] = rows[rowIndex] with { Statement = text };
        // Goes through CommitAnnotation, so IsNumberingCurrent keeps its present value instead of
        // being reset to false.
        CommitAnnotation(program with { Rows = rows });
    }

    /// <summary>修改指定元件的注解；作为注解提交，不改变编号状态。</summary>
    public void SetInstructionNote(Guid elementId, string text)
    {
        if (text.Length > 4096)
        {
            throw new ArgumentException("注解不能超过 4096 字符。", nameof(text));
        }

        // Scans rows top to bottom and stops at the first row with a cell whose element id
        // matches; cellIndex is recomputed for each row, so after the loop it belongs to the
        // matching row.
        int rowIndex = -1;
        int cellIndex = -1;
        for (int index = 0; index < program.Rows.Count && rowIndex < 0; index++)
        {
            cellIndex = program.Rows[index].Cells.ToList().FindIndex(cell => cell.Element?.ElementId == elementId);
            if (cellIndex >= 0)
            {
                rowIndex = index;
            }
        }

        if (rowIndex < 0)
        {
            throw new ArgumentException("所选指令已不存在。", nameof(elementId));
        }

        // Rows and cells are copied before replacement because earlier snapshots still reference
        // the old collections; the element is rebuilt with with, so its id is kept. Unlike
        // SetStatement, an unchanged note still commits and adds an undo entry.
        LadderGridRow[] rows = [.. program.Rows];
        LadderGridCell[] cells = [.. rows[rowIndex].Cells];
        cells[cellIndex] = cells[cellIndex] with { Element = cells[cellIndex].Element! with { Comment = text } };
        rows[rowIndex] = rows[rowIndex] with { Cells = cells };
        CommitAnnotation(program with { Rows = rows });
    }

    /// <summary>
    /// Commit variant for text-only changes: same shape check and history handling as Commit, but
    /// the numbering flag is carried over from next, which was derived from the current program.
    /// </summary>
    private void CommitAnnotation(LadderGridProgram next)
    {
        ValidateShape(next);
        PushBounded(undoHistory, program);
        redoHistory.Clear();
        program = Freeze(next);
    }

    /// <summary>比较两个程序的逻辑内容；元件注解、行注释和声明文本不参与比较。</summary>
    public static bool SameLogic(LadderGridProgram a, LadderGridProgram b)
    {
        // Rows are compared by position, so a blank row inserted anywhere makes otherwise
        // identical programs differ; column and row counts must match before any cell is looked
        // at.
        if (a.ColumnCount != b.ColumnCount || a.Rows.Count != b.Rows.Count)
        {
            return false;
        }

        for (int rowIndex = 0; rowIndex < a.Rows.Count; rowIndex++)
        {
            LadderGridRow left = a.Rows[rowIndex];
            LadderGridRow right = b.Rows[rowIndex];
            // Identical row references are equal by definition and skip the cell walk.
            if (ReferenceEquals(left, right))
            {
                continue;
            }

            // Pointer labels are compared by name and order only, so a change in a label's other
            // fields does not count as a logic change; import errors do count.
            if (!left.PointerLabels.Select(label => label.Name).SequenceEqual(right.PointerLabels.Select(label => label.Name))
                || left.ImportError != right.ImportError
                || left.Cells.Count != right.Cells.Count)
            {
                return false;
            }

            for (int column = 0; column < left.Cells.Count; column++)
            {
                LadderGridCell first = left.Cells[column];
                LadderGridCell second = right.Cells[column];
                // Wire flags and block coverage are part of the logic: a cell that gains or loses
                // a wire side makes the programs differ.
                if (first.Connections != second.Connections || first.CoveredByColumn != second.CoveredByColumn)
                {
                    return false;
                }

                // When either element is null the record comparison decides: two nulls are equal,
                // one null is a difference.
                if (first.Element is null || second.Element is null)
                {
                    if (first.Element != second.Element)
                    {
                        return false;
                    }
                }
                else
                {
                    LadderElement x = first.Element;
                    LadderElement y = second.Element;
                    // ElementId, Comment, SourceStep, GridSpan, InstructionCategory and
                    // RequiresModule are not compared, so an element re-created with a new id and
                    // a different note but the same instruction still matches.
                    if (x.Kind != y.Kind || x.Operand != y.Operand || x.Parameter != y.Parameter || x.BitWidth != y.BitWidth
                        || x.ComparisonOperator != y.ComparisonOperator || x.Mnemonic != y.Mnemonic
                        || !x.AdditionalOperands.SequenceEqual(y.AdditionalOperands))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Turns a parsed mnemonic into a committed edit and returns the row that was actually edited;
    /// this differs from the argument when the target was the END row and a new row was inserted
    /// before it.
    /// </summary>
    public (Guid RowId, LadderGridCell Cell) CommitMnemonic(Guid rowId, int column, LadderMnemonicParseResult instruction, Guid? preserveElementId = null, int? occupiedSpan = null)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // A failed parse is reported with the parser's own error text as the exception message.
        if (!instruction.Succeeded || instruction.Kind is not LadderElementKind kind)
        {
            throw new ArgumentException(instruction.Error, nameof(instruction));
        }

        int targetRow = IndexOfRow(rowId);
        if (targetRow < 0)
        {
            throw new ArgumentException("所选梯级不存在。", nameof(rowId));
        }

        // 并联指令只是接在上一条触点之后的新语句；不能当作正在编辑固定 END。
        if (instruction.Mnemonic is "OR" or "ORI" or "ORP" or "ORF")
        {
            // The parallel path does its own lookup and commit, so the END handling below never
            // applies to the OR family.
            return CommitParallelContact(rowId, column, instruction, occupiedSpan);
        }

        bool isFixedEndTarget = IsEndRow(program.Rows[targetRow]);
        LadderGridEditorSession mutationSession = this;
        if (isFixedEndTarget)
        {
            // Re-editing an existing element is refused when the target row is END, since END
            // cannot be replaced.
            if (preserveElementId.HasValue)
            {
                throw new InvalidOperationException("END 是固定结束指令，不能修改。");
            }

            // For an END target the instruction is first placed on a blank row in a throwaway
            // session; that session's Freeze appends its own END row, so the edited row is
            // Rows[0]. The throwaway history is discarded and only the insert below is committed
            // here.
            LadderGridRow insertedRow = LadderGridRow.CreateBlank(program.ColumnCount);
            mutationSession = new LadderGridEditorSession(program with { Rows = [insertedRow] });
            rowId = insertedRow.RowId;
        }

        LadderGridCell cell = mutationSession.SetInstruction(rowId, column, kind, instruction.Operand,
            instruction.Parameter, instruction.Comment, preserveElementId, instruction.BitWidth, instruction.ComparisonOperator,
            instruction.Mnemonic, instruction.AdditionalOperands, occupiedSpan);
        // In the normal case SetInstruction has already committed on this session; only the END
        // case still inserts the edited row at targetRow, which pushes END down by one.
        if (isFixedEndTarget)
        {
            List<LadderGridRow> rows = [.. program.Rows];
            rows.Insert(targetRow, mutationSession.Program.Rows[0]);
            Commit(program with { Rows = rows.ToArray() });
        }

        // In the END case rowId now names the inserted row, not the END row.
        return (rowId, cell);
    }

    /// <summary>
    /// 将指令放置为现有触点的并联支路，不会把支路放在行尾的孤立位置。
    /// </summary>
    private (Guid RowId, LadderGridCell Cell) CommitParallelContact(Guid rowId, int column, LadderMnemonicParseResult instruction, int? occupiedSpan)
    {
        // The row id was already checked by CommitMnemonic. The column must leave at least the
        // output column to its right.
        int row = IndexOfRow(rowId);
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, program.ColumnCount - 1);
        // All steps run in a scratch session over the current program, so creating the branch and
        // placing the contact reach this session's history as a single Commit.
        LadderGridEditorSession session = new(program);
        LadderGridRow currentRow = program.Rows[row];
        // A click inside a wide block is redirected to the block's first column.
        if (currentRow.Cells[column].CoveredByColumn is int coveredBy)
        {
            column = coveredBy;
        }

        // If the current row already has an element in this column, the new contact goes on a
        // fresh row below it; otherwise, and always on END, the contact directly above is
        // paralleled, which is impossible on the first row.
        bool branchBelowCurrent = !IsEndRow(currentRow) && currentRow.Cells[column].Element is not null;
        int sourceRow = branchBelowCurrent ? row : row - 1;
        if (sourceRow < 0)
        {
            throw new InvalidOperationException("请在已有触点的下方空格输入并联指令。");
        }

        LadderGridRow sourceRowValue = program.Rows[sourceRow];
        LadderElement? contact = sourceRowValue.Cells[column].Element;
        // Only the four contact kinds can take a parallel contact.
        if (contact is null || contact.Kind is not (LadderElementKind.NormallyOpenContact or LadderElementKind.NormallyClosedContact
            or LadderElementKind.RisingEdgeContact or LadderElementKind.FallingEdgeContact))
        {
            throw new InvalidOperationException("并联指令需要同列上方有触点，或选中触点后输入。");
        }

        // The branch spans the same columns as the source contact. Example with 10 columns: a
        // contact at column 3 with span 2 puts the right junction at column 5, allowed because 5 <
        // 10; a requested span of 3 is refused as wider than the contact.
        int contactSpan = contact.ColumnSpan;
        if (occupiedSpan > contactSpan || column + contactSpan >= program.ColumnCount)
        {
            throw new InvalidOperationException("并联触点空间不足，请先调整上方触点宽度。");
        }

        // On the END row the branch is also built as a new row under the contact above, so END
        // itself is never written.
        if (branchBelowCurrent || IsEndRow(currentRow))
        {
            // 触点起点和终点都在下方新支路；竖线必须一直延伸到该格再横向放入触点。
            rowId = session.CreateBranchDown(sourceRowValue.RowId, column, column + contactSpan).RowId;
        }
        else
        {
            // 侧向接入会改变原横线和两个端点。已有支路占用或两端已接线时保持原结构不动。
            if (currentRow.Cells.Skip(column).Take(contactSpan).Any(item => item.Element is not null)
                || currentRow.Cells[column + contactSpan].CoveredByColumn is not null)
            {
                // The current row must be empty across the contact's span and its right junction
                // must not lie inside a block, or the new junctions would cut existing wiring.
                throw new InvalidOperationException("并联支路位置已被占用，请选择空白位置。");
            }

            // Side entry: Down flags on the source row and Up flags on the current row at both
            // junctions turn the existing empty row into the parallel branch; the scratch session
            // is rebuilt so SetInstruction sees those wires.
            LadderGridRow[] branchRows = [.. session.Program.Rows];
            branchRows[sourceRow] = AddConnection(AddConnection(branchRows[sourceRow], column, LadderWireConnections.Down),
                column + contactSpan, LadderWireConnections.Down);
            branchRows[row] = AddConnection(AddConnection(branchRows[row], column, LadderWireConnections.Up), column + contactSpan, LadderWireConnections.Up);
            session = new LadderGridEditorSession(session.Program with { Rows = branchRows });
        }

        // The contact takes the source contact's span and SetInstruction's default width and
        // operator; the scratch history is dropped and its final program is committed once.
        LadderGridCell cell = session.SetInstruction(rowId, column, instruction.Kind!.Value, instruction.Operand,
            instruction.Parameter, instruction.Comment, null, 16, "=", null, null, contactSpan);
        Commit(session.Program);
        return (rowId, cell);
    }

    /// <summary>在指定梯级后新增一条不改写绕行列布局的普通梯级。</summary>
    public LadderGridRow AddRowAfter(Guid rowId)
    {
        int index = IndexOfRow(rowId);
        if (index < 0)
        {
            throw new ArgumentException("The selected ladder row does not exist.", nameof(rowId));
        }

        LadderGridRow inserted = LadderGridRow.CreateBlank(program.ColumnCount);
        List<LadderGridRow> rows = [.. program.Rows];
        if (IsEndRow(rows[index]))
        {
            // 固定 END 是逻辑输出行，绝不能把下方线路移动过来覆盖它。
            rows.Insert(index, inserted);
        }
        else
        {
            // Any Down wire that leaves the row at index is carried through the new row as Up and
            // Down, so verticals that crossed the gap still reach the row that used to follow.
            inserted = InsertPreservingConnections(rows, index, inserted);
        }
        Commit(program with { Rows = rows.ToArray() });
        return inserted;
    }

    /// <summary>在指定梯级前新增一条不改写绕行列布局的梯级。</summary>
    public LadderGridRow AddRowBefore(Guid rowId)
    {
        int index = IndexOfRow(rowId);
        if (index < 0)
        {
            throw new ArgumentException("所选梯级不存在。", nameof(rowId));
        }

        List<LadderGridRow> rows = [.. program.Rows];
        LadderGridRow inserted = LadderGridRow.CreateBlank(program.ColumnCount);
        // Inserting before row index is done as inserting after row index-1, so verticals from
        // above continue through the new row; before the first row or before END there is nothing
        // to carry and a plain insert is used.
        if (index > 0 && !IsEndRow(rows[index]))
        {
            inserted = InsertPreservingConnections(rows, index - 1, inserted);
        }
        else
        {
            rows.Insert(index, inserted);
        }
        Commit(program with { Rows = rows.ToArray() });
        return inserted;
    }

    /// <summary>删除普通梯级，保留固定 END，并修复删除造成的垂直连线断点。</summary>
    public bool RemoveRow(Guid rowId)
    {
        // After Freeze a one-row program holds only END, so nothing can be removed.
        if (program.Rows.Count <= 1)
        {
            return false;
        }

        int index = IndexOfRow(rowId);
        if (index < 0)
        {
            return false;
        }

        // END 只是一条固定输出行；它是整个程序必需的闭式结束标记，不是普通可删除梯级。
        if (IsEndRow(program.Rows[index]))
        {
            return false;
        }

        List<LadderGridRow> rows = [.. program.Rows];
        // Down links above and Up links below the removed row are cut first, unless the removed
        // row carries the vertical straight through. Otherwise the rows next to it would keep
        // half-links into the gap.
        for (int column = 0; column < program.ColumnCount; column++)
        {
            LadderWireConnections through = LadderWireConnections.Up | LadderWireConnections.Down;
            // Example: if the removed row has only Up at column 4, the row above loses its Down
            // there; if it has both Up and Down, the neighbours keep their halves and meet
            // directly after removal.
            if ((program.Rows[index].Cells[column].Connections & through) == through)
            {
                continue;
            }

            if (index > 0)
            {
                rows[index - 1] = RemoveConnection(rows[index - 1], column, LadderWireConnections.Down);
            }

            if (index + 1 < rows.Count)
            {
                rows[index + 1] = RemoveConnection(rows[index + 1], column, LadderWireConnections.Up);
            }
        }

        rows.RemoveAt(index);
        // After removal only the outer edges are trimmed: Up on the first row and Down on the last
        // row.
        RepairVerticalConnections(rows);
        Commit(program with { Rows = rows.ToArray() });
        return true;
    }

    /// <summary>在两列之间创建一条显式支路；支路从指定边界两侧向下汇入上下梯级。</summary>
    public LadderGridRow CreateBranchDown(Guid sourceRowId, int startColumn, int? endColumn = null)
    {
        int sourceRow = IndexOfRow(sourceRowId);
        if (sourceRow < 0)
        {
            throw new ArgumentException("The selected ladder row does not exist.", nameof(sourceRowId));
        }

        if (IsEndRow(program.Rows[sourceRow]))
        {
            throw new InvalidOperationException("END 是固定结束行，请在它前面新增梯级。");
        }

        // The start must leave at least one column to its right, and a block interior is refused
        // because a junction there would split the block.
        if (startColumn < 0 || startColumn >= program.ColumnCount - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(startColumn));
        }

        if (program.Rows[sourceRow].Cells[startColumn].CoveredByColumn is not null)
        {
            throw new InvalidOperationException("不能在比较框内部创建支路。");
        }

        // Without an explicit end the branch closes right after the element at startColumn.
        // Example: start 2 with a 3-column element gives end 5, and an empty start cell gives end
        // 3. The end may be the output column but not beyond it.
        int targetColumn = endColumn ?? startColumn + (program.Rows[sourceRow].Cells[startColumn].Element?.ColumnSpan ?? 1);
        if (startColumn < 0 || targetColumn <= startColumn || targetColumn >= program.ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(startColumn), "支路起止必须位于输出之前的有效边界。");
        }

        LadderGridRow inserted = LadderGridRow.CreateBlank(program.ColumnCount, "并联支路");
        List<LadderGridRow> rows = [.. program.Rows];
        // The new row goes directly below the source and first inherits any verticals passing down
        // from it; the two junctions are then added as Down on the source and Up on the new row.
        inserted = InsertPreservingConnections(rows, sourceRow, inserted);
        LadderGridRow upper = rows[sourceRow];
        upper = AddConnection(upper, startColumn, LadderWireConnections.Down);
        upper = AddConnection(upper, targetColumn, LadderWireConnections.Down);
        inserted = AddConnection(inserted, startColumn, LadderWireConnections.Up);
        inserted = AddConnection(inserted, targetColumn, LadderWireConnections.Up);
        rows[sourceRow] = upper;
        rows[sourceRow + 1] = inserted;
        Commit(program with { Rows = rows.ToArray() });
        return inserted;
    }

    public LadderGridCell SetInstruction(
        Guid rowId,
        int column,
        LadderElementKind kind,
        string operand,
        string parameter,
        string comment,
        Guid? preserveElementId = null,
        int bitWidth = 16,
        string comparisonOperator = "=",
        string? mnemonic = null,
        IReadOnlyList<string>? additionalOperands = null,
        int? occupiedSpan = null)
    {
        // Places or replaces one element and commits the row once; a click inside a block is
        // redirected to the block start, and terminal kinds are forced into the last column.
        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0)
        {
            throw new ArgumentException("所选梯级不存在。", nameof(rowId));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, program.ColumnCount);
        // occupiedSpan, when given, must be 1 to 128 columns; null leaves the span to the
        // preserved element or the element's own default.
        if (occupiedSpan is < 1 or > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(occupiedSpan));
        }

        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        LadderGridRow row = program.Rows[rowIndex];
        // END rows and the End kind are both refused, because Freeze keeps exactly one END row at
        // the end of the program.
        if (IsEndRow(row))
        {
            throw new InvalidOperationException("END 是固定结束行，不能替换；请在它前面新增梯级。");
        }

        if (kind == LadderElementKind.End)
        {
            throw new InvalidOperationException("程序已保留固定 END，无需再次插入。");
        }

        if (row.Cells[column].CoveredByColumn is { } coveringColumn)
        {
            column = coveringColumn;
        }

        // Example with 10 columns: a terminal kind clicked at column 3 lands on column 9, while a
        // contact stays at column 3.
        int actualColumn = LadderInstructionSemantics.IsTerminal(kind) ? program.ColumnCount - 1 : column;
        // existing is read at the clicked column, not at actualColumn, so a preserved element is
        // matched at the cell where it was edited.
        LadderElement? existing = row.Cells[column].Element;
        // 续行可由不同单元格定义或编辑；重放复用的是元件身份，而不是单元格位置。
        if (preserveElementId is not null && (existing is null || existing.ElementId != preserveElementId.Value))
        {
            throw new InvalidOperationException("待修改元件已不存在，请重新选择。");
        }

        // A preserved id keeps the element's identity across re-edits; operands and mnemonic are
        // trimmed and upper-cased, and SourceStep is taken from whatever occupied the clicked
        // cell.
        LadderElement element = new(preserveElementId ?? Guid.NewGuid(), kind, operand.Trim().ToUpperInvariant(), parameter.Trim(), comment.Trim())
        {
            SourceStep = existing?.SourceStep,
            GridSpan = LadderInstructionSemantics.IsTerminal(kind)
                ? null
                : (occupiedSpan ?? (preserveElementId is not null && existing?.Kind == kind ? existing.GridSpan : null)),
            BitWidth = bitWidth,
            ComparisonOperator = comparisonOperator,
            Mnemonic = mnemonic?.Trim().ToUpperInvariant() ?? string.Empty,
            AdditionalOperands = Array.AsReadOnly((additionalOperands ?? []).Select(item => item.Trim().ToUpperInvariant()).ToArray()),
            InstructionCategory = mnemonic is null ? string.Empty : Fx3uInstructionCatalog.Category(mnemonic),
            RequiresModule = mnemonic is not null && Fx3uInstructionCatalog.IsModuleSpecific(mnemonic),
        };
        // 比较框不是放在右侧格上的块装饰；它会截取所在连接路径，其他输入格都改成显式接线。
        if (kind == LadderElementKind.Comparison && !LadderOperand.IsValidComparison(comparisonOperator, bitWidth))
        {
            throw new ArgumentException("比较操作符或位宽无效。");
        }

        // Application instructions need exactly the catalogue's operand count for their mnemonic,
        // and each operand must be an operand token or an identifier.
        if (kind == LadderElementKind.ApplicationInstruction)
        {
            if (!Fx3uInstructionCatalog.TryGetOperandCount(element.Mnemonic, out int expectedCount)
                || element.AllOperands.Count != expectedCount
                || element.AllOperands.Any(item => !Fx3uInstructionCatalog.IsOperandToken(item) && !LabelResolver.IsIdentifier(item)))
            {
                throw new ArgumentException("应用指令或操作数无效。");
            }
        }

        // Non-terminal elements must end before the output column. Example with 10 columns: column
        // 6 with span 3 gives 6+3=9 and fits; span 4 gives 10 > 9 and is refused.
        if (!LadderInstructionSemantics.IsTerminal(kind) && actualColumn + element.ColumnSpan > program.ColumnCount - 1)
        {
            throw new InvalidOperationException("比较块空间不足，请移动到左侧或增加列数。");
        }

        List<LadderGridRow> rows = [.. program.Rows];
        LadderGridCell[] cells = [.. row.Cells];
        // The anchor cell's original flags are saved before clearing, so vertical wires already
        // attached at actualColumn survive the replacement.
        LadderWireConnections connections = cells[actualColumn].Connections;
        // Collects the first column of every block the new element overlaps; each of those blocks
        // is cleared over its whole span, even parts beyond the new element.
        HashSet<int> ownedColumns = new();
        for (int covered = actualColumn; covered < actualColumn + element.ColumnSpan; covered++)
        {
            ownedColumns.Add(cells[covered].CoveredByColumn ?? covered);
        }

        // 草稿框覆盖旧起点时，必须释放旧宽度形成的内部格，避免留下孤立高亮矩形。
        if (actualColumn == column || preserveElementId is not null)
        {
            ownedColumns.Add(column);
        }

        // Each owned block becomes plain horizontal wire across its full span, and vertical wires
        // leaving those cells are cut on the neighbouring rows too, except at actualColumn, where
        // they stay attached to the new element.
        foreach (int ownedColumn in ownedColumns)
        {
            int span = cells[ownedColumn].Element?.ColumnSpan ?? 1;
            for (int logical = ownedColumn; logical < ownedColumn + span; logical++)
            {
                if (logical != actualColumn)
                {
                    RemoveExternalVerticalEndpoint(rows, rowIndex, logical, cells[logical].Connections);
                }

                cells[logical] = new LadderGridCell(logical, null, LadderWireConnections.Left | LadderWireConnections.Right);
            }
        }

        // Inner cells of the new block carry no wires and point back to actualColumn; verticals
        // that reached them from above or below are cut.
        for (int covered = actualColumn + 1; covered < actualColumn + element.ColumnSpan; covered++)
        {
            RemoveExternalVerticalEndpoint(rows, rowIndex, covered, cells[covered].Connections);
            cells[covered] = new LadderGridCell(covered, null, LadderWireConnections.None) { CoveredByColumn = actualColumn };
        }

        // The anchor keeps its saved vertical flags and always gets left and right.
        cells[actualColumn] = new LadderGridCell(actualColumn, element, connections
            | LadderWireConnections.Left | LadderWireConnections.Right);
        if (LadderInstructionSemantics.IsTerminal(kind))
        {
            // 输出始终是固定终点；分段支路只能经过输出左侧的空格，再从右端接到输出。
            ConnectBranchPathToTerminal(cells, column, actualColumn);
        }

        // rows may already contain neighbour rows with cut endpoints; this row is rebuilt from the
        // original row and the new cells, and everything commits as one step.
        rows[rowIndex] = row with { Cells = cells };
        Commit(program with { Rows = rows.ToArray() });
        return cells[actualColumn];
    }

    private static void ConnectBranchPathToTerminal(LadderGridCell[] cells, int inputColumn, int terminalColumn)
    {
        // Wires the gap between the clicked cell, or the end of a non-terminal element there, and
        // the terminal. Example: a 2-column contact at column 2 fills from column 4 up to the
        // terminal; an empty column 2 fills from 2.
        int firstFreeColumn = inputColumn;
        if (cells[inputColumn].Element is { } input && !LadderInstructionSemantics.IsTerminal(input.Kind))
        {
            firstFreeColumn += input.ColumnSpan;
        }

        for (int column = firstFreeColumn; column < terminalColumn; column++)
        {
            if (cells[column].Element is not null || cells[column].CoveredByColumn is not null)
            {
                // 如果中间仍被其他元件占用，无法再合成一条无中断横线；保持模型拒绝错误结构。
                return;
            }

            // Columns filled before the loop meets an occupied cell keep their added wires; the
            // loop stops at the first element or block cell.
            cells[column] = cells[column] with
            {
                Connections = cells[column].Connections | LadderWireConnections.Left | LadderWireConnections.Right
            };
        }
    }

    /// <summary>清除编辑草稿留下的孤立元件格；END、续行和跨格条件不会被误删。</summary>
    public bool ClearInstruction(Guid rowId, int column)
    {
        // Returns false instead of throwing for unknown rows, out-of-range columns, END rows and
        // empty cells, so it can be called on any selected cell.
        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0 || column < 0 || column >= program.ColumnCount)
        {
            return false;
        }

        LadderGridRow row = program.Rows[rowIndex];
        if (row.Cells[column].CoveredByColumn is { } covered)
        {
            column = covered;
        }

        if (IsEndRow(row) || row.Cells[column].Element is null)
        {
            return false;
        }

        List<LadderGridCell> cells = [.. row.Cells];
        // The block's inner cells are released with no wires, and the anchor keeps only its
        // vertical flags, leaving a gap where the element was.
        int span = cells[column].Element!.ColumnSpan;
        for (int logical = column + 1; logical < column + span; logical++)
        {
            cells[logical] = cells[logical] with { CoveredByColumn = null, Connections = LadderWireConnections.None };
        }

        cells[column] = cells[column] with { Element = null, Connections = cells[column].Connections & ~(LadderWireConnections.Left | LadderWireConnections.Right) };
        ReplaceRow(rowIndex, row with { Cells = cells.ToArray() });
        return true;
    }

    public bool AddHorizontalWire(Guid rowId, int column)
    {
        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0 || column < 0 || column >= program.ColumnCount)
        {
            return false;
        }

        if (IsEndRow(program.Rows[rowIndex]))
        {
            return false;
        }

        LadderGridRow row = program.Rows[rowIndex];
        LadderGridCell[] cells = [.. row.Cells];
        // A click inside a block widens to the whole block. Example: a 3-column block at column 5
        // clicked at column 6 turns columns 5 to 7 into plain wire and removes the element.
        int targetColumn = cells[column].CoveredByColumn ?? column;
        int targetSpan = cells[targetColumn].Element?.ColumnSpan ?? 1;
        for (int i = targetColumn; i < targetColumn + targetSpan; i++)
        {
            // The new cells drop the element and the block link but keep each cell's vertical
            // flags; the edit commits even when the cells were already plain wire.
            cells[i] = new LadderGridCell(i, null, cells[i].Connections | LadderWireConnections.Left | LadderWireConnections.Right);
        }

        ReplaceRow(rowIndex, row with { Cells = cells });
        return true;
    }

    public bool RemoveHorizontalWire(Guid rowId, int column)
    {
        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0 || column < 0 || column >= program.ColumnCount)
        {
            return false;
        }

        LadderGridRow row = program.Rows[rowIndex];
        LadderGridCell cell = row.Cells[column];
        if (IsEndRow(row))
        {
            return false;
        }

        // Cells holding an element or lying inside a block are left alone; only plain cells lose
        // their left and right sides.
        if (cell.Element is not null || cell.CoveredByColumn is not null)
        {
            return false;
        }

        List<LadderGridCell> cells = [.. row.Cells];
        cells[column] = cell with { Connections = cell.Connections & ~(LadderWireConnections.Left | LadderWireConnections.Right) };
        ReplaceRow(rowIndex, row with { Cells = cells.ToArray() });
        return true;
    }

    public bool RemoveVerticalDown(Guid rowId, int column)
    {
        int rowIndex = IndexOfRow(rowId);
        // A row below is required; both halves of the vertical are removed together, and the edit
        // commits even if neither flag was set.
        if (rowIndex < 0 || rowIndex + 1 >= program.Rows.Count || column < 0 || column >= program.ColumnCount)
        {
            return false;
        }

        List<LadderGridRow> rows = [.. program.Rows];
        rows[rowIndex] = RemoveConnection(rows[rowIndex], column, LadderWireConnections.Down);
        rows[rowIndex + 1] = RemoveConnection(rows[rowIndex + 1], column, LadderWireConnections.Up);
        Commit(program with { Rows = rows.ToArray() });
        return true;
    }

    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }

        // Undo and Redo move snapshots between the two lists without checks, since each stored
        // snapshot was once the current program.
        redoHistory.Add(program);
        program = TakeLast(undoHistory);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }

        // Redo pushes through PushBounded, so the undo list stays capped.
        PushBounded(undoHistory, program);
        program = TakeLast(redoHistory);
        return true;
    }


    /// <summary>
    /// Returns a copy of the row with one flag added to one cell; the original row is untouched, so
    /// callers must store the result.
    /// </summary>
    private static LadderGridRow AddConnection(LadderGridRow row, int column, LadderWireConnections connection)
    {
        List<LadderGridCell> cells = [.. row.Cells];
        cells[column] = cells[column] with { Connections = cells[column].Connections | connection };
        return row with { Cells = cells.ToArray() };
    }

    /// <summary>
    /// Returns a copy of the row with one flag cleared in one cell; as with AddConnection, the
    /// caller must store the result.
    /// </summary>
    private static LadderGridRow RemoveConnection(LadderGridRow row, int column, LadderWireConnections connection)
    {
        List<LadderGridCell> cells = [.. row.Cells];
        cells[column] = cells[column] with { Connections = cells[column].Connections & ~connection };
        return row with { Cells = cells.ToArray() };
    }

    private static void ValidateShape(LadderGridProgram candidate)
    {
        // A valid program has 2 to MaximumColumnCount columns and at least one row, and every row
        // holds exactly ColumnCount cells whose Column values run 0, 1, 2 and so on in order.
        if (candidate.ColumnCount < 2
            || candidate.ColumnCount > LadderGridProgram.MaximumColumnCount
            || candidate.Rows.Count == 0
            || candidate.Rows.Any(row => row.Cells.Count != candidate.ColumnCount || row.Cells.Where((cell, column) => cell.Column != column).Any()))
        {
            throw new ArgumentException("The ladder grid must contain equally sized rows and at least two columns.", nameof(candidate));
        }
    }

    /// <summary>保证上一行的向下端和下一行的向上端总是成对出现，使线路是连续竖线。</summary>
    private static void RepairVerticalConnections(List<LadderGridRow> rows)
    {
        // Trims only the grid's outer edges, Up on the first row and Down on the last; pairs
        // between inner rows are not checked here.
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            List<LadderGridCell> cells = [.. rows[rowIndex].Cells];
            for (int column = 0; column < cells.Count; column++)
            {
                LadderWireConnections connections = cells[column].Connections;
                if (rowIndex == 0)
                {
                    connections &= ~LadderWireConnections.Up;
                }

                if (rowIndex == rows.Count - 1)
                {
                    connections &= ~LadderWireConnections.Down;
                }

                cells[column] = cells[column] with { Connections = connections };
            }

            rows[rowIndex] = rows[rowIndex] with { Cells = cells.ToArray() };
        }
    }

    /// <summary>
    /// Swaps one row in a copy of the row list and commits it as an ordinary edit, so numbering is
    /// marked stale.
    /// </summary>
    private void ReplaceRow(int rowIndex, LadderGridRow row)
    {
        List<LadderGridRow> rows = [.. program.Rows];
        rows[rowIndex] = row;
        Commit(program with { Rows = rows.ToArray() });
    }

    /// <summary>
    /// Linear search by id; -1 when the row is gone, which public methods turn into an exception or
    /// a false result.
    /// </summary>
    private int IndexOfRow(Guid rowId) => program.Rows.ToList().FindIndex(row => row.RowId == rowId);

    /// <summary>
    /// Ordinary edits end here: shape check, previous snapshot pushed, redo cleared, numbering
    /// marked stale, then Freeze. A failing shape check throws before history is touched.
    /// </summary>
    private void Commit(LadderGridProgram next)
    {
        ValidateShape(next);
        PushBounded(undoHistory, program);
        redoHistory.Clear();
        program = Freeze(next with { IsNumberingCurrent = false });
    }

    /// <summary>应用由统一编译/模拟入口产生的新版编号；编辑会话只保存校验后的快照，不做启发式修补。</summary>
    public void ApplyCompilation(LadderGridProgram compiled)
    {
        // Stores a compiled snapshot as a new undo step with numbering marked current, whereas
        // ReplaceProgram and ApplyAutomationCandidate mark it stale.
        ArgumentNullException.ThrowIfNull(compiled);
        ValidateShape(compiled);
        PushBounded(undoHistory, program);
        redoHistory.Clear();
        program = Freeze(compiled with { IsNumberingCurrent = true });
    }

    /// <summary>应用自动化工具生成的未编号候选程序；会话只校验外形，不在这里修补任何布局。</summary>
    public void ApplyAutomationCandidate(LadderGridProgram candidate) => Commit(candidate ?? throw new ArgumentNullException(nameof(candidate)));

    /// <summary>
    /// A row counts as END when any of its cells holds an End element.
    /// </summary>
    private static bool IsEndRow(LadderGridRow row) => row.Cells.Any(cell => cell.Element?.Kind == LadderElementKind.End);

    /// <summary>将 END 统一保存为最后一条程序梯级，任何外部快照都不能把 END 留在中间。</summary>
    private static LadderGridProgram Freeze(LadderGridProgram value)
    {
        // Rebuilds the row list: the first END row found moves to the end, later END rows are
        // dropped, empty rows after the first END are dropped, and an END row is created when none
        // exists.
        List<LadderGridRow> programRows = [];
        LadderGridRow? endRow = null;
        foreach (LadderGridRow row in value.Rows)
        {
            if (IsEndRow(row))
            {
                endRow ??= row;
                continue;
            }

            // 导入占位不可能包含元件、竖线、行注释或标签；只删除这种幂等空壳。
            bool importPlaceholder = row.ImportError.Length == 0 && row.Comment.Length == 0 && row.Statement.Length == 0 && row.PointerLabels.Count == 0
                && row.Cells.All(cell => cell.Element is null && cell.Connections == LadderWireConnections.None);
            // Empty rows before END are kept; only those found after an END row are removed.
            // Example: rows A, END, blank, B become A, B, END.
            if (endRow is null || !importPlaceholder)
            {
                programRows.Add(row);
            }
        }

        endRow ??= LadderGridProgram.CreateEndRow(value.ColumnCount);
        // When END is the only row its SourceStep becomes 0; otherwise the stored value is kept.
        programRows.Add(endRow with { SourceStep = programRows.Count == 0 ? 0 : endRow.SourceStep });
        // Cells and pointer labels are copied into read-only arrays, so a snapshot does not share
        // mutable lists with the caller that built it.
        return value with
        {
            Rows = Array.AsReadOnly(programRows.Select(row => row with
            {
                Cells = Array.AsReadOnly([.. row.Cells]),
                PointerLabels = Array.AsReadOnly([.. row.PointerLabels]),
            }).ToArray())
        };
    }

    /// <summary>
    /// 将新行插在指定行之后，并把原来的下连线改接到新行。
    /// 这样新增一行时，普通竖线和用于回绕左母线的连续右侧竖线会跟随原线路向下移动。
    /// </summary>
    private static LadderGridRow InsertPreservingConnections(List<LadderGridRow> rows, int sourceIndex, LadderGridRow inserted)
    {
        // Example: if the source row has Down at columns 2 and 7, the new row gets Up and Down at
        // both, so the verticals run through it into the row that follows.
        for (int column = 0; column < inserted.Cells.Count; column++)
        {
            if (rows[sourceIndex].Cells[column].Connections.HasFlag(LadderWireConnections.Down))
            {
                inserted = AddConnection(inserted, column, LadderWireConnections.Up | LadderWireConnections.Down);
            }
        }

        rows.Insert(sourceIndex + 1, inserted);
        return inserted;
    }

    public bool AddVerticalDown(Guid rowId, int column)
    {
        // A vertical drawn from the row just above END first gets a blank row inserted before END,
        // so the lower half never lands on END.
        int row = IndexOfRow(rowId);
        if (row < 0 || column < 0 || column >= program.ColumnCount)
        {
            return false;
        }

        if (IsEndRow(program.Rows[row]))
        {
            return false;
        }

        List<LadderGridRow> rows = [.. program.Rows];
        if (row + 1 < rows.Count && IsEndRow(rows[row + 1]))
        {
            // 继续保留固定 END 标记；新行总是位于可编辑区和固定 END 之间。
            rows.Insert(row + 1, LadderGridRow.CreateBlank(program.ColumnCount));
        }

        if (row + 1 == rows.Count)
        {
            rows.Add(LadderGridRow.CreateBlank(program.ColumnCount));
        }

        // 绕行列在构造时已整竖线经过，不能再把它当作新线的另一端。
        if (rows[row].Cells[column].CoveredByColumn.HasValue || rows[row + 1].Cells[column].CoveredByColumn.HasValue)
        {
            return false;
        }

        // Both halves are set together; adding a vertical that already exists still commits a new
        // undo step.
        rows[row] = AddConnection(rows[row], column, LadderWireConnections.Down);
        rows[row + 1] = AddConnection(rows[row + 1], column, LadderWireConnections.Up);
        Commit(program with { Rows = rows.ToArray() });
        return true;
    }

    public void ResizeColumns(int count)
    {
        // At least 3 columns are required here, more than the 2 accepted by ValidateShape.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 3);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, LadderGridProgram.MaximumColumnCount);
        if (count == program.ColumnCount)
        {
            return;
        }

        int oldOutputColumn = program.ColumnCount - 1;
        List<LadderGridRow> rows = [];
        foreach (LadderGridRow row in program.Rows)
        {
            // Shrinking checks the columns from count-1 up to the old second-to-last column for
            // elements, blocks or verticals. Example: 10 to 8 columns checks columns 7 and 8;
            // column 9, the old output, is checked for verticals just below.
            if (count < program.ColumnCount && row.Cells.Skip(count - 1).Take(program.ColumnCount - count)
                .Any(cell => cell.Element is not null || cell.CoveredByColumn is not null || cell.Connections.HasFlag(LadderWireConnections.Up) || cell.Connections.HasFlag(LadderWireConnections.Down)))
            {
                throw new InvalidOperationException("缩小列数会删除元件或支路，请先移动它们。");
            }

            LadderElement? oldTerminal = row.Cells[oldOutputColumn].Element;
            if (count < program.ColumnCount
                && (row.Cells[oldOutputColumn].Connections & (LadderWireConnections.Up | LadderWireConnections.Down)) != 0)
            {
                throw new InvalidOperationException("输出列仍有竖线，不能缩小列数。");
            }

            // Existing cells are reused by index and new columns start empty; only the terminal
            // has to move.
            LadderGridCell[] cells = [.. Enumerable.Range(0, count).Select(column => column < row.Cells.Count
                ? row.Cells[column]
                : new LadderGridCell(column, null, LadderWireConnections.None))];
            // 终点是一个宽度为整行的逻辑块；增加 C 时直接把它重排到新的最后一列，
            // 不能保留旧列上的矩形框夹住输出文本。
            if (oldTerminal is not null && LadderInstructionSemantics.IsTerminal(oldTerminal.Kind))
            {
                // When growing, the old output cell and each new cell up to the new last column
                // become plain wire. Example: 8 to 10 columns wires columns 7 and 8 and moves the
                // terminal to 9.
                if (count > program.ColumnCount)
                {
                    for (int column = oldOutputColumn; column < count; column++)
                    {
                        cells[column] = cells[column] with
                        {
                            Element = null,
                            Connections = cells[column].Connections | LadderWireConnections.Left | LadderWireConnections.Right
                        };
                    }
                }

                // The terminal goes into the new last column with left and right; when shrinking,
                // that column was checked to be free beforehand.
                cells[count - 1] = cells[count - 1] with
                {
                    Element = oldTerminal,
                    Connections = cells[count - 1].Connections | LadderWireConnections.Left | LadderWireConnections.Right
                };
            }

            rows.Add(row with { Cells = cells });
        }

        // The whole resize is one undo step.
        Commit(program with { ColumnCount = count, Rows = rows.ToArray() });
    }

    /// <summary>
    /// Pops the newest snapshot; callers check CanUndo or CanRedo first, since an empty list would
    /// give index -1.
    /// </summary>
    private static LadderGridProgram TakeLast(List<LadderGridProgram> history)
    {
        int index = history.Count - 1;
        LadderGridProgram value = history[index];
        history.RemoveAt(index);
        return value;
    }

    /// <summary>
    /// Example: with 100 entries, a push makes 101 and index 0, the oldest, is removed.
    /// </summary>
    private static void PushBounded(List<LadderGridProgram> history, LadderGridProgram snapshot)
    {
        history.Add(snapshot);
        if (history.Count > MaximumHistoryDepth)
        {
            history.RemoveAt(0);
        }
    }

    public Guid SetPointerLabels(Guid rowId, string text)
    {
        // Replaces a row's P labels with those parsed from text and returns the id of the row that
        // ends up carrying them.
        int rowIndex = IndexOfRow(rowId);
        if (rowIndex < 0)
        {
            throw new ArgumentException("所选梯级不存在。", nameof(rowId));
        }

        IReadOnlyList<string> names = LadderPointerLabelParser.Parse(text);
        LadderGridRow row = program.Rows[rowIndex];
        if (names.Count > 0)
        {
            // 动态合并会把标签移到行内下一个设备位；只有逻辑行首格参与汇入时才可安全识别 P 标签。
            if (row.IsContinuation
                || row.Cells.Any(cell => cell.Column > 0
                    && cell.Connections.HasFlag(LadderWireConnections.Up)))
            {
                throw new InvalidOperationException("P 标签需要放在独立梯级的起始行，不能放在仍与上方相连的分支中间。");
            }
        }

        // Names on every other row are collected case-insensitively, so a duplicate is refused
        // even when it differs only in case.
        HashSet<string> definedElsewhere = program.Rows
            .Where(item => item.RowId != rowId)
            .SelectMany(item => item.PointerLabels)
            .Select(label => label.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            if (definedElsewhere.Contains(name))
            {
                throw new InvalidOperationException($"P 标签 {name} 已在其他梯级定义。");
            }
        }

        // Existing labels with exactly the same name are reused with their step; new ones take the
        // row's SourceStep or 0. An empty parse result clears the row's labels.
        LadderPointerLabel[] replacement = names.Select(name =>
                row.PointerLabels.FirstOrDefault(label => label.Name == name)
                ?? new LadderPointerLabel(name, row.SourceStep ?? 0, string.Empty)).ToArray();

        // The same labels in the same order return without a commit.
        if (row.PointerLabels.SequenceEqual(replacement))
        {
            return rowId;
        }

        List<LadderGridRow> rows = [.. program.Rows];
        if (IsEndRow(row) && row.PointerLabels.Count == 0 && replacement.Length > 0)
        {
            // 固定 END 是最后寻址目标；独立 P 标签应编译到它前一条已编辑梯级，不能强行把标签附着到 END。
            LadderGridRow standaloneLabelRow = LadderGridRow.CreateBlank(program.ColumnCount) with { PointerLabels = replacement };
            // The new blank row takes END's index, pushing END down, and its id is returned
            // instead of the END row's.
            rows.Insert(rowIndex, standaloneLabelRow);
            rowId = standaloneLabelRow.RowId;
        }
        else
        {
            rows[rowIndex] = row with { PointerLabels = replacement };
        }

        Commit(program with { Rows = rows.ToArray() });
        return rowId;
    }

    /// <summary>替换整道编辑程序，自动忽略旧模型遗留的空壳绕行列和缺失的固定 END。</summary>
    public void ReplaceProgram(LadderGridProgram value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Any shape-valid program is accepted; Freeze then moves or adds the END row and drops
        // empty rows after it.
        Commit(value);
    }

    /// <summary>应用透明绘图引擎积累下来的竖线增量，避免拖动过程中重复写入历史而丢失之前的连线。</summary>
    public void ApplyWireStrokes(IReadOnlyCollection<LadderWireStroke> strokes, bool erase)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        List<LadderGridRow> rows = [.. program.Rows];
        if (!erase && strokes.Count > 0)
        {
            // 自动增加可视高度：直接拖到底部时先补足,否则线路会被吸回旧边界。
            int requiredRows = strokes.Where(stroke => stroke.Row >= 0 && stroke.Column >= 0 && stroke.Column < program.ColumnCount && (!stroke.Vertical || stroke.Column > 0))
                .Select(stroke => stroke.Vertical ? stroke.Row + 1 : stroke.Row)
                .DefaultIfEmpty(-1).Max();
            // Strokes outside the grid and verticals on column 0 are left out of the row count;
            // erasing never adds rows.
            const int MaximumPersistedRows = 1024;
            // 写入绘图工具前也遵守持久化安全上界，避免垂直拖动为后续保存生成越界程序。
            if (requiredRows >= MaximumPersistedRows)
            {
                throw new InvalidOperationException($"梯形图最多允许 {MaximumPersistedRows} 个图形行。");
            }
            // Example: with 4 editable rows plus END, a vertical from row 4 needs row 5, so blank
            // rows go in before END until the list has 7 rows and END sits at index 6.
            while (requiredRows >= rows.Count - 1)
            {
                rows.Insert(rows.Count - 1, LadderGridRow.CreateBlank(program.ColumnCount));
            }
        }
        // Strokes read cell state from originalRows but write into per-row copies made on first
        // touch, so only rows actually touched are rebuilt.
        LadderGridRow[] originalRows = rows.ToArray();
        Dictionary<int, LadderGridCell[]> edits = new();
        LadderGridCell[] EditableCells(int row)
        {
            if (!edits.TryGetValue(row, out LadderGridCell[]? value))
            {
                edits.Add(row, value = [.. originalRows[row].Cells]);
            }

            return value;
        }

        // Added rows already count as a change, so growing the grid commits even if every stroke
        // is then skipped.
        bool changed = originalRows.Length != program.Rows.Count;
        foreach (LadderWireStroke stroke in strokes)
        {
            int row = stroke.Row;
            int column = stroke.Column;
            // Strokes outside the grid or on an END row are skipped without error, as are cells
            // inside a block.
            if (row < 0 || row >= originalRows.Length || column < 0 || column >= program.ColumnCount || IsEndRow(originalRows[row]))
            {
                continue;
            }

            LadderGridCell[] cells = EditableCells(row);
            if (cells[column].CoveredByColumn.HasValue)
            {
                continue;
            }

            if (stroke.Vertical)
            {
                // A vertical joins row and row+1 in the same column; it needs a non-END row below,
                // a column other than 0, and a lower cell outside any block.
                if (row + 1 >= originalRows.Length || IsEndRow(originalRows[row + 1]) || column == 0)
                {
                    continue;
                }

                if (rows[row + 1].Cells[column].CoveredByColumn.HasValue)
                {
                    continue;
                }

                LadderGridCell[] lower = EditableCells(row + 1);
                // Drawing sets and erasing clears Down on the upper cell and Up on the lower cell;
                // changed records whether either flag actually moved.
                LadderWireConnections upper = erase ? cells[column].Connections & ~LadderWireConnections.Down : cells[column].Connections | LadderWireConnections.Down;
                LadderWireConnections downstream = erase ? lower[column].Connections & ~LadderWireConnections.Up : lower[column].Connections | LadderWireConnections.Up;
                changed |= cells[column].Connections != upper || lower[column].Connections != downstream;
                cells[column] = cells[column] with { Connections = upper };
                lower[column] = lower[column] with { Connections = downstream };
            }
            else if (cells[column].Element is null)
            {
                // Horizontal strokes only affect cells without an element, setting or clearing
                // both left and right.
                LadderWireConnections connections = erase ? cells[column].Connections & ~(LadderWireConnections.Left | LadderWireConnections.Right) : cells[column].Connections | (LadderWireConnections.Left | LadderWireConnections.Right);
                changed |= connections != cells[column].Connections;
                cells[column] = cells[column] with { Connections = connections };
            }
        }

        // A drag over wire that is already drawn leaves history unchanged.
        if (!changed)
        {
            return;
        }

        // All touched rows are written back and committed as one undo step.
        foreach (KeyValuePair<int, LadderGridCell[]> edit in edits)
        {
            rows[edit.Key] = rows[edit.Key] with { Cells = edit.Value };
        }

        Commit(program with { Rows = rows.ToArray() });
    }

    /// <summary>复制一个按需包含完整比较块的矩形区域，并去除 END 和外部绕行列。</summary>
    public LadderGridFragment CopyRegion(int top, int bottom, int left, int right)
    {
        ValidateRegion(top, bottom, left, right);
        // 选区可能从比较块的右端画起；必须先回到块首，否则会复制出孤立的连接格或截断块。
        bool expanded;
        // Widening repeats until neither edge moves, since a newly included column can start
        // another wide element. Example: a selection starting at column 6 inside a block from 5 to
        // 7 moves left to 5 and right to 7.
        do
        {
            int previousLeft = left;
            int previousRight = right;
            for (int row = top; row <= bottom; row++)
            {
                if (program.Rows[row].Cells[left].CoveredByColumn is int block)
                {
                    left = Math.Min(left, block);
                }

                for (int column = left; column <= right; column++)
                {
                    if (program.Rows[row].Cells[column].Element is { } element)
                    {
                        right = Math.Max(right, column + element.ColumnSpan - 1);
                    }
                }
            }

            expanded = previousLeft != left || previousRight != right;
        }
        while (expanded);

        List<IReadOnlyList<LadderGridCell>> snapshot = [];
        // Copying stops at the first END row, so a selection reaching END copies only the rows
        // above it.
        for (int row = top; row <= bottom && !IsEndRow(program.Rows[row]); row++)
        {
            // Columns are shifted so the fragment starts at 0, and block links move by the same
            // offset.
            LadderGridCell[] cells = program.Rows[row].Cells.Skip(left).Take(right - left + 1)
                .Select(cell => cell with
                {
                    Column = cell.Column - left,
                    CoveredByColumn = cell.CoveredByColumn is int block ? block - left : null,
                    // 左右连接只表示所有权范围；复制出的外部上下绕行刻意丢弃。
                    Connections = cell.Connections & ~(row == top ? LadderWireConnections.Up : LadderWireConnections.None)
                        & ~(row == bottom || row + 1 >= program.Rows.Count || IsEndRow(program.Rows[row + 1]) ? LadderWireConnections.Down : LadderWireConnections.None),
                }).ToArray();
            snapshot.Add(Array.AsReadOnly(cells));
        }

        // The width is the widened column range; the row count is smaller than the selection when
        // END was reached, and 0 when the selection starts on END.
        return new LadderGridFragment(right - left + 1, snapshot.AsReadOnly());
    }

    /// <summary>删除所选区域中的完整元件及其竖线；空白区域不会删除固定 END。</summary>
    public void DeleteRegion(int top, int bottom, int left, int right)
    {
        ValidateRegion(top, bottom, left, right);
        // Works on copied cell arrays of every row so neighbouring rows can lose their half of a
        // vertical; the whole delete is one commit.
        LadderGridCell[][] rows = [.. program.Rows.Select(row => row.Cells.ToArray())];
        bool changed = false;
        for (int row = top; row <= bottom; row++)
        {
            if (IsEndRow(program.Rows[row]))
            {
                continue;
            }

            // Each selected column maps to its block start and duplicates collapse, so each block
            // is deleted once; blocks reaching beyond the selection are deleted whole.
            HashSet<int> logicalElements = new();
            for (int column = left; column <= right; column++)
            {
                logicalElements.Add(rows[row][column].CoveredByColumn ?? column);
            }

            foreach (int first in logicalElements)
            {
                changed |= DeleteBlock(rows, row, first);
            }
        }

        // A region with nothing to delete adds no undo step.
        if (changed)
        {
            Commit(program with { Rows = rows.Select((cells, index) => program.Rows[index] with { Cells = cells }).ToArray() });
        }
    }

    /// <summary>清空从 first 列起的完整元件及其上下竖线；返回是否有内容被删除。</summary>
    private static bool DeleteBlock(LadderGridCell[][] rows, int row, int first)
    {
        // Clears each cell of the block and removes the matching Down above and Up below in each
        // column. Example: a 2-column block at column 3 clears columns 3 and 4. Only content in
        // the cleared cells sets the result, not cut neighbour halves.
        bool changed = false;
        int span = rows[row][first].Element?.ColumnSpan ?? 1;
        for (int column = first; column < first + span; column++)
        {
            changed |= rows[row][column].Element is not null || rows[row][column].Connections != LadderWireConnections.None;
            if (row > 0)
            {
                rows[row - 1][column] = rows[row - 1][column] with { Connections = rows[row - 1][column].Connections & ~LadderWireConnections.Down };
            }

            if (row + 1 < rows.Length)
            {
                rows[row + 1][column] = rows[row + 1][column] with { Connections = rows[row + 1][column].Connections & ~LadderWireConnections.Up };
            }

            rows[row][column] = new LadderGridCell(column, null, LadderWireConnections.None);
        }

        return changed;
    }

    /// <summary>将片段及其縱線按相同偏移粘貼到另一個選區；若目標與來源重疊，清除和寫入會在一次事務內完成。</summary>
    public void PasteRegion(Guid rowId, int column, LadderGridFragment fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        if (fragment.Rows.Count == 0)
        {
            return; // 只含固定終點或空壳行的選區沒有可貼附的默認內容。
        }

        // The fragment must be 1 to ColumnCount columns wide and at most 1024 rows tall.
        if (fragment.Width < 1 || fragment.Width > program.ColumnCount || fragment.Rows.Count > 1024)
        {
            throw new ArgumentException("复制区域尺寸无效。", nameof(fragment));
        }

        // 复制出的逻辑列从 0 开始。粘贴位置是当前目标光标，而不是保存时记住的原位置。
        int effectiveColumn = column;
        // Fragment column 0 lands on the target column. Example: width 3 at column 8 of 10 needs
        // columns 8 to 10 and is refused.
        if (effectiveColumn < 0 || effectiveColumn + fragment.Width > program.ColumnCount)
        {
            throw new InvalidOperationException("粘贴区域超出当前列宽。");
        }

        int effectiveRow = IndexOfRow(rowId);
        if (effectiveRow < 0)
        {
            throw new InvalidOperationException("请先选择粘贴位置。");
        }

        List<LadderGridRow> rows = [.. program.Rows];
        // Blank rows are inserted before the last row, which is END after Freeze, until every
        // fragment row maps to an editable row.
        while (effectiveRow + fragment.Rows.Count > rows.Count - 1)
        {
            rows.Insert(rows.Count - 1, LadderGridRow.CreateBlank(program.ColumnCount));
        }

        // Every fragment row is checked before any cell is touched, so a bad fragment throws
        // without partial changes.
        foreach (IReadOnlyList<LadderGridCell> sourceRow in fragment.Rows)
        {
            if (sourceRow.Count != fragment.Width)
            {
                throw new ArgumentException("复制区域列数不一致。", nameof(fragment));
            }

            for (int sourceColumn = 0; sourceColumn < fragment.Width; sourceColumn++)
            {
                LadderGridCell source = sourceRow[sourceColumn];
                int target = effectiveColumn + sourceColumn;
                if (source.Element?.Kind == LadderElementKind.End)
                {
                    throw new InvalidOperationException("END 不能复制粘贴。");
                }

                // Terminals must land exactly on the output column, and wide blocks must fit
                // inside the grid.
                if (source.Element is { } terminalSource && LadderInstructionSemantics.IsTerminal(terminalSource.Kind) && target != program.ColumnCount - 1)
                {
                    throw new InvalidOperationException("复制区域中的输出必须按当前粘贴起点正好落在最右列。");
                }
                if (source.Element is { } comparison && comparison.ColumnSpan > 1
                    && target + comparison.ColumnSpan > program.ColumnCount)
                {
                    throw new InvalidOperationException("比较框超出当前列宽。");
                }
            }
        }

        // Same lazy per-row copying as in ApplyWireStrokes; rows just above or below the window
        // join the edits when their vertical halves are cut.
        Dictionary<int, LadderGridCell[]> edits = new();
        // 使用增量提交：只把真正变化的行复制成数组，避免每次编辑都产生全表快照。
        LadderGridCell[] Cells(int row)
        {
            if (!edits.TryGetValue(row, out LadderGridCell[]? value))
            {
                edits.Add(row, value = [.. rows[row].Cells]);
            }

            return value;
        }

        // Local version of the static helper that writes into the edit copies, so later steps see
        // the cut flags.
        void RemoveExternalVerticalEndpoint(int row, int targetColumn, LadderWireConnections connections)
        {
            if (connections.HasFlag(LadderWireConnections.Up) && row > 0)
            {
                LadderGridCell[] above = Cells(row - 1);
                above[targetColumn] = above[targetColumn] with { Connections = above[targetColumn].Connections & ~LadderWireConnections.Down };
            }

            if (connections.HasFlag(LadderWireConnections.Down) && row + 1 < rows.Count)
            {
                LadderGridCell[] below = Cells(row + 1);
                below[targetColumn] = below[targetColumn] with { Connections = below[targetColumn].Connections & ~LadderWireConnections.Up };
            }
        }

        // pastedVerticalConnections holds the target's own Up flags on the window's top row and
        // Down flags on its bottom row; these are kept so wires entering the window from outside
        // are not cut.
        Dictionary<(int Row, int Column), LadderWireConnections> pastedVerticalConnections = new();
        HashSet<(int Row, int Column)> overwrittenElements = new();
        for (int sourceRow = 0; sourceRow < fragment.Rows.Count; sourceRow++)
        {
            int targetRow = effectiveRow + sourceRow;
            for (int sourceColumn = 0; sourceColumn < fragment.Width; sourceColumn++)
            {
                int targetColumn = effectiveColumn + sourceColumn;
                LadderGridCell[] targetCells = Cells(targetRow);
                // 只有片段内部的纵线会被复制;复制片段外已有的纵线必须保留,上/下边缘若不属于复制片段则不能继续延长。
                LadderWireConnections preservedVertical = LadderWireConnections.None;
                if (sourceRow == 0)
                {
                    preservedVertical |= targetCells[targetColumn].Connections & LadderWireConnections.Up;
                }
                if (sourceRow == fragment.Rows.Count - 1)
                {
                    preservedVertical |= targetCells[targetColumn].Connections & LadderWireConnections.Down;
                }
                if (preservedVertical != LadderWireConnections.None)
                {
                    pastedVerticalConnections[(targetRow, targetColumn)] = preservedVertical;
                }

                // Each block touching the window is recorded by its start column, so blocks
                // sticking out of the window are cleared completely.
                int coveredBy = targetCells[targetColumn].CoveredByColumn ?? targetColumn;
                if (targetCells[coveredBy].Element is not null)
                {
                    overwrittenElements.Add((targetRow, coveredBy));
                }
            }
        }

        // 粘贴覆盖整块时要连同块后面的连线、外部竖线和绕行列一起清掉，避免留下孤立的右边框。
        foreach ((int row, int first) in overwrittenElements)
        {
            // Verticals on the cleared cells are cut in the neighbouring rows, except the edge
            // flags kept in pastedVerticalConnections.
            LadderGridCell[] cells = Cells(row);
            int span = cells[first].Element?.ColumnSpan ?? 1;
            for (int cellColumn = first; cellColumn < first + span; cellColumn++)
            {
                LadderWireConnections removedVertical = pastedVerticalConnections.GetValueOrDefault((row, cellColumn));
                RemoveExternalVerticalEndpoint(row, cellColumn, cells[cellColumn].Connections & ~removedVertical);
                cells[cellColumn] = new LadderGridCell(cellColumn, null, LadderWireConnections.None);
            }
        }

        // 粘贴窗口本身也要清空，之后再按片段覆盖；只覆盖矩形会留下旧选区的残余格。
        for (int sourceRow = 0; sourceRow < fragment.Rows.Count; sourceRow++)
        {
            int targetRow = effectiveRow + sourceRow;
            LadderGridCell[] cells = Cells(targetRow);
            for (int sourceColumn = 0; sourceColumn < fragment.Width; sourceColumn++)
            {
                int targetColumn = effectiveColumn + sourceColumn;
                LadderWireConnections removedVertical = pastedVerticalConnections.GetValueOrDefault((targetRow, targetColumn));
                RemoveExternalVerticalEndpoint(targetRow, targetColumn, cells[targetColumn].Connections & ~removedVertical);
                cells[targetColumn] = new LadderGridCell(targetColumn, null, LadderWireConnections.None);
            }
        }

        for (int sourceRow = 0; sourceRow < fragment.Rows.Count; sourceRow++)
        {
            int targetRow = effectiveRow + sourceRow;
            LadderGridCell[] targetCells = Cells(targetRow);
            for (int sourceColumn = 0; sourceColumn < fragment.Width; sourceColumn++)
            {
                LadderGridCell source = fragment.Rows[sourceRow][sourceColumn];
                int targetColumn = effectiveColumn + sourceColumn;
                LadderWireConnections preservedVertical = pastedVerticalConnections.GetValueOrDefault((targetRow, targetColumn));
                // Pasted elements get new ids and no source step, so each copy is a distinct
                // element; the cell's flags are the fragment's plus the kept edge flags.
                targetCells[targetColumn] = source with
                {
                    Column = targetColumn,
                    Element = source.Element is null ? null : source.Element with
                    {
                        ElementId = Guid.NewGuid(),
                        SourceStep = null,
                    },
                    CoveredByColumn = source.CoveredByColumn is int coveredBy ? effectiveColumn + coveredBy : null,
                    Connections = source.Connections | preservedVertical,
                };
            }
        }

        foreach (KeyValuePair<int, LadderGridCell[]> edit in edits)
        {
            rows[edit.Key] = rows[edit.Key] with { Cells = edit.Value };
        }

        // Pairs are checked from one row above to one row below the window, dropping any Up or
        // Down whose partner is missing.
        RepairVerticalConnectionPairs(rows, Math.Max(0, effectiveRow - 1), Math.Min(rows.Count - 1, effectiveRow + fragment.Rows.Count));
        Commit(program with { Rows = rows.ToArray() });
    }

    /// <summary>
    /// Given a cell's flags, removes the partner half in the row above and the row below; the cell
    /// itself is not changed.
    /// </summary>
    private static void RemoveExternalVerticalEndpoint(List<LadderGridRow> rows, int row, int column, LadderWireConnections connections)
    {
        if (connections.HasFlag(LadderWireConnections.Up) && row > 0)
        {
            rows[row - 1] = RemoveConnection(rows[row - 1], column, LadderWireConnections.Down);
        }

        if (connections.HasFlag(LadderWireConnections.Down) && row + 1 < rows.Count)
        {
            rows[row + 1] = RemoveConnection(rows[row + 1], column, LadderWireConnections.Up);
        }
    }

    /// <summary>
    /// Within firstRow..lastRow, Up stays only where the row above has Down, and Down only where
    /// the row below has Up. Example: a pasted Down at column 4 over a row without Up at column 4
    /// is dropped.
    /// </summary>
    private static void RepairVerticalConnectionPairs(List<LadderGridRow> rows, int firstRow, int lastRow)
    {
        if (rows.Count == 0)
        {
            return;
        }

        int columnCount = rows[0].Cells.Count;
        for (int row = firstRow; row <= lastRow; row++)
        {
            LadderGridCell[] cells = rows[row].Cells.ToArray();
            for (int column = 0; column < columnCount; column++)
            {
                LadderWireConnections connections = cells[column].Connections;
                if (row == 0 || !rows[row - 1].Cells[column].Connections.HasFlag(LadderWireConnections.Down))
                {
                    connections &= ~LadderWireConnections.Up;
                }
                if (row + 1 >= rows.Count || !rows[row + 1].Cells[column].Connections.HasFlag(LadderWireConnections.Up))
                {
                    connections &= ~LadderWireConnections.Down;
                }
                cells[column] = cells[column] with { Connections = connections };
            }

            rows[row] = rows[row] with { Cells = cells };
        }
    }

    private void ValidateRegion(int top, int bottom, int left, int right)
    {
        // Bounds are inclusive: top..bottom and left..right must both lie inside the grid.
        if (top < 0 || bottom < top || bottom >= program.Rows.Count || left < 0 || right < left || right >= program.ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(top), "选区超出梯形图。");
        }
    }

    /// <summary>已排版的选区快照是内部绘图坐标，可仅复制一个区域内已连接的竖向支路；不能要求元件左母线临时参与。</summary>
    public LadderGridFragment CopyCells(IReadOnlyList<LadderGridPlacement> selection)
    {
        // Placements on END rows are dropped; an empty remainder gives a fragment with no rows,
        // which PasteRegion treats as a no-op.
        LadderGridPlacement[] cells = selection.Where(p => !IsEndRow(program.Rows[p.Row])).ToArray();
        if (cells.Length == 0)
        {
            return new LadderGridFragment(0, Array.Empty<IReadOnlyList<LadderGridCell>>());
        }

        // 编辑选区是逻辑格而不是图形片：隐藏/绕行列不能留在剪贴片段中。
        int width = cells.Max(p => p.TargetColumn + p.Width);
        // The fragment size comes from target coordinates: width to the rightmost target end,
        // height to the lowest target row plus one.
        int height = cells.Max(p => p.TargetRow) + 1;
        LadderGridCell[][] rows = Enumerable.Range(0, height)
            .Select(_ => LadderGridRow.CreateBlank(width).Cells.ToArray()).ToArray();
        foreach (LadderGridPlacement p in cells)
        {
            // Each placement must point at a block start or a plain cell; it is rebuilt at its
            // target position.
            LadderGridCell original = program.Rows[p.Row].Cells[p.Column];
            if (original.CoveredByColumn is not null)
            {
                throw new ArgumentException("选区必须引用完整元件的起始格。", nameof(selection));
            }

            LadderElement? element = original.Element;
            bool fixedTerminal = element is not null && LadderInstructionSemantics.IsTerminal(element.Kind);
            // A terminal moves to the fragment's last column with span 1, matching PasteRegion's
            // rule that terminals land on the output column; other elements keep the placement's
            // target column and width.
            int logical = fixedTerminal ? width - 1 : p.TargetColumn;
            int span = fixedTerminal ? 1 : p.Width;
            // The target width is first filled with horizontal-only wiring; the anchor then gets
            // the element with GridSpan set to the span and its original flags, and non-terminal
            // blocks get covered inner cells.
            for (int column = p.TargetColumn; column < p.TargetColumn + p.Width; column++)
            {
                rows[p.TargetRow][column] = new LadderGridCell(column, null, original.Connections & (LadderWireConnections.Left | LadderWireConnections.Right));
            }

            rows[p.TargetRow][logical] = new LadderGridCell(logical, original.Element is null ? null : original.Element with
            {
                GridSpan = span,
            }, original.Connections);
            if (original.Element is not null && !fixedTerminal)
            {
                for (int column = logical + 1; column < logical + span; column++)
                {
                    rows[p.TargetRow][column] = new LadderGridCell(column, null, LadderWireConnections.None) { CoveredByColumn = logical };
                }
            }
        }

        // 如果两个选区原本在同一逻辑线路上的图形坐标中间被后续操作截开,也要保留语义上的空间间隔。
        foreach (var item in cells.GroupBy(c => c.Row))
        {
            // Gaps between consecutive placements from one source row are copied only when the
            // target gap is as wide as the source gap. Example: source ends at 4 and the next
            // starts at 6, target ends at 2 and the next starts at 4, so columns 4 and 5 go to 2
            // and 3.
            LadderGridPlacement[] sameRow = [.. item.OrderBy(c => c.Column)];
            for (int i = 0; i + 1 < sameRow.Length; i++)
            {
                LadderGridPlacement start = sameRow[i], end = sameRow[i + 1];
                int sourceEnd = start.Column + (program.Rows[start.Row].Cells[start.Column].Element?.ColumnSpan ?? 1);
                int targetEnd = start.TargetColumn + start.Width;
                if (end.TargetColumn - targetEnd != end.Column - sourceEnd)
                {
                    continue;
                }

                for (int column = sourceEnd; column < end.Column; column++)
                {
                    LadderGridCell sourceGap = program.Rows[start.Row].Cells[column];
                    // 复制区域内部的横向竖线段保持空间逻辑;隐藏的覆盖格和绕行列都不应进入片段。
                    if (sourceGap.Element is null && sourceGap.CoveredByColumn is null)
                    {
                        int target = targetEnd + column - sourceEnd;
                        rows[start.TargetRow][target] = new LadderGridCell(target, null, sourceGap.Connections & (LadderWireConnections.Left | LadderWireConnections.Right));
                    }
                }
            }
        }

        // 逻辑编辑模式无法编辑图形端点，因此保存选区时裁剪所有跨出片段的竖线。
        for (int row = 0; row < height; row++)
        {
            // Verticals survive only where both halves lie inside the fragment.
            for (int column = 0; column < width; column++)
            {
                LadderWireConnections connections = rows[row][column].Connections;
                if (row == 0 || !rows[row - 1][column].Connections.HasFlag(LadderWireConnections.Down))
                {
                    connections &= ~LadderWireConnections.Up;
                }
                if (row + 1 == height || !rows[row + 1][column].Connections.HasFlag(LadderWireConnections.Up))
                {
                    connections &= ~LadderWireConnections.Down;
                }
                rows[row][column] = rows[row][column] with { Connections = connections };
            }
        }

        return new LadderGridFragment(width, rows.Select(row => (IReadOnlyList<LadderGridCell>)Array.AsReadOnly(row)).ToArray());
    }

    /// <summary>删除选区中的完整元件及其连线（一次提交）；END 行保留，未改变时不产生撤销记录。</summary>
    public void DeleteCells(IReadOnlyList<LadderGridPlacement> selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        LadderGridCell[][] rows = [.. program.Rows.Select(row => row.Cells.ToArray())];
        bool changed = false;
        // Placements on END rows are skipped, and the edit commits as one step only if something
        // was cleared.
        foreach (LadderGridPlacement p in selection.Where(p => !IsEndRow(program.Rows[p.Row])))
        {
            // A placement inside a block deletes the whole block from its first cell.
            changed |= DeleteBlock(rows, p.Row, rows[p.Row][p.Column].CoveredByColumn ?? p.Column);
        }

        if (changed)
        {
            Commit(program with { Rows = rows.Select((cells, index) => program.Rows[index] with { Cells = cells }).ToArray() });
        }
    }

    /// <summary>校验信息（例如导入时的校验结果）；只保留仍指向当前程序行或整个程序的条目。</summary>
    public IReadOnlyList<LadderGridDiagnostic> ValidationMessages { get; private set; } = Array.Empty<LadderGridDiagnostic>();

    public void RefreshValidationMessages(IReadOnlyList<LadderGridDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Row ids are gathered once into a set for the lookup; the filter is recomputed from
        // scratch on each call, so messages for rows removed since then disappear only when this
        // runs again.
        HashSet<Guid> rowIds = [.. program.Rows.Select(row => row.RowId)];
        ValidationMessages = diagnostics.Where(item => item.RowId == Guid.Empty || rowIds.Contains(item.RowId)).ToArray();
    }
}
