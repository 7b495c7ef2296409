/*
 * Declares the typed calls to ZennoPoster.PublicApi, grouped into task lifecycle, task counters
 * and settings, instances, sessions and the capabilities manifest. Tasks are addressed by Guid,
 * instances by int and sessions by string, so ids from one group do not type-check in another.
 * Every method takes an optional cancellation token. Failures arrive as PublicApiCallException,
 * whose StatusCode and Error carry the API's answer, so return values describe successful calls
 * only.
 */
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.Instance.Dtos;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;

/// <summary>
/// Typed client for ZennoPoster.PublicApi. Every failure status is thrown as a
/// <see cref="Exceptions.PublicApiCallException"/> carrying the API's error envelope.
/// </summary>
public interface IZennoPosterApiClient
{
    Task<IReadOnlyList<TaskSummaryDto>> ListTasksAsync(CancellationToken ct = default);
    Task<TaskInfoDto> GetTaskAsync(Guid id, CancellationToken ct = default);
    Task<TaskCreatedResponse> CreateTaskFromPathAsync(string path, CancellationToken ct = default);
    Task<TaskStateDto> GetTaskStateAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Start, stop and interrupt each answer with a TaskStatusResponse; DeleteTaskAsync returns no
    /// body, so its success shows only by not throwing.
    /// </summary>
    Task<TaskStatusResponse> StartTaskAsync(Guid id, CancellationToken ct = default);
    Task<TaskStatusResponse> StopTaskAsync(Guid id, CancellationToken ct = default);
    Task<TaskStatusResponse> InterruptTaskAsync(Guid id, CancellationToken ct = default);
    Task DeleteTaskAsync(Guid id, CancellationToken ct = default);

    Task<MessageResponse> ClearSuccessAsync(Guid id, CancellationToken ct = default);
    Task<MessageResponse> ClearFailsAsync(Guid id, CancellationToken ct = default);

    Task<MaxThreadsResponse> GetMaxThreadsAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Uses the same response type as GetMaxThreadsAsync.
    /// </summary>
    Task<MaxThreadsResponse> SetMaxThreadsAsync(Guid id, int maxThreads, CancellationToken ct = default);

    Task<TriesResponse> GetTriesAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Adding tries has its own AddTriesResponse, while the get and set calls share TriesResponse.
    /// </summary>
    Task<AddTriesResponse> AddTriesAsync(Guid id, int count, CancellationToken ct = default);
    Task<TriesResponse> SetTriesAsync(Guid id, int tries, CancellationToken ct = default);

    Task<ExecutionSettingsDto> GetExecutionSettingsAsync(Guid id, CancellationToken ct = default);
    Task<MessageResponse> SetExecutionSettingsAsync(Guid id, ExecutionSettingsDto dto, CancellationToken ct = default);
    Task<SchedulerSettingsDto> GetSchedulerSettingsAsync(Guid id, CancellationToken ct = default);
    Task<MessageResponse> SetSchedulerSettingsAsync(Guid id, SchedulerSettingsDto dto, CancellationToken ct = default);
    Task<InputSettingsDto> GetConfigAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other settings setters, which return a MessageResponse, this write answers with
    /// an InputSettingsApplyResponse.
    /// </summary>
    Task<InputSettingsApplyResponse> SetConfigAsync(Guid id, InputSettingsDto dto, CancellationToken ct = default);

    Task<IReadOnlyList<InstanceMetadataDto>> ListInstancesAsync(CancellationToken ct = default);
    Task<bool> ShowInstanceAsync(int id, CancellationToken ct = default);
    Task<bool> HideInstanceAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// taskId and projectName are nullable; skip and take page through the results.
    /// </summary>
    Task<SessionListResponse> ListSessionsAsync(Guid? taskId, string? projectName, int skip, int take, CancellationToken ct = default);
    Task<SessionDto> GetSessionAsync(string sessionId, CancellationToken ct = default);
    Task<SessionCompleteResponse> CompleteSessionAsync(string sessionId, SessionCompleteRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes only a timeout in seconds and no session id.
    /// </summary>
    Task<SessionEventsResult> GetSessionEventsAsync(int timeoutSeconds, CancellationToken ct = default);

    Task<CapabilitiesManifest> GetCapabilitiesAsync(CancellationToken ct = default);
}
