// Replaces the ZennoPoster.PublicApi contracts package (CyneRex.PublicApi.Contracts.Capabilities), which can't be had here.
namespace CyneRex.PublicApi.Contracts.Capabilities;

/// <summary>What the calling key may do: its tier and scopes, and every served operation.</summary>
public class CapabilitiesManifest
{
    public string Tier { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public List<OperationCapability> Operations { get; set; } = new();
}

public class OperationCapability
{
    public string Operation { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string? Scope { get; set; }
    public bool Available { get; set; }
    /// <summary>missing_scope, tier_too_low or not_implemented when not available; else null.</summary>
    public string? Reason { get; set; }
}
