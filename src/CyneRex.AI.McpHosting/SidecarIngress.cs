using System.Net;

namespace CyneRex.AI.McpHosting;

/// <summary>
/// Admits only requests from this machine addressed to a loopback host name.
/// </summary>
public static class SidecarIngress
{
    private static readonly string[] LoopbackHosts = { "localhost", "127.0.0.1", "[::1]" };

    /// <summary>
    /// 0 lets the request through; 403 for a caller that is not on this machine, 421 for a
    /// Host header that is not a loopback name. No remote address (an in-process host) counts as local.
    /// </summary>
    public static int Evaluate(IPAddress? remote, string host)
    {
        if (remote is not null && !IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
            return 403; // Forbidden
        if (!LoopbackHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            return 421; // Misdirected Request
        return 0;
    }
}
