namespace CyneRex.AI.McpHosting;

/// <summary>
/// Carries values of a renamed configuration section over to its current name.
/// Configuration keys compare case-insensitively, as in Microsoft.Extensions.Configuration.
/// </summary>
public static class LegacyConfigSection
{
    /// <summary>
    /// Every value under <paramref name="legacySection"/>, re-keyed under <paramref name="section"/>,
    /// except the keys that <paramref name="section"/> already sets: those keep their value.
    /// </summary>
    public static IDictionary<string, string> ResolveOverrides(
        IEnumerable<KeyValuePair<string, string?>> entries, string legacySection, string section)
    {
        var all = entries.ToList();
        var current = new HashSet<string>(
            all.Where(e => e.Value is not null && IsUnder(e.Key, section)).Select(e => e.Key),
            StringComparer.OrdinalIgnoreCase);

        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in all)
        {
            if (value is null || !IsUnder(key, legacySection))
                continue;
            var rekeyed = section + key.Substring(legacySection.Length);
            if (!current.Contains(rekeyed))
                overrides[rekeyed] = value;
        }
        return overrides;
    }

    /// <summary>Whether any value stands under <paramref name="section"/>.</summary>
    public static bool HasValues(IEnumerable<KeyValuePair<string, string?>> entries, string section)
        => entries.Any(e => e.Value is not null && IsUnder(e.Key, section));

    private static bool IsUnder(string key, string section)
        => key.StartsWith(section + ":", StringComparison.OrdinalIgnoreCase);
}
