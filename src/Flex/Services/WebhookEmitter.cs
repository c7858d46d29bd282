using Flex.Data;
using Flex.Models;
using Flex.Services.Automations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Queue-based <see cref="IWebhookEmitter"/>. It runs the automation triggers for an event first.
/// It then inserts one <c>WebhookDelivery</c> row for each matching active subscription and saves
/// them right away. The rows are delivered later, so the emitter never calls subscribers on the
/// request path.
/// </summary>
public class WebhookEmitter : IWebhookEmitter
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<WebhookEmitter> _logger;
    /// <summary>
    /// Demo-sandbox switch. It is optional, so existing test wiring needs no change. When it
    /// suppresses execution, the event still fires and the automation collector is told to suppress
    /// execution. Webhook delivery rows are still inserted, but each one carries an error that
    /// explains why nothing was sent.
    /// </summary>
    private readonly AutomationSandboxOptions? _automationSandbox;

    public WebhookEmitter(ApplicationDbContext context, ILogger<WebhookEmitter> logger,
        AutomationSandboxOptions? automationSandbox = null)
    {
        _context = context;
        _logger = logger;
        _automationSandbox = automationSandbox;
    }

    public async Task EmitAsync(int organizationId, string eventType, object payload, CancellationToken ct = default)
    {
        // Invalid input returns without running automations, writing rows or logging, so callers
        // get no signal that the event was dropped.
        if (organizationId <= 0 || string.IsNullOrWhiteSpace(eventType) || payload == null) return;

        try
        {
            // Automations run first, off the same payload that the webhooks serialize below.
            // Failures here are caught by the outer catch on a best-effort basis.
            await AutomationTriggerCollector.CollectAsync(_context, organizationId, eventType, payload, _logger, ct,
                markSkipped: _automationSandbox?.SuppressExecution ?? false);

            // IgnoreQueryFilters bypasses the context's global filters, so the tenant and
            // soft-delete checks are repeated in this Where. AsNoTracking keeps the loaded
            // subscriptions out of the change tracker's HasChanges check below.
            var subscriptions = (await _context.WebhookSubscriptions
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(s => s.OrganizationId == organizationId && s.IsActive && !s.IsDeleted)
                    .ToListAsync(ct))
                .Where(s => s.SubscribesTo(eventType))
                .ToList();

            if (subscriptions.Count > 0)
            {
                var now = DateTime.UtcNow;
                // Serialized once, so every delivery row for this event shares the same JSON and
                // occurredAt timestamp, and CreatedUtc equals occurredAt.
                var payloadJson = WebhookJson.SerializeEnvelope(organizationId, eventType, payload, now);
                // Read again rather than reusing the value passed to the collector; both come from
                // the same options instance.
                var suppressExecution = _automationSandbox?.SuppressExecution ?? false;

                // One row per subscription; in the sandbox the rows are still added with Success
                // false and AttemptCount 0.
                foreach (var sub in subscriptions)
                {
                    _context.WebhookDeliveries.Add(new WebhookDelivery
                    {
                        OrganizationId = organizationId,
                        SubscriptionId = sub.Id,
                        EventType = eventType,
                        PayloadJson = payloadJson,
                        Success = false,
                        AttemptCount = 0,
                        // The reason shows up in the event log detail. The operator can then see
                        // why nothing went out, instead of finding a silently empty queue.
                        Error = suppressExecution
                            ? "Webhook delivery is switched off in the demo sandbox — the event fired and was recorded, but nothing was sent."
                            : null,
                        CreatedUtc = now
                    });
                }
            }

            // Persist the inserts immediately, so that fanout writes do not depend on the
            // caller's eventual SaveChanges.
            if (_context.ChangeTracker.HasChanges())
                await _context.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fanout failures should never bubble into the business operation that triggered them.
            _logger.LogWarning(ex, "Failed to enqueue webhook/automation work for {EventType} in org {OrganizationId}",
                eventType, organizationId);
        }
    }
}

/// <summary>Known webhook event names, kept in one place so that subscription creation can validate input.</summary>
public static class WebhookEvents
{
    public const string JobCreated = "job.created";
    public const string JobStatusChanged = "job.status_changed";
    public const string JobScheduled = "job.scheduled";
    public const string JobAssigned = "job.assigned";
    public const string JobCompleted = "job.completed";
    public const string InvoiceCreated = "invoice.created";
    public const string InvoicePaid = "invoice.paid";
    public const string CustomerCreated = "customer.created";
    public const string InvoiceSent = "invoice.sent";
    // Transfers and inventory (multi-location). ItemUpdated covers changes to the catalog Item record.
    public const string TransferCompleted = "transfer.completed";
    public const string TransferCreated = "transfer.created";
    public const string TransferCancelled = "transfer.cancelled";
    public const string InventoryLowStock = "inventory.low_stock";
    public const string ItemUpdated = "item.updated";
    // Procurement and commercial documents.
    public const string PurchaseOrderCreated = "purchase_order.created";
    public const string PurchaseOrderStatusChanged = "purchase_order.status_changed";
    public const string SalesOrderCreated = "sales_order.created";
    public const string SalesOrderStatusChanged = "sales_order.status_changed";
    public const string VendorCreated = "vendor.created";
    public const string VendorUpdated = "vendor.updated";
    public const string InvoiceDeleted = "invoice.deleted";
    // Progress-tag changes on a job, reported separately from status changes.
    public const string JobProgressChanged = "job.progress_changed";

    /// <summary>
    /// Case-sensitive ordinal lookup over All, so a constant that is declared but not listed in All
    /// is rejected.
    /// </summary>
    public static bool IsKnown(string? name) => name != null && All.Contains(name);

    /// <summary>
    /// The order here differs from the declaration order; each new constant must be added here as
    /// well.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        JobCreated, JobStatusChanged, JobScheduled, JobAssigned, JobCompleted,
        JobProgressChanged,
        InvoiceCreated, InvoiceSent, InvoicePaid, InvoiceDeleted,
        CustomerCreated,
        TransferCompleted, TransferCreated, TransferCancelled, InventoryLowStock, ItemUpdated,
        PurchaseOrderCreated, PurchaseOrderStatusChanged, SalesOrderCreated, SalesOrderStatusChanged,
        VendorCreated, VendorUpdated
    };
}
