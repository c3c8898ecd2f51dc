using System.Text;
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Infrastructure;

namespace DorleRio.PlcStudio.Tests;

public sealed class ApplicationServicesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("appservices-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static ProjectSnapshot SampleProject()
    {
        GridProgramData main = new() { Name = "MAIN" }, sub = new() { Name = "SUB", Language = "st", SourceText = "Y0 := X0;" };
        return new ProjectSnapshot
        {
            Name = "Line1",
            Program = main,
            Programs = [main, sub],
            ExecutionOrder = [sub.DocumentId, main.DocumentId],
            Symbols = new ProjectSymbolsData { Labels = [new LabelDefinition { Name = "Speed", DataType = "INT", Device = "D100" }], DeviceComments = [new("X0", "启动")] },
            Watches = [new WatchTableData(1, 200, [new WatchRowData("D100", PlcValueFormat.SignedWord, 16, "速度")])]
        };
    }

    [Fact]
    public async Task RepositorySavesAndLoadsProject()
    {
        var repository = new SyrilinProjectRepository();
        string path = Path.Combine(folder, "line1.xtkj");
        ProjectSnapshot project = SampleProject();
        string fingerprint = await repository.SaveAsync(path, project, null, CancellationToken.None);
        ProjectLoadResult loaded = await repository.LoadAsync(path, CancellationToken.None);
        Assert.Equal(fingerprint, loaded.Fingerprint);
        Assert.Empty(loaded.Warnings);
        Assert.Equal(["MAIN", "SUB"], loaded.Snapshot.Programs.Select(p => p.Name));
        Assert.Equal("Speed", loaded.Snapshot.Symbols.Labels.Single().Name);
        Assert.Equal(PlcValueFormat.SignedWord, loaded.Snapshot.Watches.Single().Rows.Single().DataType);
        Assert.Equal(JsonSerializer.Serialize(project), JsonSerializer.Serialize(loaded.Snapshot));
        // Saving back with the loaded fingerprint succeeds and leaves no temporary file behind.
        await repository.SaveAsync(path, loaded.Snapshot with { Name = "Line2" }, loaded.Fingerprint, CancellationToken.None);
        Assert.Equal([path], Directory.GetFiles(folder));
    }

    [Fact]
    public async Task RepositoryRefusesChangedFileAndBadChecksum()
    {
        var repository = new SyrilinProjectRepository();
        string path = Path.Combine(folder, "line1.xtkj");
        string fingerprint = await repository.SaveAsync(path, SampleProject(), null, CancellationToken.None);
        // Another program rewrites the file: a save with the old fingerprint, or as a new file, is refused.
        string original = await File.ReadAllTextAsync(path);
        await File.WriteAllTextAsync(path, original + " ");
        await Assert.ThrowsAsync<IOException>(() => repository.SaveAsync(path, SampleProject(), fingerprint, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => repository.SaveAsync(path, SampleProject(), null, CancellationToken.None));
        Assert.Equal(original + " ", await File.ReadAllTextAsync(path));
        // Content that no longer matches its checksum is refused on load.
        using (JsonDocument document = JsonDocument.Parse(original))
        {
            string content = Encoding.UTF8.GetString(document.RootElement.GetProperty("Content").GetBytesFromBase64()).Replace("Line1", "Line9");
            await File.WriteAllTextAsync(path, original.Replace(document.RootElement.GetProperty("Content").GetString()!, Convert.ToBase64String(Encoding.UTF8.GetBytes(content))));
        }
        await Assert.ThrowsAsync<FormatException>(() => repository.LoadAsync(path, CancellationToken.None));
    }
}
