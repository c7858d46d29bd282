/*
 * Result codes for restoring a template, which may require a cascade or parent restore.
 */
using Flex.Models;

namespace Flex.ViewModels.Items;

public enum RestoreTemplateOutcome
{
    NotFound,
    RequiresCascade,
    RequiresParentRestore,
    Success
}
