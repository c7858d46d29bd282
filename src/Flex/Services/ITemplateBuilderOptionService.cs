/*
 * Declares management of a Template Builder property's options: adding, editing, hiding, deleting,
 * ordering, assigning categories, and validating a value against the property.
 */
using Flex.Models;

namespace Flex.Services
{
    public interface ITemplateBuilderOptionService
    {
        // Option CRUD methods
        Task<TemplateBuilderPropertyOption> AddOptionAsync(int propertyId, string value, int? displayOrder = null);
        Task<TemplateBuilderPropertyOption> UpdateOptionAsync(int optionId, string? value = null);
        /// <summary>
        /// Hiding has its own reverse, UnhideOptionAsync, which is separate from DeleteOptionAsync.
        /// </summary>
        Task<bool> HideOptionAsync(int optionId);
        Task<bool> UnhideOptionAsync(int optionId);
        Task<bool> DeleteOptionAsync(int optionId);
        Task<TemplateBuilderPropertyOption?> GetOptionAsync(int optionId);
        Task<List<TemplateBuilderPropertyOption>> GetOptionsAsync(int propertyId, bool includeHidden = false);
        /// <summary>
        /// Receives the option ids as a list in the desired order.
        /// </summary>
        Task ReorderOptionsAsync(int propertyId, List<int> orderedOptionIds);
        
        // Option category methods
        Task AssignCategoriesToOptionAsync(int optionId, List<int> categoryIds);
        /// <summary>
        /// Reads the categories that are assigned to one option.
        /// </summary>
        Task<List<Models.ItemCategory>> GetOptionCategoriesAsync(int optionId);
        
        // Option validation methods
        Task<DatatypeValidationResult> ValidateOptionValueAsync(int propertyId, string value);
    }
}
