/*
 * Runs each MCP tool end to end through the fixture's clients, the way an MCP client would call
 * it. Most tests create a task from the fixture's project file, drive it with one tool, and read
 * the effect back through another. BodyAsync fails the test unless the envelope reports success,
 * so tests that expect a refusal call McpFixture.CallAsync directly and inspect the whole
 * envelope. All tests share one fixture and its servers, so state can carry over between them. For
 * that reason, assertions look for the test's own task id instead of counting every task.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Testing;

namespace CyneRex.AI.MCP.ZennoPoster.Tests;

/// <summary>Each job of the MCP server, called as a client calls it, against the PublicApi stand-in.</summary>
public class JobTests(McpFixture api) : IClassFixture<McpFixture>
{
    /// <summary>
    /// ToString returns a string property's raw text but the JSON text of an array, which is why
    /// the applied and skipped lists below are compared as literal JSON arrays.
    /// </summary>
    private static string Text(JsonElement e, string name) => e.GetProperty(name).ToString();

    /// <summary>
    /// Reads the task's state body from tasks_state, which holds status, counters and failure
    /// points.
    /// </summary>
    private async Task<JsonElement> StateAsync(string taskId) => await api.BodyAsync("tasks_state", new { taskId });

    private async Task<string> OpenSessionAsync(string taskId)
    {
        var list = await api.BodyAsync("sessions_list", new { taskId });
        // Takes the first session listed for the task, so the task must already be started; with
        // no sessions, the [0] index throws.
        return Text(list.GetProperty("sessions")[0], "id");
    }

    [Fact]
    public async Task Capabilities_lists_the_operations_of_the_key()
    {
        var body = await api.BodyAsync("capabilities");
        // The full key is expected to report tier T3 with tasks.create marked available.
        Assert.Equal("T3", Text(body, "tier"));
        var create = body.GetProperty("operations").EnumerateArray().Single(o => Text(o, "operation") == "tasks.create");
        Assert.True(create.GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task TasksList_Info_State_describe_a_created_task()
    {
        var id = await api.CreateTaskAsync();
        var list = await api.BodyAsync("tasks_list");
        Assert.Contains(list.GetProperty("tasks").EnumerateArray(), t => Text(t, "id") == id);
        var info = await api.BodyAsync("tasks_info", new { taskId = id });
        // The task's name is expected to be the project file's name without its extension.
        Assert.Equal(Path.GetFileNameWithoutExtension(api.ProjectPath), Text(info, "name"));
        // A created task that has never been started is expected to report Newbie.
        Assert.Equal("Newbie", Text(await StateAsync(id), "status"));
    }

    [Fact]
    public async Task TasksCreate_then_TasksDelete_removes_the_task()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_delete", new { taskId = id });
        // CallAsync is used here because BodyAsync would fail the test on this unsuccessful
        // envelope; the API's 404 arrives in body.statusCode.
        var info = await McpFixture.CallAsync(api.Full, "tasks_info", new { taskId = id });
        Assert.Equal(404, info.GetProperty("body").GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task TasksStart_Stop_Interrupt_drive_the_run()
    {
        var id = await api.CreateTaskAsync();
        Assert.Equal("Perform", Text(await api.BodyAsync("tasks_start", new { taskId = id }), "status"));
        Assert.Equal("Stop", Text(await api.BodyAsync("tasks_stop", new { taskId = id }), "status"));
        // Starting again gives tasks_interrupt a running task to act on.
        await api.BodyAsync("tasks_start", new { taskId = id });
        Assert.Equal("Stop", Text(await api.BodyAsync("tasks_interrupt", new { taskId = id }), "status"));
        var state = await StateAsync(id);
        // After one stop and one interrupt, totalCount is expected to be 1, and the interrupt is
        // recorded as the first failure point.
        Assert.Equal(1, state.GetProperty("totalCount").GetInt32());
        Assert.Equal("Interrupted", Text(state.GetProperty("failurePoints")[0], "exceptionMessage"));
    }

    [Fact]
    public async Task TasksSuccessClear_and_FailsClear_reset_the_counters()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_start", new { taskId = id });
        // The first run completes its session, which counts as a success; the second run is
        // interrupted, which counts as a failure.
        await api.BodyAsync("sessions_complete", new { sessionId = await OpenSessionAsync(id) });
        await api.BodyAsync("tasks_start", new { taskId = id });
        await api.BodyAsync("tasks_interrupt", new { taskId = id });

        await api.BodyAsync("tasks_fails_clear", new { taskId = id });
        var state = await StateAsync(id);
        // After clearing failures, the expected state is successCount 1, totalCount 1 and no
        // failure points, so the success survives the clear.
        Assert.Equal((1, 1, 0), (state.GetProperty("successCount").GetInt32(), state.GetProperty("totalCount").GetInt32(), state.GetProperty("failurePoints").GetArrayLength()));
        await api.BodyAsync("tasks_success_clear", new { taskId = id });
        Assert.Equal(0, (await StateAsync(id)).GetProperty("successCount").GetInt32());
    }

    [Fact]
    public async Task TasksThreadsSet_is_read_back_by_TasksThreadsMaxGet()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_threads_set", new { taskId = id, maxThreads = 3 });
        Assert.Equal(3, (await api.BodyAsync("tasks_threads_max_get", new { taskId = id })).GetProperty("maxThreads").GetInt32());
    }

    [Fact]
    public async Task TasksTriesSet_and_Add_are_read_back_by_TasksTriesGet()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_tries_set", new { taskId = id, tries = 2 });
        // Setting tries to 2 and then adding 3 gives 5; tasks_tries_add returns the new total.
        Assert.Equal(5, (await api.BodyAsync("tasks_tries_add", new { taskId = id, count = 3 })).GetProperty("tries").GetInt32());
        Assert.Equal(5, (await api.BodyAsync("tasks_tries_get", new { taskId = id })).GetProperty("tries").GetInt32());
        // Perform is expected even though tasks_start was never called in this test.
        Assert.Equal("Perform", Text(await StateAsync(id), "status"));
    }

    [Fact]
    public async Task TasksSettingsExecutionSet_merges_into_what_Get_returns()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_settings_execution_set", new { taskId = id, settings = new { priority = 100, proxy = "UseProxy" } });
        var settings = await api.BodyAsync("tasks_settings_execution_get", new { taskId = id });
        // Only priority and proxy are sent, yet limitOfThreads still reads 1, so the set merges
        // into the existing settings instead of replacing them.
        Assert.Equal((100, "UseProxy", 1), (settings.GetProperty("priority").GetInt32(), Text(settings, "proxy"), settings.GetProperty("limitOfThreads").GetInt32()));
    }

    [Fact]
    public async Task TasksSettingsSchedulerSet_replaces_what_Get_returns()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_settings_scheduler_set", new
        {
            taskId = id,
            settings = new { isActive = false, executePeriod = "OnDemand", fileName = "trigger.txt", isNeedDeleteFile = true },
        });
        var settings = await api.BodyAsync("tasks_settings_scheduler_get", new { taskId = id });
        // The scheduler set sends a whole settings object, and tasks_settings_scheduler_get
        // returns the values it sent.
        Assert.Equal(("OnDemand", "trigger.txt"), (Text(settings, "executePeriod"), Text(settings, "fileName")));
    }

    [Fact]
    public async Task TasksConfigSet_takes_a_bare_array_and_applies_by_name()
    {
        var id = await api.CreateTaskAsync();
        // settings is a bare array of name/value pairs, not an object.
        var result = await api.BodyAsync("tasks_config_set", new
        {
            taskId = id,
            settings = new[] { new { name = "Count", value = "9" }, new { name = "Missing", value = "1" } },
        });
        // Count exists in the project file and is applied; Missing does not and is skipped.
        Assert.Equal(("[\"Count\"]", "[\"Missing\"]"), (Text(result, "applied"), Text(result, "skipped")));
        var config = await api.BodyAsync("tasks_config_get", new { taskId = id });
        // Count is the first project setting, and its value changes from 3 to 9.
        Assert.Equal("9", Text(config.GetProperty("settings")[0], "value"));
    }

    [Fact]
    public async Task InstancesList_Show_Hide_work_on_a_started_task_instance()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_start", new { taskId = id });
        // The session's instancePort serves as the instanceId for the instance tools below.
        var port = (await api.BodyAsync("sessions_list", new { taskId = id })).GetProperty("sessions")[0].GetProperty("instancePort").GetInt32();
        var instances = await api.BodyAsync("instances_list");
        Assert.Contains(instances.GetProperty("instances").EnumerateArray(), i => i.GetProperty("port").GetInt32() == port);
        Assert.True((await api.BodyAsync("instances_show", new { instanceId = port })).GetProperty("ok").GetBoolean());
        Assert.True((await api.BodyAsync("instances_hide", new { instanceId = port })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task SessionsList_Info_Complete_finish_the_run()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_start", new { taskId = id });
        var sessionId = await OpenSessionAsync(id);
        Assert.Equal(id, Text(await api.BodyAsync("sessions_info", new { sessionId }), "taskId"));
        // summary is an optional argument to sessions_complete.
        Assert.True((await api.BodyAsync("sessions_complete", new { sessionId, summary = "done" })).GetProperty("completed").GetBoolean());
        var state = await StateAsync(id);
        // Completing the only session is expected to set the status to Complete and successCount
        // to 1.
        Assert.Equal(("Complete", 1), (Text(state, "status"), state.GetProperty("successCount").GetInt32()));
    }

    [Fact]
    public async Task SessionsEvents_returns_the_session_opened_inside_the_window()
    {
        var id = await api.CreateTaskAsync();
        // The events call is started but not awaited yet, and it may wait up to 20 seconds for an
        // event.
        var events = api.BodyAsync("sessions_events", new { timeoutSeconds = 20 });
        // The one-second pause lets the pending events call reach the server before the task
        // starts, so the opened event falls inside its window.
        await Task.Delay(1000);
        await api.BodyAsync("tasks_start", new { taskId = id });
        var opened = (await events).GetProperty("events")[0];
        Assert.Equal(("opened", id), (Text(opened, "kind"), Text(opened, "taskId")));
    }

    [Fact]
    public async Task An_API_403_comes_back_as_a_structured_failure_body()
    {
        var id = await api.CreateTaskAsync();
        // The read-only key lacks task:control, so the API's 403 comes back inside a failure
        // envelope.
        var response = await McpFixture.CallAsync(api.ReadOnly, "tasks_start", new { taskId = id });
        Assert.False(response.GetProperty("success").GetBoolean());
        var body = response.GetProperty("body");
        Assert.Equal((403, "missing_scope", "task:control"), (body.GetProperty("statusCode").GetInt32(), Text(body, "error"), Text(body, "required")));
        // current lists the scopes the key does hold, which include task:read.
        Assert.Contains("task:read", Text(body, "current"));
    }

    [Fact]
    public async Task The_uow_id_of_the_MCP_request_reaches_the_API()
    {
        await api.BodyAsync("tasks_list");
        // The PublicApi host logs through fake logging, so its log records can be read back here.
        var logged = api.PublicApi.Services.GetFakeLogCollector().GetSnapshot();
        // Only the Full client sends X-Zenno-Uow-Id, and the log line shows that the MCP server
        // passed the header on to the API request.
        Assert.Contains(logged, r => r.Message.Contains("GET /api/v1/tasks X-Zenno-Uow-Id: " + McpFixture.UowId));
    }

    [Fact]
    public async Task A_second_SessionsComplete_gets_the_API_409()
    {
        var id = await api.CreateTaskAsync();
        await api.BodyAsync("tasks_start", new { taskId = id });
        var sessionId = await OpenSessionAsync(id);
        await api.BodyAsync("sessions_complete", new { sessionId });
        // Completing the same session a second time is expected to return 409
        // no_active_interaction from the API.
        var again = await McpFixture.CallAsync(api.Full, "sessions_complete", new { sessionId });
        Assert.Equal((409, "no_active_interaction"), (again.GetProperty("body").GetProperty("statusCode").GetInt32(), Text(again.GetProperty("body"), "error")));
    }

    [Fact]
    public async Task An_invalid_task_GUID_is_refused_before_any_API_call()
    {
        // The MCP server checks the GUID itself, so the envelope carries an error message and no
        // body from any API response.
        var response = await McpFixture.CallAsync(api.ReadOnly, "tasks_state", new { taskId = "not-a-guid" });
        Assert.Equal("'not-a-guid' is not a valid task GUID.", Text(response, "error"));
        Assert.False(response.TryGetProperty("body", out _));
    }
}
