using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

/// <summary>
/// Lenient decoding of tool arguments that MCP clients send as a JSON-encoded
/// string instead of a structured object.
///
/// Because every MCP tool here declares its input schema inline (no $defs / $ref),
/// strictly-schema-validating clients (e.g. opencode) serialise object/array
/// parameters as JSON strings. A strict System.Text.Json deserialisation then
/// fails with "The JSON value could not be converted to T". This helper accepts
/// both a proper JSON object and a JSON string containing one, and neither
/// rejects unknown properties nor mismatched scalar types.
/// </summary>
internal static class ToolArgumentJson
{
    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase. This is the only
    /// options instance the typed overload uses.
    /// </summary>
    private static readonly JsonSerializerOptions Lenient = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters =
        {
            new JsonStringEnumConverter(),
            // Accept a number/boolean for any string property (e.g. WorkspaceKey
            // "0", TaskName "123", Valid true). Strings stay strings; other
            // scalars are rendered to their text form so no data is lost.
            new LenientStringConverter(),
            // Accept true/false, 0/1, and 'true'/'false' for bool properties.
            new LenientBoolConverter()
        }
    };

    /// <summary>
    /// Obtains the argument's JSON element, unwrapping a double-encoded string.
    /// Shared by the typed and raw overloads so every tool gets the same leniency.
    /// </summary>
    public static bool TryUnwrap(JsonElement raw, string argumentName, out JsonElement element, out string? error)
    {
        element = default;
        error = null;

        switch (raw.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                error = $"'{argumentName}' is required.";
                return false;

            case JsonValueKind.String:
            {
                var json = raw.GetString();
                // An empty or whitespace-only string counts as a missing argument rather than a
                // parse error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    error = $"'{argumentName}' is required.";
                    return false;
                }

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    // Clone is required because the document is disposed when this block exits,
                    // and RootElement would then point at freed memory.
                    element = doc.RootElement.Clone();
                    return true;
                }
                catch (JsonException ex)
                {
                    error = $"'{argumentName}' must be a JSON object (or a string containing one): {ex.Message}";
                    return false;
                }
            }

            // Arrays, numbers and booleans pass through unchanged here. Only TryParse rejects
            // shapes that are not objects.
            default:
                element = raw;
                return true;
        }
    }

    /// <summary>
    /// Deserialises the argument into <typeparamref name="T"/>, accepting either
    /// a JSON object or a JSON-encoded string that contains one.
    /// </summary>
    public static bool TryParse<T>(JsonElement raw, string argumentName, out T? value, out string? error)
        where T : class
    {
        value = null;

        if (!TryUnwrap(raw, argumentName, out var element, out error))
            return false;

        // A string argument may unwrap to an array or a scalar, for example "[1]", so the object
        // check has to come after unwrapping.
        if (element.ValueKind != JsonValueKind.Object)
        {
            error = $"'{argumentName}' must be a JSON object, got {DescribeKind(element.ValueKind)}.";
            return false;
        }

        try
        {
            value = element.Deserialize<T>(Lenient);
        }
        catch (JsonException ex)
        {
            // Surface the JSON path so the client can see exactly which field failed.
            var atPath = !string.IsNullOrEmpty(ex.Path) && !ex.Message.Contains("Path:", StringComparison.Ordinal)
                ? $" at {ex.Path}"
                : string.Empty;
            // atPath is empty when the exception message already contains its own path, so the
            // path is never shown twice.
            error = $"'{argumentName}' has an invalid field{atPath}: {ex.Message}";
            return false;
        }

        if (value is null)
        {
            error = $"'{argumentName}' is required.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Kinds without a mapping fall back to their lowercased enum name, for example "object".
    /// </summary>
    private static string DescribeKind(JsonValueKind kind) => kind switch
    {
        JsonValueKind.Array => "an array",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.String => "a string",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Converter that accepts a string, a number or a boolean for string
    /// properties; numbers and booleans are rendered to their text form.
    /// </summary>
    private sealed class LenientStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString();
                case JsonTokenType.Number:
                    // The number's raw text is copied unchanged, so 1.50 stays "1.50" and 1e3
                    // stays "1e3". A value split across buffer segments must be gathered from
                    // ValueSequence first.
                    return reader.HasValueSequence
                        ? System.Text.Encoding.UTF8.GetString(reader.ValueSequence.ToArray())
                        : System.Text.Encoding.UTF8.GetString(reader.ValueSpan);
                case JsonTokenType.True:
                    return "true";
                case JsonTokenType.False:
                    return "false";
                default:
                    // Objects and arrays given for a string property are rejected here, so the
                    // field name appears in the error.
                    throw new JsonException($"expected a string but got {reader.TokenType}.");
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            => writer.WriteStringValue(value);
    }

    /// <summary>
    /// Converter that accepts true/false for bool properties and 0/1 (also
    /// quoted) - the shapes lenient clients send when they coerce parameters.
    /// Mirrors LenientStringConverter: any other shape raises a JsonException
    /// so the "invalid field" diagnostic points at the offending property.
    /// </summary>
    private sealed class LenientBoolConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.String:
                    var text = (reader.GetString() ?? string.Empty).Trim();
                    // bool.TryParse ignores case, so "True" and "FALSE" are accepted alongside "1"
                    // and "0".
                    if (bool.TryParse(text, out var parsed))
                        return parsed;
                    if (text == "1")
                        return true;
                    if (text == "0")
                        return false;
                    throw new JsonException($"expected a boolean but got '{text}'.");
                case JsonTokenType.Number:
                    // Any nonzero integer maps to true, so 2 or -1 read as true, not only 1.
                    if (reader.TryGetInt64(out var number))
                        return number != 0;
                    // Fractional or exponent forms such as 1.5 or 1e0 fail TryGetInt64 and end up
                    // here.
                    throw new JsonException("expected a boolean but got a non-integer number.");
                default:
                    throw new JsonException($"expected a boolean but got {reader.TokenType}.");
            }
        }

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
            => writer.WriteBooleanValue(value);
    }
}
