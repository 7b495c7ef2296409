/*
 * Checks the static rules behind the tools without starting any server: tool argument decoding,
 * remapping of the legacy config section, reading the inherited host key, and the ingress check.
 */
using System.Net;
using System.Text.Json;
using CyneRex.AI.MCP.ZennoPoster.Tools;
using CyneRex.AI.McpHosting;
using CyneRex.PublicApi.ZennoPoster.Dtos;

namespace CyneRex.AI.MCP.ZennoPoster.Tests;

/// <summary>The rules the jobs rest on: argument decoding, config migration, the host key, the ingress guard.</summary>
public class RuleTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ToolArgumentJson_takes_an_object_sent_as_a_JSON_string_with_lenient_scalars()
    {
        // The argument arrives as a JSON string containing an object; inside it, "1" becomes true,
        // 0 becomes false, 42 becomes the string "42", and the unknown field is ignored.
        var raw = Json("\"{\\\"traceTask\\\": \\\"1\\\", \\\"performBadEndOnInterrupt\\\": 0, \\\"proxyLabels\\\": 42, \\\"unknown\\\": true}\"");
        Assert.True(ToolArgumentJson.TryParse<ExecutionSettingsDto>(raw, "settings", out var dto, out _));
        Assert.Equal((true, false, "42"), (dto!.TraceTask, dto.PerformBadEndOnInterrupt, dto.ProxyLabels));
    }

    [Fact]
    public void ToolArgumentJson_refuses_what_is_no_object_and_names_a_bad_field()
    {
        // "maybe" cannot be read as a boolean, so the error names the field traceTask.
        Assert.False(ToolArgumentJson.TryParse<ExecutionSettingsDto>(Json("""{"traceTask": "maybe"}"""), "settings", out _, out var error));
        Assert.StartsWith("'settings' has an invalid field", error);
        Assert.Contains("traceTask", error);
        // An array is refused and named by its JSON kind; a string that is not valid JSON is
        // refused; null counts as missing.
        Assert.False(ToolArgumentJson.TryParse<ExecutionSettingsDto>(Json("[1]"), "settings", out _, out error));
        Assert.Equal("'settings' must be a JSON object, got an array.", error);
        Assert.False(ToolArgumentJson.TryParse<ExecutionSettingsDto>(Json("\"{oops\""), "settings", out _, out error));
        Assert.StartsWith("'settings' must be a JSON object (or a string containing one)", error);
        Assert.False(ToolArgumentJson.TryParse<ExecutionSettingsDto>(Json("null"), "settings", out _, out error));
        Assert.Equal("'settings' is required.", error);
    }

    [Fact]
    public void LegacyConfigSection_rekeys_legacy_values_unless_the_current_section_sets_them()
    {
        // Keys differ only in case. BaseUrl is already set under the current section (compared
        // case-insensitively), ZennoPosterApiX is a different section, and the bare section key
        // has a null value.
        var entries = new Dictionary<string, string?>
        {
            ["ZennoPosterApi"] = null,
            ["zennoposterapi:ApiKey"] = "legacy-key",
            ["ZennoPosterApi:BaseUrl"] = "http://legacy/api/v1",
            ["zennoposter:baseurl"] = "http://current/api/v1",
            ["ZennoPosterApiX:Other"] = "unrelated",
        };
        var overrides = LegacyConfigSection.ResolveOverrides(entries, "ZennoPosterApi", "ZennoPoster");
        Assert.Equal("legacy-key", Assert.Single(overrides, o => o.Key.Equals("ZennoPoster:ApiKey", StringComparison.OrdinalIgnoreCase)).Value);
        // Only ApiKey is carried over, because the current section's BaseUrl wins over the legacy
        // one.
        Assert.Single(overrides);
        Assert.True(LegacyConfigSection.HasValues(entries, "ZennoPosterApi"));
        // A section key whose only entry is null has no values.
        Assert.False(LegacyConfigSection.HasValues(new Dictionary<string, string?> { ["ZennoPosterApi"] = null }, "ZennoPosterApi"));
    }

    [Fact]
    public void InheritedTokenReader_takes_the_first_line_trimmed_or_null()
    {
        // Only the first line is read, and its surrounding spaces are trimmed; empty input gives
        // null.
        Assert.Equal("host-key", InheritedTokenReader.ReadFrom(new StringReader("  host-key \nsecond\n")));
        Assert.Null(InheritedTokenReader.ReadFrom(new StringReader("")));
    }

    [Fact]
    public void SidecarIngress_admits_only_local_callers_addressed_to_a_loopback_name()
    {
        // 0 means admitted. A null remote address, the IPv6 loopback, and IPv4 loopback mapped
        // into IPv6 all pass with a loopback host name.
        Assert.Equal(0, SidecarIngress.Evaluate(null, "localhost"));
        Assert.Equal(0, SidecarIngress.Evaluate(IPAddress.IPv6Loopback, "[::1]"));
        Assert.Equal(0, SidecarIngress.Evaluate(IPAddress.Parse("::ffff:127.0.0.1"), "127.0.0.1"));
        // A caller that is not local gets 403, and a local caller using a host name that is not
        // loopback gets 421.
        Assert.Equal(403, SidecarIngress.Evaluate(IPAddress.Parse("192.168.1.20"), "localhost"));
        Assert.Equal(421, SidecarIngress.Evaluate(IPAddress.Loopback, "evil.example"));
    }
}
