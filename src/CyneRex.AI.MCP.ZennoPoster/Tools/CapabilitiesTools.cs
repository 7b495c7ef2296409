/*
 * Exposes one MCP tool that fetches the capabilities manifest through the injected API client and
 * returns it in a success response, leaving logging, timing and error translation to
 * McpToolInvoker.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.DTOs;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

[McpServerToolType]
public class CapabilitiesTools
{
    private readonly IZennoPosterApiClient _api;
    private readonly ILogger<CapabilitiesTools> _logger;

    public CapabilitiesTools(IZennoPosterApiClient api, ILogger<CapabilitiesTools> logger)
    {
        _api = api;
        _logger = logger;
    }

    [McpServerTool, Description(
        "Returns the capabilities manifest for the current key on this host: every served operation with its tier, " +
        "required scope, whether it is available right now, and the reason when it is not (missing_scope, " +
        "tier_too_low, not_implemented). Check this before attempting an operation to avoid blind 403. " +
        "Needs only a valid key (T0, no scope).")]
    public Task<McpToolResponse> Capabilities(CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(Capabilities), async () =>
        {
            // The MCP call's cancellation token is passed to the client, so a cancelled request
            // surfaces as OperationCanceledException, which the invoker rethrows instead of
            // turning into a failure body.
            var manifest = await _api.GetCapabilitiesAsync(cancellationToken);
            return McpToolResponse.Ok(manifest);
        });
}
