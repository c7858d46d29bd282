/*
 * Status codes for editing an item, separating missing, forbidden and bad requests.
 */
namespace Flex.ViewModels.Items;

public enum ItemEditStatus
{
    Ok,
    NotFound,
    Forbidden,
    BadRequest
}
