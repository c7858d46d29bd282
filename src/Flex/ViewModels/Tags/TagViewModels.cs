/*
 * Declares tag write and tag set result codes; both default to Success.
 */
namespace Flex.ViewModels.Tags;

public enum TagWriteOutcome { Success, NotFound, ValidationFailed, Duplicate, InUse }

public enum TagSetOutcome { Success, NotFound }
