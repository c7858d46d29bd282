/*
 * Immutable sales-order result giving the order id, status, an optional transfer id and a message.
 */
namespace Flex.Mcp;

public sealed record McpSalesOrderOperationResult(
    int SalesOrderId,
    string Status,
    int? TransferId,
    string Message);
