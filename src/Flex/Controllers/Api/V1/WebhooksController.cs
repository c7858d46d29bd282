using Flex.Api;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Webhooks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

// Webhooks — org-administration surface for event subscriptions. The signing
// secret is a credential, so this surface is gated on the org-management policy
// rather than read access.
[Route("api/v1/webhooks")]
[Authorize(Policy = "ManageOrganizations")]
public sealed class WebhooksController : ApiV1ControllerBase
{
    private readonly IWebhookSubscriptionService _subscriptions;

    public WebhooksController(IWebhookSubscriptionService subscriptions)
    {
        _subscriptions = subscriptions;
    }

    /// <summary>List the organization's webhook subscriptions. The signing secret
    /// is NEVER returned here — it is revealed only at create time.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(WebhooksResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<WebhooksResponse>> List(CancellationToken ct)
    {
        // The secret argument is null, so the listing never carries the signing secret.
        var subs = await _subscriptions.ListAsync(OrganizationId, ct);
        return Ok(new WebhooksResponse(subs.Select(s => ToDto(s, null)).ToList()));
    }

    /// <summary>The event-type catalog subscribers may choose from.</summary>
    [HttpGet("events")]
    [ProducesResponseType(typeof(WebhookEventsResponse), StatusCodes.Status200OK)]
    public ActionResult<WebhookEventsResponse> Events()
        => Ok(new WebhookEventsResponse(
            WebhookEvents.All.Select(e => new WebhookEventDto(e)).ToList()));

    /// <summary>Subscribe a URL to event types. The signing secret is included in
    /// the response ONLY here — store it immediately.</summary>
    [HttpPost]
    [Idempotent]
    [ProducesResponseType(typeof(WebhookSubscriptionDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<WebhookSubscriptionDto>> Create(
        [FromBody] CreateWebhookSubscriptionRequest request, CancellationToken ct)
    {
        var (actor, problem) = await ResolveActorAsync();
        if (problem is not null)
            return problem;

        // The organization comes from the caller's context, never from the body, so a subscription
        // cannot be created for another organization.
        var result = await _subscriptions.CreateAsync(
            OrganizationId, request.Url, request.Events, actor!.Id, ct);
        // Every non-success outcome becomes a 422 on the reported field, defaulting to "url".
        if (result.Outcome != WebhookSubscriptionOutcome.Success)
        {
            return FieldValidationProblem(
                result.ErrorField ?? "url",
                result.Message ?? "The subscription is not valid.",
                StatusCodes.Status422UnprocessableEntity);
        }

        // The plaintext secret exists only on this create result. This is the one place it reaches
        // a response, so it cannot be fetched again later.
        return Created($"/api/v1/webhooks/{result.Subscription!.Id}",
            ToDto(result.Subscription!, result.PlaintextSecret!));
    }

    /// <summary>Delete a subscription. Org-scoped; unknown ids 404.</summary>
    [HttpDelete("{id:int}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult> Delete(int id, CancellationToken ct)
        => await _subscriptions.DeleteAsync(OrganizationId, id, ct)
            ? NoContent()
            : NotFoundProblem("No such webhook subscription.");

    /// <summary>
    /// secret is null everywhere except Create; the DTO carries it only when it is passed in.
    /// </summary>
    private static WebhookSubscriptionDto ToDto(WebhookSubscription s, string? secret) => new(
        s.Id,
        s.Url,
        s.Events,
        s.IsActive,
        s.CreatedAt,
        secret);
}
