// Stand-in for the ZennoPoster runner's PublicApi: serves its routes under /api/v1 from an in-memory
// task pool (TaskPool), with the keys, tiers and scopes of appsettings.json.
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.ZennoPoster.Dtos;
using ZennoPoster.PublicApi;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var keys = builder.Configuration.GetSection("Keys").GetChildren().ToDictionary(
    k => k.Key,
    k => (Tier: int.Parse(k["Tier"]!.TrimStart('T')), Scopes: k.GetSection("Scopes").Get<string[]>() ?? []));
var operations = new List<(string Operation, string? Scope, int Tier)>();
var pool = new TaskPool();
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    app.Logger.LogInformation("{Method} {Path} X-Zenno-Uow-Id: {UowId}",
        ctx.Request.Method, ctx.Request.Path, ctx.Request.Headers["X-Zenno-Uow-Id"].ToString());
    await next();
});

var api = app.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
{
    try
    {
        return await next(ctx);
    }
    catch (ApiFailure f)
    {
        return Results.Json(new { error = f.Error, message = f.Message, required = f.Required, current = f.Current }, statusCode: f.StatusCode);
    }
});

// Why a key can't use an operation (missing_scope, tier_too_low), or null when it can.
string? Denial((int Tier, string[] Scopes) key, string? scope, int tier)
    => scope is not null && !key.Scopes.Contains(scope) ? "missing_scope" : key.Tier < tier ? "tier_too_low" : null;

(int Tier, string[] Scopes) Demand(HttpContext ctx, string? scope, int tier)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !keys.TryGetValue(header[7..].Trim(), out var key))
        throw new ApiFailure(401, "invalid_key", "A valid API key is required.");
    return Denial(key, scope, tier) switch
    {
        "missing_scope" => throw new ApiFailure(403, "missing_scope", $"The key lacks the scope {scope}.", scope, string.Join(",", key.Scopes)),
        "tier_too_low" => throw new ApiFailure(403, "tier_too_low", $"The operation needs tier T{tier}.", $"T{tier}", $"T{key.Tier}"),
        _ => key,
    };
}

// Calls that start a READY task are gated like tasks.start.
void GateStart(HttpContext ctx, Guid id, int tries)
{
    if (tries != 0 && pool.IsReady(id))
        Demand(ctx, "task:control", 2);
}

void Map(string method, string pattern, string operation, string? scope, int tier, Delegate handler)
{
    operations.Add((operation, scope, tier));
    api.MapMethods(pattern, [method], handler).AddEndpointFilter(async (ctx, next) =>
    {
        Demand(ctx.HttpContext, scope, tier);
        return await next(ctx);
    });
}

Map("GET", "capabilities", "capabilities", null, 0, (HttpContext ctx) =>
{
    var key = Demand(ctx, null, 0);
    return new CapabilitiesManifest
    {
        Tier = $"T{key.Tier}",
        Scopes = key.Scopes.ToList(),
        Operations = operations.Select(o => (o, Reason: Denial(key, o.Scope, o.Tier))).Select(d => new OperationCapability
        {
            Operation = d.o.Operation,
            Scope = d.o.Scope,
            Tier = $"T{d.o.Tier}",
            Available = d.Reason is null,
            Reason = d.Reason,
        }).ToList(),
    };
});

Map("GET", "tasks", "tasks.list", "task:read", 0, () => new { tasks = pool.List() });
Map("POST", "tasks", "tasks.create", "task:edit", 3, (CreateTaskByPathRequest r) => pool.Create(r.Path));
Map("GET", "tasks/{id:guid}", "tasks.info", "task:read", 0, (Guid id) => pool.Info(id));
Map("GET", "tasks/{id:guid}/state", "tasks.state", "task:read", 0, (Guid id) => pool.State(id));
Map("POST", "tasks/{id:guid}/start", "tasks.start", "task:control", 2, (Guid id) => pool.Start(id));
Map("POST", "tasks/{id:guid}/stop", "tasks.stop", "task:control", 2, (Guid id) => pool.Stop(id, interrupt: false));
Map("POST", "tasks/{id:guid}/interrupt", "tasks.interrupt", "task:control", 2, (Guid id) => pool.Stop(id, interrupt: true));
Map("DELETE", "tasks/{id:guid}", "tasks.delete", "task:edit", 1, (Guid id) =>
{
    pool.Delete(id);
    return Results.NoContent();
});
Map("POST", "tasks/{id:guid}/success/clear", "tasks.success.clear", "task:edit", 1, (Guid id) => pool.ClearSuccess(id));
Map("POST", "tasks/{id:guid}/fails/clear", "tasks.fails.clear", "task:edit", 1, (Guid id) => pool.ClearFails(id));
Map("GET", "tasks/{id:guid}/threads/max", "tasks.threads.get", "task:read", 0,
    (Guid id) => new MaxThreadsResponse { MaxThreads = pool.Execution(id).LimitOfThreads!.Value });
Map("PUT", "tasks/{id:guid}/threads/max", "tasks.threads.set", "task:edit", 1,
    (Guid id, SetMaxThreadsRequest r) => pool.SetMaxThreads(id, r.MaxThreads));
Map("GET", "tasks/{id:guid}/tries", "tasks.tries.get", "task:read", 0,
    (Guid id) => new TriesResponse { Tries = pool.Execution(id).NumberOfTries!.Value });
Map("PUT", "tasks/{id:guid}/tries", "tasks.tries.set", "task:edit", 1, (Guid id, SetTriesRequest r, HttpContext ctx) =>
{
    GateStart(ctx, id, r.Tries);
    return pool.SetTries(id, r.Tries);
});
Map("POST", "tasks/{id:guid}/tries/add", "tasks.tries.add", "task:edit", 1, (Guid id, AddTriesRequest r, HttpContext ctx) =>
{
    GateStart(ctx, id, r.Count);
    return pool.AddTries(id, r.Count);
});
Map("GET", "tasks/{id:guid}/settings/execution", "tasks.settings.execution.get", "task:read", 0, (Guid id) => pool.Execution(id));
Map("PUT", "tasks/{id:guid}/settings/execution", "tasks.settings.execution.set", "task:edit", 1,
    (Guid id, ExecutionSettingsDto dto, HttpContext ctx) =>
    {
        GateStart(ctx, id, dto.NumberOfTries ?? 0);
        return pool.SetExecution(id, dto);
    });
Map("GET", "tasks/{id:guid}/settings/scheduler", "tasks.settings.scheduler.get", "task:read", 0, (Guid id) => pool.Scheduler(id));
Map("PUT", "tasks/{id:guid}/settings/scheduler", "tasks.settings.scheduler.set", "task:edit", 1,
    (Guid id, SchedulerSettingsDto dto, HttpContext ctx) =>
    {
        // Activating the schedule is a deferred start.
        if (dto.IsActive == true)
            Demand(ctx, "task:control", 2);
        return pool.SetScheduler(id, dto);
    });
Map("GET", "tasks/{id:guid}/config", "tasks.config.get", "task:read", 0, (Guid id) => pool.Config(id));
Map("PUT", "tasks/{id:guid}/config", "tasks.config.set", "task:edit", 1, (Guid id, InputSettingsDto dto) => pool.SetConfig(id, dto));

Map("GET", "instances", "instances.list", "instance:read", 0, () => new { instances = pool.Instances() });
// The stand-in has no windows: showing or hiding an instance only checks that it runs.
var showOrHide = (int port) =>
{
    pool.Instance(port);
    return new { success = true };
};
Map("POST", "instances/{port:int}/show", "instances.show", "instance:control", 1, showOrHide);
Map("POST", "instances/{port:int}/hide", "instances.hide", "instance:control", 1, showOrHide);

Map("GET", "sessions", "sessions.list", "task:read", 0,
    (Guid? taskId, string? projectName, int? skip, int? take) => pool.Sessions(taskId, projectName, skip ?? 0, take ?? 0));
Map("GET", "sessions/events", "sessions.events", "task:read", 0,
    (int? timeoutSeconds, CancellationToken ct) => pool.WaitForEventsAsync(timeoutSeconds ?? 25, ct));
Map("GET", "sessions/{id}", "sessions.info", "task:read", 0, (string id) => pool.Session(id));
Map("POST", "sessions/{id}/complete", "sessions.complete", "task:control", 2, (string id, SessionCompleteRequest r) =>
{
    app.Logger.LogInformation("Session {SessionId} completed: {Summary}", id, r.Summary);
    return pool.Complete(id);
});

app.Run();
