using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// One line of the diagnostics pane. NetworkId is the ladder row the entry points at; entries
/// without a row (ST, link errors) cannot be navigated to through it.
/// </summary>
public sealed record DiagnosticEntryViewModel(string Severity, string Code, string Location, string Message,
    Guid? NetworkId = null, Guid? ElementId = null, int? Column = null)
{
    /// <summary>An automation check diagnostic, placed like the validator's: R{row} C{column}.</summary>
    public DiagnosticEntryViewModel(AutomationDiagnostic diagnostic, LadderGridProgram program)
        : this(diagnostic.Severity switch { "Error" => "错误", "Warning" => "警告", _ => "信息" }, diagnostic.Code,
            Place(diagnostic, program), diagnostic.Message, diagnostic.RowId, diagnostic.ElementId, diagnostic.Column)
    {
    }

    private static string Place(AutomationDiagnostic diagnostic, LadderGridProgram program)
    {
        int row = diagnostic.RowId is { } id ? program.Rows.ToList().FindIndex(item => item.RowId == id) : -1;
        return diagnostic.Column is null ? $"R{row}" : $"R{row} C{diagnostic.Column}";
    }
}

/// <summary>One line of the output pane.</summary>
public sealed record OutputEntryViewModel(string Time, string Severity, string Source, string Message);
