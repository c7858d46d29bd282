namespace Flex.ViewModels.Api.V1.Common;

/// <summary>
/// A cursor page exposing its rows and continuation cursor, so a caller can page through
/// any of them without naming the row type.
/// </summary>
public interface ICursorPage
{
    /// <summary>
    /// Rows is non-generic so pages of any row type share this interface.
    /// </summary>
    System.Collections.IEnumerable Rows { get; }
    string? NextCursor { get; }
}
