/*
 * Numbered kinds of change event. The explicit values pin each member's integer, so reordering or
 * inserting members never renumbers existing ones.
 */
namespace Flex.Models;

/// <summary>
/// The shared change-event vocabulary.
/// </summary>
public enum ActionType
{
    PropertyValueChange = 0,
    PropertyNameChange = 1,
    ItemNameChange = 2,
    ItemDescriptionChange = 3,
    ParentItemChange = 4,
    CategoryChange = 5,
    CalculationChange = 6,
    PropertyAdd = 7,
    PropertyDelete = 8,
    PropertyDataTypeChange = 9,
    CalculationRemoved = 10,
    ItemUpdated = 11,
}
