/*
 * Result codes for settings writes; Success is the zero default.
 */
namespace Flex.ViewModels.Settings;

public enum SettingsWriteOutcome { Success, NotFound, ValidationFailed, SaveFailed }
