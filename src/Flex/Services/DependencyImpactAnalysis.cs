namespace Flex.Services;

/// <summary>
/// What a parent or category change would do to the calculations that depend on an item
/// (filled by DependencyService.AnalyzeParentChangeImpactAsync / AnalyzeCategoryChangeImpactAsync).
/// </summary>
public class DependencyImpactAnalysis
{
    public bool HasConflicts { get; set; }
    public int TotalAffectedCalculations { get; set; }
    public int TotalAffectedItems { get; set; }
    public List<CalculationImpact> CalculationImpacts { get; set; } = new();
    public List<PropertyConflict> PropertyConflicts { get; set; } = new();
}

/// <summary>
/// One calculation touched by a change; ImpactType is "updated", "broken" or "affected".
/// </summary>
public class CalculationImpact
{
    public int CalculationId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string PropertyName { get; set; } = string.Empty;
    public string Expression { get; set; } = string.Empty;
    public string ImpactType { get; set; } = string.Empty;
    public List<string> BrokenReferences { get; set; } = new();
}

/// <summary>
/// A property a category change would remove while it still carries an active calculation.
/// </summary>
public class PropertyConflict
{
    public string PropertyName { get; set; } = string.Empty;
    public bool HasActiveCalculation { get; set; }
    public string ConflictType { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
}
