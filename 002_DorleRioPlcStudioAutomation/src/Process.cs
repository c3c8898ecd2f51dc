using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Automation;

public sealed record AutomationDiagnostic(string Code,string Severity,string Message,Guid? RowId=null,int? Column=null,Guid? ElementId=null);
/// <summary>
/// Succeeds only when both ladder and machine compilation pass; a null Machine result counts as
/// failure.
/// </summary>
public sealed record AutomationCheck(LadderGridCompilationResult Ladder,Compiler.CompilationResult? Machine,AutomationDiagnostic[] Diagnostics){public bool Succeeded=>Ladder.Succeeded&&Machine?.Succeeded==true;public object Summary=>new{Succeeded,LadderRows=Ladder.Csv?.Instructions.Count,ProgramImageLength=Machine?.ProgramImage?.Length,Diagnostics,Boundary="梯形图结构、指令顺序、操作数和机器码编译检查。未执行仿真，不证明工艺逻辑正确。"};}
