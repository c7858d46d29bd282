/*
 * Result codes a customer write returns, from success through save failure.
 */
namespace Flex.ViewModels.Customers;

public enum CustomerWriteOutcome
{
    Success,
    NotFound,
    ValidationFailed,
    ConcurrencyConflict,
    SaveFailed
}
