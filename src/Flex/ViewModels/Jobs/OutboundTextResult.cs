using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// Outcome of an outbound-text action. <see cref="IsWarning"/> marks a warning rather than a failure.
/// </summary>
public sealed record OutboundTextResult(bool Success, string Message, bool IsWarning, OutboundTextMessage? Text)
{
    public static OutboundTextResult Ok(OutboundTextMessage text, string message) => new(true, message, false, text);
    /// <summary>
    /// Warning and Fail both report Success false and carry no Text. Only IsWarning tells them
    /// apart.
    /// </summary>
    public static OutboundTextResult Warning(string message) => new(false, message, true, null);
    public static OutboundTextResult Fail(string message) => new(false, message, false, null);
}
