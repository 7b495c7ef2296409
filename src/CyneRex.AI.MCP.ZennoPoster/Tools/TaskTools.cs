/*
 * Exposes the ZennoPoster runner's task pool as MCP tools, each a thin adapter that checks its
 * arguments and forwards one call to the injected API client. Every tool runs its body through
 * McpToolInvoker.InvokeAsync, passing the logger, the tool name and a short argument string, and
 * returns an McpToolResponse built with Ok or Fail. Task ids arrive as strings and are turned into
 * Guids by TryParseTaskId before any client call, so a malformed id produces a Fail result and the
 * runner is never contacted. Tools that take JSON settings first validate the id, then bind the
 * JsonElement to a DTO through ToolArgumentJson, so the error for a bad id is reported before the
 * error for bad JSON. No state is shared between calls apart from the two injected dependencies.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.DTOs;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

/// <summary>
/// Runner-scope MCP tools for ZennoPoster projects: listing,
/// state, and lifecycle control over the runner's task pool, mapping onto
/// <c>CyneRex.PublicApi.ZennoPoster.Dtos</c> one-to-one. Task ids are GUID strings as returned by
/// <c>TasksList</c>.
/// </summary>
public class TaskTools
{
    /// <summary>
    /// Client that every tool forwards to; each tool makes at most one call on it per invocation.
    /// </summary>
    private readonly IZennoPosterApiClient _api;
    /// <summary>
    /// Handed to McpToolInvoker.InvokeAsync on every call rather than written to directly in this
    /// class.
    /// </summary>
    private readonly ILogger<TaskTools> _logger;

    /// <summary>
    /// Both dependencies are stored as given, with no null checks, so a missing registration only
    /// shows up when a tool first uses the field.
    /// </summary>
    public TaskTools(IZennoPosterApiClient api, ILogger<TaskTools> logger)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Takes no arguments, so the argument string passed to the invoker is null instead of a
    /// key=value summary.
    /// </summary>
    [McpServerTool, Description(
        "Lists all tasks in the ZennoPoster runner's task pool (id, name, referenced project path). " +
        "Requires task:read (T0).")]
    public Task<McpToolResponse> TasksList(CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksList), async () =>
        {
            // The cancellation token is passed through to the client, so a cancelled MCP request
            // can end the call partway.
            var data = await _api.ListTasksAsync(cancellationToken).ConfigureAwait(false);
            // The list is wrapped in an object with a tasks property rather than returned bare, so
            // the payload is a JSON object instead of a top-level array.
            return McpToolResponse.Ok(new { tasks = data });
        }, null);

    /// <summary>
    /// The path is logged in full through the argument string, and its kind of project is not
    /// checked here.
    /// </summary>
    [McpServerTool, Description(
        "Adds a task to the ZennoPoster task pool for a project file that ALREADY EXISTS on the " +
        "runner's disk (.zp, .zpproj or .vsproj) — the equivalent of 'Add task' in the runner. " +
        "Pass the full absolute path; a project built in ProjectMaker must be saved first " +
        "(SaveProject) and referenced by that path. The task is created in the READY state and " +
        "nothing is executed: start it with TasksStart, or set its schedule/tries afterwards. " +
        "Returns the new task's id and name. Requires task:edit (T3).")]
    public Task<McpToolResponse> TasksCreate(
        [Description("Absolute path to an existing project file on the ZennoPoster machine, e.g. 'C:\\\\Bots\\\\MyBot.zp'. Allowed extensions: .zp, .zpproj, .vsproj.")]
        string path, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksCreate), async () =>
        {
            // Only null, empty or whitespace-only input is rejected here, for example "   "; a
            // relative path or a path with another extension is passed on unchanged to the client.
            if (string.IsNullOrWhiteSpace(path))
                return McpToolResponse.Fail("'path' is required: the absolute path of an existing project file on the ZennoPoster machine.");
            // The new task's id and name come from whatever the client returns; no id is generated
            // locally.
            var data = await _api.CreateTaskFromPathAsync(path, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"path={path}");

    [McpServerTool, Description(
        "Gets metadata for a single task: name, referenced project path, isSchedulerOwned flag " +
        "(true = created and owned by a scheduler job), creation time, settings type, browser " +
        "type. Requires task:read (T0).")]
    public Task<McpToolResponse> TasksInfo(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksInfo), async () =>
        {
            // Same guard as every id-based tool: when parsing fails, TryParseTaskId always sets
            // err, so the null-forgiving err! is sound and the client is never called.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            var data = await _api.GetTaskAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Gets a task's runtime state: status (Newbie/Perform/Stop/Fail/Complete), success/total " +
        "run counts, remaining tries, consecutive-failure counter, current thread count, and " +
        "failurePoints — one entry per running thread/instance with its last failure (a hard " +
        "stop or a continued OnError branch), including the failing actionId/groupId, the OnError " +
        "branch target (if any), the exception message, and a filtered/truncated snapshot of " +
        "project-level variables at the moment of failure. Requires task:read (T0).")]
    public Task<McpToolResponse> TasksState(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksState), async () =>
        {
            // The state object is passed through as returned, including any failure-point details
            // the client fills in.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            var data = await _api.GetTaskStateAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Starts a task — equivalent to pressing Play on it in the ZennoPoster runner. Requires task:control (T2).")]
    public Task<McpToolResponse> TasksStart(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksStart), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Starting is a single forward; no state check is made here, so starting a task that
            // is already running is left to the client and runner.
            var data = await _api.StartTaskAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Stops a running task gracefully (finishes current cycle then stops). Requires task:control (T2).")]
    public Task<McpToolResponse> TasksStop(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksStop), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Stop and Interrupt differ only in which client method they call; argument handling
            // is identical.
            var data = await _api.StopTaskAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Interrupts a running task immediately (aborts the current cycle instead of finishing it). " +
        "Requires task:control (T2).")]
    public Task<McpToolResponse> TasksInterrupt(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksInterrupt), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Any result or error for a task that is not running comes from the client, not from
            // this method.
            var data = await _api.InterruptTaskAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Removes a task from the ZennoPoster task pool — the equivalent of deleting it in the " +
        "runner's task list. Running threads are interrupted first. A task owned by a scheduler " +
        "job (isSchedulerOwned in TasksInfo) cannot be deleted this way: the call fails with " +
        "task_scheduler_owned. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksDelete(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksDelete), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // The client call yields no value, so the response is built locally once the awaited
            // call completes.
            await _api.DeleteTaskAsync(id, cancellationToken).ConfigureAwait(false);
            // The echoed id is the parsed Guid formatted in its default form, so
            // "{0A1B2C3D-0000-0000-0000-000000000001}" is returned as
            // "0a1b2c3d-0000-0000-0000-000000000001" rather than as the caller's raw string.
            return McpToolResponse.Ok(new { deleted = true, taskId = id.ToString() });
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Resets a task's success counter to zero, the same as clearing successes for the task in " +
        "the ZennoPoster runner. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksSuccessClear(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksSuccessClear), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Whatever the client reports after the reset is returned unchanged.
            var data = await _api.ClearSuccessAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Resets a task's fail counter to zero, the same as clearing fails for the task in the " +
        "ZennoPoster runner. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksFailsClear(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksFailsClear), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Same shape as the success reset, calling the fail-counter method instead.
            var data = await _api.ClearFailsAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Gets a task's thread LIMIT (max parallel threads a run may use). The number of currently " +
        "running threads is a different value — countOfThreads in TasksStateGet. Requires " +
        "task:read (T0).")]
    public Task<McpToolResponse> TasksThreadsMaxGet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksThreadsMaxGet), async () =>
        {
            // Reads the configured limit only; the live thread count belongs to the state object
            // returned by TasksState.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            var data = await _api.GetMaxThreadsAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Sets the maximum number of parallel threads for a task (at least 1). Returns the value " +
        "actually applied. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksThreadsSet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description("New maximum thread count (>= 1).")]
        int maxThreads, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksThreadsSet), async () =>
        {
            // maxThreads is included in the argument string so the requested value appears next to
            // the task id.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // No lower bound is checked here, so 0 or a negative value is passed to the client as
            // given; the client's result is what gets reported back.
            var data = await _api.SetMaxThreadsAsync(id, maxThreads, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}, maxThreads={maxThreads}");

    [McpServerTool, Description(
        "Gets a task's queued tries (run attempts waiting to execute). A value of -1 means the task " +
        "is set to run forever. Requires task:read (T0).")]
    public Task<McpToolResponse> TasksTriesGet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksTriesGet), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // A result of -1 is passed through unchanged and is not turned into a count.
            var data = await _api.GetTriesAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Adds tries (queued run attempts) to a task on top of its current count (count >= 1), or " +
        "pass -1 to make the task run forever, which is what the \"Perform infinitely\" button in " +
        "ZennoPoster does. Adding tries to a READY task starts it, so the call is gated like " +
        "TasksStart in that case. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksTriesAdd(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description("Number of tries to add (>= 1), or -1 to run forever. -1 does not add one try, it switches the task to endless execution.")]
        int count, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksTriesAdd), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // count is forwarded without range checks, so -1, 0 and other negative values all
            // reach AddTriesAsync and their handling lies there.
            var data = await _api.AddTriesAsync(id, count, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}, count={count}");

    [McpServerTool, Description(
        "Sets a task's tries (queued run attempts) to an absolute value (>= 0), replacing the " +
        "current count, or pass -1 to make the task run forever. A non-zero value on a READY task " +
        "starts it, so the call is gated like TasksStart in that case. Returns the value actually " +
        "applied. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksTriesSet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description("New absolute tries count (>= 0), or -1 to run forever until the task is stopped.")]
        int tries, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksTriesSet), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // tries is passed unchanged, including -1; SetTriesAsync replaces the count rather
            // than adding to it as AddTriesAsync does.
            var data = await _api.SetTriesAsync(id, tries, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}, tries={tries}");

    [McpServerTool, Description(
        "Gets a task's execution settings (thread limit, tries, priority, proxy mode, stop " +
        "conditions, timeout). Requires task:read (T0).")]
    public Task<McpToolResponse> TasksSettingsExecutionGet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksSettingsExecutionGet), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // The settings object is returned as the client builds it.
            var data = await _api.GetExecutionSettingsAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Updates a task's execution settings with merge semantics: only the fields you pass change, " +
        "omitted fields keep their current values. numberOfTries takes -1 to run forever, the same " +
        "as TasksTriesSet. A resulting non-zero tries value on a READY task starts it (gated like " +
        "TasksStart). Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksSettingsExecutionSet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description(
            "JSON object with the fields to change (omitted fields keep their current values): " +
            "limitOfThreads (int, >= 1), numberOfTries (int, 0+ or -1 = forever), priority (int: 10 low, " +
            "50 medium, 100 high, 100000 critical), proxy (DoNotUseProxy | IfPossible | " +
            "UseProxyWithoutRemove | UseProxy), proxyLabels (comma-separated string), groupLabels " +
            "(comma-separated string), maxNumOfSuccessStop (int, -1 = unlimited), maxNumOfFailStop " +
            "(int, -1 = unlimited), timeout (minutes, -1 = none), traceTask (bool), " +
            "performBadEndOnInterrupt (bool). Pass a JSON object, not a string.")]
        JsonElement settings, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksSettingsExecutionSet), async () =>
        {
            // The id is checked first, so a request with both a bad id and bad JSON reports only
            // the id error.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // err is reused as the out target; on success dto is the bound ExecutionSettingsDto,
            // which makes the later dto! sound.
            if (!ToolArgumentJson.TryParse<ExecutionSettingsDto>(settings, "settings", out var dto, out err))
                return McpToolResponse.Fail(err!);
            // Fields left out of the JSON are not filled in here; merging them with current values
            // is up to SetExecutionSettingsAsync.
            var data = await _api.SetExecutionSettingsAsync(id, dto!, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Gets a task's scheduler settings in the same shape TasksSettingsSchedulerSet accepts. " +
        "Fields irrelevant to the chosen executePeriod/repeatType/endDateType are null. Requires " +
        "task:read (T0).")]
    public Task<McpToolResponse> TasksSettingsSchedulerGet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksSettingsSchedulerGet), async () =>
        {
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // The returned shape is meant to be edited and sent back through
            // TasksSettingsSchedulerSet.
            var data = await _api.GetSchedulerSettingsAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Replaces a task's scheduler settings (when/how often it auto-runs). Field requirements " +
        "depend on the chosen executePeriod/repeatType/endDateType — see field descriptions. " +
        "Activating the schedule (isActive:true) is a deferred start of the project, so it is " +
        "gated like TasksStart. Requires task:edit (T1).")]
    public Task<McpToolResponse> TasksSettingsSchedulerSet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description(
            "Full replacement scheduler settings as a JSON object (pass an object, not a string). Start " +
            "from what TasksSettingsSchedulerGet returns and edit it. Fields: isActive (bool, " +
            "required); executePeriod (OneTime | EveryDay | EveryWeek | EveryMonth | OnDemand | NULL, " +
            "required; NULL = no schedule); attemptsRange (string 'n' or 'a-b', default '1'); " +
            "isClearSuccess (bool). For every period except OnDemand/NULL: startDateType (Immediately " +
            "| OnDate) and startDate ('MM/dd/yyyy HH:mm:ss', machine local time) when OnDate. For " +
            "every period except OnDemand/OneTime/NULL: repeatType (Continued | ContinuedWithPause | " +
            "Regularly | Count) with repeatCountDayRange ('n' or 'a-b') unless Continued, and " +
            "endDateType (Infinity | OnDate | Count) with endDate when OnDate or " +
            "repeatCountTotalRange when Count; optional intervals (array of 'HH:mm-HH:mm') and " +
            "stopExecutionOutsideOfIntervals (bool). EveryWeek also needs daysOfWeek (array of " +
            "English day names); EveryMonth needs daysOfMonth ('1,5,10'); OnDemand needs fileName " +
            "and isNeedDeleteFile (bool).")]
        JsonElement settings, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksSettingsSchedulerSet), async () =>
        {
            // Same order as the execution-settings setter: id parse, then JSON binding, then one
            // client call.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Binding only maps JSON onto SchedulerSettingsDto; the rules about which fields each
            // executePeriod needs are not checked in this method.
            if (!ToolArgumentJson.TryParse<SchedulerSettingsDto>(settings, "settings", out var dto, out err))
                return McpToolResponse.Fail(err!);
            // The whole DTO goes to the client as one replacement.
            var data = await _api.SetSchedulerSettingsAsync(id, dto!, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Gets a task's user settings (name/value/bound-variable triples) — the unified view covering " +
        "both a raw InputSettings block and a BotUI form; which kind the project uses is " +
        "TasksInfo's settingsType. Requires task:read (T0).")]
    public Task<McpToolResponse> TasksConfigGet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksConfigGet), async () =>
        {
            // Forwards to GetConfigAsync with no filtering, so every entry the client returns
            // reaches the caller.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            var data = await _api.GetConfigAsync(id, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    [McpServerTool, Description(
        "Updates a task's user settings. Call TasksConfigGet first to see the current settings " +
        "and their names — settings not present in the request are left as-is; the response " +
        "reports which names were applied and which were skipped (matched nothing). Requires " +
        "task:edit (T1).")]
    public Task<McpToolResponse> TasksConfigSet(
        [Description("Task GUID, as returned by TasksList.")]
        string taskId,
        [Description(
            "Settings to change as a JSON object {\"settings\": [{\"name\": ..., \"value\": ..., " +
            "\"variable\": ...}, ...]}; a bare JSON array of those entries is accepted too. " +
            "Pass JSON, not a string.")]
        JsonElement settings, CancellationToken cancellationToken = default) =>
        McpToolInvoker.InvokeAsync(_logger, nameof(TasksConfigSet), async () =>
        {
            // Parses the id before touching the settings JSON, matching the other setters.
            if (!TryParseTaskId(taskId, out var id, out var err)) return McpToolResponse.Fail(err!);
            // Uses the local helper rather than ToolArgumentJson.TryParse directly, so a bare
            // array and an enveloped object both bind.
            if (!TryParseInputSettings(settings, out var dto, out err))
                return McpToolResponse.Fail(err!);
            // The applied and skipped names in the response come from the client; nothing here
            // matches names against the current config.
            var data = await _api.SetConfigAsync(id, dto!, cancellationToken).ConfigureAwait(false);
            return McpToolResponse.Ok(data);
        }, $"taskId={taskId}");

    /// <summary>
    /// Unwraps the { settings } envelope and accepts the bare-array shorthand for
    /// TasksConfigSet (a JSON array of setting entries instead of an object).
    /// </summary>
    private static bool TryParseInputSettings(JsonElement raw, out InputSettingsDto? dto, out string? error)
    {
        // Set first because an out parameter must be assigned on every path, including the early
        // return below.
        dto = null;
        // The outer shape is checked first, and on failure its error is returned unchanged as this
        // method's error.
        if (!ToolArgumentJson.TryUnwrap(raw, "settings", out var value, out error))
            return false;
        // Only an array is rewritten; an object goes straight to the final parse.
        if (value.ValueKind == JsonValueKind.Array)
        {
            // A bare array of entries is wrapped into the { settings } envelope.
            using var doc = JsonDocument.Parse($"{{\"settings\":{value.GetRawText()}}}");
            // Clone is required because doc is disposed when the if block ends, and a JsonElement
            // that still pointed into it would be unusable in the parse below.
            value = doc.RootElement.Clone();
        }
        // Both shapes end here under the same argument name "settings", so error text matches
        // whichever form the caller sent.
        return ToolArgumentJson.TryParse<InputSettingsDto>(value, "settings", out dto, out error);
    }

    /// <summary>
    /// Guid.TryParse accepts the usual text forms (plain 32 digits, hyphenated, braced,
    /// parenthesised), and on failure leaves id as Guid.Empty.
    /// </summary>
    private static bool TryParseTaskId(string? taskId, out Guid id, out string? error)
    {
        // A null taskId also lands in the false branch, since Guid.TryParse returns false for
        // null.
        if (Guid.TryParse(taskId, out id))
        {
            error = null;
            return true;
        }
        // The raw input is echoed so the caller sees what was rejected: "abc" gives "'abc' is not
        // a valid task GUID.", and null gives "'' is not a valid task GUID." because null
        // interpolates as empty.
        error = $"'{taskId}' is not a valid task GUID.";
        return false;
    }
}
