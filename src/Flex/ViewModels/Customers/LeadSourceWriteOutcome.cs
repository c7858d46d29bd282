/*
 * Possible results of writing a lead source, including a duplicate.
 */
namespace Flex.ViewModels.Customers;

public enum LeadSourceWriteOutcome
{
    Success,
    NotFound,
    ValidationFailed,
    Duplicate
}
