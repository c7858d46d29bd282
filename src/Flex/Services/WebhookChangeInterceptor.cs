using System.Runtime.CompilerServices;
using Flex.Data;
using Flex.Models;
using Flex.Services.Automations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Emits <b>change-driven</b> outbound webhooks out of the EF Core save pipeline.
/// These cover invoices sent, transfers created, completed or cancelled, low
/// stock, item updates, purchase and sales order lifecycle, vendors, and job
/// progress.
///
/// <list type="bullet">
///   <item><description><c>SavingChanges</c> only records <i>what</i> changed.
///         The deliveries are written afterwards, in <c>SavedChanges</c>, once
///         the data has been saved.</description></item>
///   <item><description>The trigger is a detected <i>lifecycle change</i>, not any
///         edit. Examples: an invoice leaving Draft (or created straight in a
///         non-draft status), a transfer INSERT, a transfer reaching Completed
///         or Cancelled, and a newly added <c>StockAlert</c> that is
///         <c>Active</c>.</description></item>
/// </list>
///
/// <para>Webhooks are secondary to the save: a failure while emitting is
/// logged and never fails the save itself.</para>
/// </summary>
public sealed class WebhookChangeInterceptor : SaveChangesInterceptor
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly AutomationSandboxOptions _automationSandbox;

    // Per-context detected work. Never mutated from several threads for the
    // same context (EF contexts are single-threaded); ConditionalWeakTable only
    // so the work disappears with the context instead of accumulating.
    private readonly ConditionalWeakTable<DbContext, PendingWork> _pending = new();

    public WebhookChangeInterceptor(
        ILoggerFactory loggerFactory,
        AutomationSandboxOptions? automationSandbox = null)
    {
        _loggerFactory = loggerFactory;
        _automationSandbox = automationSandbox!;
    }

    // ------------------------------------------------------------------
    // Detection (inside the save, to catch the transition on Modified)
    // ------------------------------------------------------------------

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        if (eventData.Context is ApplicationDbContext ctx)
            Detect(ctx);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        if (eventData.Context is ApplicationDbContext ctx)
            Detect(ctx);
        // The result is passed through unchanged; detection never suppresses or alters the save.
        return new ValueTask<InterceptionResult<int>>(result);
    }

    private void Detect(ApplicationDbContext ctx)
    {
        var work = _pending.GetOrCreateValue(ctx);
        // This also skips the Clear below, so a save made during an emit cannot wipe the
        // snapshot's leftovers or the awaiting-lines set.
        if (work.Emitting)
            return; // our own bookkeeping save

        // Start clean: a context that was reused after a failed save could
        // still be carrying entries that never committed.
        work.Clear();

        try
        {
            var tracked = new TrackedLookup(ctx);
            foreach (var entry in ctx.ChangeTracker.Entries())
            {
                // Deleted ItemTemplateProperty rows are the only deleted entries considered. Every
                // other deleted entity is skipped by the state filter below.
                if (entry.State == EntityState.Deleted
                    && entry.Entity is ItemTemplateProperty templateProperty)
                {
                    DetectTemplateProperty(tracked, entry, templateProperty, work);
                    continue;
                }

                if (entry.State != EntityState.Added && entry.State != EntityState.Modified)
                    continue;

                switch (entry.Entity)
                {
                    case Invoice invoice:
                        DetectInvoice(entry, invoice, work);
                        break;

                    case LocationTransferLog transfer:
                        DetectTransfer(entry, transfer, work);
                        break;

                    case LocationTransferItem line:
                        DetectTransferLine(entry, line, work);
                        break;

                    case StockAlert alert:
                        // Only a brand-new alert row that starts out Active.
                        if (entry.State == EntityState.Added && alert.Status == StockAlertStatus.Active)
                            work.AlertsRaised.Add(alert);
                        break;

                    case ItemTemplate template:
                        DetectTemplate(entry, template, work);
                        break;

                    case ItemTemplateProperty propertyRow:
                        DetectTemplateProperty(tracked, entry, propertyRow, work);
                        break;

                    case ItemProperty itemProperty:
                        DetectUnitProperty(tracked, entry, itemProperty, work);
                        break;

                    case PurchaseOrder purchaseOrder:
                        DetectPurchaseOrder(entry, purchaseOrder, work);
                        break;

                    case SalesOrder salesOrder:
                        DetectSalesOrder(entry, salesOrder, work);
                        break;

                    case Vendor vendor:
                        DetectVendor(entry, vendor, work);
                        break;

                    case Job job:
                        DetectJobProgress(entry, job, work);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure part-way through drops everything detected for this save, so nothing
            // partial is emitted.
            work.Clear();
            _loggerFactory.CreateLogger<WebhookChangeInterceptor>()
                .LogWarning(ex, "Webhook change detection failed; no change-driven webhooks for this save");
        }
    }

    // A draft invoice is sent when its status leaves Draft. An invoice
    // inserted already past Draft counts too; Cancelled never counts.
    private static bool LeftDraft(InvoiceStatus status)
        => status is not InvoiceStatus.Draft and not InvoiceStatus.Cancelled;

    private static void DetectInvoice(EntityEntry entry, Invoice invoice, PendingWork work)
    {
        if (!LeftDraft(invoice.Status))
            return;

        // An insert that is already past Draft counts as sent immediately.
        if (entry.State == EntityState.Added)
        {
            work.InvoicesSent.Add(invoice);
            return;
        }

        // Modified: only the Draft → non-Draft lifecycle step counts. A later
        // payment or void on an already-sent invoice must not resend.
        var statusEntry = entry.Property(nameof(Invoice.Status));
        // IsModified can be true while the value is unchanged, so the original must actually be
        // Draft. Draft → Cancelled never gets here, because LeftDraft already rejected Cancelled.
        if (statusEntry.IsModified
            && statusEntry.OriginalValue is InvoiceStatus originalStatus
            && originalStatus == InvoiceStatus.Draft)
        {
            work.InvoicesSent.Add(invoice);
        }
    }

    private static void DetectTransfer(EntityEntry entry, LocationTransferLog transfer, PendingWork work)
    {
        if (entry.State == EntityState.Added)
        {
            // An insert arriving already Completed yields both transfer.created and
            // transfer.completed in the same batch.
            work.TransfersCreated.Add(transfer);
            if (transfer.Status == TransferStatus.Completed)
                work.TransfersCompleted.Add(transfer);
            return;
        }

        // A transfer can UPDATE into Completed (a save that both changes the
        // status and stamps completion in one pass).
        var statusEntry = entry.Property(nameof(LocationTransferLog.Status));
        // When Status is not modified, the previous status is taken as the current one, so neither
        // transition below can fire.
        var previousStatus = statusEntry.IsModified && statusEntry.OriginalValue is TransferStatus original
            ? original
            : transfer.Status;

        // transfer.completed and transfer.cancelled are sibling status
        // transitions; each fires on entering its own state, once.
        if (transfer.Status == TransferStatus.Completed && previousStatus != TransferStatus.Completed)
        {
            work.TransfersCompleted.Add(transfer);
        }
        else if (transfer.Status == TransferStatus.Cancelled && previousStatus != TransferStatus.Cancelled)
        {
            work.TransfersCancelled.Add(transfer);
        }
    }

    /// <summary>
    /// TransfersAwaitingLines is filled only during an emit. A match can therefore only happen on a
    /// save after the one that inserted the transfer. A line matches by reference through its
    /// navigation or, once the foreign key is assigned (&gt; 0), by Id.
    /// </summary>
    private static void DetectTransferLine(EntityEntry entry, LocationTransferItem line, PendingWork work)
    {
        // Line-first saves (a brand-new transfer built on an empty DTO, lines
        // added in the same save) re-attach the transfer once its Id is known:
        // promote it from "no lines yet" to "created".
        if (entry.State != EntityState.Added || work.TransfersAwaitingLines.Count == 0)
            return;

        var transfer = work.TransfersAwaitingLines.FirstOrDefault(
            t => ReferenceEquals(t, line.Transfer)
                 || (line.LocationTransferLogId > 0 && t.Id == line.LocationTransferLogId));
        if (transfer is null)
            return;

        work.TransfersAwaitingLines.Remove(transfer);
        work.TransfersCreated.Add(transfer);
    }

    private static void DetectPurchaseOrder(EntityEntry entry, PurchaseOrder po, PendingWork work)
    {
        if (entry.State == EntityState.Added)
        {
            work.PurchaseOrdersCreated.Add(po);
            return;
        }

        var statusEntry = entry.Property(nameof(PurchaseOrder.Status));
        // The previous status is stored as its enum name so both order types share a string
        // PreviousStatus.
        if (statusEntry.IsModified
            && statusEntry.OriginalValue is PurchaseOrderStatus original
            && original != po.Status)
        {
            work.PurchaseOrderStatusChanges.Add((po, original.ToString()));
        }
    }

    private static void DetectSalesOrder(EntityEntry entry, SalesOrder so, PendingWork work)
    {
        // Sales orders have no numeric status; the status is compared as text.
        if (entry.State == EntityState.Added)
        {
            work.SalesOrdersCreated.Add(so);
            return;
        }

        var statusEntry = entry.Property(nameof(SalesOrder.Status));
        // The original must be a non-null string. A status that was null before is not reported as
        // a change.
        if (statusEntry.IsModified
            && statusEntry.OriginalValue is string original
            && !string.Equals(original, so.Status, StringComparison.Ordinal))
        {
            work.SalesOrderStatusChanges.Add((so, original));
        }
    }

    // job.progress_changed: only a real change of the progress tag on an
    // existing job counts.
    private static void DetectJobProgress(EntityEntry entry, Job job, PendingWork work)
    {
        if (entry.State != EntityState.Modified)
            return;

        var p = entry.Property(nameof(Job.ProgressTagId));
        // Equals compares the boxed values, so a property marked modified without a real change is
        // ignored. A null original means the job had no tag.
        if (p.IsModified && !Equals(p.OriginalValue, p.CurrentValue))
            work.JobProgressChanges.Add((job, p.OriginalValue as int?));
    }

    // Vendor columns whose change counts as vendor.updated.
    private static readonly string[] VendorFields =
    {
        nameof(Vendor.Name), nameof(Vendor.Description), nameof(Vendor.ContactName), nameof(Vendor.ContactEmail),
        nameof(Vendor.ContactPhone), nameof(Vendor.Website), nameof(Vendor.DefaultShippingCompany), nameof(Vendor.IsActive),
    };

    // Template column -> the dotted key the webhook reports for it. Anything
    // NOT in this map is deliberately ignored: importers rewrite those
    // constantly and they are not something an automation could act on.
    private static readonly (string Field, string Key)[] TemplateFields =
    {
        (nameof(ItemTemplate.Name), "name"),
        (nameof(ItemTemplate.Description), "description"),
        (nameof(ItemTemplate.CategoryId), "categoryId"),
        (nameof(ItemTemplate.IsDeleted), "isDeleted"),
        (nameof(ItemTemplate.PreferredVendorSyncId), "preferredVendorId"),
        (nameof(ItemTemplate.VendorPartNumber), "vendorPartNumber"),
    };

    private static void DetectVendor(EntityEntry entry, Vendor v, PendingWork work)
    {
        if (entry.State == EntityState.Added)
        {
            work.VendorsCreated.Add(v);
            return;
        }

        // Any tracked column with a value change == an update of that vendor;
        // one vendor.updated per vendor per save, however many columns moved.
        foreach (var field in VendorFields)
        {
            var p = entry.Property(field);
            // The value check filters out columns marked modified but rewritten with the same
            // value. Returning on the first hit keeps one entry per vendor.
            if (p.IsModified && !Equals(p.OriginalValue, p.CurrentValue))
            {
                work.VendorsUpdated.Add(v);
                return;
            }
        }
    }

    private static void DetectTemplate(EntityEntry entry, ItemTemplate tpl, PendingWork work)
    {
        // Added and Deleted templates are both skipped here.
        if (entry.State != EntityState.Modified)
            return; // a brand-new item isn't an "update"

        HashSet<string>? changed = null;
        foreach (var (field, key) in TemplateFields)
        {
            var p = entry.Property(field);
            if (p.IsModified && !Equals(p.OriginalValue, p.CurrentValue))
                (changed ??= new HashSet<string>()).Add(key);
        }
        if (changed is null)
            return;

        // Property rows may have been processed before this template's own entry and already
        // created a set via MarkTemplate. Entry order is not fixed, so both paths merge into one
        // set.
        if (work.TemplatesChanged.TryGetValue(tpl, out var set))
            set.UnionWith(changed);
        else
            work.TemplatesChanged[tpl] = changed;
    }

    // Pricing properties map to their own field keys ("Unit Price"/"Cost" mean
    // unitPrice/cost). Every other property name is reported under the
    // properties key of its template.
    private static string? PricingField(string? propertyName)
    {
        // The comparison ignores case: "unit price" and "UNIT PRICE" both map to "unitPrice".
        if (string.Equals(propertyName, "Unit Price", StringComparison.OrdinalIgnoreCase)) return "unitPrice";
        if (string.Equals(propertyName, "Cost", StringComparison.OrdinalIgnoreCase)) return "cost";
        return null;
    }

    private static bool Changed(EntityEntry entry, string property)
    {
        var p = entry.Property(property);
        return p.IsModified && !Equals(p.OriginalValue, p.CurrentValue);
    }

    private static void DetectTemplateProperty(TrackedLookup lookup, EntityEntry entry, ItemTemplateProperty prop, PendingWork work)
    {
        // Rows whose parent key is not assigned yet can't be attributed.
        if (prop.ItemTemplateId <= 0)
            return;

        var pricingField = PricingField(prop.PropertyName);
        // A pricing row marks the template even when the template is new in this save, because the
        // MarkTemplate result is ignored here. Added pricing rows always count.
        if (pricingField is not null)
        {
            // A removed pricing row is not reported; an edit counts only when
            // its value actually moved.
            if (entry.State == EntityState.Deleted)
                return;
            if (entry.State == EntityState.Modified && !Changed(entry, nameof(ItemTemplateProperty.PropertyValue)))
                return;

            MarkTemplate(lookup, work, prop.ItemTemplateId, pricingField);
            return;
        }

        if (string.IsNullOrEmpty(prop.PropertyName))
            return;

        // Capacity 2 fits the old and new name of a rename. Example: "Colour" renamed to "Color"
        // records both.
        var fields = new List<string>(2);
        // An Added or Deleted non-pricing row reports just its current name. A Modified one
        // reports only when a name, value, data type or options change.
        if (entry.State == EntityState.Modified)
        {
            var renamed = Changed(entry, nameof(ItemTemplateProperty.PropertyName));
            if (!renamed
                && !Changed(entry, nameof(ItemTemplateProperty.PropertyValue))
                && !Changed(entry, nameof(ItemTemplateProperty.DataType))
                && !Changed(entry, nameof(ItemTemplateProperty.Options)))
                return;

            // A rename frees the old name too — a consumer keyed on the name
            // (a formula, a shared definitions override) must see BOTH keys.
            if (renamed
                && entry.Property(nameof(ItemTemplateProperty.PropertyName)).OriginalValue is string oldName
                && oldName.Length > 0)
                fields.Add(oldName);
        }
        fields.Add(prop.PropertyName);

        // The names are recorded only when the template is not new in this save, so a newly
        // created item never carries property names.
        if (!MarkTemplate(lookup, work, prop.ItemTemplateId, "properties"))
            return;

        AddNames(work.PropertyNames, prop.ItemTemplateId, fields);
    }

    private static void DetectUnitProperty(TrackedLookup lookup, EntityEntry entry, ItemProperty prop, PendingWork work)
    {
        // Instance properties (GUID/Manual) carry the owning item, not a
        // template: attribute them to that item's template (tracked batch
        // first, then a by-Id lookup for properties saved on their own).
        if (entry.State != EntityState.Modified || prop.ItemId is not > 0)
            return;
        // Unit pricing properties and changes to anything but PropertyValue are not reported.
        if (string.IsNullOrEmpty(prop.PropertyName) || PricingField(prop.PropertyName) is not null)
            return;
        if (!Changed(entry, nameof(ItemProperty.PropertyValue)))
            return;

        // The navigation is used first, then an entry tracked in this save. If the item is found
        // but has no TemplateId, nothing is reported.
        var item = prop.Item ?? lookup.Item(prop.ItemId.Value);
        if (item is null)
        {
            // Not in this save at all (property loaded & saved on itself):
            // remember the item id; its template is resolved at emit time.
            AddNames(work.UnitItemIdsChanged, prop.ItemId.Value, new[] { prop.PropertyName });
            return;
        }
        if (item.TemplateId is not > 0)
            return;

        if (MarkTemplate(lookup, work, item.TemplateId.Value, "unitProperties"))
            AddNames(work.UnitPropertyNames, item.TemplateId.Value, new[] { prop.PropertyName });
    }

    /// <summary>
    /// Marks a template in the batch's closed change set (or, for a template
    /// outside it, in the open id-keyed set). Returns false when the template
    /// is being created in this save — a brand-new item is not an update.
    /// </summary>
    private static bool MarkTemplate(TrackedLookup lookup, PendingWork work, int templateId, string field)
    {
        var tracked = lookup.Template(templateId);
        // Only templates with an assigned Id (> 0) can be found, so a template still on a
        // temporary key falls through to the id-keyed set.
        if (tracked is not null && tracked.State == EntityState.Added)
            return false;

        if (tracked is not null)
        {
            if (work.TemplatesChanged.TryGetValue(tracked.Entity, out var set))
                set.Add(field);
            else
                work.TemplatesChanged[tracked.Entity] = new HashSet<string> { field };
        }
        else
        {
            if (work.TemplateIdsChanged.TryGetValue(templateId, out var set))
                set.Add(field);
            else
                work.TemplateIdsChanged[templateId] = new HashSet<string> { field };
        }
        return true;
    }

    private static void AddNames(Dictionary<int, HashSet<string>> map, int key, IEnumerable<string> names)
    {
        // The name sets compare ordinally, so "Color" and "color" are kept as two names.
        if (!map.TryGetValue(key, out var set))
            map[key] = set = new HashSet<string>(StringComparer.Ordinal);
        set.UnionWith(names);
    }

    /// <summary>
    /// Returns null rather than an empty list when a template has no recorded names, so the payload
    /// field is absent, not empty.
    /// </summary>
    private static IReadOnlyList<string>? Sorted(Dictionary<int, HashSet<string>> map, int templateId)
        => map.TryGetValue(templateId, out var set) && set.Count > 0
            ? set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            : null;

    // ------------------------------------------------------------------
    // Emit (after the save has completed)
    // ------------------------------------------------------------------

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        if (eventData.Context is ApplicationDbContext ctx
            && _pending.TryGetValue(ctx, out var work)
            && work.Any
            && !work.Emitting)
        {
            // The synchronous save path has no token, so emits run without cancellation.
            EmitAsync(ctx, work, CancellationToken.None).GetAwaiter().GetResult();
        }
        return result;
    }

    public override async ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        if (eventData.Context is ApplicationDbContext ctx
            && _pending.TryGetValue(ctx, out var work)
            && work.Any
            && !work.Emitting)
        {
            await EmitAsync(ctx, work, cancellationToken);
        }
        return result;
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        // A failed save emits nothing (the transaction rolled back).
        if (eventData.Context is not null && _pending.TryGetValue(eventData.Context, out var work))
            work.Clear();
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        SaveChangesFailed(eventData);
        return Task.CompletedTask;
    }

    private async Task EmitAsync(ApplicationDbContext ctx, PendingWork work, CancellationToken ct)
    {
        // Snapshot-and-clear FIRST: SaveChangesAsync is reentrant (e.g. a
        // service that calls SaveChangesAsync, gets back, and calls it again
        // before this interceptor callback has finished), and the second save
        // would otherwise add to the very lists this async continuation is
        // still iterating.
        var invoices = work.InvoicesSent.ToList();
        var transfersCreated = work.TransfersCreated.ToList();
        var transfersCompleted = work.TransfersCompleted.ToList();
        var transfersCancelled = work.TransfersCancelled.ToList();
        var alerts = work.AlertsRaised.ToList();
        // The copied dictionaries share their inner HashSets with work. Clear below only empties
        // the outer collections, so these sets keep their contents.
        var templates = new Dictionary<ItemTemplate, HashSet<string>>(work.TemplatesChanged, ReferenceEqualityComparer.Instance);
        var templatesById = work.TemplateIdsChanged.ToDictionary(kv => kv.Key, kv => kv.Value);
        var propertyNames = work.PropertyNames.ToDictionary(kv => kv.Key, kv => kv.Value);
        var unitPropertyNames = work.UnitPropertyNames.ToDictionary(kv => kv.Key, kv => kv.Value);
        var unitItemIds = work.UnitItemIdsChanged.ToDictionary(kv => kv.Key, kv => kv.Value);
        var purchaseOrders = work.PurchaseOrdersCreated.ToList();
        var purchaseOrderStatuses = work.PurchaseOrderStatusChanges.ToList();
        var salesOrders = work.SalesOrdersCreated.ToList();
        var salesOrderStatuses = work.SalesOrderStatusChanges.ToList();
        var vendorsCreated = work.VendorsCreated.ToList();
        var vendorsUpdated = work.VendorsUpdated.ToList();
        var jobProgress = work.JobProgressChanges.ToList();
        work.Clear();
        // Emitting is set only after the snapshot and Clear. While it is true, Detect returns
        // early and both SavedChanges overloads skip emitting. So any save made on this context
        // during the emit below is neither detected nor re-emitted.
        work.Emitting = true;
        try
        {
            var emitter = new WebhookEmitter(ctx, _loggerFactory.CreateLogger<WebhookEmitter>(), _automationSandbox);

            foreach (var invoice in invoices)
            {
                await emitter.EmitAsync(invoice.OrganizationId, "invoice.sent", new InvoiceWebhookData
                {
                    Id = invoice.Id,
                    InvoiceNumber = invoice.InvoiceNumber,
                    Status = invoice.Status.ToString(),
                    JobId = invoice.JobId,
                    CustomerId = invoice.CustomerId,
                    Total = invoice.Total,
                    AmountPaid = invoice.AmountPaid,
                }, ct);
            }

            // A transfer created with no loaded lines has no item ids to
            // enrich yet — it emits later, from the line that arrives.
            foreach (var transfer in transfersCreated)
            {
                var payload = await BuildTransferAsync(ctx, transfer, ct);
                if (payload.Lines is not null && payload.Lines.Count > 0)
                {
                    await emitter.EmitAsync(transfer.OrganizationId, "transfer.created", payload, ct);
                }
                else
                {
                    // TransfersAwaitingLines is not emptied by PendingWork.Clear, so the transfer
                    // outlives this batch. It is promoted to transfer.created only when a later
                    // save on the same context adds one of its lines. A transfer inserted already
                    // Completed still emits transfer.completed now, with an empty Lines list.
                    work.TransfersAwaitingLines.Add(transfer);
                }
            }

            foreach (var transfer in transfersCompleted)
            {
                var payload = await BuildTransferAsync(ctx, transfer, ct);
                await emitter.EmitAsync(transfer.OrganizationId, "transfer.completed", payload, ct);
            }

            foreach (var transfer in transfersCancelled)
            {
                var payload = await BuildTransferAsync(ctx, transfer, ct);
                await emitter.EmitAsync(transfer.OrganizationId, "transfer.cancelled", payload, ct);
            }

            foreach (var alert in alerts)
            {
                var payload = await BuildLowStockAsync(ctx, alert, ct);
                await emitter.EmitAsync(alert.OrganizationId, "inventory.low_stock", payload, ct);
            }

            // ---- item.updated (template + its items + unit-level properties)
            if (unitItemIds.Count > 0)
            {
                // Unit-property changes whose item wasn't tracked: one query
                // resolves each item's template, and the names are attributed
                // to it. A batch touching several units of one template
                // collapses to one emit per template, unit names unioned.
                var unitIds = unitItemIds.Keys.ToList();
                // Query filters are bypassed so items of any tenant, or soft-deleted ones, still
                // resolve. No tracking keeps these reads out of the change tracker.
                var unitItemTemplates = await ctx.Items
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(i => unitIds.Contains(i.Id) && i.TemplateId != null)
                    .Select(i => new { i.Id, TemplateId = i.TemplateId!.Value })
                    .ToListAsync(ct);
                foreach (var group in unitItemTemplates.GroupBy(i => i.TemplateId))
                {
                    // A template already tracked in this batch gets the key merged into its
                    // reference-keyed set. This keeps it out of templatesById, so it is not
                    // emitted twice.
                    var templateOwner = templates.Keys.FirstOrDefault(k => k.Id == group.Key);
                    var unitFields = templateOwner is not null
                        ? templates[templateOwner]
                        : templatesById.TryGetValue(group.Key, out var set) ? set : (templatesById[group.Key] = new HashSet<string>());
                    // "unitProperties" is the field key, and the names travel separately in
                    // ChangedUnitProperties.
                    unitFields.Add("unitProperties");
                    AddNames(unitPropertyNames, group.Key, group.SelectMany(i => unitItemIds[i.Id]));
                }
            }

            foreach (var change in templates)
            {
                var tpl = change.Key;
                await emitter.EmitAsync(tpl.OrganizationId, "item.updated", new ItemWebhookData
                {
                    Id = tpl.Id,
                    Name = tpl.Name,
                    CategoryId = tpl.CategoryId,
                    IsDeleted = tpl.IsDeleted,
                    ChangedFields = change.Value.OrderBy(f => f, StringComparer.Ordinal).ToList(),
                    ChangedProperties = Sorted(propertyNames, tpl.Id),
                    ChangedUnitProperties = Sorted(unitPropertyNames, tpl.Id),
                }, ct);
            }

            // A template the batch did NOT track is read once (name and
            // category live on the template row); one already emitted above
            // is skipped.
            foreach (var (templateId, fields) in templatesById)
            {
                // Skips a template already emitted from the reference-keyed set.
                if (templates.Keys.Any(k => k.Id == templateId))
                    continue;

                var tpl = await ctx.ItemTemplates
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(t => t.Id == templateId)
                    .Select(t => new { t.Id, t.Name, t.CategoryId, t.IsDeleted, t.OrganizationId })
                    .FirstOrDefaultAsync(ct);
                // A template id that no longer exists emits nothing.
                if (tpl is null)
                    continue;
                await emitter.EmitAsync(tpl.OrganizationId, "item.updated", new ItemWebhookData
                {
                    Id = tpl.Id,
                    Name = tpl.Name,
                    CategoryId = tpl.CategoryId,
                    IsDeleted = tpl.IsDeleted,
                    ChangedFields = fields.OrderBy(f => f, StringComparer.Ordinal).ToList(),
                    ChangedProperties = Sorted(propertyNames, tpl.Id),
                    ChangedUnitProperties = Sorted(unitPropertyNames, tpl.Id),
                }, ct);
            }

            // ---- purchase order / sales order / vendor lifecycle

            foreach (var po in purchaseOrders)
            {
                await emitter.EmitAsync(po.OrganizationId, "purchase_order.created",
                    BuildPurchaseOrder(po, previousStatus: null), ct);
            }

            foreach (var (po, previous) in purchaseOrderStatuses)
            {
                await emitter.EmitAsync(po.OrganizationId, "purchase_order.status_changed",
                    BuildPurchaseOrder(po, previous), ct);
            }

            foreach (var so in salesOrders)
            {
                await emitter.EmitAsync(so.OrganizationId, "sales_order.created",
                    BuildSalesOrder(so, previousStatus: null), ct);
            }

            foreach (var (so, previous) in salesOrderStatuses)
            {
                await emitter.EmitAsync(so.OrganizationId, "sales_order.status_changed",
                    BuildSalesOrder(so, previous), ct);
            }

            foreach (var v in vendorsCreated)
            {
                await emitter.EmitAsync(v.OrganizationId, "vendor.created", BuildVendor(v), ct);
            }
            foreach (var v in vendorsUpdated)
            {
                await emitter.EmitAsync(v.OrganizationId, "vendor.updated", BuildVendor(v), ct);
            }

            // ---- job.progress_changed
            foreach (var (job, previous) in jobProgress)
            {
                await emitter.EmitAsync(job.OrganizationId, "job.progress_changed",
                    await BuildJobProgressAsync(ctx, job, previous, ct), ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _loggerFactory.CreateLogger<WebhookChangeInterceptor>()
                .LogWarning(ex, "Failed to emit change-driven webhooks after save");
        }
        finally
        {
            work.Emitting = false;
        }
    }

    private static async Task<JobProgressWebhookData> BuildJobProgressAsync(
        ApplicationDbContext ctx, Job job, int? previousTagId, CancellationToken ct)
    {
        // One read resolves both the current and the previous tag.
        var ids = new[] { job.ProgressTagId, previousTagId }
            .Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        var tags = ids.Count == 0
            ? new Dictionary<int, (string Name, string? GroupName)>()
            : await ctx.JobProgressTags
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new { t.Id, t.Name, t.GroupName })
                .ToDictionaryAsync(t => t.Id, t => (t.Name, t.GroupName), ct);

        // A tag id with no matching row leaves TagName and GroupName null while TagId is still
        // reported.
        var tag = job.ProgressTagId is int currentId && tags.TryGetValue(currentId, out var current)
            ? current
            : ((string Name, string? GroupName)?)null;

        return new JobProgressWebhookData
        {
            Id = job.Id,
            JobId = job.Id,
            JobNumber = job.JobNumber,
            Status = job.Status.ToString(),
            TagId = job.ProgressTagId,
            TagName = tag?.Name,
            GroupName = tag?.GroupName,
            PreviousTagId = previousTagId,
            PreviousTagName = previousTagId is int prev && tags.TryGetValue(prev, out var prior) ? prior.Name : null,
        };
    }

    private static PurchaseOrderWebhookData BuildPurchaseOrder(PurchaseOrder po, string? previousStatus)
        => new()
        {
            Id = po.Id,
            OrderNumber = po.OrderNumber,
            VendorId = po.VendorId,
            Status = po.Status.ToString(),
            PreviousStatus = previousStatus,
            Total = po.TotalCost,
        };

    private static SalesOrderWebhookData BuildSalesOrder(SalesOrder so, string? previousStatus)
        => new()
        {
            Id = so.Id,
            OrderNumber = so.OrderNumber,
            CustomerId = so.CustomerId,
            Status = so.Status,
            PreviousStatus = previousStatus,
            Total = so.TotalAmount,
        };

    private static VendorWebhookData BuildVendor(Vendor v)
        => new()
        {
            Id = v.Id,
            Name = v.Name,
            IsActive = v.IsActive,
        };

    private static async Task<TransferWebhookData> BuildTransferAsync(ApplicationDbContext ctx, LocationTransferLog t, CancellationToken ct)
    {
        // Lines are read from the database after the commit, so lines saved in the same save as
        // the header are included.
        var lines = await ctx.LocationTransferItems
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(i => i.LocationTransferLogId == t.Id)
            .Select(i => new
            {
                i.ItemTemplateId,
                i.Quantity,
                i.QuantityDelivered,
                i.Status,
            })
            .ToListAsync(ct);

        return new TransferWebhookData
        {
            Id = t.Id,
            Status = t.Status.ToString(),
            SourceLocationId = t.SourceLocationId,
            DestinationLocationId = t.DestinationLocationId,
            JobId = t.JobId,
            SalesOrderId = t.SalesOrderId,
            IsJobTransfer = t.IsJobTransfer,
            IsSalesOrderTransfer = t.IsSalesOrderTransfer,
            // UpdatedAt is stamped by the same save that moves the status, so
            // by the time the webhook emits it is the completion moment.
            CompletedAt = t.Status == TransferStatus.Completed ? t.UpdatedAt ?? DateTime.UtcNow : null,
            Lines = lines.Select(l => new TransferWebhookLine(
                l.ItemTemplateId,
                l.Quantity,
                l.QuantityDelivered,
                l.Status.ToString())).ToList(),
        };
    }

    private static async Task<StockLowWebhookData> BuildLowStockAsync(ApplicationDbContext ctx, StockAlert a, CancellationToken ct)
    {
        // Prefer the in-memory navigations (loaded by query): they resolve even
        // when the item/location was soft-deleted, and never trip the owning
        // organization's tenant filter. Fall back to one targeted lookup only
        // when the save was given bare Ids.
        var itemName = a.ItemTemplate?.Name
            ?? await ctx.ItemTemplates.IgnoreQueryFilters().AsNoTracking()
                .Where(x => x.Id == a.ItemTemplateId).Select(x => x.Name).FirstOrDefaultAsync(ct);

        string? locationName = null;
        // Without a LocationId there is no lookup and LocationName stays null. ItemName is null
        // when neither the navigation nor the lookup finds the template.
        if (a.LocationId is int locId)
        {
            locationName = a.Location?.Name
                ?? await ctx.Locations.IgnoreQueryFilters().AsNoTracking()
                    .Where(x => x.Id == locId).Select(x => x.Name).FirstOrDefaultAsync(ct);
        }

        return new StockLowWebhookData
        {
            AlertId = a.Id,
            ItemId = a.ItemTemplateId,
            ItemName = itemName,
            LocationId = a.LocationId,
            LocationName = locationName,
            CurrentStock = a.CurrentStock,
            Threshold = a.ThresholdLevel,
        };
    }

    /// <summary>
    /// Everything one save detected, cleared after the commit emits. A class,
    /// not a record — it is a mutable accumulator.
    /// </summary>
    private sealed class PendingWork
    {
        public readonly List<Invoice> InvoicesSent = new();
        public readonly List<LocationTransferLog> TransfersCreated = new();
        public readonly List<LocationTransferLog> TransfersCompleted = new();
        public readonly List<LocationTransferLog> TransfersCancelled = new();

        /// <summary>
        /// Transfers whose own save carried no loaded lines (header-first) —
        /// they wait here for the line that completes the payload.
        /// </summary>
        public readonly HashSet<LocationTransferLog> TransfersAwaitingLines = new(ReferenceEqualityComparer.Instance);
        public readonly List<StockAlert> AlertsRaised = new();

        // item.updated: per-template change sets. Templates tracked in the
        // batch are keyed by reference; templates outside it by Id. A template
        // created in the same batch is never a candidate — its creation is not
        // an update.
        /// <summary>Tracked template -> field keys (template fields + property keys), unsorted.</summary>
        public readonly Dictionary<ItemTemplate, HashSet<string>> TemplatesChanged = new(ReferenceEqualityComparer.Instance);

        /// <summary>Template id -> field keys, for templates NOT tracked this batch.</summary>
        public readonly Dictionary<int, HashSet<string>> TemplateIdsChanged = new();

        /// <summary>Template id -> changed Local/Manual template-property names (non-pricing).</summary>
        public readonly Dictionary<int, HashSet<string>> PropertyNames = new();

        /// <summary>Template id -> changed GUID/Manual unit-property names (non-pricing, PropertyValue only).</summary>
        public readonly Dictionary<int, HashSet<string>> UnitPropertyNames = new();

        /// <summary>Unit-property changes whose item (and template row) weren't in this batch: item id -> names. Resolved to their template at emit time.</summary>
        public readonly Dictionary<int, HashSet<string>> UnitItemIdsChanged = new();

        // purchase_order / sales_order / vendor lifecycle.
        public readonly List<PurchaseOrder> PurchaseOrdersCreated = new();
        public readonly List<(PurchaseOrder Order, string PreviousStatus)> PurchaseOrderStatusChanges = new();
        public readonly List<SalesOrder> SalesOrdersCreated = new();
        public readonly List<(SalesOrder Order, string PreviousStatus)> SalesOrderStatusChanges = new();
        public readonly List<Vendor> VendorsCreated = new();
        public readonly List<Vendor> VendorsUpdated = new();

        // job.progress_changed: Job (tracked this batch) -> the ORIGINAL
        // ProgressTagId (null = none), for the job(s) that moved.
        public readonly List<(Job Job, int? PreviousTagId)> JobProgressChanges = new();

        public bool Emitting;

        /// <summary>
        /// PropertyNames and UnitPropertyNames are left out because they are only filled alongside
        /// a TemplatesChanged or TemplateIdsChanged mark. TransfersAwaitingLines is left out, so a
        /// waiting transfer alone never triggers an emit.
        /// </summary>
        public bool Any => InvoicesSent.Count > 0
                           || TransfersCreated.Count > 0
                           || TransfersCompleted.Count > 0
                           || TransfersCancelled.Count > 0
                           || AlertsRaised.Count > 0
                           || TemplatesChanged.Count > 0
                           || TemplateIdsChanged.Count > 0
                           || UnitItemIdsChanged.Count > 0
                           || PurchaseOrdersCreated.Count > 0
                           || PurchaseOrderStatusChanges.Count > 0
                           || SalesOrdersCreated.Count > 0
                           || SalesOrderStatusChanges.Count > 0
                           || VendorsCreated.Count > 0
                           || VendorsUpdated.Count > 0
                           || JobProgressChanges.Count > 0;

        /// <summary>
        /// TransfersAwaitingLines is deliberately not cleared here. It must survive across saves
        /// until a matching line arrives.
        /// </summary>
        public void Clear()
        {
            InvoicesSent.Clear();
            TransfersCreated.Clear();
            TransfersCompleted.Clear();
            TransfersCancelled.Clear();
            AlertsRaised.Clear();
            TemplatesChanged.Clear();
            TemplateIdsChanged.Clear();
            PropertyNames.Clear();
            UnitPropertyNames.Clear();
            UnitItemIdsChanged.Clear();
            PurchaseOrdersCreated.Clear();
            PurchaseOrderStatusChanges.Clear();
            SalesOrdersCreated.Clear();
            SalesOrderStatusChanges.Clear();
            VendorsCreated.Clear();
            VendorsUpdated.Clear();
            JobProgressChanges.Clear();
        }
    }

    /// <summary>
    /// Finds the entry of an entity the SAME batch is already tracking, by Id,
    /// so detection doesn't depend on one entry's navigation to its parent.
    /// </summary>
    private sealed class TrackedLookup
    {
        private readonly ApplicationDbContext _ctx;
        private Dictionary<int, EntityEntry<ItemTemplate>>? _templates;
        private Dictionary<int, Item>? _items;

        public TrackedLookup(ApplicationDbContext ctx) => _ctx = ctx;

        /// <summary>
        /// The template in this save's change tracker with this Id —
        /// whichever state it carries. An <b>Added</b> result is how a caller
        /// learns the template is new in this save.
        /// </summary>
        public EntityEntry<ItemTemplate>? Template(int id)
        {
            if (_templates is null)
            {
                // The lookup is built once, on first use, from the entries tracked at that moment.
                // Unsaved entities (Id ≤ 0) are excluded, and duplicates by Id keep the first
                // entry.
                _templates = _ctx.ChangeTracker.Entries<ItemTemplate>()
                    .Where(e => e.Entity.Id > 0)
                    .GroupBy(e => e.Entity.Id)
                    .ToDictionary(g => g.Key, g => g.First());
            }
            return _templates.GetValueOrDefault(id);
        }

        /// <summary>The Item with this Id tracked by the same save, if any (fresh or modified).</summary>
        public Item? Item(int id)
        {
            if (_items is null)
            {
                // Same lazy, first-use snapshot as Template, keyed by Item Id.
                _items = _ctx.ChangeTracker.Entries<Item>()
                    .Where(e => e.Entity.Id > 0)
                    .GroupBy(e => e.Entity.Id)
                    .ToDictionary(g => g.Key, g => g.First().Entity);
            }
            return _items.GetValueOrDefault(id);
        }
    }
}
