namespace Flex.Mcp;

/// <summary>One attached property: its definition and the item's value for it.</summary>
public sealed record McpItemProperty(
    int Id,
    string Name,
    string? Value,
    string? DataType,
    IReadOnlyList<string>? Options,
    bool IsCalculated,
    string? CalculationExpression,
    bool IsItemLevel,
    bool IsCustomized,
    bool IsPricing);

/// <summary>The properties attached to one item.</summary>
/// <param name="Propagated">Sibling variants updated by propagation.</param>
public sealed record McpItemProperties(
    int ItemId,
    IReadOnlyList<McpItemProperty> Properties,
    int Propagated);
