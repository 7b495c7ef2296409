/*
 * Starts the PublicApi host on a real loopback port. It then starts two in-process MCP servers
 * aimed at that host, one with the full key and one with the read-only key, each reached by an MCP
 * client over streamable HTTP. The extern alias tells the PublicApi's Program apart from the MCP
 * server's Program. InitializeAsync writes the project file first, because tasks_create points at
 * it. Everything started is collected in _owned and disposed in list order, so the clients go
 * before the servers. CallAsync returns the raw tool envelope, and BodyAsync unwraps the body of a
 * successful one.
 */
extern alias PublicApiStandIn;

using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace CyneRex.AI.MCP.ZennoPoster.Tests;

/// <summary>
/// The PublicApi stand-in on a loopback port, and the MCP server (as Program joins it) pointed at it
/// twice: with the full key and with the read-only key, each with an MCP client.
/// </summary>
public sealed class McpFixture : IAsyncLifetime
{
    /// <summary>
    /// Sent as X-Zenno-Uow-Id by the Full client only; JobTests searches the API log for it.
    /// </summary>
    public const string UowId = "uow-3f2a";

    /// <summary>
    /// Disposal order: clients are inserted at the front, and servers and the PublicApi host are
    /// appended behind them.
    /// </summary>
    private readonly List<IAsyncDisposable> _owned = new();

    public WebApplicationFactory<PublicApiStandIn::Program> PublicApi { get; private set; } = null!;
    public McpClient Full { get; private set; } = null!;
    public McpClient ReadOnly { get; private set; } = null!;

    /// <summary>A project file whose user settings are Count and Mode.</summary>
    public string ProjectPath { get; } = Path.Combine(Path.GetTempPath(), $"Bot{Guid.NewGuid():N}.zp");

    public async Task InitializeAsync()
    {
        // Count and Mode are the project's user settings that the config tests read and set.
        File.WriteAllText(ProjectPath,
            """{ "settings": [ { "name": "Count", "value": "3", "variable": "count" }, { "name": "Mode", "value": "fast", "variable": "mode" } ] }""");

        PublicApi = new WebApplicationFactory<PublicApiStandIn::Program>()
            .WithWebHostBuilder(b => b.ConfigureServices(s => s.AddFakeLogging()));
        // Port 0 lets the OS choose a free port, so the MCP server's own HTTP client can reach the
        // API over the network.
        PublicApi.UseKestrel(0);
        PublicApi.StartServer();
        _owned.Add(PublicApi);
        // The bound address is known only after StartServer, so it is read back from the server's
        // address feature.
        var address = PublicApi.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        Full = await ConnectAsync(address, "zp-full-key", new() { ["X-Zenno-Uow-Id"] = UowId });
        ReadOnly = await ConnectAsync(address, "zp-read-key", new());
    }

    private async Task<McpClient> ConnectAsync(string publicApi, string apiKey, Dictionary<string, string> headers)
    {
        var server = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("ZennoPoster:BaseUrl", publicApi + "/api/v1")
            .UseSetting("ZennoPoster:ApiKey", apiKey));
        _owned.Add(server);
        // CreateClient returns an in-memory HttpClient; passing it to the transport keeps MCP
        // traffic inside the process.
        var http = server.CreateClient();
        var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = http.BaseAddress!,
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = headers,
        }, http));
        _owned.Insert(0, client);
        return client;
    }

    /// <summary>Calls a tool and returns its { success, error, body } envelope.</summary>
    public static async Task<JsonElement> CallAsync(McpClient client, string tool, object? arguments = null)
    {
        // An anonymous argument object is serialized and split into its top-level properties, each
        // passed as a JsonElement; with no arguments, an empty dictionary is sent.
        var args = arguments is null
            ? new Dictionary<string, object?>()
            : JsonSerializer.SerializeToElement(arguments).EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        var result = await client.CallToolAsync(tool, args);
        // The first content block is expected to be text holding the JSON envelope; any other
        // block type makes the cast throw.
        return JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement;
    }

    /// <summary>Calls a tool with the full key and returns the body of its success.</summary>
    public async Task<JsonElement> BodyAsync(string tool, object? arguments = null)
    {
        var response = await CallAsync(Full, tool, arguments);
        // If the call fails, the envelope text becomes the assertion message, so the API's error
        // is shown.
        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        return response.GetProperty("body");
    }

    public async Task<string> CreateTaskAsync()
        => (await BodyAsync("tasks_create", new { path = ProjectPath })).GetProperty("id").GetString()!;

    public async Task DisposeAsync()
    {
        foreach (var owned in _owned)
            await owned.DisposeAsync();
        // The project file is deleted only after every client and server has been disposed.
        File.Delete(ProjectPath);
    }
}
