/*
 * Wraps a REST API's task, counter, thread, tries, settings, browser-instance, session and
 * capabilities endpoints as typed async methods. Each public method builds a relative endpoint
 * path and passes it, with an HTTP method and an optional body, to one of two SendAsync overloads.
 * These call BuildRequest, which prefixes the trimmed base URL, serializes any body as JSON and
 * copies the X-Zenno-Uow-Id header from the current incoming request when there is one.
 * Non-success responses become a PublicApiCallException through ThrowForFailureAsync. Successful
 * bodies are deserialized with shared options, and some endpoints unwrap small private wrapper
 * types.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.DTOs;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Exceptions;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.Options;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.Instance.Dtos;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace CyneRex.AI.MCP.ZennoPoster.Services;

public class ZennoPosterApiClient : IZennoPosterApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, and the enum
    /// converter sends and reads enums as names rather than numbers; the same options serve request
    /// bodies, responses and error envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Created by this instance in the constructor, so the timeout and bearer header set there
    /// apply to every call made through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    /// <summary>
    /// Null when no accessor is supplied, and then no unit-of-work header is ever forwarded.
    /// </summary>
    private readonly IHttpContextAccessor? _httpContextAccessor;

    public ZennoPosterApiClient(
        IOptions<ZennoPosterApiOptions> options,
        IHttpContextAccessor? httpContextAccessor = null)
    {
        _httpContextAccessor = httpContextAccessor;
        var settings = options.Value;
        // The default of 100 seconds bounds the whole exchange, including reading the body; when
        // it is exceeded, HttpClient surfaces a cancellation exception.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.RequestTimeoutSeconds) };

        // An empty or whitespace key leaves the Authorization header off entirely rather than
        // sending an empty bearer token.
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);

        _baseUrl = settings.BaseUrl.TrimEnd('/');
    }

    // ── Tasks ─────────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<TaskSummaryDto>> ListTasksAsync(CancellationToken ct = default)
    {
        // The server wraps the list in an object with a "tasks" property; only the list is
        // returned.
        var response = await SendAsync<TasksListResponse>("tasks", HttpMethod.Get, null, ct).ConfigureAwait(false);
        return response.Tasks;
    }

    public Task<TaskInfoDto> GetTaskAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TaskInfoDto>($"tasks/{id}", HttpMethod.Get, null, ct);

    /// <summary>
    /// The request serializes as {"path": "..."} because the web defaults camel-case property
    /// names.
    /// </summary>
    public Task<TaskCreatedResponse> CreateTaskFromPathAsync(string path, CancellationToken ct = default)
        => SendAsync<TaskCreatedResponse>("tasks", HttpMethod.Post, new CreateTaskByPathRequest { Path = path }, ct);

    public Task<TaskStateDto> GetTaskStateAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TaskStateDto>($"tasks/{id}/state", HttpMethod.Get, null, ct);

    // ── Commands ──────────────────────────────────────────────────────────────

    public Task<TaskStatusResponse> StartTaskAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TaskStatusResponse>($"tasks/{id}/start", HttpMethod.Post, null, ct);

    public Task<TaskStatusResponse> StopTaskAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TaskStatusResponse>($"tasks/{id}/stop", HttpMethod.Post, null, ct);

    public Task<TaskStatusResponse> InterruptTaskAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TaskStatusResponse>($"tasks/{id}/interrupt", HttpMethod.Post, null, ct);

    /// <summary>
    /// Uses the overload with no result type, so a success body is never read; only a failure body
    /// is parsed.
    /// </summary>
    public Task DeleteTaskAsync(Guid id, CancellationToken ct = default)
        => SendAsync($"tasks/{id}", HttpMethod.Delete, null, ct);

    // ── Counters ──────────────────────────────────────────────────────────────

    public Task<MessageResponse> ClearSuccessAsync(Guid id, CancellationToken ct = default)
        => SendAsync<MessageResponse>($"tasks/{id}/success/clear", HttpMethod.Post, null, ct);

    public Task<MessageResponse> ClearFailsAsync(Guid id, CancellationToken ct = default)
        => SendAsync<MessageResponse>($"tasks/{id}/fails/clear", HttpMethod.Post, null, ct);

    // ── Threads ───────────────────────────────────────────────────────────────

    public Task<MaxThreadsResponse> GetMaxThreadsAsync(Guid id, CancellationToken ct = default)
        => SendAsync<MaxThreadsResponse>($"tasks/{id}/threads/max", HttpMethod.Get, null, ct);

    /// <summary>
    /// Shares its path with GetMaxThreadsAsync; PUT with a {"maxThreads": n} body sets the value.
    /// </summary>
    public Task<MaxThreadsResponse> SetMaxThreadsAsync(Guid id, int maxThreads, CancellationToken ct = default)
        => SendAsync<MaxThreadsResponse>($"tasks/{id}/threads/max", HttpMethod.Put, new SetMaxThreadsRequest { MaxThreads = maxThreads }, ct);

    // ── Tries ─────────────────────────────────────────────────────────────────

    public Task<TriesResponse> GetTriesAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TriesResponse>($"tasks/{id}/tries", HttpMethod.Get, null, ct);

    /// <summary>
    /// POSTs to "tries/add" with a count, while SetTriesAsync PUTs to "tries" to set the value
    /// directly.
    /// </summary>
    public Task<AddTriesResponse> AddTriesAsync(Guid id, int count, CancellationToken ct = default)
        => SendAsync<AddTriesResponse>($"tasks/{id}/tries/add", HttpMethod.Post, new AddTriesRequest { Count = count }, ct);

    public Task<TriesResponse> SetTriesAsync(Guid id, int tries, CancellationToken ct = default)
        => SendAsync<TriesResponse>($"tasks/{id}/tries", HttpMethod.Put, new SetTriesRequest { Tries = tries }, ct);

    // ── Settings ──────────────────────────────────────────────────────────────

    public Task<ExecutionSettingsDto> GetExecutionSettingsAsync(Guid id, CancellationToken ct = default)
        => SendAsync<ExecutionSettingsDto>($"tasks/{id}/settings/execution", HttpMethod.Get, null, ct);

    public Task<MessageResponse> SetExecutionSettingsAsync(Guid id, ExecutionSettingsDto dto, CancellationToken ct = default)
        => SendAsync<MessageResponse>($"tasks/{id}/settings/execution", HttpMethod.Put, dto, ct);

    public Task<SchedulerSettingsDto> GetSchedulerSettingsAsync(Guid id, CancellationToken ct = default)
        => SendAsync<SchedulerSettingsDto>($"tasks/{id}/settings/scheduler", HttpMethod.Get, null, ct);

    public Task<MessageResponse> SetSchedulerSettingsAsync(Guid id, SchedulerSettingsDto dto, CancellationToken ct = default)
        => SendAsync<MessageResponse>($"tasks/{id}/settings/scheduler", HttpMethod.Put, dto, ct);

    public Task<InputSettingsDto> GetConfigAsync(Guid id, CancellationToken ct = default)
        => SendAsync<InputSettingsDto>($"tasks/{id}/config", HttpMethod.Get, null, ct);

    public Task<InputSettingsApplyResponse> SetConfigAsync(Guid id, InputSettingsDto dto, CancellationToken ct = default)
        => SendAsync<InputSettingsApplyResponse>($"tasks/{id}/config", HttpMethod.Put, dto, ct);

    // ── Browser instances ─────────────────────────────────────────────────────

    public async Task<IReadOnlyList<InstanceMetadataDto>> ListInstancesAsync(CancellationToken ct = default)
    {
        var response = await SendAsync<InstancesListResponse>("instances", HttpMethod.Get, null, ct).ConfigureAwait(false);
        return response.Instances;
    }

    /// <summary>
    /// Only the wrapper's success flag is returned; HideInstanceAsync below works the same way
    /// against "hide".
    /// </summary>
    public async Task<bool> ShowInstanceAsync(int id, CancellationToken ct = default)
    {
        var response = await SendAsync<SuccessResponse>($"instances/{id}/show", HttpMethod.Post, null, ct).ConfigureAwait(false);
        return response.Success;
    }

    public async Task<bool> HideInstanceAsync(int id, CancellationToken ct = default)
    {
        var response = await SendAsync<SuccessResponse>($"instances/{id}/hide", HttpMethod.Post, null, ct).ConfigureAwait(false);
        return response.Success;
    }

    // ── Sessions (ZennoPoster mediator) ───────────────────────────────────────

    public Task<SessionListResponse> ListSessionsAsync(
        Guid? taskId,
        string? projectName,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        // Filters are added only when given, so the server's defaults apply otherwise: taskId
        // null, projectName "a b", skip 0 and take 20 give "sessions?projectName=a%20b&take=20".
        var query = new List<string>();
        if (taskId.HasValue) query.Add($"taskId={taskId.Value}");
        // Escaping keeps characters such as "&", "=" or spaces in the name from breaking the query
        // string.
        if (!string.IsNullOrEmpty(projectName)) query.Add($"projectName={Uri.EscapeDataString(projectName)}");
        if (skip > 0) query.Add($"skip={skip}");
        if (take > 0) query.Add($"take={take}");
        var qs = query.Count > 0 ? "?" + string.Join("&", query) : string.Empty;

        return SendAsync<SessionListResponse>("sessions" + qs, HttpMethod.Get, null, ct);
    }

    /// <summary>
    /// Escaping turns a "/" in the id into %2F, so the id stays a single path segment.
    /// </summary>
    public Task<SessionDto> GetSessionAsync(string sessionId, CancellationToken ct = default)
        => SendAsync<SessionDto>($"sessions/{Uri.EscapeDataString(sessionId)}", HttpMethod.Get, null, ct);

    public Task<SessionCompleteResponse> CompleteSessionAsync(
        string sessionId,
        SessionCompleteRequest request,
        CancellationToken ct = default)
        => SendAsync<SessionCompleteResponse>(
            $"sessions/{Uri.EscapeDataString(sessionId)}/complete",
            HttpMethod.Post,
            request,
            ct);

    /// <summary>
    /// The value is sent as-is; if the server holds the request for that long, the HttpClient
    /// timeout from the constructor still applies, so a value at or above RequestTimeoutSeconds can
    /// cancel on the client first.
    /// </summary>
    public Task<SessionEventsResult> GetSessionEventsAsync(int timeoutSeconds, CancellationToken ct = default)
        => SendAsync<SessionEventsResult>(
            $"sessions/events?timeoutSeconds={timeoutSeconds}",
            HttpMethod.Get,
            null,
            ct);

    // ── Capabilities ──────────────────────────────────────────────────────────

    public Task<CapabilitiesManifest> GetCapabilitiesAsync(CancellationToken ct = default)
        => SendAsync<CapabilitiesManifest>("capabilities", HttpMethod.Get, null, ct);

    // ── HTTP helpers ─────────────────────────────────────────────────────────

    private async Task<T> SendAsync<T>(string endpoint, HttpMethod method, object? data, CancellationToken ct)
    {
        var request = BuildRequest(endpoint, method, data);
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

        // The body is read before the status check so one string serves both error parsing and
        // result deserialization.
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            await ThrowForFailureAsync(response, content, ct).ConfigureAwait(false);

        // An empty body yields default(T), null for reference types, instead of a JsonException
        // from parsing an empty string.
        if (string.IsNullOrEmpty(content))
            return default!;
        // A body of the JSON literal null also comes back as null here despite the null-forgiving
        // operator.
        return JsonSerializer.Deserialize<T>(content, JsonOptions)!;
    }

    private async Task SendAsync(string endpoint, HttpMethod method, object? data, CancellationToken ct)
    {
        var request = BuildRequest(endpoint, method, data);
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

        // This overload has not read the body yet, so it calls the ThrowForFailureAsync variant
        // that reads it.
        if (!response.IsSuccessStatusCode)
            await ThrowForFailureAsync(response, ct).ConfigureAwait(false);
    }

    private HttpRequestMessage BuildRequest(string endpoint, HttpMethod method, object? data)
    {
        // Endpoints are passed without a leading slash, so this join places exactly one slash
        // between base and path.
        var url = _baseUrl + "/" + endpoint;
        var request = new HttpRequestMessage(method, url);

        if (data is not null)
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        // Forward the current MCP request's UoW id to ZennoPoster.PublicApi.
        var uowId = _httpContextAccessor?.HttpContext?.Request.Headers["X-Zenno-Uow-Id"].ToString();
        // A missing header gives an empty string, so no HttpContext, as outside a request, and an
        // absent header both skip forwarding; TryAddWithoutValidation copies the value without
        // header-format checks.
        if (!string.IsNullOrEmpty(uowId))
            request.Headers.TryAddWithoutValidation("X-Zenno-Uow-Id", uowId);

        return request;
    }

    // Reads the response body and parses the standard API error envelope
    // ({ "error": "...", "required": "..." }) so the original status code and
    // message are preserved instead of being collapsed into a generic 502.
    // When the body is not a parsable envelope, a synthetic ApiError is built
    // from the HTTP status code.
    private static async Task ThrowForFailureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        await ThrowForFailureAsync(response, content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Never returns normally: the throw happens as soon as it is called, and inside the async
    /// callers that becomes a faulted task at the await. The Task return type only lets it be
    /// awaited.
    /// </summary>
    private static Task ThrowForFailureAsync(HttpResponseMessage response, string content, CancellationToken ct)
    {
        ApiError? error = null;
        try
        {
            // An empty body is not parsed, and a body of JSON null deserializes to null; both
            // reach the synthesized message below.
            if (!string.IsNullOrEmpty(content))
                error = JsonSerializer.Deserialize<ApiError>(content, JsonOptions);
        }
        catch (JsonException)
        {
            // Body was not a JSON error envelope - fall through to synthesis.
        }

        // A 404 with an HTML body throws JsonException, which is caught, giving
        // "ZennoPoster.PublicApi returned 404 NotFound with no parsable error body." A JSON body
        // that is not an envelope, such as {}, still deserializes to an ApiError with empty fields
        // and is not replaced.
        error ??= new ApiError
        {
            Message = $"ZennoPoster.PublicApi returned {(int)response.StatusCode} {response.StatusCode} with no parsable error body."
        };

        // The status code travels with the error so McpToolResponse.Fail can report it as
        // statusCode next to the envelope fields.
        throw new PublicApiCallException(response.StatusCode, error);
    }

    /// <summary>
    /// The list starts empty, so a response with no "tasks" property gives an empty list rather
    /// than null.
    /// </summary>
    private sealed class TasksListResponse
    {
        public List<TaskSummaryDto> Tasks { get; set; } = new();
    }

    private sealed class InstancesListResponse
    {
        /// <summary>
        /// Same as TasksListResponse: a missing "instances" property leaves the empty list in
        /// place.
        /// </summary>
        public List<InstanceMetadataDto> Instances { get; set; } = new();
    }

    private sealed class SuccessResponse
    {
        /// <summary>
        /// A missing "success" property deserializes as false.
        /// </summary>
        public bool Success { get; set; }
    }
}
