/*
 * Declares checks on an ItemProperty: its calculation dependencies, and whether it is a category,
 * numeric or dropdown property.
 */
using Flex.Models;
using Flex.ViewModels;
using System.Threading.Tasks;

namespace Flex.Services
{
    public interface IPropertyService
    {
        // Essential methods only
        Task<List<Flex.Models.CalculationDependency>> GetPropertyDependenciesAsync(Flex.Models.ItemProperty property);
        /// <summary>
        /// Only the category check is asynchronous.
        /// </summary>
        Task<bool> IsCategoryPropertyAsync(Flex.Models.ItemProperty property);
        bool IsNumericProperty(Flex.Models.ItemProperty property);
        bool IsDropdownProperty(Flex.Models.ItemProperty property);
    }
}
