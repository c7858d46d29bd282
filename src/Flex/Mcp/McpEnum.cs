namespace Flex.Mcp;

/// <summary>
/// Case-insensitive MCP enum-parameter parsing: a tool receives the raw string and resolves it
/// against the enum's member names in any casing.
/// </summary>
public static class McpEnum
{
    /// <summary>
    /// Sets value to the enum member named like text (case-insensitive) and returns true; leaves
    /// value at its default and returns false for a non-matching or empty name.
    /// </summary>
    public static bool TryParseName<T>(string text, out T value) where T : struct, Enum
    {
        value = default;
        // Surrounding whitespace is ignored, so " pending " matches a member named Pending.
        var trimmed = text?.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        // Names are matched through GetNames rather than Enum.TryParse alone, which rejects
        // numeric text such as "3" that TryParse would accept as a value.
        var name = Enum.GetNames<T>().FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));
        return name != null && Enum.TryParse(name, out value);
    }
}
