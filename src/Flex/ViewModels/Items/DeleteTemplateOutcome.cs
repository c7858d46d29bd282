/*
 * Result codes for deleting a template, including a case that requires a cascade.
 */
using Flex.Models;

namespace Flex.ViewModels.Items;

public enum DeleteTemplateOutcome
{
    Success,
    NotFound,
    RequiresCascade,
    Error
}
