/*
 * Bundles one category with its own properties and the properties it inherits.
 */
using Flex.Models;

namespace Flex.ViewModels
{
    public class CategoryPropertiesViewModel
    {
        public ItemCategory Category { get; set; } = null!;
        public List<CategoryProperty> Properties { get; set; } = null!;
        public List<CategoryProperty> InheritedProperties { get; set; } = null!;
    }
}
