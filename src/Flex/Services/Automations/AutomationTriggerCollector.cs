using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services.Automations;

/// <summary>
/// Captures automation triggers at the points where something happens. A Workflows/Integrations
/// <i>module</i> feature mirroring <see cref="Webhooks.WebhookOutboxCollector"/>: it doesn't send
/// anything — for each enabled rule whose <c>TriggerEvent</c> matches, it evaluates the rule's
/// conditions against the payload and queues an <see cref="AutomationRun"/>. Execution happens later
/// (<see cref="Flex.Services.BackgroundJobs.AutomationProcessor"/>), so a trigger never waits. The
/// collector reports the rows into the caller's change-tracker graph; the caller's
/// <c>SaveChangesAsync</c> persists the audit rows atomically with the operation that produced them.
/// </summary>
public static class AutomationTriggerCollector
{
    /// <summary>
    /// Matches active rules for this organization and event, queuing a pending <see cref="AutomationRun"/>
    /// for each whose conditions pass. Best-effort: any error is swallowed and logged — the trigger point
    /// must never fail because automation evaluation did. A rule with malformed conditions is skipped.
    /// </summary>
    /// <param name="markSkipped">
    /// By default a matched run starts <see cref="AutomationRunStatus.Pending"/> and the
    /// <see cref="Flex.Services.BackgroundJobs.AutomationProcessor"/> executes it later. Passing
    /// <c>true</c> records the match as <see cref="AutomationRunStatus.Skipped"/> instead — used by the
    /// demo sandbox, which still needs trigger matching to widen the visible flow without any side
    /// effect ever being carried out.
    /// </param>
    public static async Task CollectAsync(
        ApplicationDbContext context,
        int organizationId,
        string eventType,
        object? payload,
        ILogger? logger,
        CancellationToken ct = default,
        bool markSkipped = false)
    {
        // A system operation inside a suppression scope is not a trigger event: nothing is queued.
        if (AutomationSuppression.IsSuppressed) return;

        // Bad input is dropped silently with nothing logged: a non-positive organization, a blank
        // event name or a null payload.
        if (organizationId <= 0 || string.IsNullOrWhiteSpace(eventType) || payload is null) return;

        try
        {
            // Event names must match exactly. A rule that is inactive or belongs to another
            // organization is never considered.
            var rules = await context.AutomationRules
                .Where(r => r.OrganizationId == organizationId && r.IsActive && r.TriggerEvent == eventType)
                .ToListAsync(ct);
            if (rules.Count == 0) return;

            // Serialized once. The same JSON is stored on every run and parsed once for all rules,
            // so conditions see property names as WebhookJson.Options writes them.
            var payloadJson = JsonSerializer.Serialize(payload, WebhookJson.Options);
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;
            var entityId = ExtractEntityId(root);
            // One timestamp is shared by every run and rule counter this event produces.
            var now = DateTime.UtcNow;

            foreach (var rule in rules)
            {
                bool matches;
                // The try is per rule, so one malformed rule is skipped and logged while the
                // remaining rules are still evaluated.
                try { matches = ConditionEvaluator.Matches(rule.ConditionsJson, root); }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Automation rule {RuleId} has invalid conditions; skipping for {EventType}",
                        rule.Id, eventType);
                    continue;
                }
                if (!matches) continue;

                // Only tracked here, not saved. If the caller never saves, neither the runs nor
                // the counter updates persist.
                context.AutomationRuns.Add(new AutomationRun
                {
                    OrganizationId = organizationId,
                    RuleId = rule.Id,
                    TriggerEvent = eventType,
                    TriggerPayloadJson = payloadJson,
                    TriggerEntityId = entityId,
                    Status = markSkipped ? AutomationRunStatus.Skipped : AutomationRunStatus.Pending,
                    ResultMessage = markSkipped
                        ? "Automations don't run in the demo sandbox — the rule matched and was recorded, but its action was not carried out."
                        : null,
                    CreatedUtc = now,
                    CompletedUtc = markSkipped ? now : null
                });

                // Counts every match, including runs recorded as Skipped in the sandbox.
                rule.LastTriggeredUtc = now;
                rule.TriggerCount += 1;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown. Runs added before another failure stay in the change
            // tracker, so the caller's save still persists them.
            logger?.LogWarning(ex, "Automation trigger collection failed for {EventType} in org {OrganizationId}",
                eventType, organizationId);
        }
    }

    /// <summary>Best-effort numeric id from the payload's "id", "itemId" or "alertId"; null otherwise.</summary>
    private static long? ExtractEntityId(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        // Precedence is "id", then "itemId", then "alertId". Only a JSON number that fits in a
        // long counts. A numeric string or a fraction like 12.5 moves on to the next name.
        foreach (var name in new[] { "id", "itemId", "alertId" })
        {
            if (root.TryGetProperty(name, out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var n))
                return n;
        }
        return null;
    }
}
