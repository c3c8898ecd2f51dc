using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Automation;

public sealed record AutomationDiagnostic(string Code,string Severity,string Message,Guid? RowId=null,int? Column=null,Guid? ElementId=null){public bool IsWarning=>Severity=="Warning";}
/// <summary>
/// Succeeds only when both ladder and machine compilation pass; a null Machine result counts as
/// failure.
/// </summary>
public sealed record AutomationCheck(LadderGridCompilationResult Ladder,Compiler.CompilationResult? Machine,AutomationDiagnostic[] Diagnostics){public bool Succeeded=>Ladder.Succeeded&&Machine?.Succeeded==true;public object Summary=>new{Succeeded,LadderRows=Ladder.Csv?.Instructions.Count,ProgramImageLength=Machine?.ProgramImage?.Length,Diagnostics,Boundary="梯形图结构、指令顺序、操作数和机器码编译检查。未执行仿真，不证明工艺逻辑正确。"};
/// <summary>
/// Checks a whole candidate without a token (callers run it off the UI thread). Comments over the
/// comment table's 4096-character limit are refused before compiling; the path names the edited
/// document and is not read.
/// </summary>
public static AutomationCheck Run(LadderGridProgram program,string? path,IReadOnlyList<Domain.Engineering.DeviceComment> comments){if(comments.Any(c=>c.Text.Length>4096))throw new InvalidOperationException("注释不能超过 4096 字符。");return LadderAutomation.Check(program,CancellationToken.None);}}
