using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

/// <summary>
/// Source type for item origin
/// </summary>
public enum ItemSource
{
    /// <summary>
    /// Item from inventory
    /// </summary>
    Inventory = 0,

    /// <summary>
    /// Item from an item kit
    /// </summary>
    Kit = 1,

    /// <summary>
    /// Item from a pricing template
    /// </summary>
    Template = 2,

    /// <summary>
    /// Custom item created specifically for this order
    /// </summary>
    Custom = 3
}
