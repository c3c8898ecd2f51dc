using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace DorleRio.PlcStudio.Automation;

/// <summary>
/// Local named pipe between the MCP server and one studio process, named after that process id.
/// Each call is one connection carrying one request and one reply, each a 4-byte little-endian
/// length followed by UTF-8 JSON (AutomationJson.Options).
/// </summary>
public static class AutomationPipe
{
    private const int MaximumMessageBytes = 64 * 1024 * 1024;

    private static string PipeName(int processId) => "DorleRio.PlcStudio.Automation." + processId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A new listener is pending while earlier connections are still being handled, so parallel
    /// tool calls are all accepted. Ends with OperationCanceledException when the token is
    /// cancelled, after the connections in progress have finished.
    /// </summary>
    public static async Task ServeAsync(int processId, Func<AutomationRequest, CancellationToken, Task<AutomationReply>> handler,
        Action<string> status, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(status);
        List<Task> connections = [];
        status($"本地 MCP · 实例 {processId} · 等待连接");
        try
        {
            while (true)
            {
                // CurrentUserOnly on both ends, as the virtual CPU pipe does.
                var server = new NamedPipeServerStream(PipeName(processId), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try { await server.WaitForConnectionAsync(token).ConfigureAwait(false); }
                catch { await server.DisposeAsync().ConfigureAwait(false); throw; }
                connections.RemoveAll(task => task.IsCompleted);
                connections.Add(HandleAsync(server, handler, status, processId, token));
            }
        }
        finally
        {
            await Task.WhenAll(connections).ConfigureAwait(false);
            status($"本地 MCP · 实例 {processId} · 已停止");
        }
    }

    private static async Task HandleAsync(NamedPipeServerStream server, Func<AutomationRequest, CancellationToken, Task<AutomationReply>> handler,
        Action<string> status, int processId, CancellationToken token)
    {
        await using (server.ConfigureAwait(false))
        {
            try
            {
                AutomationRequest? request;
                try { request = await ReadAsync<AutomationRequest>(server, token).ConfigureAwait(false); }
                catch (JsonException) { request = null; }
                AutomationReply reply;
                if (request is null) reply = AutomationReply.Fail("invalid_request", "请求格式无效。");
                else if (request.Version != 1) reply = AutomationReply.Fail("unsupported_version", "不支持的自动化协议版本，请更新 MCP 服务或 PLC Studio。");
                else
                {
                    status($"本地 MCP · 实例 {processId} · 执行 {request.Tool}");
                    // A fault the handler did not map still gets a reply, so the client is not left
                    // with a broken connection.
                    try { reply = await handler(request, token).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { reply = AutomationReply.Fail("internal_error", ex.Message); }
                    status($"本地 MCP · 实例 {processId} · 就绪");
                }
                await WriteAsync(server, reply, token).ConfigureAwait(false);
            }
            // A client that went away or a shutdown ends only this connection.
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Throws TimeoutException when no studio with this process id is listening, IOException when
    /// the connection breaks, and OperationCanceledException when the caller's token or the call's
    /// own 170-second limit (below the client's 180-second tool timeout) ends it.
    /// </summary>
    public static async Task<AutomationReply> CallAsync(int processId, AutomationRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(170));
        await using var client = new NamedPipeClientStream(".", PipeName(processId), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(3000, limit.Token).ConfigureAwait(false);
        await WriteAsync(client, request, limit.Token).ConfigureAwait(false);
        return await ReadAsync<AutomationReply>(client, limit.Token).ConfigureAwait(false)
            ?? throw new IOException("自动化应答为空。");
    }

    private static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value, AutomationJson.Options);
        if (body.Length > MaximumMessageBytes) throw new IOException("自动化消息超过 64 MB。");
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    private static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        byte[] head = new byte[4];
        await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (length is < 1 or > MaximumMessageBytes) throw new IOException("自动化消息长度无效。");
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, AutomationJson.Options);
    }
}
