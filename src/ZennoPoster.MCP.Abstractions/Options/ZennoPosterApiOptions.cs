namespace CyneRex.AI.MCP.ZennoPoster.Options;

public class ZennoPosterApiOptions
{
    /// <summary>Configuration section that backs this options class.</summary>
    public const string SectionName = "ZennoPoster";

    /// <summary>
    /// Former section name, kept for existing configurations.
    /// </summary>
    public const string LegacySectionName = "ZennoPosterApi";

    public string BaseUrl { get; set; } = "http://localhost:5300/api/v1";

    public int RequestTimeoutSeconds { get; set; } = 100;

    public string ApiKey { get; set; } = string.Empty;
}
