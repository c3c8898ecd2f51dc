/*
 * These tests start the built MCP server DLL as a child process and talk to it in
 * newline-delimited JSON-RPC over stdin and stdout. McpProcess performs the initialize request and
 * the initialized notification before a test sends anything else. It matches each reply to its
 * request by a numeric id, counting up from 1, and closes stdin to shut the server down. The tests
 * check that the advertised tools match AutomationTools.Definitions in order, name, read-only hint
 * and input schema, and that unusable tool calls come back as errors.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorleRio.PlcStudio.Automation;

namespace DorleRio.PlcStudio.Tests;

/// <summary>Starts the built MCP server as a real process and talks JSON-RPC over its stdio.</summary>
public sealed class McpServerTests
{
    private sealed class McpProcess : IAsyncDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Last request id used. Pre-incrementing starts requests at 1.
        /// </summary>
        private int nextId;
        public JsonElement Initialize { get; private set; }

        private McpProcess(Process process) => this.process = process;

        public static async Task<McpProcess> StartAsync()
        {
            // Runs the built DLL with the dotnet host named in DOTNET_HOST_PATH when that variable
            // is set, and otherwise with "dotnet" from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(VirtualPlcHostProcess.BuiltDll("DorleRio.PlcStudio.Mcp", "DorleRio.PlcStudio.Mcp.dll"));
            var server = new McpProcess(Process.Start(start)!);
            // The initialized notification has no id, so no reply is awaited for it. It must
            // follow the initialize reply before other requests.
            server.Initialize = await server.RequestAsync("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "tests", version = "1" } });
            await server.SendAsync(new { jsonrpc = "2.0", method = "notifications/initialized" });
            return server;
        }

        private async Task SendAsync(object message)
        {
            // Each message is serialized to a single line, since the transport splits messages on
            // line breaks. The flush pushes it to the server at once.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message));
            await process.StandardInput.FlushAsync();
        }

        public async Task<JsonElement> RequestAsync(string method, object parameters)
        {
            int id = ++nextId;
            await SendAsync(new { jsonrpc = "2.0", id, method, @params = parameters });
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true)
            {
                // Lines without a matching numeric id, such as server notifications or other
                // replies, are read and skipped. The loop ends when the matching reply arrives,
                // when stdout closes, or when the 30-second timeout cancels the read.
                string line = await process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new EndOfStreamException("MCP server closed stdout.");
                JsonElement message = JsonDocument.Parse(line).RootElement;
                if (message.TryGetProperty("id", out JsonElement replyId) && replyId.ValueKind == JsonValueKind.Number && replyId.GetInt32() == id)
                    return message.GetProperty("result");
            }
        }

        /// <summary>Returns the tool result's IsError flag and the AutomationReply in its text.</summary>
        public async Task<(bool IsError, AutomationReply Reply)> CallAsync(string tool, JsonNode arguments)
        {
            JsonElement result = await RequestAsync("tools/call", new { name = tool, arguments });
            // Only the first content item is read; its text is the serialized AutomationReply.
            string text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
            // A missing isError property counts as false.
            return (result.TryGetProperty("isError", out JsonElement error) && error.GetBoolean(), JsonSerializer.Deserialize<AutomationReply>(text, AutomationJson.Options)!);
        }

        public async ValueTask DisposeAsync()
        {
            // Closing stdin ends the stdio transport; the process is killed only if it hangs.
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { process.Kill(true); }
            process.Dispose();
        }
    }

    [Fact]
    public async Task Server_answers_initialize_tools_list_and_an_empty_list_instances()
    {
        await using McpProcess server = await McpProcess.StartAsync();
        Assert.Equal("dorlerio-plc-studio", server.Initialize.GetProperty("serverInfo").GetProperty("name").GetString());

        JsonElement[] tools = [.. (await server.RequestAsync("tools/list", new { })).GetProperty("tools").EnumerateArray()];
        Assert.Equal(AutomationTools.Definitions.Count, tools.Length);
        foreach ((AutomationToolDefinition definition, JsonElement tool) in AutomationTools.Definitions.Zip(tools))
        {
            Assert.Equal(definition.Name, tool.GetProperty("name").GetString());
            // A tool advertises readOnlyHint true exactly when its definition does not mutate.
            Assert.Equal(!definition.Mutates, tool.GetProperty("annotations").GetProperty("readOnlyHint").GetBoolean());
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse(definition.InputSchema.GetRawText()), JsonNode.Parse(tool.GetProperty("inputSchema").GetRawText())), definition.Name);
        }

        // No studio process runs here, so discovery finds nothing and says what to do.
        (bool isError, AutomationReply reply) = await server.CallAsync("list_instances", new JsonObject());
        Assert.False(isError);
        Assert.Empty(reply.Data!.Value.GetProperty("instances").EnumerateArray());
        Assert.Equal("请先打开新版 DorleRio PLC Studio。", reply.Data.Value.GetProperty("guidance").GetString());
    }

    /// <summary>
    /// A missing instanceId, a number instead of a string, a non-numeric string, an unknown tool
    /// and an instance that does not exist must all give the same request-error code.
    /// </summary>
    [Theory]
    [InlineData("get_context", "{}")]
    [InlineData("get_context", """{"instanceId":12}""")]
    [InlineData("get_context", """{"instanceId":"abc"}""")]
    [InlineData("no_such_tool", """{"instanceId":"12"}""")]
    [InlineData("get_context", """{"instanceId":"999999"}""")]
    public async Task Unusable_requests_get_the_request_error_reply(string tool, string arguments)
    {
        await using McpProcess server = await McpProcess.StartAsync();
        (bool isError, AutomationReply reply) = await server.CallAsync(tool, JsonNode.Parse(arguments)!);
        Assert.True(isError);
        Assert.Equal("connection_or_request_error", reply.Code);
    }
}
