/*
 * Possible results of deleting a customer, including blocked and in-use cases.
 */
namespace Flex.ViewModels.Customers;

public enum CustomerDeleteOutcome
{
    Success,
    NotFound,
    Blocked,
    InUse,
    SaveFailed
}
