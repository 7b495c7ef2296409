namespace CyneRex.AI.McpHosting;

/// <summary>
/// Reads the key that the launching host writes to this process's standard input.
/// </summary>
public static class InheritedTokenReader
{
    /// <summary>The first line, trimmed; null when nothing comes.</summary>
    public static string? ReadFrom(TextReader reader)
    {
        var line = reader.ReadLine()?.Trim();
        return string.IsNullOrEmpty(line) ? null : line;
    }
}
