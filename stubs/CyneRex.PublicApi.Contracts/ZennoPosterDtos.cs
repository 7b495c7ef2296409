// Replaces the ZennoPoster.PublicApi contracts package (CyneRex.PublicApi.ZennoPoster.Dtos), which can't be had here.
using System.Text.Json.Serialization;

namespace CyneRex.PublicApi.ZennoPoster.Dtos;

// ── Tasks ─────────────────────────────────────────────────────────────────────

public class TaskSummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProjectPath { get; set; } = string.Empty;
}

public class TaskInfoDto : TaskSummaryDto
{
    public bool IsSchedulerOwned { get; set; }
    public DateTime CreatedAt { get; set; }
    public string SettingsType { get; set; } = string.Empty;
    public string BrowserType { get; set; } = string.Empty;
}

public class CreateTaskByPathRequest
{
    public string Path { get; set; } = string.Empty;
}

public class TaskCreatedResponse
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TaskRunStatus { Newbie, Perform, Stop, Fail, Complete }

public class TaskStateDto
{
    public TaskRunStatus Status { get; set; }
    public int SuccessCount { get; set; }
    public int TotalCount { get; set; }
    public int RemainingTries { get; set; }
    public int ConsecutiveFailures { get; set; }
    public int CountOfThreads { get; set; }
    public List<FailurePointDto> FailurePoints { get; set; } = new();
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FailurePointKind { HardStop, OnErrorContinued }

/// <summary>The last failure of one running thread/instance.</summary>
public class FailurePointDto
{
    public int InstancePort { get; set; }
    public FailurePointKind Kind { get; set; }
    public string? ActionId { get; set; }
    public string? GroupId { get; set; }
    public string? OnErrorTarget { get; set; }
    public string? ExceptionMessage { get; set; }
    public Dictionary<string, string> Variables { get; set; } = new();
}

public class TaskStatusResponse
{
    public Guid TaskId { get; set; }
    public TaskRunStatus Status { get; set; }
}

// ── Threads and tries ─────────────────────────────────────────────────────────

public class MaxThreadsResponse
{
    public int MaxThreads { get; set; }
}

public class SetMaxThreadsRequest
{
    public int MaxThreads { get; set; }
}

public class TriesResponse
{
    public int Tries { get; set; }
}

public class SetTriesRequest
{
    public int Tries { get; set; }
}

public class AddTriesRequest
{
    public int Count { get; set; }
}

public class AddTriesResponse
{
    public int Count { get; set; }
    public int Tries { get; set; }
}

// ── Settings ──────────────────────────────────────────────────────────────────

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProxyMode { DoNotUseProxy, IfPossible, UseProxyWithoutRemove, UseProxy }

/// <summary>Execution settings; on a set, a null field keeps its current value.</summary>
public class ExecutionSettingsDto
{
    public int? LimitOfThreads { get; set; }
    public int? NumberOfTries { get; set; }
    public int? Priority { get; set; }
    public ProxyMode? Proxy { get; set; }
    public string? ProxyLabels { get; set; }
    public string? GroupLabels { get; set; }
    public int? MaxNumOfSuccessStop { get; set; }
    public int? MaxNumOfFailStop { get; set; }
    public int? Timeout { get; set; }
    public bool? TraceTask { get; set; }
    public bool? PerformBadEndOnInterrupt { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExecutePeriod { OneTime, EveryDay, EveryWeek, EveryMonth, OnDemand, NULL }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StartDateType { Immediately, OnDate }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RepeatType { Continued, ContinuedWithPause, Regularly, Count }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EndDateType { Infinity, OnDate, Count }

/// <summary>Scheduler settings; which fields apply depends on executePeriod, repeatType and endDateType.</summary>
public class SchedulerSettingsDto
{
    public bool? IsActive { get; set; }
    public ExecutePeriod? ExecutePeriod { get; set; }
    public string? AttemptsRange { get; set; }
    public bool? IsClearSuccess { get; set; }
    public StartDateType? StartDateType { get; set; }
    public string? StartDate { get; set; }
    public RepeatType? RepeatType { get; set; }
    public string? RepeatCountDayRange { get; set; }
    public EndDateType? EndDateType { get; set; }
    public string? EndDate { get; set; }
    public string? RepeatCountTotalRange { get; set; }
    public List<string>? Intervals { get; set; }
    public bool? StopExecutionOutsideOfIntervals { get; set; }
    public List<string>? DaysOfWeek { get; set; }
    public string? DaysOfMonth { get; set; }
    public string? FileName { get; set; }
    public bool? IsNeedDeleteFile { get; set; }
}

public class InputSettingsDto
{
    public List<InputSettingDto> Settings { get; set; } = new();
}

/// <summary>One user setting: its name, value and the project variable it is bound to.</summary>
public class InputSettingDto
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Variable { get; set; }
}

public class InputSettingsApplyResponse
{
    public List<string> Applied { get; set; } = new();
    public List<string> Skipped { get; set; } = new();
}

// ── Sessions ──────────────────────────────────────────────────────────────────

/// <summary>An open WaitForUserAction window.</summary>
public class SessionDto
{
    public string Id { get; set; } = string.Empty;
    public Guid TaskId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public int InstancePort { get; set; }
    public DateTime OpenedAt { get; set; }
}

public class SessionListResponse
{
    public List<SessionDto> Sessions { get; set; } = new();
    public int Total { get; set; }
}

public class SessionCompleteRequest
{
    public string? Summary { get; set; }
}

public class SessionCompleteResponse
{
    public string SessionId { get; set; } = string.Empty;
    public Guid TaskId { get; set; }
    public bool Completed { get; set; }
}

public class SessionEventsResult
{
    public List<SessionEventDto> Events { get; set; } = new();
    public int TimeoutSeconds { get; set; }
}

public class SessionEventDto
{
    /// <summary>opened or closed.</summary>
    public string Kind { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public Guid TaskId { get; set; }
    public DateTime At { get; set; }
}
