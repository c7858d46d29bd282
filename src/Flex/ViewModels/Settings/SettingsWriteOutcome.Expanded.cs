/*
 * Result codes for a settings write, from success through validation and save failure.
 */
namespace Flex.ViewModels.Settings;

public enum SettingsWriteOutcome
{
    Success,
    NotFound,
    ValidationFailed,
    SaveFailed
}
