using Flex.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

/// <summary>
/// Source of category information for display
/// </summary>
public enum CategorySource
{
    /// <summary>
    /// Category from TimelyBills API (read-only)
    /// </summary>
    TBCategory,
    /// <summary>
    /// Assigned TB category (item profitability context)
    /// </summary>
    TBAssigned,
    /// <summary>
    /// Category set at item level
    /// </summary>
    ItemLevel,
    /// <summary>
    /// Category set at inventory level
    /// </summary>
    InventoryLevel,
    /// <summary>
    /// User-defined category
    /// </summary>
    UserDefined
}
