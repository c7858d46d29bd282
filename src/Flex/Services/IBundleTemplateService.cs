/*
 * Declares two template contracts: one evaluates calculated property values for a template item
 * picked by index, and the other saves calculation expressions and reads template items and their
 * property values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Services;

namespace Flex.Services
{
    public interface IBundleTemplateCalculationService
    {
        Task<Dictionary<string, string>> EvaluateTemplateCalculationsAsync(int templateId, int itemIndex, Dictionary<string, string> propertyValues);
        Task<string> EvaluateTemplateExpressionAsync(string expression, string propertyName, Dictionary<string, string> tempValues);
    }

    public interface IBundleTemplateService
    {
        Task<bool> SavePropertyCalculationAsync(int templateId, int itemIndex, string propertyName, string expression);
        /// <summary>
        /// The result is nullable, since no item may exist at the given index.
        /// </summary>
        Task<Flex.Models.BundleTemplateItem?> GetTemplateItemByIndexAsync(int templateId, int itemIndex);
        Task<Dictionary<string, string>> GetItemPropertyValuesAsync(int templateItemId);
    }
}
