namespace CyneRex.AI.MCP.ZennoPoster.Abstractions.DTOs;

/// <summary>
/// ZennoPoster.PublicApi's error envelope: { "error", "message", "required", "current" }.
/// </summary>
public class ApiError
{
    public string? Error { get; set; }

    public string? Message { get; set; }

    public string? Required { get; set; }

    public string? Current { get; set; }
}
