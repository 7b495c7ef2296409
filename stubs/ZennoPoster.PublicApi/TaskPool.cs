// Stand-in for the ZennoPoster runner's PublicApi: the runner's task pool, held in memory. A started task
// gets a browser instance and a WaitForUserAction session; completing the session ends the run.
using System.Text.Json;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.Instance.Dtos;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace ZennoPoster.PublicApi;

/// <summary>A failure answered with the PublicApi's error envelope.</summary>
public class ApiFailure(int statusCode, string error, string message, string? required = null, string? current = null)
    : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Error { get; } = error;
    public string? Required { get; } = required;
    public string? Current { get; } = current;
}

public class TaskPool
{
    private static readonly string[] ProjectExtensions = { ".zp", ".zpproj", ".vsproj" };

    private readonly object _gate = new();
    private readonly Dictionary<Guid, PoolTask> _tasks = new();
    private readonly HashSet<string> _closedSessions = new();
    private readonly List<SessionEventDto> _events = new();
    private TaskCompletionSource _eventSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextPort = 30000;

    private sealed class PoolTask
    {
        public required TaskInfoDto Info { get; init; }
        public List<InputSettingDto> Settings { get; init; } = new();
        public TaskRunStatus Status { get; set; } = TaskRunStatus.Newbie;
        public int SuccessCount { get; set; }
        public int TotalCount { get; set; }
        public int ConsecutiveFailures { get; set; }
        public List<FailurePointDto> FailurePoints { get; } = new();
        public InstanceMetadataDto? Instance { get; set; }
        public SessionDto? Session { get; set; }

        public ExecutionSettingsDto Execution { get; } = new()
        {
            LimitOfThreads = 1,
            NumberOfTries = 0,
            Priority = 50,
            Proxy = ProxyMode.DoNotUseProxy,
            ProxyLabels = string.Empty,
            GroupLabels = string.Empty,
            MaxNumOfSuccessStop = -1,
            MaxNumOfFailStop = -1,
            Timeout = -1,
            TraceTask = false,
            PerformBadEndOnInterrupt = false,
        };

        public SchedulerSettingsDto Scheduler { get; set; } = new()
        {
            IsActive = false,
            ExecutePeriod = ExecutePeriod.NULL,
            AttemptsRange = "1",
            IsClearSuccess = false,
        };
    }

    // ── Tasks ─────────────────────────────────────────────────────────────────

    public List<TaskSummaryDto> List()
    {
        lock (_gate) return _tasks.Values.Select(t => (TaskSummaryDto)t.Info).ToList();
    }

    public TaskCreatedResponse Create(string path)
    {
        Require(File.Exists(path) && ProjectExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase),
            $"'{path}' is not an existing .zp, .zpproj or .vsproj file.");
        var settings = ReadSettings(path);
        var task = new PoolTask
        {
            Info = new TaskInfoDto
            {
                Id = Guid.NewGuid(),
                Name = Path.GetFileNameWithoutExtension(path),
                ProjectPath = Path.GetFullPath(path),
                CreatedAt = DateTime.UtcNow,
                SettingsType = settings.Count > 0 ? "InputSettings" : "None",
                BrowserType = "Chromium",
            },
            Settings = settings,
        };
        lock (_gate) _tasks.Add(task.Info.Id, task);
        return new TaskCreatedResponse { Id = task.Info.Id, Name = task.Info.Name };
    }

    public TaskInfoDto Info(Guid id)
    {
        lock (_gate) return Find(id).Info;
    }

    public TaskStateDto State(Guid id)
    {
        lock (_gate)
        {
            var t = Find(id);
            return new TaskStateDto
            {
                Status = t.Status,
                SuccessCount = t.SuccessCount,
                TotalCount = t.TotalCount,
                RemainingTries = t.Execution.NumberOfTries!.Value,
                ConsecutiveFailures = t.ConsecutiveFailures,
                CountOfThreads = t.Instance is null ? 0 : 1,
                FailurePoints = t.FailurePoints.ToList(),
            };
        }
    }

    public bool IsReady(Guid id)
    {
        lock (_gate) return Find(id).Status == TaskRunStatus.Newbie;
    }

    public TaskStatusResponse Start(Guid id)
    {
        lock (_gate) return Start(Find(id));
    }

    /// <summary>Stops a task, closing its session and releasing its instance; an interrupt counts the run as failed.</summary>
    public TaskStatusResponse Stop(Guid id, bool interrupt)
    {
        lock (_gate)
        {
            var t = Find(id);
            if (interrupt && t.Instance is not null)
            {
                t.TotalCount++;
                t.ConsecutiveFailures++;
                t.FailurePoints.Add(new FailurePointDto
                {
                    InstancePort = t.Instance.Port,
                    Kind = FailurePointKind.HardStop,
                    ExceptionMessage = "Interrupted",
                });
            }
            CloseSession(t);
            t.Instance = null;
            t.Status = TaskRunStatus.Stop;
            return StatusOf(t);
        }
    }

    public void Delete(Guid id)
    {
        lock (_gate)
        {
            Stop(id, interrupt: true);
            _tasks.Remove(id);
        }
    }

    public MessageResponse ClearSuccess(Guid id)
    {
        lock (_gate) Find(id).SuccessCount = 0;
        return new MessageResponse { Message = "Success counter cleared." };
    }

    public MessageResponse ClearFails(Guid id)
    {
        lock (_gate)
        {
            var t = Find(id);
            t.TotalCount = t.SuccessCount;
            t.FailurePoints.Clear();
        }
        return new MessageResponse { Message = "Fails counter cleared." };
    }

    // ── Threads, tries, settings ──────────────────────────────────────────────

    public ExecutionSettingsDto Execution(Guid id)
    {
        lock (_gate) return Find(id).Execution;
    }

    public MaxThreadsResponse SetMaxThreads(Guid id, int maxThreads)
    {
        Require(maxThreads >= 1, "maxThreads must be at least 1.");
        lock (_gate) Find(id).Execution.LimitOfThreads = maxThreads;
        return new MaxThreadsResponse { MaxThreads = maxThreads };
    }

    public TriesResponse SetTries(Guid id, int tries)
    {
        Require(tries >= -1, "tries must be 0 or more, or -1 to run forever.");
        lock (_gate) return new TriesResponse { Tries = SetTries(Find(id), tries) };
    }

    public AddTriesResponse AddTries(Guid id, int count)
    {
        Require(count >= 1 || count == -1, "count must be 1 or more, or -1 to run forever.");
        lock (_gate)
        {
            var t = Find(id);
            var current = t.Execution.NumberOfTries!.Value;
            return new AddTriesResponse { Count = count, Tries = SetTries(t, count == -1 || current == -1 ? -1 : current + count) };
        }
    }

    /// <summary>Merges the fields that are set into the task's execution settings.</summary>
    public MessageResponse SetExecution(Guid id, ExecutionSettingsDto dto)
    {
        Require(dto.LimitOfThreads is null or >= 1, "limitOfThreads must be at least 1.");
        Require(dto.NumberOfTries is null or >= -1, "numberOfTries must be 0 or more, or -1 to run forever.");
        lock (_gate)
        {
            var t = Find(id);
            foreach (var property in typeof(ExecutionSettingsDto).GetProperties())
            {
                if (property.GetValue(dto) is { } value)
                    property.SetValue(t.Execution, value);
            }
            StartIfReady(t);
        }
        return new MessageResponse { Message = "Execution settings updated." };
    }

    public SchedulerSettingsDto Scheduler(Guid id)
    {
        lock (_gate) return Find(id).Scheduler;
    }

    /// <summary>Replaces the scheduler settings, once the fields that the chosen period needs are there.</summary>
    public MessageResponse SetScheduler(Guid id, SchedulerSettingsDto s)
    {
        Field(true, s.IsActive, "isActive");
        var period = Field(true, s.ExecutePeriod, "executePeriod")!.Value;
        var dated = period is not (ExecutePeriod.OnDemand or ExecutePeriod.NULL);
        var repeating = dated && period != ExecutePeriod.OneTime;
        s.StartDateType = Field(dated, s.StartDateType, "startDateType");
        s.StartDate = Field(s.StartDateType == StartDateType.OnDate, s.StartDate, "startDate");
        s.RepeatType = Field(repeating, s.RepeatType, "repeatType");
        s.RepeatCountDayRange = Field(repeating && s.RepeatType != RepeatType.Continued, s.RepeatCountDayRange, "repeatCountDayRange");
        s.EndDateType = Field(repeating, s.EndDateType, "endDateType");
        s.EndDate = Field(s.EndDateType == EndDateType.OnDate, s.EndDate, "endDate");
        s.RepeatCountTotalRange = Field(s.EndDateType == EndDateType.Count, s.RepeatCountTotalRange, "repeatCountTotalRange");
        s.Intervals = repeating ? s.Intervals : null;
        s.StopExecutionOutsideOfIntervals = repeating ? s.StopExecutionOutsideOfIntervals : null;
        s.DaysOfWeek = Field(period == ExecutePeriod.EveryWeek, s.DaysOfWeek is { Count: > 0 } ? s.DaysOfWeek : null, "daysOfWeek");
        s.DaysOfMonth = Field(period == ExecutePeriod.EveryMonth, s.DaysOfMonth, "daysOfMonth");
        s.FileName = Field(period == ExecutePeriod.OnDemand, s.FileName, "fileName");
        s.IsNeedDeleteFile = Field(period == ExecutePeriod.OnDemand, s.IsNeedDeleteFile, "isNeedDeleteFile");
        s.AttemptsRange ??= "1";
        s.IsClearSuccess ??= false;
        lock (_gate) Find(id).Scheduler = s;
        return new MessageResponse { Message = "Scheduler settings replaced." };
    }

    public InputSettingsDto Config(Guid id)
    {
        lock (_gate) return new InputSettingsDto { Settings = Find(id).Settings.ToList() };
    }

    /// <summary>Applies each entry to the user setting of the same name; the others are skipped.</summary>
    public InputSettingsApplyResponse SetConfig(Guid id, InputSettingsDto dto)
    {
        var result = new InputSettingsApplyResponse();
        lock (_gate)
        {
            var settings = Find(id).Settings;
            foreach (var entry in dto.Settings)
            {
                var setting = settings.FirstOrDefault(s => s.Name == entry.Name);
                if (setting is not null)
                    setting.Value = entry.Value;
                (setting is null ? result.Skipped : result.Applied).Add(entry.Name);
            }
        }
        return result;
    }

    // ── Instances and sessions ────────────────────────────────────────────────

    public List<InstanceMetadataDto> Instances()
    {
        lock (_gate) return _tasks.Values.Select(t => t.Instance).OfType<InstanceMetadataDto>().ToList();
    }

    public InstanceMetadataDto Instance(int port)
        => Instances().FirstOrDefault(i => i.Port == port)
           ?? throw new ApiFailure(404, "not_found", $"No browser instance on port {port}.");

    public SessionListResponse Sessions(Guid? taskId, string? projectName, int skip, int take)
    {
        List<SessionDto> open;
        lock (_gate) open = _tasks.Values.Select(t => t.Session).OfType<SessionDto>().ToList();
        open = open
            .Where(s => taskId is null || s.TaskId == taskId)
            .Where(s => string.IsNullOrEmpty(projectName) || string.Equals(s.ProjectName, projectName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.OpenedAt)
            .ToList();
        return new SessionListResponse { Total = open.Count, Sessions = open.Skip(skip).Take(take > 0 ? take : int.MaxValue).ToList() };
    }

    public SessionDto Session(string sessionId)
    {
        lock (_gate) return FindBySession(sessionId).Session!;
    }

    /// <summary>Completes a session as a successful run; the next try opens a new session, else the task completes.</summary>
    public SessionCompleteResponse Complete(string sessionId)
    {
        lock (_gate)
        {
            var t = FindBySession(sessionId);
            CloseSession(t);
            t.SuccessCount++;
            t.TotalCount++;
            t.ConsecutiveFailures = 0;
            var tries = t.Execution.NumberOfTries!.Value;
            if (tries > 0)
                t.Execution.NumberOfTries = --tries;
            if (tries != 0)
            {
                OpenSession(t);
            }
            else
            {
                t.Status = TaskRunStatus.Complete;
                t.Instance = null;
            }
            return new SessionCompleteResponse { SessionId = sessionId, TaskId = t.Info.Id, Completed = true };
        }
    }

    /// <summary>Waits up to timeoutSeconds (clamped to 1-60) for session events, and returns those of the window.</summary>
    public async Task<SessionEventsResult> WaitForEventsAsync(int timeoutSeconds, CancellationToken ct)
    {
        timeoutSeconds = Math.Clamp(timeoutSeconds, 1, 60);
        var since = DateTime.UtcNow;
        var deadline = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), ct);
        while (true)
        {
            Task signal;
            lock (_gate)
            {
                var events = _events.Where(e => e.At >= since).ToList();
                if (events.Count > 0 || deadline.IsCompleted)
                    return new SessionEventsResult { Events = events, TimeoutSeconds = timeoutSeconds };
                signal = _eventSignal.Task;
            }
            await Task.WhenAny(signal, deadline).ConfigureAwait(false);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private PoolTask Find(Guid id)
        => _tasks.TryGetValue(id, out var task) ? task : throw new ApiFailure(404, "not_found", $"No task {id}.");

    private PoolTask FindBySession(string sessionId)
        => _tasks.Values.FirstOrDefault(t => t.Session?.Id == sessionId)
           ?? throw (_closedSessions.Contains(sessionId)
               ? new ApiFailure(409, "no_active_interaction", $"Session {sessionId} is no longer open.")
               : new ApiFailure(404, "not_found", $"No session {sessionId}."));

    private TaskStatusResponse Start(PoolTask t)
    {
        if (t.Instance is null)
        {
            var port = _nextPort++;
            t.Instance = new InstanceMetadataDto
            {
                BrowserType = t.Info.BrowserType,
                Port = port,
                ProfileDirectory = Path.Combine(Path.GetTempPath(), "zennoposter-profiles", port.ToString()),
            };
            t.Status = TaskRunStatus.Perform;
            OpenSession(t);
        }
        return StatusOf(t);
    }

    // A READY task with tries to run starts.
    private void StartIfReady(PoolTask t)
    {
        if (t.Status == TaskRunStatus.Newbie && t.Execution.NumberOfTries != 0)
            Start(t);
    }

    private int SetTries(PoolTask t, int tries)
    {
        t.Execution.NumberOfTries = tries;
        StartIfReady(t);
        return tries;
    }

    private static TaskStatusResponse StatusOf(PoolTask t) => new() { TaskId = t.Info.Id, Status = t.Status };

    private void OpenSession(PoolTask t)
    {
        t.Session = new SessionDto
        {
            Id = Guid.NewGuid().ToString("N"),
            TaskId = t.Info.Id,
            ProjectName = t.Info.Name,
            InstancePort = t.Instance!.Port,
            OpenedAt = DateTime.UtcNow,
        };
        Publish("opened", t.Session);
    }

    private void CloseSession(PoolTask t)
    {
        if (t.Session is null)
            return;
        _closedSessions.Add(t.Session.Id);
        Publish("closed", t.Session);
        t.Session = null;
    }

    // Records an event and wakes the waiting long-polls; events older than any window are dropped.
    private void Publish(string kind, SessionDto session)
    {
        var now = DateTime.UtcNow;
        _events.RemoveAll(e => e.At < now.AddMinutes(-2));
        _events.Add(new SessionEventDto { Kind = kind, SessionId = session.Id, TaskId = session.TaskId, At = now });
        _eventSignal.TrySetResult();
        _eventSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static List<InputSettingDto> ReadSettings(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<InputSettingsDto>(File.ReadAllText(path), JsonSerializerOptions.Web)?.Settings ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private static void Require(bool ok, string message)
    {
        if (!ok)
            throw new ApiFailure(400, "invalid_argument", message);
    }

    // The value of a field that applies (400 when it is missing), or null for one that does not.
    private static T? Field<T>(bool applies, T? value, string name)
    {
        Require(!applies || (object?)value is not (null or ""), $"{name} is required with these scheduler settings.");
        return applies ? value : default;
    }
}
