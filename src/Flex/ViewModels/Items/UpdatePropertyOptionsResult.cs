/*
 * Status-only outcome for updating property options; its factories produce only Ok, NotFound or
 * Forbidden, and it carries no message, so callers act on the status alone.
 */
namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.UpdatePropertyOptionsAsync</c>.
/// </summary>
public sealed class UpdatePropertyOptionsResult
{
    public PropertyEditStatus Status { get; init; }

    public static UpdatePropertyOptionsResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static UpdatePropertyOptionsResult NotFound() => new() { Status = PropertyEditStatus.NotFound };
    public static UpdatePropertyOptionsResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
}
