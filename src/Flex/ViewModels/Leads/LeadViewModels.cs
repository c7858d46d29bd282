/*
 * Declares lead write result codes and lead inbox filter choices.
 */
namespace Flex.ViewModels.Leads;

public enum LeadWriteOutcome { Ok, NotFound, Invalid, SaveFailed }

public enum LeadInboxFilter { Open, New, Converted, Closed, All }
