namespace Flex.Services;

/// <summary>
/// Service for managing option value changes and their propagation to generated items
/// </summary>
public interface IOptionValuePropagationService
{
    /// <summary>
    /// Validates whether an option value change is safe and identifies impacted items and templates
    /// </summary>
    /// <param name="optionId">The ID of the option being modified</param>
    /// <param name="newValue">The new value for the option</param>
    /// <returns>Validation result with lists of impacted items and templates</returns>
    Task<OptionValueChangeValidationResult> ValidateOptionValueChangeAsync(int optionId, string newValue);

    /// <summary>
    /// Changes an option value and propagates the change to all generated items and templates
    /// </summary>
    /// <param name="optionId">The ID of the option being modified</param>
    /// <param name="newValue">The new value for the option</param>
    /// <returns>True if the change succeeded; false otherwise</returns>
    Task<bool> ChangeOptionValueAsync(int optionId, string newValue);
}
