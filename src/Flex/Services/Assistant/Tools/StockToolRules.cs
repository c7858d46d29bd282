using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>Shared rules for the stock read tools: permission checks, input reading and
/// rounding.</summary>
internal static class StockToolRules
{
    /// <summary>Row cap per answer.</summary>
    public const int MaxRows = 25;

    /// <summary>Cost, value and price are gated on the reports permission.</summary>
    public static bool CanSeeValues(AssistantToolContext context) =>
        context.HasPermission("ViewReports");

    /// <summary>
    /// Null when the property is missing, not a number, fractional or outside Int32 range, so 2.5
    /// and 3000000000 both read as absent.
    /// </summary>
    public static int? IntInput(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object
           && input.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.Number
           && p.TryGetInt32(out var value)
            ? value : null;

    /// <summary>
    /// Null when missing or not a JSON string; a number such as 5 is not converted.
    /// </summary>
    public static string? StringInput(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object
           && input.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    /// <summary>Money is rounded to two decimal places.</summary>
    public static decimal? Round(decimal? value) => value is null ? null : decimal.Round(value.Value, 2);

    /// <summary>Quantities are amounts, not money — three decimal places covers conversions.</summary>
    public static decimal Qty(decimal value) => decimal.Round(value, 3);
}
