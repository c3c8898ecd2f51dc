/*
 * Resolves user-defined labels against PLC devices for the active program, checks label operands
 * in typed mnemonics, and compiles every program in execution order into linked GX Works2 rows and
 * FX3U machine code. It also keeps the program catalog in three shared structures: programSessions
 * maps document ids to editor sessions, programOrder gives tree order, and executionOrder gives
 * link order. RememberActiveProgram registers the current editor in all three, so capture, tree
 * refresh and initialization call it first. Compilation snapshots the label revision and program
 * list before its awaits and discards its result if either changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Presentation.ViewModels;
namespace DorleRio.PlcStudio.Presentation.ViewModels;
public sealed partial class MainWindowViewModel:ObservableObject
{
 private void UpdateMonitorLabels()
 {
  // Both resolvers capture the binding map of the program that is active at this call. A token
  // that has no binding, or any token when the map is null, passes through unchanged.
  var map=editor.Program.LabelBindings;
  LadderMonitor.OperandResolver=token=>map?.GetValueOrDefault(token,token)??token;RegisterModify.OperandResolver=token=>
  {
   // A label scoped to the active program wins over a global label with the same name; names match
   // case-insensitively.
   var label=projectData.Symbols.Labels.FirstOrDefault(l=>l.ProgramId==ActiveProgramId&&l.Name.Equals(token,StringComparison.OrdinalIgnoreCase))??projectData.Symbols.Labels.FirstOrDefault(l=>l.ProgramId is null&&l.Name.Equals(token,StringComparison.OrdinalIgnoreCase));
   // A BOOL constant becomes K1 when its value is TRUE (any case) or "1", otherwise K0. Every
   // other label falls through to the binding map.
   if(label is{IsConstant:true,DataType:"BOOL"})return label.Constant.Equals("TRUE",StringComparison.OrdinalIgnoreCase)||label.Constant=="1"?"K1":"K0";
   return map?.GetValueOrDefault(token,token)??token;
  };
 }
 private LadderMnemonicParseResult ParseEditorInstruction(string input)
 {
  // With no labels defined, input goes straight to the plain mnemonic parser.
  if(!HasLabels)return LadderMnemonicParser.Parse(input);
  try
  {
   var resolution=ResolveLabels(System.Threading.CancellationToken.None);var labels=resolution.Programs[ActiveProgramId];
   // Text after the first ';' is dropped and commas count as spaces, so "MOV K1,Speed ; note"
   // gives the tokens MOV, K1 and Speed.
   var tokens=input.Split(';',2)[0].Replace(',',' ').Split((char[])null,StringSplitOptions.RemoveEmptyEntries);if(tokens.Length==0)return LadderMnemonicParser.Parse(input);
   // A lone label name is read as an LD contact on that label.
   if(tokens.Length==1&&labels.ContainsKey(tokens[0]))tokens=new[]{"LD",tokens[0]};
   // Operand checks run before parsing; their FormatException is caught below and returned as a
   // parse failure.
   CheckLabelOperands(tokens[0],tokens.Skip(1).ToArray(),ActiveProgramId,resolution.Labels);
   var parsed=LadderMnemonicParser.ParseWithLabels(input,labels);
   if(!parsed.Succeeded)return parsed;
   // Bindings are refreshed only after a successful parse, so a rejected line leaves the current
   // bindings in place.
   BindLabelResolution(resolution);
   return parsed;
  }
  catch(FormatException ex){return LadderMnemonicParseResult.Failure(ex.Message);}
 }
 /// <summary>
 /// Global labels (ProgramId null) plus this program's labels, keyed case-insensitively. When a
 /// global "Start" and a local "start" both exist, the local one is kept.
 /// </summary>
 private static Dictionary<string,LabelDefinition> LabelScope(Guid programId,IReadOnlyList<LabelDefinition> definitions)
  =>definitions.Where(l=>!l.ProgramId.HasValue||l.ProgramId==programId).GroupBy(l=>l.Name,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.FirstOrDefault(l=>l.ProgramId==programId)??g.First(),StringComparer.OrdinalIgnoreCase);
 private static void CheckLabelOperands(string mnemonic,IReadOnlyList<string>operands,Guid programId,IReadOnlyList<LabelDefinition>definitions,Dictionary<string,LabelDefinition>?scope=null)
 {
  var instruction=mnemonic.ToUpperInvariant();
  var labels=scope??LabelScope(programId,definitions);
  for(var i=0;i<operands.Count;i++)
  {
   // An unknown name that looks like an identifier is an error. Other unknown operands, such as
   // device or constant literals, are skipped.
   if(!labels.TryGetValue(operands[i],out var label)){if(LabelResolver.IsIdentifier(operands[i]))throw new FormatException("未定义标签 "+operands[i]+"。");continue;}
   var gxContact=MitsubishiSevenColumnCsvExporter.IsGxContact(instruction);
   // Any instruction that has a label operand must have a registered bounded memory access.
   if(!LabelResolver.HasBoundedMemoryAccess(instruction))throw new FormatException(mnemonic+" 的标签访问范围尚未登记，请使用明确的软元件操作数。");
   bool comparison=LadderOperand.TryComparisonMnemonic(instruction,out _,out var comparisonBits,out _);
   // Contacts and jump or call targets have no written operand.
   bool targetIndex=gxContact||instruction is "CJ" or "CJP" or "CALL" or "CALLP";
   // OUT, SET, RST, PLS, PLF, INC, DEC, DINC and DDEC write their first operand. XCH, DXCH and
   // SWAP write every operand. All other instructions write their last operand.
   bool targetOperand=!targetIndex&&(instruction is "OUT" or "SET" or "RST" or "PLS" or "PLF" or "INC" or "DEC" or "DINC" or "DDEC"?i==0
    :i==operands.Count-1||instruction is "XCH" or "DXCH" or "SWAP");
   if(label.IsConstant&&targetOperand)throw new FormatException($"常量标签 {label.Name} 不能作为 {mnemonic} 的写入目标。");
   string type=LabelResolver.NormalizeType(label.DataType);bool reads=comparison||instruction is "MOV" or "ADD" or "SUB" or "MUL" or "DIV" or "INC" or "DEC" or "MOVP"
    or "DMOV" or "DADD" or "DSUB" or "DMUL" or "DDIV" or "DINC" or "DDEC" or "DMOVP" or "DEADD" or "DESUB" or "DEMUL" or "DEDIV";
   // Numeric instructions cannot read BOOL, TIMER or COUNTER labels.
   if(reads&&type is "BOOL" or "TIMER" or "COUNTER")throw new FormatException($"{mnemonic} 的数值操作数不能使用 {type} 标签 {label.Name}。");
   // DE-prefixed float instructions need REAL labels. DEC and DECP are excluded because they share
   // the prefix but are not float instructions.
   if(instruction.StartsWith("DE",StringComparison.Ordinal)&&instruction is not "DEC" and not "DECP"&&type!="REAL")throw new FormatException(mnemonic+" 的标签 "+label.Name+" 必须为REAL。");
   // A REAL label may be read only by DE-prefixed instructions or by DMOV and DMOVP.
   if(type=="REAL"&&reads&&!instruction.StartsWith("DE",StringComparison.Ordinal)&&instruction is not "DMOV" and not "DMOVP")throw new FormatException($"REAL标签 {label.Name} 需要浮点指令或DMOV，不能用于 {mnemonic}。");
   if(gxContact&&!comparison&&type is not "BOOL" and not "TIMER" and not "COUNTER")throw new FormatException("触点 "+label.Name+" 必须为BOOL、TIMER或COUNTER。");
   if(instruction is "OUT" or "SET" or "RST" or "PLS" or "PLF"&&i==0&&type is not "BOOL" and not "TIMER" and not "COUNTER")throw new FormatException(mnemonic+" 的目标标签 "+label.Name+" 类型不匹配。");
   // A variable label allocated at an X device counts as an input and cannot be written.
   if(!gxContact&&targetOperand&&!label.IsConstant&&label.AllocatedDevice.StartsWith('X'))throw new FormatException("输入标签 "+label.Name+" 不能写入。");
   // Word count accessed: comparisons use their bit width divided by 16, D-prefixed instructions
   // other than DEC, DECP, DIV and DIVP use 2, and all others use 1. For example, DMUL's target
   // becomes 4 words because a product or quotient doubles the width.
   int units=comparison?comparisonBits/16:instruction.StartsWith('D')&&instruction is not "DEC" and not "DECP" and not "DIV" and not "DIVP"?2:1;
   if(targetOperand&&instruction is "MUL" or "DIV" or "DMUL" or "DDIV" or "MULP" or "DIVP" or "DMULP" or "DDIVP")units*=2;
   // The width check applies only to word-type variable labels. For example, a MUL target needs 2
   // words, so a label whose storage width is 1 is rejected.
   if(type is "INT" or "WORD" or "DINT" or "DWORD" or "REAL"&&!label.IsConstant&&LabelResolver.Storage(type).Width<units)throw new FormatException($"{mnemonic} 会访问 {units} 个字，标签 {label.Name} 的 {type} 空间不足。");
  }
 }
 private async Task<CompilationResult>CompileLabelProgramsAsync(System.Threading.CancellationToken token)
 {
  // The previous machine compilation is cleared first, so a failed build leaves none in place.
  ClearMachineCompilation();
  var resolution=ResolveLabels(token);
  // The revision, order and program instances are snapshotted here and compared again after the
  // awaits.
  var version=labelRevision;
  var ids=executionOrder.ToArray();
  var sources=ids.Select(id=>programSessions[id].Program).ToArray();
  // The ST allocator sees the programs of all sessions, not only those in the execution order.
  var stAllocator=new StMemoryAllocator(programSessions.Values.Select(s=>s.Program),resolution.Labels,LabelAllocation);
  var stLocations=new List<StProgramLocation>();
  var stErrors=new List<StDiagnostic>();
  // ST programs go through the ST compiler with their label scope; ladder programs have their
  // labels translated to devices first. Both end in the GX Works2 instruction rows the linker takes.
  var compiled=await System.Threading.Tasks.Task.Run(()=>sources.Select(source=>
  {
   if(source.Language=="st")
   {
    var st=StLadderCompiler.Compile(source,stAllocator,LabelScope(source.DocumentId,resolution.Labels),true);
    // ST errors are collected instead of thrown, and the failing program yields empty rows. All ST
    // errors are then reported together before linking.
    if(st.Diagnostic is{}error){stErrors.Add(error with{ProgramId=source.DocumentId});return(Source:source,Rows:(IReadOnlyList<MitsubishiCsvInstructionRow>)[],Locations:(IReadOnlyList<StInstructionLocation>)[]);}
    return(Source:source,Rows:st.Compilation!.Csv.Instructions,Locations:st.Compilation.Locations);
   }
   var ladder=LadderGridCompiler.Compile(LabelResolver.Translate(source,resolution.Programs[source.DocumentId]),token);
   // The first ladder program with errors stops the build, and its error messages are joined into
   // a single exception.
   if(!ladder.Succeeded)throw new FormatException(source.Name+"："+string.Join("；",ladder.Diagnostics.Where(d=>d.Severity==LadderDiagnosticSeverity.Error).Select(d=>d.Message)));
   return(Source:source,Rows:ladder.Csv!.Instructions,Locations:(IReadOnlyList<StInstructionLocation>)[]);
  }).ToArray(),token).ConfigureAwait(true);
  if(stErrors.Count>0)return ReportStDiagnostics(stErrors);
  var linked=await System.Threading.Tasks.Task.Run(()=>ProgramLinker.Link(compiled.Select(item=>new ProgramLinkInput(item.Source.DocumentId,item.Source.Name,item.Rows)).ToArray(),token),token).ConfigureAwait(true);
  var result=await System.Threading.Tasks.Task.Run(()=>Fx3uMachineCodeCompiler.Compile(linked.Csv.Instructions,token),token).ConfigureAwait(true);
  if(!result.Succeeded)throw new FormatException(string.Join("；",result.Diagnostics.Select(d=>d.Message)));
  // Each linked step of an ST program points back to its source line for runtime diagnostics;
  // the locations are keyed once by program and local step (the first one of a step wins).
  var locations=new Dictionary<(Guid,int),StInstructionLocation>();
  foreach(var item in compiled)foreach(var location in item.Locations)locations.TryAdd((item.Source.DocumentId,location.Step),location);
  foreach(var step in linked.Sources)
   if(locations.TryGetValue((step.DocumentId,step.LocalStep),out var location))
    stLocations.Add(new StProgramLocation(step.DocumentId,step.ProgramName,step.Step,location.Line,location.Column));
  // A change to the label revision, the execution order or any program instance (compared by
  // reference) during compilation discards the result.
  if(version!=labelRevision||!ids.SequenceEqual(executionOrder)||sources.Any(source=>programSessions[source.DocumentId].Program!=source))
   throw new InvalidOperationException("标签或程序在编译期间发生变化，请重新编译。");
  // The resolved labels are written back into the project data and bound to the editor, which is
  // why IsDirty is set below.
  projectData=projectData with{Symbols=projectData.Symbols with{Labels=resolution.Labels}};BindLabelResolution(resolution);
  machineCompilation=result;LinkedSources=linked.Sources;StLocations=stLocations;
  LinkedCsvText=MitsubishiSevenColumnCsvExporter.WriteGxWorks2Rows(linked.Csv.Instructions,"执行程序");
  IsDirty=true;
  DiagnosticEntries=[];DiagnosticSummary=$"工程编译成功 · {sources.Length}个执行程序 · {resolution.Labels.Length}个标签";StatusMessage=DiagnosticSummary+$" · {result.ProgramImage!.Value.Length}字节。编辑器保留标签名。";
  // These properties derive from the project labels or the compilation and are refreshed by name.
  foreach(var name in new[]{"LabelDefinitions","CompiledProgramImage","CompiledProgramHash","CompiledProgramTarget","DiagnosticEntries"})OnPropertyChanged(name);AddOutput("编译",StatusMessage,"成功");return result;
 }
 private LadderGridProgram ResolveExportProgram(LadderGridProgram source)
 {
  if(!HasLabels)return source;var resolution=ResolveLabels(System.Threading.CancellationToken.None);
  // Each element's mnemonic is the first word of its formatted text; every element is checked
  // before labels are translated to devices.
  foreach(var element in source.Rows.SelectMany(r=>r.Cells).Select(c=>c.Element).OfType<LadderElement>())CheckLabelOperands(LadderMnemonicFormatter.Format(element).Split(' ')[0],element.AllOperands,source.DocumentId,resolution.Labels);
  return LabelResolver.Translate(source,resolution.Programs[source.DocumentId]);
 }
 /// <summary>
 /// First throws InvalidOperationException when no row has the given id.
 /// </summary>
 public string GetPointerLabelText(Guid rowId)=>string.Join(Environment.NewLine,editor.Program.Rows.First(row=>row.RowId==rowId).PointerLabels.Select(label=>label.Name));
 /// <summary>
 /// Returns null on success or when nothing changed, and a message to show otherwise.
 /// </summary>
 public string? ApplyPointerLabelText(Guid rowId,string text)
 {
  if(IsImporting||IsCsvView)return "请在梯形图编辑状态下输入 P 标签。";
  try{var before=editor.Program;var selectedRow=editor.SetPointerLabels(rowId,text);
   // The project is marked changed and the selection moves to the returned row only when the
   // editor produced a new program instance.
   if(!ReferenceEquals(before,editor.Program)){selectedRowId=selectedRow;selectedColumn=0;MarkChanged(string.IsNullOrWhiteSpace(text)?"已清除梯级 P 标签":"已更新梯级 P 标签");}
   return null;}
  catch(Exception ex)when(ex is FormatException or ArgumentException or InvalidOperationException){return ex.Message;}
 }
 public ObservableCollection<ProgramTreeEntry>Programs{get;}=[];
 public ObservableCollection<ProgramTreeEntry>ExecutionPrograms{get;}=[];
 public Guid ActiveProgramId=>editor.Program.DocumentId;
 // The program menu hands this entry to the commands that act on one program.
 public ProgramTreeEntry? ActiveProgramEntry=>Programs.FirstOrDefault(p=>p.DocumentId==ActiveProgramId);
 public string ActiveProgramName=>editor.Program.Name;
 public string? LinkedCsvText{get;private set;}
 public IReadOnlyList<LinkedInstructionSource>LinkedSources{get;private set;}=Array.Empty<LinkedInstructionSource>();
 /// <summary>
 /// Every program command below uses this flag as its can-execute condition, and CSV commands also
 /// need a CSV importer.
 /// </summary>
 public bool CanManagePrograms=>CanChangeProject&&!IsCsvView&&!projectBusy;
 public int CachedProgramViewCount=>programUiStates.Count;
 /// <summary>
 /// Each command is created once, on first access, and then reused.
 /// </summary>
 public ICommand ExportExecutionCsvCommand=>exportExecutionCsvCommand??=new AsyncCommand(ExportExecutionCsvAsync,ProjectError,()=>CanManagePrograms&&csvImport is not null);
 public ICommand RenameProgramCommand=>renameProgramCommand??=new RelayCommand(p=>{if(p is ProgramTreeEntry entry)PromptRenameProgram(entry.DocumentId);},_=>CanManagePrograms);
 public ICommand ImportProgramCsvCommand=>importProgramCsvCommand??=new RelayCommand(p=>{if(p is ProgramTreeEntry entry)ImportProgramCsv(entry.DocumentId);},_=>CanManagePrograms&&csvImport is not null);
 public ICommand ExportProgramCsvCommand=>exportProgramCsvCommand??=new RelayCommand(p=>{if(p is ProgramTreeEntry entry)ExportProgramCsv(entry.DocumentId);},_=>CanManagePrograms&&csvImport is not null);
 // The parameter is the language, "ladder" (default) or "st"; the name is asked for first.
 public ICommand CreateProgramCommand=>createProgramCommand??=new RelayCommand(p=>{var language=p as string??"ladder";var name=engineeringDialogs?.EditText(language=="st"?"新建ST程序":"新建梯形图程序","",false);if(string.IsNullOrWhiteSpace(name))return;try{CreateProgram(name,language);}catch(Exception ex)when(ex is ArgumentException or InvalidOperationException){engineeringDialogs!.ShowError("新建程序",ex.Message);}},_=>CanManagePrograms);
 public ICommand DeleteProgramCommand=>deleteProgramCommand??=new RelayCommand(p=>{if(p is ProgramTreeEntry entry)PromptDeleteProgram(entry.DocumentId);},_=>CanManagePrograms);
 public event EventHandler<Guid>? ProgramDocumentRequested;
 public event EventHandler? ProgramCatalogChanged;
 public event EventHandler? ProgramImportSelectionRequested;
 /// <summary>
 /// True only while InitializePrograms raises ProgramCatalogChanged, so handlers can tell a full
 /// reset from an ordinary edit.
 /// </summary>
 public bool IsProgramCatalogReset=>resettingProgramCatalog;
 private void RememberActiveProgram()
 {
  // A program seen for the first time goes to the end of both the tree order and the execution
  // order. The session entry is reassigned on every call.
  var id=editor.Program.DocumentId;if(!programOrder.Contains(id)){programOrder.Add(id);executionOrder.Add(id);}programSessions[id]=editor;
 }
 private void InitializePrograms(ProjectSnapshot? data=null)
 {
  // Every per-program cache and the ST undo and redo stacks are cleared before the new catalog is
  // built.
  programSessions.Clear();programOrder.Clear();executionOrder.Clear();programUiStates.Clear();stUndo.Clear();stRedo.Clear();
  if(data is not null)
  {
   // A snapshot with an empty Programs list falls back to its single Program.
   var programs=data.Programs.Length==0?[data.Program]:data.Programs;
   foreach(var saved in programs)
   {
    // The saved program that matches the open editor reuses that editor session; the others get
    // new sessions restored from the saved data.
    programOrder.Add(saved.DocumentId);programSessions.Add(saved.DocumentId,saved.DocumentId==editor.Program.DocumentId?editor:new LadderGridEditorSession(LadderProjectMapping.Restore(saved)));
   }
   // With no saved execution order, programs execute in tree order.
   executionOrder.AddRange(data.ExecutionOrder??programs.Select(p=>p.DocumentId));
  }
  RememberActiveProgram();RefreshProgramTree();RestoreLabels();
  // The finally block clears the flag even if a handler throws.
  resettingProgramCatalog=true;try{ProgramCatalogChanged?.Invoke(this,EventArgs.Empty);}finally{resettingProgramCatalog=false;}
 }
 private GridProgramData[]CapturePrograms()
 {
  // Each program's previously saved data is matched by id and passed to Capture, or null for a
  // program that has not been saved yet.
  RememberActiveProgram();var previous=projectData.Programs.Length==0?[projectData.Program]:projectData.Programs;
  return programOrder.Select(id=>LadderProjectMapping.Capture(programSessions[id].Program,previous.FirstOrDefault(p=>p.DocumentId==id))).ToArray();
 }
 private void RefreshProgramTree()
 {
  Programs.Clear();ExecutionPrograms.Clear();
  // Both lists are rebuilt from scratch in their own orders, so renames and reorders show up after
  // a refresh.
  foreach(var id in programOrder)Programs.Add(new(id,programSessions[id].Program.Name,"program",programSessions[id].Program.Language));
  foreach(var id in executionOrder)ExecutionPrograms.Add(new(id,programSessions[id].Program.Name,"program",programSessions[id].Program.Language));
  OnPropertyChanged(nameof(ActiveProgramId));OnPropertyChanged(nameof(ActiveProgramName));OnPropertyChanged(nameof(ActiveProgramEntry));
 }
 private void CacheActiveProgramUi()
 {
  // Nothing is cached for an unsaved document (empty id) or an empty grid.
  if(editor.Program.DocumentId==Guid.Empty||GridRows.Count==0)return;
  programUiStates[editor.Program.DocumentId]=new(GridRows,LadderDisplayRows,columnWidths,GutterWidth,displayContentWidth,selectedRowId,selectedColumn,selectedElementId,selectedElementKind);
 }
}
