using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Application.Contracts;

/// <summary>
/// Everything one .xtkj project file holds. Programs lists every program; Program is the first
/// (older files carry only Program). A null ExecutionOrder runs the programs in catalog order.
/// </summary>
public sealed record ProjectSnapshot : ExtensibleProjectData
{
    public Guid ProjectId { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "未命名工程";
    public string Description { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; init; } = DateTimeOffset.UtcNow;
    public ProjectSettingsData Settings { get; init; } = new();
    public GridProgramData Program { get; init; } = new();
    public GridProgramData[] Programs { get; init; } = [];
    public Guid[]? ExecutionOrder { get; init; }
    public Guid? ActiveProgramId { get; init; }
    public ProjectSymbolsData Symbols { get; init; } = new();
    public PlcConnectionSettings Connection { get; init; } = new();
    public VirtualPlcConfiguration VirtualPlc { get; init; } = new();
    public WatchTableData[] Watches { get; init; } = [];
    public WorkspaceData Workspace { get; init; } = new();
}

/// <summary>Fingerprint identifies the file as loaded, so a later save can refuse a file changed since.</summary>
public sealed record ProjectLoadResult(ProjectSnapshot Snapshot, string Fingerprint, string[] Warnings);

public enum SaveDecision { Save, Discard, Cancel }

/// <summary>One free-watch table (Number 1–4). Radix is 10, 16, 2 or 8.</summary>
public sealed record WatchTableData(int Number, int IntervalMilliseconds, WatchRowData[] Rows);

public sealed record WatchRowData(string DeviceOrLabel, PlcValueFormat? DataType, int? Radix, string Comment);

/// <summary>A release on the update feed; Sha256 is the installer's hex digest.</summary>
public sealed record AppUpdateInfo(string Version, string Url, long SizeBytes, string Sha256, string Notes);

public interface IProjectRepository
{
    Task<ProjectLoadResult> LoadAsync(string path, CancellationToken token);
    /// <summary>
    /// expectedFingerprint is the fingerprint of the file as last loaded or saved, or null for a
    /// new file; returns the fingerprint of the written file.
    /// </summary>
    Task<string> SaveAsync(string path, ProjectSnapshot snapshot, string? expectedFingerprint, CancellationToken token);
}

public interface IRecentProjectStore
{
    Task<string[]> ReadAsync(CancellationToken token);
    Task RememberAsync(string path, CancellationToken token);
}

public interface ILastProjectStore
{
    Task<string?> ReadAsync(CancellationToken token);
    /// <summary>A null path forgets the last project.</summary>
    Task RememberAsync(string? path, CancellationToken token);
}

public interface IAppUpdateService
{
    /// <summary>Null when the feed has no version newer than currentVersion.</summary>
    Task<AppUpdateInfo?> CheckAsync(string? currentVersion, CancellationToken token);
    /// <summary>Downloads and verifies the installer; returns its local path.</summary>
    Task<string> DownloadAsync(AppUpdateInfo update, IProgress<long>? progress, CancellationToken token);
    void LaunchInstaller(string path);
}

/// <summary>The studio's dialogs, implemented by the WPF shell.</summary>
public interface IEngineeringInteraction
{
    string? EditText(string title, string text, bool multiline);
    bool Confirm(string title, string message);
    void ShowError(string title, string message);
    void ShowInformation(string title, string message);
    SaveDecision AskSave(string message);
    string? SelectProjectPath(bool save, string suggestedName);
    Task<string?> ReadCommentCsvAsync(CancellationToken token);
    Task<bool> WriteCommentCsvAsync(string content, CancellationToken token);
}
