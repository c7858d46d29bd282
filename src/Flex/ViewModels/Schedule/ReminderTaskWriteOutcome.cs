/*
 * Result codes for reminder task writes; Success is the default.
 */
namespace Flex.ViewModels.Schedule;

public enum ReminderTaskWriteOutcome { Success, NotFound, ValidationFailed }
