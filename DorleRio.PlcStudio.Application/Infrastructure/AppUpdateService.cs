using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Infrastructure;

/// <summary>
/// Checks the update feed named by the DORLERIO_PLCSTUDIO_UPDATE_FEED environment variable (the
/// address of the feed manifest, an AppUpdateInfo as JSON whose Url may be relative to the feed).
/// Without the setting there is no feed and no update is ever found.
/// </summary>
public sealed class AppUpdateService : IAppUpdateService
{
    public const string FeedVariable = "DORLERIO_PLCSTUDIO_UPDATE_FEED";
    private static readonly HttpClient Http = new();

    public async Task<AppUpdateInfo?> CheckAsync(string? currentVersion, CancellationToken token)
    {
        if (Environment.GetEnvironmentVariable(FeedVariable) is not { Length: > 0 } feed) return null;
        var feedUri = new Uri(feed);
        AppUpdateInfo info = await Http.GetFromJsonAsync<AppUpdateInfo>(feedUri, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("更新清单为空。");
        if (!Version.TryParse(info.Version, out Version? offered)) throw new FormatException("更新清单中的版本号无效：" + info.Version);
        // A missing or unreadable current version counts as the oldest one.
        Version current = Version.TryParse(currentVersion, out Version? parsed) ? parsed : new Version(0, 0);
        return offered > current ? info with { Url = new Uri(feedUri, info.Url).AbsoluteUri } : null;
    }

    public async Task<string> DownloadAsync(AppUpdateInfo update, IProgress<long>? progress, CancellationToken token)
    {
        string folder = Directory.CreateTempSubdirectory("DorleRio.PlcStudio.Update.").FullName;
        string path = Path.Combine(folder, Path.GetFileName(new Uri(update.Url).LocalPath) is { Length: > 0 } name ? name : "setup.exe");
        using HttpResponseMessage response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using (Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                total += read;
                progress?.Report(total);
                if (total > update.SizeBytes) break;
            }
        }
        // The installer is used only when both its size and its SHA-256 match the manifest.
        await using (var written = File.OpenRead(path))
        {
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(written, token).ConfigureAwait(false));
            if (written.Length != update.SizeBytes || !hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                written.Close();
                Directory.Delete(folder, true);
                throw new InvalidDataException("更新包校验失败，已删除下载的文件。");
            }
        }
        return path;
    }

    public void LaunchInstaller(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
