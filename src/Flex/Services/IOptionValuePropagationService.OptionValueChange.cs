using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for propagating option value changes from TemplateBuilderPropertyOption.
    /// Tracks items in QuickbooksUpdate table when option values change.
    /// </summary>
    public interface IOptionValuePropagationService
    {
        /// <summary>
        /// Validates an option value change and checks both ItemOptionValues and QuickbooksUpdate for duplicates.
        /// </summary>
        /// <param name="optionId">The ID of the option being changed</param>
        /// <param name="newValue">The new value to set</param>
        /// <returns>Validation result with duplicates found</returns>
        Task<OptionValueChangeValidationResult> ValidateOptionValueChangeAsync(int optionId, string newValue);

        /// <summary>
        /// Changes the value of an option and updates ItemOptionValues and tracks items in QuickbooksUpdate.
        /// </summary>
        /// <param name="optionId">The ID of the option to change</param>
        /// <param name="newValue">The new value to set</param>
        /// <returns>True if successful, false otherwise</returns>
        Task<bool> ChangeOptionValueAsync(int optionId, string newValue);
    }
}
