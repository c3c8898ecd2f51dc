/*
 * Runs the studio's application services against real resources: project files in a per-test
 * temporary folder, a loopback update feed, an in-process virtual PLC behind its TCP programming
 * server, and separately started virtual PLC host processes. Several tests change process-wide
 * environment variables (XDG_DATA_HOME, the update feed variable, the virtual host variable) and
 * put the earlier values back in finally blocks so the change does not outlive the test. The PLC
 * tests follow one order: connect or start a simulation, download a compiled image, switch to run,
 * then read and write devices and compare them with the engine's memory or with the host's own
 * reads.
 */
using System.Text;
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Runtime.VirtualPlc;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Device;
using DorleRio.PlcStudio.Infrastructure;
using DorleRio.UpdateFeed.StandIn;
using static DorleRio.PlcStudio.Tests.TestPrograms;

namespace DorleRio.PlcStudio.Tests;

public sealed class ApplicationServicesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so every test gets its own fresh
    /// folder with the "appservices-" prefix, and Dispose deletes that folder recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("appservices-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The execution order puts SUB before MAIN, which is the reverse of the Programs list. Because
    /// of that, a round trip that quietly reorders either list fails the JSON comparison below. The
    /// Chinese device comment and watch text check that non-ASCII text survives saving.
    /// </summary>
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
        // A null expected fingerprint saves the file as new. The returned fingerprint is what a
        // later save must present to overwrite the file.
        string fingerprint = await repository.SaveAsync(path, project, null, CancellationToken.None);
        ProjectLoadResult loaded = await repository.LoadAsync(path, CancellationToken.None);
        Assert.Equal(fingerprint, loaded.Fingerprint);
        Assert.Empty(loaded.Warnings);
        Assert.Equal(["MAIN", "SUB"], loaded.Snapshot.Programs.Select(p => p.Name));
        Assert.Equal("Speed", loaded.Snapshot.Symbols.Labels.Single().Name);
        Assert.Equal(PlcValueFormat.SignedWord, loaded.Snapshot.Watches.Single().Rows.Single().DataType);
        // Comparing the serialized form of the whole snapshot catches any field the round trip
        // drops, beyond the few fields checked one by one above.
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
        // Appending a single space changes the file's content, so the fingerprint returned by the
        // earlier save no longer matches what is on disk.
        await File.WriteAllTextAsync(path, original + " ");
        await Assert.ThrowsAsync<IOException>(() => repository.SaveAsync(path, SampleProject(), fingerprint, CancellationToken.None));
        // A null fingerprint asks to create the file, but the file already exists, so this save is
        // refused as well.
        await Assert.ThrowsAsync<IOException>(() => repository.SaveAsync(path, SampleProject(), null, CancellationToken.None));
        // Neither refused save may touch the file; it still holds the foreign edit.
        Assert.Equal(original + " ", await File.ReadAllTextAsync(path));
        // Content that no longer matches its checksum is refused on load.
        using (JsonDocument document = JsonDocument.Parse(original))
        {
            // The saved file is JSON with the project held as Base64 in "Content". The content is
            // decoded, the project name is changed, and the result is re-encoded and spliced back
            // over the old Base64 text, which appears verbatim in the file. The stored checksum is
            // left unchanged, so it no longer matches the content.
            string content = Encoding.UTF8.GetString(document.RootElement.GetProperty("Content").GetBytesFromBase64()).Replace("Line1", "Line9");
            await File.WriteAllTextAsync(path, original.Replace(document.RootElement.GetProperty("Content").GetString()!, Convert.ToBase64String(Encoding.UTF8.GetBytes(content))));
        }
        // The mismatch is expected to surface as a FormatException rather than a partially loaded
        // snapshot.
        await Assert.ThrowsAsync<FormatException>(() => repository.LoadAsync(path, CancellationToken.None));
    }

    [Fact]
    public async Task LastProjectForgetsQuietlyOnNewMachine()
    {
        // A new machine: the studio's data folder under XDG_DATA_HOME does not exist yet.
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Pointing XDG_DATA_HOME at the empty test folder means the studio's own subfolder is
        // missing, just as on a machine that has never run the studio.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            var store = new LastProjectStore();
            // Remembering null forgets the last project. It is expected not to throw even though
            // the folder does not exist, and a later read then gives null.
            await store.RememberAsync(null, CancellationToken.None);
            Assert.Null(await store.ReadAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public async Task UpdateCheckFindsNewerVersionOnFeed()
    {
        string installer = Path.Combine(folder, "setup-1.3.0.exe");
        // The installer is 200,000 bytes that repeat 0 to 255, so a download that drops, reorders
        // or truncates bytes fails the byte comparison below.
        await File.WriteAllBytesAsync(installer, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        using var feed = new UpdateFeedStandIn("1.3.0", installer, notes: "修复");
        Environment.SetEnvironmentVariable(AppUpdateService.FeedVariable, feed.Feed);
        try
        {
            var service = new AppUpdateService();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // A feed version equal to the running version gives no update (null); an older running
            // version, 1.2.9 against 1.3.0, gives update info for the feed's version.
            Assert.Null(await service.CheckAsync("1.3.0", timeout.Token));
            AppUpdateInfo update = Assert.IsType<AppUpdateInfo>(await service.CheckAsync("1.2.9", timeout.Token));
            Assert.Equal("1.3.0", update.Version);
            // DownloadAsync returns the path of the fetched installer. Its content must equal the
            // served file byte for byte.
            string downloaded = await service.DownloadAsync(update, null, timeout.Token);
            Assert.Equal(await File.ReadAllBytesAsync(installer), await File.ReadAllBytesAsync(downloaded));
            // Only the test folder is removed by Dispose, so the download's directory is deleted
            // explicitly here.
            Directory.Delete(Path.GetDirectoryName(downloaded)!, true);
            // A package that does not match the manifest's digest is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update with { Sha256 = new string('0', 64) }, null, timeout.Token));
        }
        finally { Environment.SetEnvironmentVariable(AppUpdateService.FeedVariable, null); }
    }

    [Fact]
    public async Task ConnectingToClosedPortFailsWithResult()
    {
        // FreePort gives a loopback port that no server listens on, so the connection attempt is
        // refused.
        int port = VirtualPlcHostProcess.FreePort(System.Net.IPAddress.Loopback);
        using var session = new VirtualPlcSession();
        // The 2000 ms timeout bounds how long the failing connect may take. The failure is
        // expected as an OperationResult with code ConnectFailed rather than as an exception.
        OperationResult result = await session.ConnectAsync(new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = "127.0.0.1", Port = port, TimeoutMilliseconds = 2000 }, CancellationToken.None);
        Assert.False(result.IsSuccess);
        Assert.Equal("ConnectFailed", result.Code);
        Assert.Equal(PlcOnlineState.Disconnected, session.Snapshot.State);
        // After a failed connect the session stays Disconnected, and a read returns a NotConnected
        // result instead of throwing.
        PlcReadResult read = await session.ReadAsync(new PlcRegisterRequest("D0", 1, PlcValueFormat.SignedWord), CancellationToken.None);
        Assert.Equal("NotConnected", read.Result.Code);
    }

    [Fact]
    public async Task PlcOverTcpDownloadsRunsReadsWritesAndReadsProgramBack()
    {
        // The program drives Y0 with X0 and Y1 with NOT X0, so one scan with X0 on should give
        // Y0=1 and Y1=0.
        byte[] image = Compile("LD X0", "OUT Y0", "LDI X0", "OUT Y1", "END");
        using var engine = new VirtualPlcEngine();
        using var server = new VirtualPlcProgrammingTcpServer(engine);
        // Port 0 lets the server bind any free port, and server.Port reports the one it chose.
        await server.StartAsync(System.Net.IPAddress.Loopback, 0);
        using var session = new VirtualPlcSession();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        CancellationToken token = timeout.Token;
        Assert.True((await session.ConnectAsync(new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = "127.0.0.1", Port = server.Port }, token)).IsSuccess);
        // A fresh engine is expected in Stop right after the connect.
        Assert.Equal((PlcOnlineState.Connected, PlcRunState.Stop), (session.Snapshot.State, session.Snapshot.RunState));
        PlcProgramDownloadResult download = await session.DownloadProgramAsync(new PlcProgramDownloadRequest(image, null, null, null, "hash"), null, token);
        Assert.True(download.Result.IsSuccess, download.Result.Message);
        // Both the written and the verified counts must cover the whole image.
        Assert.Equal((image.Length, image.Length), (download.WrittenBytes, download.VerifiedBytes));
        engine.Memory.SetInput(0, true);
        Assert.True((await session.SetRunStateAsync(true, token)).IsSuccess);
        // The engine here is scanned only by the test, so this single ScanOnce is what brings the
        // outputs up to date before the read.
        engine.ScanOnce();
        // Reading two bits from Y0 returns Y0 and then Y1.
        Assert.Equal(["1", "0"], (await session.ReadAsync(new PlcRegisterRequest("Y0", 2, PlcValueFormat.Bit), token)).Values.Select(v => v.Value));
        Assert.True((await session.WriteAsync(new PlcRegisterRequest("D20", 1, PlcValueFormat.SignedDoubleWord), ["-70000"], token)).IsSuccess);
        // A signed double word takes two registers, low word first. -70000 is 0xFFFEEE90, so D20
        // holds 0xEE90 and D21 holds 0xFFFE. Shifting D21 up 16 bits and or-ing in D20 rebuilds
        // -70000.
        Assert.Equal(-70000, engine.Memory.GetDRegister(20) | engine.Memory.GetDRegister(21) << 16);
        engine.Memory.SetDRegister(11, 0xFFFF);
        // D10 was never written and reads 0. D11 was set to 0xFFFF, which reads as 65535 in the
        // unsigned word format.
        Assert.Equal(["0", "65535"], (await session.ReadAsync(new PlcRegisterRequest("D10", 2, PlcValueFormat.UnsignedWord), token)).Values.Select(v => v.Value));
        Assert.True((await session.WriteAsync(new PlcRegisterRequest("D30.3", 1, PlcValueFormat.Bit), ["ON"], token)).IsSuccess);
        // D30.3 addresses bit 3 of D30. Setting it on gives 1<<3 = 8, because the other bits of
        // D30 are still 0.
        Assert.Equal(8, engine.Memory.GetDRegister(30));
        Assert.True((await session.SetRunStateAsync(false, token)).IsSuccess);
        Assert.Equal(PlcRunState.Stop, session.Snapshot.RunState);
        PlcProgramReadResult read = await session.ReadProgramAsync(null, token);
        // The program read back from the PLC must be identical to the downloaded image.
        Assert.Equal(image, read.ProgramImage.ToArray());
    }

    /// <summary>
    /// Hex and binary input is taken as a bit pattern, so FFFF gives -1 as a signed word and 65535
    /// as an unsigned one. "on" gives "1" for a bit. 32768 and -1 fall outside the target range,
    /// 1FFFF needs 17 bits, and 12a is not decimal.
    /// </summary>
    [Theory]
    [InlineData("FFFF", PlcValueFormat.SignedWord, 16, "-1")]
    [InlineData("FFFF", PlcValueFormat.UnsignedWord, 16, "65535")]
    [InlineData("-32768", PlcValueFormat.SignedWord, 10, "-32768")]
    [InlineData("1010", PlcValueFormat.UnsignedDoubleWord, 2, "10")]
    [InlineData("on", PlcValueFormat.Bit, 10, "1")]
    [InlineData("32768", PlcValueFormat.SignedWord, 10, null)]
    [InlineData("-1", PlcValueFormat.UnsignedWord, 10, null)]
    [InlineData("1FFFF", PlcValueFormat.UnsignedWord, 16, null)]
    [InlineData("12a", PlcValueFormat.SignedWord, 10, null)]
    public void ValueTextNormalizesInputOrRefusesIt(string input, PlcValueFormat format, int radix, string? expected)
    {
        // A refused input may throw either FormatException or OverflowException; the test accepts
        // both.
        if (expected is null) Assert.True(Record.Exception(() => PlcValueText.Normalize(input, format, radix)) is FormatException or OverflowException);
        else Assert.Equal(expected, PlcValueText.Normalize(input, format, radix));
    }

    /// <summary>
    /// The hex column holds the raw bytes, low byte first. FEFFFFFF is therefore 0xFFFFFFFE, which
    /// is -2 as a double word. Radix 2 prints all 16 bits with leading zeros, and radix 10 prints
    /// the signed value text.
    /// </summary>
    [Theory]
    [InlineData("-1", "FFFF", PlcValueFormat.SignedWord, 16, "FFFF")]
    [InlineData("-2", "FEFFFFFF", PlcValueFormat.SignedDoubleWord, 16, "FFFFFFFE")]
    [InlineData("5", "0500", PlcValueFormat.UnsignedWord, 2, "0000000000000101")]
    [InlineData("-7", "F9FF", PlcValueFormat.SignedWord, 10, "-7")]
    public void ValueTextFormatsRawBitsInRadix(string value, string hex, PlcValueFormat format, int radix, string expected)
        => Assert.Equal(expected, PlcValueText.Format(new PlcRegisterValue("D0", value, hex), format, radix));

    [Fact]
    public async Task VirtualSessionRunsProgramInRealHost()
    {
        byte[] image = Compile("LD X0", "OUT Y0", "LD X0", "MOV K123 D10", "END");
        // The host variable points the session at the host assembly, so StartSimulationAsync
        // launches a real host process instead of using an in-process engine.
        Environment.SetEnvironmentVariable(VirtualPlcSession.HostVariable, VirtualPlcHostProcess.HostDll());
        // The host keeps its project data under XDG_DATA_HOME, here the test's folder.
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        CancellationToken token = timeout.Token;
        var session = new VirtualPlcSession();
        try
        {
            OperationResult start = await session.StartSimulationAsync(image, token);
            Assert.True(start.IsSuccess, start.Message);
            // The restore request carries a new random project id, so it starts from an empty
            // project.
            Assert.True((await session.ControlAsync(new VirtualPlcRequest("restore") { ProjectId = Guid.NewGuid() }, token)).Success);
            Assert.True((await session.SetRunStateAsync(false, token)).IsSuccess);
            PlcProgramDownloadResult download = await session.DownloadProgramAsync(new PlcProgramDownloadRequest(image, null, null, null, "hash"), null, token);
            Assert.True(download.Result.IsSuccess, download.Result.Message);
            // The session remembers the hash string passed with the download.
            Assert.Equal("hash", session.ProgramInputHash);
            Assert.True((await session.ControlAsync(new VirtualPlcRequest("input") { Input = 0, Value = true }, token)).Success);
            Assert.True((await session.SetRunStateAsync(true, token)).IsSuccess);
            // The host scans every 10 ms; the output follows within a few scans.
            PlcReadResult y = await session.ReadAsync(new PlcRegisterRequest("Y0", 1, PlcValueFormat.Bit), token);
            // The loop polls at most 100 times, 20 ms apart, which is about two seconds, before
            // the final assert.
            for (int i = 0; i < 100 && y.Values.Single().Value != "1"; i++)
            {
                await Task.Delay(20, token);
                y = await session.ReadAsync(new PlcRegisterRequest("Y0", 1, PlcValueFormat.Bit), token);
            }
            Assert.Equal("1", y.Values.Single().Value);
            // MOV K123 D10 runs on every scan while X0 is on, so D10 reads 123.
            Assert.Equal("123", (await session.ReadAsync(new PlcRegisterRequest("D10", 1, PlcValueFormat.SignedWord), token)).Values.Single().Value);
            Assert.True((await session.WriteAsync(new PlcRegisterRequest("D20", 1, PlcValueFormat.SignedWord), ["-12"], token)).IsSuccess);
            Assert.Equal("-12", (await session.ReadAsync(new PlcRegisterRequest("D20", 1, PlcValueFormat.SignedWord), token)).Values.Single().Value);
            Assert.True((await session.SetRunStateAsync(false, token)).IsSuccess);
            Assert.False((await session.ControlAsync(new VirtualPlcRequest("snapshot"), token)).State!.Running);
            Assert.Equal(image, (await session.ReadProgramAsync(null, token)).ProgramImage.ToArray());
            // Ending the simulation must leave the session inactive and Disconnected.
            await session.EndSimulationAsync(token);
            Assert.False(session.IsActive);
            Assert.Equal(PlcOnlineState.Disconnected, session.Snapshot.State);
        }
        finally
        {
            // The session is disposed and the environment restored in finally, so a failed assert
            // still stops the host and resets the variables.
            session.Dispose();
            Environment.SetEnvironmentVariable(VirtualPlcSession.HostVariable, null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public async Task SessionReadsAndWritesIndexRegistersWhereHostKeepsThem()
    {
        // `await using` stops the host process when the test ends, even on failure.
        await using var host = await VirtualPlcHostProcess.StartAsync();
        // Every scan sets Z0 and copies V7 to D20.
        await host.DownloadAndRunAsync("LD M8000", "MOV K3 Z0", "MOV V7 D20", "END");
        using var session = new VirtualPlcSession();
        // The session reaches the host through the programming port that the host announced in its
        // Hello.
        Assert.True((await session.ConnectAsync(new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = host.Address, Port = host.Hello.ProgrammingPort }, CancellationToken.None)).IsSuccess);
        Assert.True((await session.WriteAsync(new PlcRegisterRequest("V7", 1, PlcValueFormat.SignedWord), ["-5"], CancellationToken.None)).IsSuccess);
        // Exactly one scan runs after V7 is written, so Z0 and D20 are read as that scan left
        // them.
        await host.OkAsync(new("step") { ScanCount = 1 });
        Assert.Equal("3", (await session.ReadAsync(new PlcRegisterRequest("Z0", 1, PlcValueFormat.SignedWord), CancellationToken.None)).Values.Single().Value);
        Assert.Equal("-5", (await session.ReadAsync(new PlcRegisterRequest("D20", 1, PlcValueFormat.SignedWord), CancellationToken.None)).Values.Single().Value);
    }

    [Fact]
    public async Task SessionReadsAndWritesUpperRangesAndFileRegistersOfHost()
    {
        // The scan runs only when the test steps it, so each written value is in place before R100
        // is copied.
        await using var host = await VirtualPlcHostProcess.StartAsync();
        // Every scan copies R100 (written through E16) to T300.
        await host.DownloadAndRunAsync("LD M8000", "MOV R100 T300", "END");
        using var session = new VirtualPlcSession();
        Assert.True((await session.ConnectAsync(new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = host.Address, Port = host.Hello.ProgrammingPort }, CancellationToken.None)).IsSuccess);
        (string Device, PlcValueFormat Format, string Value)[] written = [("R100", PlcValueFormat.SignedWord, "1234"), ("S4095", PlcValueFormat.Bit, "1"), ("Y377", PlcValueFormat.Bit, "1")];
        foreach (var (device, format, value) in written)
            Assert.True((await session.WriteAsync(new PlcRegisterRequest(device, 1, format), [value], CancellationToken.None)).IsSuccess, device);
        // A single scan copies R100 into T300. Each written device must then read back unchanged,
        // and T300 must read 1234.
        await host.OkAsync(new("step") { ScanCount = 1 });
        foreach (var (device, format, value) in written.Append(("T300", PlcValueFormat.SignedWord, "1234")))
            Assert.Equal(value, (await session.ReadAsync(new PlcRegisterRequest(device, 1, format), CancellationToken.None)).Values.Single().Value);
    }
}
