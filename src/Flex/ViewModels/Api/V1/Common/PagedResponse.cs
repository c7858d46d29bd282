namespace Flex.ViewModels.Api.V1.Common;

/// <summary>
/// The v1 list envelope: one page of rows and the cursor of the next page (null on the last page).
/// A client pages with <c>?after=&lt;nextCursor&gt;&amp;limit=&lt;n&gt;</c>.
/// </summary>
public sealed class PagedResponse<T> : ICursorPage
{
    public List<T> Items { get; set; } = new();
    public string? NextCursor { get; set; }
    public bool HasMore { get; set; }

    /// <summary>The page size the server applied, after clamping the requested limit.</summary>
    public int Limit { get; set; }

    System.Collections.IEnumerable ICursorPage.Rows => Items;
}
