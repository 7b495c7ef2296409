/*
 * Exposes MCP tools for listing, inspecting, completing and watching WaitForUserAction sessions
 * through the injected API client. Each tool runs inside McpToolInvoker, so API errors such as a
 * 409 on completion come back as failure responses rather than exceptions. SessionsList is the
 * only tool that validates input locally; the others pass their arguments straight to the client
 * and wrap its result.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.DTOs;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

[McpServerToolType]
public class SessionTools
{
    private readonly IZennoPosterApiClient _api;
    private readonly ILogger<SessionTools> _logger;

    public SessionTools(IZennoPosterApiClient api, ILogger<SessionTools> logger)
    {
        _api = api;
        _logger = logger;
    }

    [McpServerTool, Description("Lists open WaitForUserAction sessions (windows waiting on human/AI interaction), optionally filtered by task or project name. Requires task:read (T0).")]
    public Task<McpToolResponse> SessionsList(
        [Description("Optional task GUID to filter by.")] string? taskId = null,
        [Description("Optional project name to filter by.")] string? projectName = null,
        [Description("Number of results to skip, for paging.")] int skip = 0,
        [Description("Max results to return, 0 = no limit.")] int take = 0,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(SessionsList), async () =>
        {
            // A null or empty taskId means no task filter. Any other value must parse as a GUID,
            // or the tool returns a failure before contacting the API; for example, 'abc' yields
            // "'abc' is not a valid task GUID."
            Guid? parsedTaskId = null;
            if (!string.IsNullOrEmpty(taskId))
            {
                if (!Guid.TryParse(taskId, out var guid))
                    return McpToolResponse.Fail($"'{taskId}' is not a valid task GUID.");
                parsedTaskId = guid;
            }

            // skip and take are forwarded without local checks; per the parameter description,
            // take 0 means no limit, and skip 20 with take 10 asks for the third page of ten.
            var list = await _api.ListSessionsAsync(parsedTaskId, projectName, skip, take, cancellationToken);
            return McpToolResponse.Ok(list);
        }, parameters: $"taskId={taskId}, projectName={projectName}");

    [McpServerTool, Description("Gets details for a single open session: task, project name, instance port, and when the window opened. Requires task:read (T0).")]
    public Task<McpToolResponse> SessionsInfo(
        [Description("Session id, as returned by SessionsList.")] string sessionId,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(SessionsInfo), async () =>
        {
            var session = await _api.GetSessionAsync(sessionId, cancellationToken);
            return McpToolResponse.Ok(session);
        }, parameters: $"sessionId={sessionId}");

    [McpServerTool, Description(
        "Completes an open session (the success branch): resumes the paused task thread. " +
        "There is no cancel/failure branch yet — that is a future capability. " +
        "Requires task:control (T2). Returns 409 no_active_interaction if the session is no longer open.")]
    public Task<McpToolResponse> SessionsComplete(
        [Description("Session id, as returned by SessionsList.")] string sessionId,
        [Description("Optional free-text summary of what was done, for the audit trail.")] string? summary = null,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(SessionsComplete), async () =>
        {
            // summary may be null and is placed in the request body as given.
            var result = await _api.CompleteSessionAsync(sessionId, new SessionCompleteRequest { Summary = summary }, cancellationToken);
            return McpToolResponse.Ok(result);
        }, parameters: $"sessionId={sessionId}");

    [McpServerTool, Description(
        "Watches for session open/close events for a bounded window and returns whatever occurred (possibly none). " +
        "This is a server-side bounded long-poll, NOT a durable event log: there is no backlog, so events " +
        "that happen between two calls to this tool (outside any open window) are missed. Call " +
        "SessionsList for a point-in-time snapshot instead if you need to know what is open right now. " +
        "The wait is bounded by timeoutSeconds (server clamp: 1-60); ZennoPosterApi:RequestTimeoutSeconds is a separate, wider safety net on top. " +
        "Requires task:read (T0).")]
    public Task<McpToolResponse> SessionsEvents(
        [Description("How long to wait for events, in seconds (default 25).")] int timeoutSeconds = 25,
        CancellationToken cancellationToken = default)
        => McpToolInvoker.InvokeAsync(_logger, nameof(SessionsEvents), async () =>
        {
            // timeoutSeconds is forwarded with no local clamping, so any bound is applied on the
            // API side. The request stays open for up to that window. Cancelling the token ends
            // the wait early through the invoker's rethrow path rather than as a failure body.
            var result = await _api.GetSessionEventsAsync(timeoutSeconds, cancellationToken);
            return McpToolResponse.Ok(result);
        }, parameters: $"timeoutSeconds={timeoutSeconds}");
}
