/*
 * Immutable record reporting a sales-order line pick, with picked and ordered quantities, an
 * order-complete flag, update counts, status and message.
 */
namespace Flex.Mcp;

public sealed record McpSalesOrderLinePickResult(
    int SalesOrderId,
    int? LineId,
    string ItemName,
    decimal QuantityPicked,
    decimal QuantityOrdered,
    bool OrderComplete,
    int LinesUpdated,
    decimal UnitsAdded,
    string Status,
    string Message);
