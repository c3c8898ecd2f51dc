// Stand-in for the maker's update feed, which can't be had here: a loopback HTTP server that serves
// the feed manifest at /feed.json and one installer file at /installer/<name>. Point the studio at
// it with DORLERIO_PLCSTUDIO_UPDATE_FEED=<Feed>.
//   dotnet run --project stubs/UpdateFeed -- <version> <installer file> [port]
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorleRio.UpdateFeed.StandIn;

public sealed class UpdateFeedStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly byte[] manifest;
    private readonly byte[] installer;
    private readonly string installerName;

    public UpdateFeedStandIn(string version, string installerPath, int port = 0, string notes = "")
    {
        installer = File.ReadAllBytes(installerPath);
        installerName = Path.GetFileName(installerPath);
        Port = port != 0 ? port : FreePort();
        manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = version,
            Url = "installer/" + Uri.EscapeDataString(installerName),
            SizeBytes = (long)installer.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(installer)),
            Notes = notes
        });
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = ServeAsync();
    }

    public int Port { get; }
    public string Feed => $"http://127.0.0.1:{Port}/feed.json";

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            byte[]? body = path == "/feed.json" ? manifest : path == "/installer/" + installerName ? installer : null;
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();

    private static void Main(string[] args)
    {
        using var feed = new UpdateFeedStandIn(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
        Console.WriteLine(feed.Feed);
        Console.ReadLine();
    }
}
