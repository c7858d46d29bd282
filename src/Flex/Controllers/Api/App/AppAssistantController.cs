/*
 * Serves the desktop app's AI assistant endpoints. Each action first resolves the signed-in user
 * from the device-authenticated principal, then forwards the request body to the shared chat
 * service. Ask and Confirm also pass a permission callback bound to the caller's claims. If the
 * user can't be resolved, the action returns a failure reply rather than calling the service.
 */
using Flex.Extensions;
using Flex.Filters;
using Flex.Models;
using Flex.Services.Assistant;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers.Api.App;

/// <summary>
/// Body for the ask endpoint. Both properties stay nullable and are passed through unchecked, so
/// the chat service decides how a missing question or conversation id is handled.
/// </summary>
public sealed class AppAssistantAskRequest
{
    public string? Question { get; set; }
    public string? ConversationId { get; set; }
}

/// <summary>
/// Body for the confirm endpoint. When Approve is omitted from the JSON it binds to false.
/// </summary>
public sealed class AppAssistantConfirmRequest
{
    public string? PendingId { get; set; }
    public bool Approve { get; set; }
}

/// <summary>
/// Conversational AI Assistant endpoints for the desktop app. Paired device key
/// auth plus the ai-assistant module gate.
/// </summary>
[ApiController]
[Route("api/app/assistant")]
[Authorize(AuthenticationSchemes = "AppDevice")]
[RequiresModule("ai-assistant")]
[IgnoreAntiforgeryToken]
[ApiExplorerSettings(IgnoreApi = true)]
[Produces("application/json")]
public sealed class AppAssistantController : ControllerBase
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly AssistantChatService _chat;

    public AppAssistantController(
        UserManager<ApplicationUser> userManager,
        AssistantChatService chat)
    {
        _userManager = userManager;
        _chat = chat;
    }

    [HttpGet("status")]
    public async Task<ActionResult<AssistantChatReply>> Status(CancellationToken ct)
    {
        // Returns null when the principal maps to no stored user, which the next line turns into
        // the session-expired reply.
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return SessionExpired();
        return await _chat.GetStatusAsync(user, ct);
    }

    [HttpPost("ask")]
    public async Task<ActionResult<AssistantChatReply>> Ask(
        [FromBody] AppAssistantAskRequest request,
        CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return SessionExpired();
        // The lambda is evaluated lazily against this request's claims, so the service can check
        // any permission it needs while handling the question.
        return await _chat.AskAsync(
            user,
            p => User.HasPermission(p),
            request.Question,
            request.ConversationId,
            ct);
    }

    [HttpPost("confirm")]
    public async Task<ActionResult<AssistantChatReply>> Confirm(
        [FromBody] AppAssistantConfirmRequest request,
        CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return SessionExpired();
        return await _chat.ConfirmAsync(
            user,
            p => User.HasPermission(p),
            request.PendingId,
            request.Approve,
            ct);
    }

    /// <summary>
    /// The reply converts implicitly to the action result, so the client receives the failure as an
    /// ordinary JSON reply body instead of an authentication status code.
    /// </summary>
    private static AssistantChatReply SessionExpired() =>
        AssistantChatReply.Fail(
            "Your session for the AI assistant has expired. Sign out of Flex and sign in again while connected to the internet.");
}
