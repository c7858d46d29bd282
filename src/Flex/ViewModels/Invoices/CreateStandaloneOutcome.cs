/*
 * Result codes for creating a standalone invoice, including a duplicate number.
 */
using Flex.Models;

namespace Flex.ViewModels.Invoices;

public enum CreateStandaloneOutcome
{
    Success,
    CustomerNotFound,
    SaveFailed,
    DuplicateNumber
}
