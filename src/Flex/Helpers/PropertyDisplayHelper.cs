using System.Text.RegularExpressions;

namespace Flex.Helpers;

/// <summary>
/// How a stored property name is shown in the property editor: names kept in code form
/// ("serialTracked") read as words ("Serial Tracked"); names that already hold a space are shown as
/// stored.
/// </summary>
public static class PropertyDisplayHelper
{
    public static string GetDisplayName(string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName)) return string.Empty;
        if (propertyName.Contains(' ')) return propertyName;
        var words = Regex.Replace(propertyName, "(?<=[a-z0-9])(?=[A-Z])", " ");
        return char.ToUpperInvariant(words[0]) + words[1..];
    }
}
