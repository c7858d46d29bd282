using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Result of validating a data type change to a custom property
    /// </summary>
    public class DatatypeChangeValidationResult
    {
        /// <summary>
        /// Whether the change is allowed
        /// </summary>
        public bool CanChange { get; set; }

        /// <summary>
        /// Whether user confirmation/acknowledgment is needed
        /// </summary>
        public bool RequiresConfirmation { get; set; }

        /// <summary>
        /// Whether the change conflicts with calculations
        /// </summary>
        public bool HasCalculationConflicts { get; set; }

        /// <summary>
        /// Error message if change cannot be made
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Number of item templates affected by the change
        /// </summary>
        public int AffectedItemTemplateCount { get; set; }

        /// <summary>
        /// Number of inventory items affected by the change
        /// </summary>
        public int AffectedInventoryItemCount { get; set; }

        /// <summary>
        /// Warnings about calculations affected by the change
        /// </summary>
        public List<string> CalculationWarnings { get; set; } = new();

        /// <summary>
        /// Options that will need cleanup (invalid characters)
        /// </summary>
        public List<OptionCleanupInfo> OptionsRequiringCleanup { get; set; } = new();
    }

    /// <summary>
    /// Information about an option that needs cleanup during datatype change
    /// </summary>
    public class OptionCleanupInfo
    {
        /// <summary>
        /// Identifies the option whose stored value is reported here.
        /// </summary>
        public int OptionId { get; set; }
        public string CurrentValue { get; set; } = string.Empty;
        /// <summary>
        /// Null when no cleaned value is given, for example when CanBeCleanedUp is false.
        /// </summary>
        public string? CleanedValue { get; set; }
        /// <summary>
        /// The characters in CurrentValue that are not valid for the new data type.
        /// </summary>
        public string? InvalidCharacters { get; set; }
        /// <summary>
        /// When false, the option cannot be converted just by removing the invalid characters.
        /// </summary>
        public bool CanBeCleanedUp { get; set; }
    }
}
