/*
 * Request and reply shapes for automation calls: a request names a tool with raw JSON arguments,
 * and a reply carries success, code, message and optional data serialized through the shared
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleRio.PlcStudio.Automation;

public sealed record AutomationRequest(string Tool, JsonElement Arguments)
{
    public int Version { get; init; } = 1;
}

public sealed record AutomationReply(bool Success, string Code, string Message, JsonElement? Data = null)
{
    public static AutomationReply Ok(object data, string message = "完成") =>
        new(true, "ok", message, JsonSerializer.SerializeToElement(data, AutomationJson.Options));
    public static AutomationReply Fail(string code, string message, object? data = null) =>
        new(false, code, message, data is null ? null : JsonSerializer.SerializeToElement(data, AutomationJson.Options));
}

public static class AutomationJson
{
    /// <summary>
    /// Web defaults give camelCase names; unknown members make deserialization fail, and enums are
    /// read and written as strings.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 64
    };
}
