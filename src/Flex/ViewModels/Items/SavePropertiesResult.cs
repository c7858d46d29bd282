/*
 * Pass or fail outcome for saving properties; the factories leave Error null on success and set it
 * on failure.
 */
namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.SavePropertiesAsync</c>.
/// </summary>
public sealed class SavePropertiesResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }

    public static SavePropertiesResult Ok() => new() { Success = true };
    public static SavePropertiesResult Fail(string error) => new() { Success = false, Error = error };
}
