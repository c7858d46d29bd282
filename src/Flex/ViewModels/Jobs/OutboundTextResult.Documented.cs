using Flex.Models;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// The outcome of a typed outbound note. <paramref name="Success"/> means the note was
/// recorded and the client may clear its draft. <paramref name="IsWarning"/> with
/// <c>!Success</c> denotes an operator-fixable condition (empty or oversized note) that the
/// client surfaces inline without sending the user anywhere — <paramref name="Message"/> names
/// what to fix. A non-success, non-warning result (forbidden, unknown job) is a hard failure.
/// </summary>
public sealed record OutboundTextResult(bool Success, string Message, bool IsWarning, OutboundTextMessage? Text)
{
    /// <summary>
    /// Ok is the only factory that sets Success and the only one that carries a Text. Callers can
    /// therefore rely on Text being non-null whenever Success is true.
    /// </summary>
    public static OutboundTextResult Ok(OutboundTextMessage text, string message) =>
        new(Success: true, Message: message, IsWarning: false, Text: text);

    /// <summary>
    /// Warning sets Success to false and leaves Text null, so the client keeps its draft. Only
    /// IsWarning distinguishes this result from Fail.
    /// </summary>
    public static OutboundTextResult Warning(string message) =>
        new(Success: false, Message: message, IsWarning: true, Text: null);

    /// <summary>Hard failure — nothing about the user's input is fixable from the browser.</summary>
    public static OutboundTextResult Fail(string message) =>
        new(Success: false, Message: message, IsWarning: false, Text: null);
}
