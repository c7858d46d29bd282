/*
 * Declares vendor write result codes and the purchase order step names.
 */
namespace Flex.ViewModels.PurchaseOrders;

public enum VendorWriteOutcome { Success, NotFound, DuplicateName, ValidationFailed }
public enum PurchaseOrderStep { MarkOrdered, MarkShipped, MarkDelivered, Cancel }
