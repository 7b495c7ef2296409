using System.Text.Json;
using System.Text.Json.Serialization;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Exceptions;

namespace CyneRex.AI.MCP.ZennoPoster.DTOs;

/// <summary>
/// Stable JSON envelope returned by every tool. Shape:
/// { success: bool, error?: string, body?: object }.
/// </summary>
public class McpToolResponse
{
    private static readonly JsonSerializerOptions BodyOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }

    [JsonPropertyName("body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Body { get; set; }

    public static McpToolResponse Ok(object? data = null)
    {
        var response = new McpToolResponse { Success = true };
        if (data is not null)
            response.Body = JsonSerializer.SerializeToElement(data, BodyOptions);
        return response;
    }

    public static McpToolResponse Fail(string error) =>
        new() { Success = false, Error = error };

    public static McpToolResponse Fail(string error, object? data) =>
        new() { Success = false, Error = error, Body = data is null ? null : JsonSerializer.SerializeToElement(data, BodyOptions) };

    /// <summary>
    /// Renders a ZennoPoster.PublicApi failure as a structured tool response, preserving
    /// the upstream error message, status code and advertised auth requirement.
    /// </summary>
    public static McpToolResponse Fail(PublicApiCallException ex) =>
        Fail(
            ex.Error.Message ?? ex.Error.Error,
            new
            {
                statusCode = (int)ex.StatusCode,
                error = ex.Error.Error,
                required = ex.Error.Required,
                current = ex.Error.Current,
            });
}
