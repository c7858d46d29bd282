using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels
{
    public class ItemPropertyViewModel
    {
        public int? Id { get; set; }

        [Required]
        [Display(Name = "Property Name")]
        public string PropertyName { get; set; } = null!;

        // Alias for PropertyName that's commonly used in views
        public string Name
        {
            // Both Name and PropertyName read and write the same field, so binding either name
            // sets the value.
            get => PropertyName;
            set => PropertyName = value;
        }

        [Display(Name = "Property Value")]
        public string? PropertyValue { get; set; }

        // Alias for PropertyValue that's commonly used in views
        public string? Value
        {
            // Value and PropertyValue share one field, so a later write through either replaces
            // the earlier one.
            get => PropertyValue;
            set => PropertyValue = value;
        }
        
        // Calculation properties
        public bool IsCalculated { get; set; }
        public bool HasCalculation { get; set; } // Indicates whether this property has a calculation defined
        public string? CalculatedValue { get; set; }
        public string? CalculationExpression { get; set; } // The calculation formula
        /// <summary>
        /// Defaults to true, so a property is required unless the caller clears this flag.
        /// </summary>
        public bool IsRequired { get; set; } = true;
        public bool IsOverwritten { get; set; }
        public PropertyCalculation? Calculation { get; set; } // Full calculation object
        public List<string> Dependencies { get; set; } = new List<string>(); // Properties this calculation depends on
        // Dropdown options
        public bool IsDropdownProperty { get; set; }
        /// <summary>
        /// Starts as null! and is not created here, so check or assign it before adding options.
        /// </summary>
        public List<string>? DropdownOptions { get; set; }
        
        // Property definition fields
        public PropertyDataType DataType { get; set; }
        public string? Options { get; set; } // For dropdown options (JSON array)
        public bool IsFromCategory { get; set; } // Indicates if this property comes from a category
    }
}
