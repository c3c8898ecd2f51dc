using System.Security.Cryptography;
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Engineering;

namespace DorleRio.PlcStudio.Infrastructure;

/// <summary>
/// Reads and writes .xtkj project files: a JSON ProjectDocumentEnvelope whose Content is the
/// project snapshot as UTF-8 JSON and whose ContentChecksum is the SHA-256 of that content. The
/// fingerprint of a file is the SHA-256 of its bytes on disk.
/// </summary>
public sealed class SyrilinProjectRepository : IProjectRepository
{
    private static readonly JsonSerializerOptions EnvelopeOptions = new() { WriteIndented = true };

    public async Task<ProjectLoadResult> LoadAsync(string path, CancellationToken token)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        ProjectDocumentEnvelope envelope = JsonSerializer.Deserialize<ProjectDocumentEnvelope>(bytes, EnvelopeOptions)
            ?? throw new FormatException("工程文件为空。");
        if (envelope.Manifest is null || envelope.Manifest.Format != new ProjectManifest().Format)
            throw new FormatException("不是 DorleRio PLC Studio 工程文件。");
        if (!string.Equals(Checksum(envelope.Content.Span), envelope.ContentChecksum, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("工程文件内容校验失败，文件可能已损坏。");
        ProjectSnapshot snapshot = JsonSerializer.Deserialize<ProjectSnapshot>(envelope.Content.Span)
            ?? throw new FormatException("工程内容为空。");
        List<string> warnings = [];
        if (envelope.Manifest.FormatVersion > new ProjectManifest().FormatVersion)
            warnings.Add($"工程文件由更新版本保存（格式版本 {envelope.Manifest.FormatVersion}），未识别的内容保存时原样保留。");
        else if (snapshot.Extra is { Count: > 0 })
            warnings.Add("工程文件包含本版本未识别的字段，保存时原样保留。");
        return new ProjectLoadResult(snapshot, Checksum(bytes), [.. warnings]);
    }

    public async Task<string> SaveAsync(string path, ProjectSnapshot snapshot, string? expectedFingerprint, CancellationToken token)
    {
        // An existing file is replaced only when it is still the file last loaded or saved; a new
        // file (null fingerprint) never overwrites one that appeared meanwhile.
        if (File.Exists(path))
        {
            string current = Checksum(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false));
            if (!string.Equals(current, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new IOException("工程文件在打开后已被其他程序修改，未保存。请重新打开或另存为。");
        }
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        var envelope = new ProjectDocumentEnvelope(new ProjectManifest(), Checksum(content), content);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, EnvelopeOptions);
        await AtomicFile.WriteAsync(path, bytes, token).ConfigureAwait(false);
        return Checksum(bytes);
    }

    private static string Checksum(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}

/// <summary>Writes a file through a temporary file in the same folder and a rename, so a reader never sees half a file.</summary>
internal static class AtomicFile
{
    public static async Task WriteAsync(string path, byte[] bytes, CancellationToken token)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
                stream.Flush(true);
            }
            File.Move(temporary, full, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
