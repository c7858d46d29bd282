namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Result of <see cref="LocationStockService.GetLocationStockAsync"/>: the page of rows plus
    /// the all-pages summary counts the banner needs (computed over every matching item, not just
    /// the page).
    /// </summary>
    public sealed record LocationStockPage(
        IReadOnlyList<LocationStockItemRow> Rows,
        int TotalItems,
        decimal TotalUnits,
        decimal? TotalValue,
        int UnitsWithoutCost);
}
