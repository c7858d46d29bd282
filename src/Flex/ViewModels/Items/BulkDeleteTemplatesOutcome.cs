
/*
 * Three-level result of a bulk template delete: success, warning or error.
 */
namespace Flex.ViewModels.Items;

public enum BulkDeleteTemplatesOutcome
{
    Success,
    Warning,
    Error
}
