namespace Flex.ViewModels.Items;

/// <summary>One row of the per-location stock summary, with the number of
/// units that have no cost.</summary>
public sealed record LocationStockRow(
    int? LocationId,
    string LocationName,
    bool IsVehicle,
    decimal OnHand,
    decimal? Value,
    int UnitsWithoutCost);

/// <summary>One row of the per-location item drill-down.</summary>
public sealed record LocationStockItemRow(
    int TemplateId,
    string Name,
    string UnitName,
    decimal OnHand,
    decimal? Value,
    int UnitsWithoutCost);
