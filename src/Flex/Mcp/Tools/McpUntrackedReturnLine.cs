/*
 * Describes one line to return from an untracked transfer: the transfer line's id and how many
 * units to return, with field descriptions shown to the agent.
 */
using System.ComponentModel;
using Flex.ViewModels.SalesOrders;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

public sealed record McpUntrackedReturnLine(
    [property: Description("Transfer line id (untrackedLines[].transferItemId of get_sales_order_returnable_items).")]
    int TransferItemId,
    [property: Description("Units to return, 1 up to availableQuantity.")]
    int Quantity);
