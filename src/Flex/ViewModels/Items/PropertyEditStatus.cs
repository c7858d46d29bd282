/*
 * Status codes for editing a property, including conflict and server error cases.
 */
namespace Flex.ViewModels.Items;

public enum PropertyEditStatus
{
    Ok,
    NotFound,
    Forbidden,
    BadRequest,
    Conflict,
    ServerError
}
