/*
 * Keeps two small JSON files in a per-user data folder: an ordered list of recently opened project
 * paths and the single path of the project open at last close. Both store full paths and write
 * through AtomicFile, and a missing file reads as an empty list or null.
 */
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Infrastructure;

/// <summary>The recently used project paths, newest first, at most ten, in the user's local application data.</summary>
public sealed class RecentProjectStore : IRecentProjectStore
{
    private const int Limit = 10;
    private readonly string file = Path.Combine(StudioData.Folder, "recent-projects.json");

    public async Task<string[]> ReadAsync(CancellationToken token)
    {
        if (!File.Exists(file)) return [];
        await using FileStream stream = File.OpenRead(file);
        return await JsonSerializer.DeserializeAsync<string[]>(stream, cancellationToken: token).ConfigureAwait(false) ?? [];
    }

    public async Task RememberAsync(string path, CancellationToken token)
    {
        string full = Path.GetFullPath(path);
        string[] current = await ReadAsync(token).ConfigureAwait(false);
        // The new path goes first and any case-insensitive duplicate of it is dropped, then at
        // most nine older paths follow: with ten stored and a new one added, the oldest falls off.
        string[] updated = [full, .. current.Where(p => !string.Equals(p, full, StringComparison.OrdinalIgnoreCase)).Take(Limit - 1)];
        await AtomicFile.WriteAsync(file, JsonSerializer.SerializeToUtf8Bytes(updated), token).ConfigureAwait(false);
    }
}

/// <summary>The project open when the studio last closed, restored at the next start.</summary>
public sealed class LastProjectStore : ILastProjectStore
{
    private readonly string file = Path.Combine(StudioData.Folder, "last-project.json");

    public async Task<string?> ReadAsync(CancellationToken token)
    {
        if (!File.Exists(file)) return null;
        await using FileStream stream = File.OpenRead(file);
        return await JsonSerializer.DeserializeAsync<string?>(stream, cancellationToken: token).ConfigureAwait(false);
    }

    public Task RememberAsync(string? path, CancellationToken token)
    {
        if (path is null)
        {
            // A null path deletes the file, so the next start restores no project.
            if (File.Exists(file)) File.Delete(file);
            return Task.CompletedTask;
        }
        return AtomicFile.WriteAsync(file, JsonSerializer.SerializeToUtf8Bytes(Path.GetFullPath(path)), token);
    }
}

internal static class StudioData
{
    /// <summary>
    /// SpecialFolderOption.Create makes the base folder exist; the subfolders are created by
    /// AtomicFile on the first write.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DorleRio", "PlcStudio");
}
