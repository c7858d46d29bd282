namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Models;

    public interface IBundleTemplateService
    {
        /// <summary>
        /// Stores an expression for one property of the item at the given index in the template.
        /// </summary>
        Task<bool> SavePropertyCalculationAsync(int templateId, int itemIndex, string propertyName, string expression);

        /// <summary>
        /// Gets a template item by its index within the template.
        /// </summary>
        Task<BundleTemplateItem> GetTemplateItemByIndexAsync(int templateId, int itemIndex);

        /// <summary>
        /// Gets all property values for a template item as dictionary.
        /// </summary>
        Task<Dictionary<string, string>> GetItemPropertyValuesAsync(int templateItemId);
    }
}
