namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Property values travel as string dictionaries keyed by property name, and results come back
    /// in the same form.
    /// </summary>
    public interface IBundleTemplateCalculationService
    {
        /// <summary>
        /// Triggers formula calculations for a specific item template index.
        /// Called when an item with formulas is saved.
        /// </summary>
        Task<Dictionary<string, string>> EvaluateTemplateCalculationsAsync(int templateId, int itemIndex, Dictionary<string, string> propertyValues);

        /// <summary>
        /// Evaluates a single expression for a specific template item.
        /// </summary>
        Task<string> EvaluateTemplateExpressionAsync(string expression, string propertyName, Dictionary<string, string> tempValues);
    }
}
