/*
 * Exposes three MCP tools over running browser instances: one lists them and two change a window's
 * visibility by port id. Each tool passes its body to McpToolInvoker, which logs the call, times
 * it and turns API exceptions into failure responses. The tools themselves only call the injected
 * client and wrap its result.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.DTOs;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

[McpServerToolType]
public class InstanceTools
{
    private readonly IZennoPosterApiClient _api;
    private readonly ILogger<InstanceTools> _logger;

    public InstanceTools(IZennoPosterApiClient api, ILogger<InstanceTools> logger)
    {
        _api = api;
        _logger = logger;
    }

    [McpServerTool, Description("Lists all currently running browser instances (browser type, port id, profile directory). Requires instance:read (T0).")]
    public Task<McpToolResponse> InstancesList(CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(InstancesList), async () =>
        {
            var instances = await _api.ListInstancesAsync(cancellationToken);
            // The list is wrapped in an anonymous object, so the payload carries a named instances
            // field rather than a bare array.
            return McpToolResponse.Ok(new { instances });
        });

    [McpServerTool, Description("Shows (brings to foreground / un-minimizes) a running browser instance's window. Requires instance:control (T1).")]
    public Task<McpToolResponse> InstancesShow(
        [Description("Instance port id, as returned by InstancesList.")] int instanceId,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(InstancesShow), async () =>
        {
            // The boolean from the client is returned through Ok unchanged as an ok field; this
            // tool does not turn false into Fail, so callers must check ok themselves.
            bool ok = await _api.ShowInstanceAsync(instanceId, cancellationToken);
            return McpToolResponse.Ok(new { ok });
        }, parameters: $"instanceId={instanceId}");

    [McpServerTool, Description("Hides (minimizes) a running browser instance's window. Requires instance:control (T1).")]
    public Task<McpToolResponse> InstancesHide(
        [Description("Instance port id, as returned by InstancesList.")] int instanceId,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(InstancesHide), async () =>
        {
            bool ok = await _api.HideInstanceAsync(instanceId, cancellationToken);
            return McpToolResponse.Ok(new { ok });
        }, parameters: $"instanceId={instanceId}");
}
