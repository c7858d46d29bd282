using Flex.Models;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

/// <summary>
/// Stock status enum for filtering
/// </summary>
public enum StockStatus
{
    /// <summary>
    /// Item has sufficient stock
    /// </summary>
    InStock,
    /// <summary>
    /// Item stock is low (at or below low stock threshold)
    /// </summary>
    LowStock,
    /// <summary>
    /// Item is out of stock
    /// </summary>
    OutOfStock
}
