using System.ComponentModel;

namespace Flex.Mcp.Tools;

/// <summary>A requested line: the item (catalog id, see list_items) and how many whole units to move, 1..1000.</summary>
public sealed record McpNewTransferLine(
    [property: Description("Catalog item id (see list_items).")] int ItemId,
    [property: Description("Whole units to move, 1-1000.")] int Quantity);

/// <summary>A line that did not arrive: its id (lines[].id from get_transfer) and the reason, up to 500 characters, required.</summary>
public sealed record McpFailedTransferLine(
    [property: Description("Transfer line id (lines[].id from get_transfer).")] int LineId,
    [property: Description("Why the line did not arrive (required, max 500 characters).")] string Reason);
