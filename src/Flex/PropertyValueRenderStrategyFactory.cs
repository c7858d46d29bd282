/*
 * Builds a property row's value input as an HTML string. The factory matches the row's data type
 * against a fixed list of strategies, and each strategy writes an input or a select. All of them
 * share the same name and data attributes, so the posted form binds back to
 * Properties[index].Value. Text, number and date share one input strategy, booleans get a Yes/No
 * select, and dropdown and multi-select build options from a comma-separated list.
 */
using System.Net;
using Flex.Models;
using Flex.ViewModels;

/// <summary>
/// Picks the value-input strategy for a property row by its data type (one strategy per
/// PropertyDataType) and renders the row's value input, named Properties[index].Value.
/// </summary>
public static class PropertyValueRenderStrategyFactory
{
    /// <summary>
    /// Order matters for the fallback: the first entry, the text input, renders any type that no
    /// strategy claims.
    /// </summary>
    private static readonly IPropertyValueRenderStrategy[] Strategies =
    {
        new InputValueRenderStrategy(PropertyDataType.Text, "text"),
        new InputValueRenderStrategy(PropertyDataType.Number, "number"),
        new InputValueRenderStrategy(PropertyDataType.Date, "date"),
        new BooleanValueRenderStrategy(),
        new OptionsValueRenderStrategy(PropertyDataType.Dropdown, multiple: false),
        new OptionsValueRenderStrategy(PropertyDataType.MultiSelect, multiple: true),
    };

    public static string RenderPropertyValue(PropertyRowViewModel model) =>
        (Strategies.FirstOrDefault(s => s.CanRender(model.DataType)) ?? Strategies[0]).RenderInput(model);

    /// <summary>
    /// HasCalculation adds readonly, so a computed value is shown but cannot be typed over.
    /// </summary>
    internal static string Attributes(PropertyRowViewModel model) =>
        $@"name=""Properties[{model.Index}].Value"" data-property-id=""{model.Id}"" data-property-index=""{model.Index}""{(model.HasCalculation ? " readonly" : "")}";

    private sealed class InputValueRenderStrategy(PropertyDataType dataType, string inputType) : IPropertyValueRenderStrategy
    {
        public PropertyDataType DataType => dataType;
        public bool CanRender(PropertyDataType type) => type == dataType;
        public string RenderInput(PropertyRowViewModel model) =>
            $@"<input type=""{inputType}"" class=""form-control property-value-input"" value=""{WebUtility.HtmlEncode(model.Value ?? "")}"" {Attributes(model)} />";
    }

    private sealed class BooleanValueRenderStrategy : IPropertyValueRenderStrategy
    {
        public PropertyDataType DataType => PropertyDataType.Boolean;
        public bool CanRender(PropertyDataType type) => type == DataType;
        public string RenderInput(PropertyRowViewModel model)
        {
            // Yes is selected only for "true" in any letter case after trimming. For example, "
            // TRUE " selects Yes, while "1", empty or null selects No.
            bool isTrue = string.Equals(model.Value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            return $@"<select class=""form-select property-value-input"" {Attributes(model)}>
                <option value=""true""{(isTrue ? " selected" : "")}>Yes</option>
                <option value=""false""{(isTrue ? "" : " selected")}>No</option>
            </select>";
        }
    }

    private sealed class OptionsValueRenderStrategy(PropertyDataType dataType, bool multiple) : IPropertyValueRenderStrategy
    {
        public PropertyDataType DataType => dataType;
        public bool CanRender(PropertyDataType type) => type == dataType;
        public string RenderInput(PropertyRowViewModel model)
        {
            // Value and Options are both comma lists, trimmed with empty entries dropped, and
            // matching is case-sensitive. For example, value "a, b" against options "a,b,c"
            // selects a and b.
            var selected = (model.Value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            var options = (model.Options ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(o => $@"<option value=""{WebUtility.HtmlEncode(o)}""{(selected.Contains(o) ? " selected" : "")}>{WebUtility.HtmlEncode(o)}</option>");
            // The leading empty option lets the select post an empty value when nothing is chosen.
            return $@"<select class=""form-select property-value-input""{(multiple ? " multiple" : "")} {Attributes(model)}>
                <option value=""""></option>
                {string.Join("\n", options)}
            </select>";
        }
    }
}
