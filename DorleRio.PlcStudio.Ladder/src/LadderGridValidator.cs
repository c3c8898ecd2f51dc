/*
 * Checks a ladder grid program and returns a list of diagnostics; problems in the program's
 * content are reported, not thrown. Label bindings are resolved first. A structural pass then
 * checks the grid shape, ids, covered cells, vertical wire pairing, operands and where outputs
 * sit. A second pass builds a topology to check that each element connects to the left rail and,
 * if it is not a terminal, to some output. That second pass runs only when the first raised no
 * error other than import errors.
 */
namespace DorleRio.PlcStudio.Ladder;
public static class LadderGridValidator
{
    public static IReadOnlyList<LadderGridDiagnostic> Validate(LadderGridProgram program, CancellationToken cancellationToken = default)
    { ArgumentNullException.ThrowIfNull(program);
        // All later checks see the translated program; a null or empty binding set leaves it
        // unchanged.
        var bindings=program.LabelBindings; if(bindings is{Count:>0})program=LabelResolver.Translate(program,bindings);
        var diagnostics=new List<LadderGridDiagnostic>();
        // Later code indexes row.Cells[c] in this row and its neighbours, so the grid must be
        // rectangular with cells in column order. On failure it returns at once with a single
        // LG2000 error not tied to any row.
        if(program.ColumnCount<2||program.ColumnCount>LadderGridProgram.MaximumColumnCount||program.Rows.Count==0||program.Rows.Any(row=>row.Cells.Count!=program.ColumnCount||row.Cells.Where((cell,c)=>cell.Column!=c).Any()))
        { diagnostics.Add(new("LG2000",LadderDiagnosticSeverity.Error,"网格列数或单元格坐标无效。",Guid.Empty)); return diagnostics; }
        // One id set covers rows and elements, so a row id equal to an element id also counts as a
        // duplicate. The writes map sends each write key to the first row that writes it.
        var ids=new HashSet<Guid>(); var writes=new Dictionary<string,Guid>(StringComparer.Ordinal);
        for(var r=0;r<program.Rows.Count;r++)
        { cancellationToken.ThrowIfCancellationRequested(); var row=program.Rows[r];
            // Import errors are recorded but do not stop the topology pass below.
            if(row.ImportError.Length>0) diagnostics.Add(new("CSV0001",LadderDiagnosticSeverity.Error,row.ImportError,row.RowId,0));
            if(!ids.Add(row.RowId)) diagnostics.Add(new("LG2006",LadderDiagnosticSeverity.Error,"梯级 ID 重复。",row.RowId));
            foreach(var cell in row.Cells)
            { var c=cell.Column; if(cell.CoveredByColumn is {} owner)
                { if(owner<0||owner>=c||row.Cells[owner].Element is not {} producer||owner+producer.ColumnSpan<=c||cell.Element!=null||cell.Connections!=LadderWireConnections.None) diagnostics.Add(new("LG2011",LadderDiagnosticSeverity.Error,"比较块覆盖区域存在元件、连线或无效归属。",row.RowId,c)); continue;}
                var up=cell.Connections.HasFlag(LadderWireConnections.Up); var down=cell.Connections.HasFlag(LadderWireConnections.Down);
                // Vertical wires must be mirrored: Up here needs Down in the same column of the
                // row above, and vice versa. An Up in the first row or a Down in the last row
                // always mismatches.
                if(up!=(r>0&&program.Rows[r-1].Cells[c].Connections.HasFlag(LadderWireConnections.Down))||down!=(r+1<program.Rows.Count&&program.Rows[r+1].Cells[c].Connections.HasFlag(LadderWireConnections.Up))) diagnostics.Add(new("LG2004",LadderDiagnosticSeverity.Error,"竖向连线端点不匹配。",row.RowId,c));
                var element=cell.Element; if(element is null) continue;
                if(element.Kind==LadderElementKind.ApplicationInstruction)
                {
                    // Application instructions get only the operand count and token checks; the
                    // continue skips the span, id, port and write checks below.
                    if(!Fx3uInstructionCatalog.TryGetOperandCount(element.Mnemonic,out var operandCount)||element.AllOperands.Count!=operandCount||element.AllOperands.Any(item=>!Fx3uInstructionCatalog.IsOperandToken(item)))
                        diagnostics.Add(new("LG2013",LadderDiagnosticSeverity.Error,$"应用指令 {element.Mnemonic} 的操作数数量或格式无效。",row.RowId,c,element.ElementId));
                    else if(Fx3uInstructionCatalog.IsModuleSpecific(element.Mnemonic)) diagnostics.Add(new("LG1011",LadderDiagnosticSeverity.Warning,$"{element.Mnemonic} 属于{Fx3uInstructionCatalog.Category(element.Mnemonic)}，仅完成结构化导入；目标 CPU/模块能力需在 GX Works2 中确认。",row.RowId,c,element.ElementId));
                    continue;
                }
                // Every later cell within the span must name c as its owner. The range length is
                // clamped so it never runs past the last column. For example, c=3, span 3 and 5
                // columns: 6>5 flags the error, and the range checks only column 4.
                if(c+element.ColumnSpan>program.ColumnCount||Enumerable.Range(c+1,Math.Max(0,Math.Min(element.ColumnSpan-1,program.ColumnCount-c-1))).Any(index=>row.Cells[index].CoveredByColumn!=c)) diagnostics.Add(new("LG2011",LadderDiagnosticSeverity.Error,"比较块跨度或覆盖单元格不完整。",row.RowId,c,element.ElementId));
                if(!ids.Add(element.ElementId)) diagnostics.Add(new("LG2006",LadderDiagnosticSeverity.Error,"元件 ID 重复。",row.RowId,c,element.ElementId));
                if((cell.Connections&(LadderWireConnections.Left|LadderWireConnections.Right))!=(LadderWireConnections.Left|LadderWireConnections.Right)) diagnostics.Add(new("LG2007",LadderDiagnosticSeverity.Error,"元件缺少输入或输出端口。",row.RowId,c,element.ElementId));
                if(element.Kind is LadderElementKind.LogicRisingEdge or LadderElementKind.LogicFallingEdge or LadderElementKind.End or LadderElementKind.LogicInvert or LadderElementKind.NoOperation or LadderElementKind.Return)
                { if(element.Operand.Length!=0||element.Parameter.Length!=0) diagnostics.Add(new("LG2010",LadderDiagnosticSeverity.Error,"逻辑边沿/END 指令不接受操作数。",row.RowId,c,element.ElementId));
                    if(element.Kind==LadderElementKind.End&&c!=program.ColumnCount-1) diagnostics.Add(new("LG2003",LadderDiagnosticSeverity.Error,"END 必须位于最右列。",row.RowId,c,element.ElementId)); continue;}
                if(element.Kind is LadderElementKind.MasterControl or LadderElementKind.MasterControlReset)
                { if(!(LadderOperand.IsMasterControlNumber(element.Operand)&&(element.Kind==LadderElementKind.MasterControl?LadderOperand.IsBitDevice(element.Parameter):element.Parameter.Length==0))) diagnostics.Add(new("LG2012",LadderDiagnosticSeverity.Error,"MC/MCR 操作数无效。",row.RowId,c,element.ElementId));
                    if(c!=program.ColumnCount-1) diagnostics.Add(new("LG2003",LadderDiagnosticSeverity.Error,"控制指令必须位于最右列。",row.RowId,c,element.ElementId)); continue;}
                // FormatException serves as the shared failure path: both the explicit throws and
                // NormalizeDeviceAddress end in LG2002.
                string checkedOperand; 
                try
                {
                    if(element.Kind==LadderElementKind.ResetCoil)
                    { if(!LadderOperand.IsResetDestination(element.Operand)||element.Parameter.Length!=0||element.AdditionalOperands.Count!=0) throw new FormatException(); }
                    if(element.Kind is LadderElementKind.Move or LadderElementKind.BinaryArithmetic or LadderElementKind.Comparison)
                    { if(!LadderOperand.IsWordSource(element.Operand)||(element.Kind==LadderElementKind.Move?!LadderOperand.IsWordDestination(element.Parameter):!LadderOperand.IsWordSource(element.Parameter))||(element.Kind==LadderElementKind.Comparison&&!LadderOperand.IsValidComparison(element.ComparisonOperator,element.BitWidth))) throw new FormatException();
                        // The write key is the destination Parameter for Move, the raw Operand for
                        // arithmetic and comparison, and otherwise the normalized address,
                        // ResetCoil included.
                        checkedOperand=element.Kind==LadderElementKind.Move?element.Parameter:element.Operand; }
                    else checkedOperand=LadderOperand.NormalizeDeviceAddress(element.Operand);
                }
                catch(FormatException) { diagnostics.Add(new("LG2002",LadderDiagnosticSeverity.Error,"无效地址："+element.Operand,row.RowId,c,element.ElementId)); continue; }
                if(LadderInstructionSemantics.IsTerminal(element.Kind))
                {
                    if(c!=program.ColumnCount-1) diagnostics.Add(new("LG2003",LadderDiagnosticSeverity.Error,"末端输出必须位于最右列。",row.RowId,c,element.ElementId));
                    // The first writer of a key is kept. Later writes only warn, and the message
                    // shows the unnormalized target.
                    if(LadderInstructionSemantics.IsDeviceWrite(element.Kind)) { var targetOperand=element.Kind==LadderElementKind.Move?element.Parameter:element.Operand; if(writes.ContainsKey(checkedOperand)) diagnostics.Add(new("LG1002",LadderDiagnosticSeverity.Warning,$"{targetOperand} 存在多处写入。",row.RowId,c,element.ElementId)); else writes.Add(checkedOperand,row.RowId);}
                }
            }
        }
        // Any structural error other than an import error stops validation before the topology is
        // built.
        if(diagnostics.Any(item=>item.Severity==LadderDiagnosticSeverity.Error&&item.Code!="CSV0001")) return diagnostics;
        var topology=new LadderTopology(program,cancellationToken);
        var networkInputs=topology.Reach(topology.Sources,null,false,cancellationToken);
        // The second set is seeded from the output nodes; membership is tested per element below.
        var toOutputs=topology.Reach(topology.Outputs.Select(output=>output.Node),null,true,cancellationToken);
        for(var r=0;r<program.Rows.Count;r++) { cancellationToken.ThrowIfCancellationRequested(); var row=program.Rows[r];
            foreach(var cell in row.Cells)
            { var element=cell.Element; if(element is null||element.Kind is LadderElementKind.End or LadderElementKind.NoOperation) continue;
                var node=topology.Node(r,cell.Column); var terminal=LadderInstructionSemantics.IsTerminal(element.Kind);
                if(!networkInputs.Contains(node)) diagnostics.Add(new("LG2008",LadderDiagnosticSeverity.Error,"元件输入未连通左母线。",row.RowId,cell.Column,element.ElementId));
                // The node checked is ColumnSpan positions past the element's start node, so a
                // span-3 block starting at n is checked at n+3. Terminals are exempt from this
                // check.
                if(!terminal&&!toOutputs.Contains(node+element.ColumnSpan)) diagnostics.Add(new("LG2009",LadderDiagnosticSeverity.Error,"条件支路未连接到任何输出。",row.RowId,cell.Column,element.ElementId)); }
        }
        return diagnostics;
    }
}
