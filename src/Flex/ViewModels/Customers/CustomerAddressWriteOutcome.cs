/*
 * Possible results of writing a customer address, one code per outcome.
 */
namespace Flex.ViewModels.Customers;

public enum CustomerAddressWriteOutcome
{
    Success,
    NotFound,
    ValidationFailed,
    ConcurrencyConflict,
    InUse
}
