/*
 * Immutable sales-order step result; the three trailing counts default to zero when callers omit
 * them.
 */
namespace Flex.Mcp;

public sealed record McpSalesOrderStepResult(
    int SalesOrderId,
    string Status,
    string FulfillmentStatus,
    int? TransferId,
    string Message,
    int UnitsPicked = 0,
    int ItemsReturned = 0,
    int TransfersCancelled = 0);
