/*
 * Declares sales order write and fulfillment result codes; Success is each enum's default value.
 */
namespace Flex.ViewModels.SalesOrders;

public enum SalesOrderWriteOutcome { Success, NotFound, ValidationFailed, InvalidTransition, TransferFailed, SaveFailed }
public enum SalesOrderFulfillmentOutcome { Success, NotFound, Rejected, ValidationFailed, SaveFailed }
