/*
 * Lets the user edit label definitions for one program, or global labels when the program id is
 * null, as a table of rows, together with the device allocation ranges. The constructor fills the
 * rows from the workspace definitions whose program id matches and copies the allocation bounds.
 * Apply turns the rows back into definitions, passes them and the ranges to the workspace, then
 * reloads the rows from the workspace. Each row keeps its Id through this round trip.
 */
using System.Collections.ObjectModel;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class LabelTableRow : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Class { get; set; } = "VAR";

    public string Name { get; set; } = "";

    string dataType = "BOOL";

    /// <summary>
    /// DataType is the only row property that goes through SetProperty; the other properties are
    /// plain auto-properties.
    /// </summary>
    public string DataType
    {
        get => dataType;
        set => SetProperty(ref dataType, value);
    }

    public string Constant { get; set; } = "";

    public string Device { get; set; } = "";

    public string Comment { get; set; } = "";

    public string Remark { get; set; } = "";

    public string SystemAssociation { get; set; } = "";

    public string SystemName { get; set; } = "";

    public string Attributes { get; set; } = "";

    public string AllocatedDevice { get; set; } = "";

    /// <summary>
    /// Values are normalized on the way out: Name and Constant are trimmed, and Device is trimmed
    /// and upper-cased, so " x10 " becomes "X10". The other text is passed on as it is, and the Id
    /// is reused so the definition maps back to this row.
    /// </summary>
    public LabelDefinition Definition(Guid? programId) => new()
    {
        Id = Id,
        ProgramId = programId,
        Class = Class,
        Name = Name.Trim(),
        DataType = DataType,
        Constant = Constant.Trim(),
        Device = Device.Trim().ToUpperInvariant(),
        Comment = Comment,
        Remark = Remark,
        SystemAssociation = SystemAssociation,
        SystemName = SystemName,
        Attributes = Attributes,
        AllocatedDevice = AllocatedDevice
    };

    public static LabelTableRow From(LabelDefinition label) => new()
    {
        Id = label.Id,
        Class = label.Class,
        Name = label.Name,
        DataType = label.DataType,
        Constant = label.Constant,
        Device = label.Device,
        Comment = label.Comment,
        Remark = label.Remark,
        SystemAssociation = label.SystemAssociation,
        SystemName = label.SystemName,
        Attributes = label.Attributes,
        AllocatedDevice = label.AllocatedDevice
    };
}

public sealed class LabelTableViewModel
{
    readonly MainWindowViewModel workspace;

    public Guid? ProgramId { get; }

    public ObservableCollection<LabelTableRow> Rows { get; } = [];

    public static IReadOnlyList<string> Types { get; } = ["BOOL", "INT", "DINT", "WORD", "DWORD", "REAL", "TIMER", "COUNTER"];
    public string[] Classes { get; }
    public int MStart { get; set; }
    public int MEnd { get; set; }
    public int DStart { get; set; }
    public int DEnd { get; set; }
    public int TStart { get; set; }
    public int TEnd { get; set; }
    public int CStart { get; set; }
    public int CEnd { get; set; }

    public LabelTableViewModel(MainWindowViewModel workspace, Guid? programId)
    {
        this.workspace = workspace;
        ProgramId = programId;
        // A null program id means global scope, so a different pair of class choices is offered;
        // Add uses the first entry as the default class for new rows.
        Classes = programId is null ? ["VAR_GLOBAL", "VAR_GLOBAL_CONSTANT"] : ["VAR", "VAR_CONSTANT"];
        Load(workspace.LabelDefinitions.Where(l => l.ProgramId == programId));
        var a = workspace.LabelAllocation;
        MStart = a.MStart; MEnd = a.MEnd; DStart = a.DStart; DEnd = a.DEnd; TStart = a.TStart; TEnd = a.TEnd; CStart = a.CStart; CEnd = a.CEnd;
    }

    public void Load(IEnumerable<LabelDefinition> labels)
    {
        // Clearing first makes Load replace the table rather than append to it.
        Rows.Clear();
        foreach (var label in labels)
            Rows.Add(LabelTableRow.From(label));
    }

    public void Add() => Rows.Add(new LabelTableRow { Class = Classes[0] });

    public LabelDefinition[] Snapshot() => Rows.Select(r => r.Definition(ProgramId)).ToArray();

    public void Apply()
    {
        workspace.SaveLabels(ProgramId, Snapshot(), new LabelAllocationSettings { MStart = MStart, MEnd = MEnd, DStart = DStart, DEnd = DEnd, TStart = TStart, TEnd = TEnd, CStart = CStart, CEnd = CEnd });
        // Reloading after the save replaces the edited rows with whatever the workspace holds for
        // this program id.
        Load(workspace.LabelDefinitions.Where(l => l.ProgramId == ProgramId));
    }
}
