using System.ComponentModel;

namespace Flex.Mcp.Tools
{
    /// <summary>An extra catalog item to add to a new estimate.</summary>
    public sealed record McpNewJobItem(
        [property: Description("Item template id (must belong to your organization).")] int ItemTemplateId,
        [property: Description("Quantity.")] int Quantity,
        [property: Description("Unit cost.")] decimal UnitCost,
        [property: Description("Unit price.")] decimal UnitPrice,
        [property: Description("Discount percent 0-100 (default 0).")] decimal DiscountPercent = 0m,
        [property: Description("Optional line note.")] string? Notes = null);

    /// <summary>An extra labour line to add to a new estimate.</summary>
    public sealed record McpNewJobLabor(
        [property: Description("Estimated hours.")] decimal EstimatedHours,
        [property: Description("Customer rate per hour.")] decimal CustomerRate,
        [property: Description("Optional description.")] string? Description = null,
        [property: Description("Optional task template id (must belong to your organization).")] int? TaskTemplateId = null,
        [property: Description("Optional labor rate id (must belong to your organization).")] int? LaborRateId = null,
        [property: Description("Employee cost per hour (default 0).")] decimal EmployeeCost = 0m,
        [property: Description("Overhead factor multiplier (default 1).")] decimal OverheadFactor = 1m,
        [property: Description("Optional line note.")] string? Notes = null);

    /// <summary>An extra charge to add to a new estimate.</summary>
    public sealed record McpNewJobCharge(
        [property: Description("Charge name.")] string Name,
        [property: Description("Charge price.")] decimal Price,
        [property: Description("Optional description.")] string? Description = null,
        [property: Description("Optional cost.")] decimal Cost = 0m);
}
