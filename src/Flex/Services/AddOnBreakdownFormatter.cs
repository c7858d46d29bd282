using Flex.Models;

namespace Flex.Services;

/// <summary>
/// One line's configured add-on selections as a short text for the invoice, e.g.
/// "Color: Red (+$5.00); Handle: Brass x2 (+$3.00)".
/// </summary>
public static class AddOnBreakdownFormatter
{
    public static string Format(IEnumerable<JobItemModifierSelection> selections)
    {
        var text = string.Join("; ", selections.Where(s => !s.IsDeleted).Select(s =>
            $"{s.GroupName}: {s.OptionName}"
            + (s.Quantity > 1 ? $" x{s.Quantity}" : "")
            + (s.UnitUpcharge != 0 ? $" ({(s.UnitUpcharge > 0 ? "+" : "-")}${Math.Abs(s.UnitUpcharge):0.00})" : "")));
        return text.Length > 1000 ? text[..1000] : text;
    }
}
