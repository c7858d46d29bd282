/*
 * Status codes for a bulk action on items: ok, not found or error.
 */
namespace Flex.ViewModels.Items;

public enum ItemBulkActionStatus
{
    Ok,
    NotFound,
    Error
}
