/*
 * Status codes returned when changing a property value, including forbidden and server errors.
 */
namespace Flex.ViewModels.Items;

public enum ChangePropertyValueStatus
{
    Ok,
    PropertyNotFound,
    Forbidden,
    ServerError
}
