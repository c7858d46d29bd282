/*
 * Immutable record reporting a sales order return's status, counts, store credit and overpayment
 * amounts.
 */
namespace Flex.Mcp;

public sealed record McpSalesOrderReturnResult(
    int SalesOrderId,
    string Status,
    string FulfillmentStatus,
    string Message,
    int ItemsReturned,
    int TransfersCancelled,
    decimal StoreCreditIssued,
    decimal OverpaymentAmount);
