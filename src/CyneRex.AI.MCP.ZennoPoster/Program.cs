/*
 * Builds and runs an ASP.NET Core host that exposes ZennoPoster runner operations as MCP tools
 * over Streamable HTTP. Startup layers configuration in order: an optional ASPNETCORE_URLS value,
 * overrides taken from the legacy section, binding of ZennoPosterApiOptions, and an optional API
 * key read from standard input that replaces the bound one. One singleton API client is shared by
 * the tool classes. A middleware gate runs ahead of the MCP endpoint, so rejected requests never
 * reach a tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Interfaces;
using CyneRex.AI.MCP.ZennoPoster.Options;
using CyneRex.AI.MCP.ZennoPoster.Services;
using CyneRex.AI.MCP.ZennoPoster.Tools;
using CyneRex.AI.McpHosting;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // ASPNETCORE_URLS support; command-line args are re-added so they still win.
        var aspnetcoreUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        if (!string.IsNullOrWhiteSpace(aspnetcoreUrls))
        {
            // Later configuration sources override earlier ones, so this in-memory entry beats the
            // default "urls" value.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["urls"] = aspnetcoreUrls
            });

            // Arguments are appended again only when some exist, because an empty list adds
            // nothing.
            if (args.Length > 0)
            {
                builder.Configuration.AddCommandLine(args);
            }
        }

        // MCP server over HTTP (Streamable HTTP transport).
        builder.Services
            .AddMcpServer(o =>
            {
                // This text is sent to MCP clients and describes the four tool classes registered
                // below, so keep it in step with their behaviour.
                o.ServerInstructions =
                    "You are managing the ZennoPoster RUNNER — a pool of scheduled tasks (task = a project + its run settings), " +
                    "not the ProjectMaker editor. Use the Tasks* tools to list/inspect tasks and start/stop/interrupt them; use " +
                    "the Instances* tools only to observe running browser instances (list them, read metadata, show/hide a window " +
                    "by port) — starting or releasing instances is NOT possible through this API, and browser interaction " +
                    "(tabs, elements, DOM) is NOT available here, it is served by a separate instance-zp MCP server. " +
                    "Use the Sessions* tools to see the open WaitForUserAction windows and complete them: an open window is a " +
                    "task explicitly waiting on a human step, so the port it names is usually the one worth driving — but " +
                    "interacting with a runner instance needs no open session. " +
                    "Your effective permissions depend on the ApiKey this server was started with (read-only vs. control tiers, " +
                    "and which scopes are granted) — every tool call transparently surfaces PublicApi's 401/403/409 as a " +
                    "structured failure body when the key doesn't allow an operation. Call the Capabilities tool first to see " +
                    "exactly which operations your key can use right now and why any are blocked, instead of probing for errors.";
            })
            .WithHttpTransport()
            .WithTools<TaskTools>()
            .WithTools<InstanceTools>()
            .WithTools<SessionTools>()
            .WithTools<CapabilitiesTools>();

        // --- Config migration -------------------------------------------------
        // Values found under the legacy 'ZennoPosterApi' section are fed in as
        // in-memory overrides for the 'ZennoPoster' section, and a deprecation
        // warning is written once at startup.
        IDictionary<string, string> legacyOverrides = LegacyConfigSection.ResolveOverrides(
            builder.Configuration.AsEnumerable(), ZennoPosterApiOptions.LegacySectionName, ZennoPosterApiOptions.SectionName);
        // The overrides are added after every other source, so a legacy value takes precedence
        // over the same key already present under 'ZennoPoster'.
        if (legacyOverrides.Count > 0)
        {
            builder.Configuration.AddInMemoryCollection(legacyOverrides);
        }
        // This checks the legacy section itself, so the warning appears whenever that section has
        // values, even if no overrides were produced.
        if (LegacyConfigSection.HasValues(builder.Configuration.AsEnumerable(), ZennoPosterApiOptions.LegacySectionName))
        {
            // A short-lived console logger is used because the host's logging is not built yet;
            // the using disposes it at the end of the block.
            using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
            loggerFactory.CreateLogger("Program").LogWarning(
                "Configuration section '{LegacySection}' is deprecated and will be removed in a future release; rename it to '{Section}'.",
                ZennoPosterApiOptions.LegacySectionName, ZennoPosterApiOptions.SectionName);
        }
        // ----------------------------------------------------------------------

        // Bind the strongly typed options from the 'ZennoPoster' section + any
        // --host-provisioned-token overlay.
        builder.Services.Configure<ZennoPosterApiOptions>(options =>
        {
            // The bind runs when the options are first resolved, so it sees every source added
            // above, including the legacy overrides.
            builder.Configuration.GetSection(ZennoPosterApiOptions.SectionName).Bind(options);
        });

        // The flag is matched as an exact argument token, with no value attached.
        if (args.Contains("--host-provisioned-token"))
        {
            // Standard input is read synchronously before the host is built. A null or empty
            // result leaves the configured ApiKey unchanged.
            string? hostToken = InheritedTokenReader.ReadFrom(Console.In);
            if (!string.IsNullOrEmpty(hostToken))
            {
                // PostConfigure runs after all Configure callbacks, so this token replaces any
                // ApiKey bound from configuration.
                builder.Services.PostConfigure<ZennoPosterApiOptions>(options =>
                {
                    options.ApiKey = hostToken;
                });
            }
        }

        builder.Services.AddHttpContextAccessor();

        // Shared HttpClient wrapper (ZennoPoster.PublicApi) reused for every tool call.
        builder.Services.AddSingleton<IZennoPosterApiClient, ZennoPosterApiClient>();

        var app = builder.Build();

        // Defense-in-depth: any request that SidecarIngress rejects is answered with
        // the status code it returns before it can reach an MCP tool.
        app.Use(async (ctx, next) =>
        {
            // A result of 0 lets the request through, and any other value is used directly as the
            // HTTP status code.
            int deny = SidecarIngress.Evaluate(
                ctx.Connection.RemoteIpAddress, ctx.Request.Host.Host);
            if (deny != 0)
            {
                ctx.Response.StatusCode = deny;
                // Returning without calling next ends the pipeline with an empty body.
                return;
            }
            await next();
        });

        // The endpoint is mapped after the gate, so every MCP request passes through it first.
        app.MapMcp();

        // Blocks until the host shuts down.
        app.Run();
    }
}
