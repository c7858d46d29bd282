/*
 * Implements the write side of sales orders for one organization: creating orders, adding lines,
 * changing status, editing header fields and line prices, and removing lines. The public methods
 * scope every lookup by organization id and return a SalesOrderWriteResult for a missing order, a
 * closed order or bad input before they change any entity. Line inserts and merges go through
 * AddItemsCoreAsync, which recomputes SubTotal, TaxAmount, TotalAmount and PaymentStatus and
 * copies the new figures onto Draft invoices. Audit rows are queued with AddUpdateEntry and
 * written by the caller's next SaveChangesAsync. Cancellation is rethrown; other exceptions are
 * logged and become SaveFailed results.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.SalesOrders;

namespace Flex.Services;

/// <summary>
/// Sales-order mutations shared by all callers. Pure business logic — no Pages, HttpContext,
/// TempData or routing. Callers pass the acting <see cref="ApplicationUser"/> and the
/// organization id explicitly.
/// </summary>
public sealed class SalesOrderService : ISalesOrderService
{
    /// <summary>
    /// Per-line quantity cap, inclusive, enforced in ValidateLinesStrictAsync. The error messages
    /// there write these limits out as literal text, so a changed constant also needs its message
    /// changed.
    /// </summary>
    private const int MaxLineQuantity = 1_000_000;
    /// <summary>
    /// One ceiling shared by UnitPrice and UnitCost on each incoming line; zero is allowed for
    /// both.
    /// </summary>
    private const decimal MaxUnitAmount = 1_000_000_000m;          // UnitPrice / UnitCost
    /// <summary>
    /// Cap on the summed Quantity × UnitPrice. On create it applies to the new batch alone; in
    /// AddLinesAsync it applies to the order's existing SubTotal plus the batch.
    /// </summary>
    private const decimal MaxOrderLinesTotal = 1_000_000_000_000m;

    /// <summary>
    /// One context shared by every method, so entities loaded or added in one call stay tracked for
    /// later calls on the same instance. This is why AddLinesAsync clears the tracker after a
    /// failed save.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Creates and recalculates the location transfers behind fulfilment, and syncs their status
    /// when an order is cancelled.
    /// </summary>
    private readonly ISalesOrderTransferService _transfers;
    private readonly ILogger<SalesOrderService> _logger;

    /// <summary>
    /// The dependencies are stored without null checks, so a missing one shows up only when a
    /// method first uses it.
    /// </summary>
    public SalesOrderService(
        ApplicationDbContext context,
        ISalesOrderTransferService transfers,
        ILogger<SalesOrderService> logger)
    {
        _context = context;
        _transfers = transfers;
        _logger = logger;
    }

    // =========================================================================
    // Create
    // =========================================================================

    public async Task<SalesOrderWriteResult> CreateAsync(
        CreateSalesOrderRequest request,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Validate everything before any write. A structured validation result is returned
        // (never an exception and never a partial order) when the customer is missing,
        // Difficult, or its delivery address belongs to another customer.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Soft-deleted customers are filtered out, so a deleted customer gets the same "no
        // customer" error as an id that never existed.
        var customer = await _context.Customers.FirstOrDefaultAsync(
            c => c.Id == request.CustomerId && c.OrganizationId == organizationId && !c.IsDeleted, ct);
        if (customer == null)
            return SalesOrderWriteResult.Invalid("customerId", "No customer with this id exists in your organization.");
        if (customer.CustomerStatus == Flex.Models.CustomerStatus.Difficult)
            return SalesOrderWriteResult.Invalid("customerId", "This customer is marked Difficult; sales orders cannot be created for it.");

        // Checked only when an address is supplied. Ownership is tested against the customer,
        // which is already known to belong to this organization.
        if (request.DeliveryAddressId.HasValue
            && !await _context.CustomerAddresses.AnyAsync(
                a => a.Id == request.DeliveryAddressId.Value && a.CustomerId == customer.Id, ct))
            return SalesOrderWriteResult.Invalid("deliveryAddressId", "The delivery address is not one of this customer's addresses.");

        // A null Lines list is treated as empty, which makes a header-only order valid. Its totals
        // stay at zero.
        var lines = request.Lines ?? new List<CreateSalesOrderLineRequest>();
        // Lines are validated before the transaction opens, so a bad line returns before any
        // header row or order number is written.
        var lineError = await ValidateLinesStrictAsync(lines, organizationId, ct);
        if (lineError != null)
            return lineError;

        // Real transaction where the provider is relational so an order can never exist
        // partially-created; non-relational providers run without one.
        var tx = _context.Database.IsRelational()
            ? await _context.Database.BeginTransactionAsync(ct)
            : null;
        try
        {
            // The number comes from this organization's existing orders for the current year and
            // month (see GenerateOrderNumberAsync).
            var orderNumber = await GenerateOrderNumberAsync(organizationId, ct);
            // Null when the organization has no settings row. The tax rate then falls back to 0,
            // and payment terms fall back to "Due on Receipt" when form defaults are requested.
            var defaults = await _context.OrganizationSettings.FirstOrDefaultAsync(os => os.OrganizationId == organizationId, ct);

            // Tax defaults to the organization's rate and zeroes for tax-exempt customers.
            // An explicit request TaxRate still wins.
            var taxRate = request.TaxRate > 0 ? request.TaxRate : defaults?.DefaultTaxRate ?? 0m;
            // The test is against true, so a null IsTaxExempt counts as not exempt. An exempt
            // customer gets 0 even when the request sent a positive rate, so a request of 8.25
            // still ends at 0.
            if (customer.IsTaxExempt == true)
                taxRate = 0m;

            // The header starts with zero totals; AddItemsCoreAsync fills them once lines exist. A
            // request PaymentTerms wins. Without it, terms fall back to the organization default
            // and then "Due on Receipt" only when UseFormDefaults is set; otherwise they stay
            // null.
            var salesOrder = new SalesOrder
            {
                OrderNumber = orderNumber,
                CustomerId = request.CustomerId,
                CustomerPONumber = request.CustomerPONumber,
                OrganizationId = organizationId,
                DeliveryAddressId = request.DeliveryAddressId,
                OrderDate = request.OrderDate ?? DateTime.Today,
                RequestedDeliveryDate = request.RequestedDeliveryDate,
                Status = "Pending",
                PaymentStatus = "Pending",
                PaymentTerms = request.PaymentTerms ?? (request.UseFormDefaults ? defaults?.DefaultPaymentTerms ?? "Due on Receipt" : null),
                Notes = request.Notes,
                CreatedById = actor.Id,
                SubTotal = 0,
                TaxRate = taxRate,
                TaxAmount = 0,
                ShippingCost = 0,
                TotalAmount = 0
            };
            _context.SalesOrders.Add(salesOrder);
            // This first save gives the order the Id that the audit row and the new lines refer to
            // through salesOrder.Id.
            await _context.SaveChangesAsync(ct);

            // "Order created" audit row first.
            AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote,
                WithSuffix("Sales order created", request.AuditSuffix), actor);
            // Saving here places the "created" row ahead of the "Added N item(s)" row that
            // AddItemsCoreAsync queues.
            await _context.SaveChangesAsync(ct);

            var added = 0;
            // AddItemsCoreAsync makes its own two saves inside the same transaction, so on a
            // relational provider the header, audit rows and lines commit together or not at all.
            if (lines.Count > 0)
                added = await AddItemsCoreAsync(salesOrder, lines, organizationId, actor, request.AuditSuffix, ct);

            // Without a relational provider tx is null, and each earlier SaveChangesAsync has
            // already persisted on its own.
            if (tx != null)
                await tx.CommitAsync(ct);

            return SalesOrderWriteResult.Ok(salesOrder, "Sales order created", salesOrder.Status, itemsAdded: added);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into SaveFailed. The finally block then
            // disposes the uncommitted transaction, which rolls it back.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating sales order for customer {CustomerId} in organization {OrganizationId}",
                request.CustomerId, organizationId);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error creating sales order", ex);
        }
        finally
        {
            // Disposing a transaction that was never committed rolls back everything it wrapped,
            // including the header row saved above.
            if (tx != null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Strict line validation (API / order creation): every failure is a
    /// <see cref="SalesOrderWriteOutcome.ValidationFailed"/> result keyed by a
    /// <c>lines[i].*</c> field path — nothing is silently skipped.
    /// </summary>
    private async Task<SalesOrderWriteResult?> ValidateLinesStrictAsync(
        IReadOnlyList<CreateSalesOrderLineRequest> lines, int organizationId, CancellationToken ct)
    {
        // An empty list passes; callers decide separately whether lines are required.
        if (lines.Count == 0)
            return null;

        // Null entries are skipped while collecting ids and are reported by the loop below. All
        // templates are checked in one query instead of one query per line.
        var ids = lines.Where(l => l != null).Select(l => l.ItemTemplateId).Distinct().ToList();
        // To count as valid, a template must be in this organization, not deleted and not a draft.
        // AddItemsCoreAsync checks only the organization, so these stricter rules apply only on
        // paths that call this method.
        var validIds = (await _context.ItemTemplates
            .Where(t => ids.Contains(t.Id) && t.OrganizationId == organizationId && !t.IsDeleted && !t.IsDraft)
            .Select(t => t.Id).ToListAsync(ct)).ToHashSet();

        // The first failing line and check is returned, so check order decides the error. A line
        // with quantity 0 and a negative price reports the quantity.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line == null)
                return SalesOrderWriteResult.Invalid($"lines[{i}]", "Line is required.");
            if (!validIds.Contains(line.ItemTemplateId))
                return SalesOrderWriteResult.Invalid($"lines[{i}].itemId", "No item with this id exists in your organization.");
            // Quantity must lie in 1..1,000,000 inclusive.
            if (line.Quantity < 1)
                return SalesOrderWriteResult.Invalid($"lines[{i}].quantity", "Quantity must be at least 1.");
            if (line.Quantity > MaxLineQuantity)
                return SalesOrderWriteResult.Invalid($"lines[{i}].quantity", "Quantity cannot exceed 1,000,000.");
            // Price and cost each must lie in 0..1,000,000,000 inclusive, so free lines and
            // zero-cost lines pass.
            if (line.UnitPrice < 0)
                return SalesOrderWriteResult.Invalid($"lines[{i}].unitPrice", "Unit price cannot be negative.");
            if (line.UnitPrice > MaxUnitAmount)
                return SalesOrderWriteResult.Invalid($"lines[{i}].unitPrice", "Unit price cannot exceed 1,000,000,000.");
            if (line.UnitCost < 0)
                return SalesOrderWriteResult.Invalid($"lines[{i}].unitCost", "Unit cost cannot be negative.");
            if (line.UnitCost > MaxUnitAmount)
                return SalesOrderWriteResult.Invalid($"lines[{i}].unitCost", "Unit cost cannot exceed 1,000,000,000.");
        }

        // The batch is collectively bounded: the summed LineTotal (quantity × price)
        // must stay at or below 1,000,000,000,000.
        var linesTotal = lines.Sum(l => (decimal)l.Quantity * l.UnitPrice);
        // Every line can pass its own checks while the batch fails here. Two lines of 1,000,000 at
        // 600,000 are 600,000,000,000 each, 1,200,000,000,000 together, and the batch is rejected.
        // The loop has already returned on any null line, so the sum never meets one.
        if (linesTotal > MaxOrderLinesTotal)
            return SalesOrderWriteResult.Invalid("lines", "The lines cannot total more than 1,000,000,000,000.");

        // Null signals success; callers treat any non-null result as the response to return.
        return null;
    }

    /// <summary>
    /// Next order number per organization, formatted SO{yy}{mm}{seq4}.
    /// </summary>
    private async Task<string> GenerateOrderNumberAsync(int organizationId, CancellationToken ct)
    {
        var prefix = "SO";
        // Drops the first two digits of the four-digit year to keep the two-digit year. The year
        // and month come from local time, while the audit timestamps elsewhere use UTC.
        var year = DateTime.Now.Year.ToString().Substring(2);
        var month = DateTime.Now.Month.ToString("00");

        // Takes the highest existing number with this month's prefix by string order. This matches
        // numeric order while the sequence part stays four zero-padded digits.
        var lastOrder = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId && so.OrderNumber.StartsWith($"{prefix}{year}{month}"))
            .OrderByDescending(so => so.OrderNumber)
            .FirstOrDefaultAsync(ct);

        var nextNumber = 1;
        // Substring(6) skips "SO", yy and mm. A tail of 0042 gives 43, formatted as 0043. A tail
        // that is not an integer, such as one set by a header edit, restarts the count at 1.
        if (lastOrder != null && int.TryParse(lastOrder.OrderNumber.Substring(6), out var lastNumber))
            nextNumber = lastNumber + 1;

        return $"{prefix}{year}{month}{nextNumber:0000}";
    }

    // =========================================================================
    // Items / lines
    // =========================================================================

    public async Task<SalesOrderWriteResult> AddItemsAsync(
        int salesOrderId,
        IReadOnlyList<CreateSalesOrderLineRequest> lines,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Unlike AddLinesAsync, an empty batch here is a ValidationFailed result with no field
        // key.
        if (lines == null || !lines.Any())
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.ValidationFailed, "No items provided", null);

        try
        {
            // Items are included because AddItemsCoreAsync looks for merge targets in
            // salesOrder.Items.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Items)
                .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
            if (salesOrder == null)
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Sales order not found", null);

            // Lines can be added while the order is Pending, Picking or in any other status except
            // these two.
            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot add items to a cancelled or completed order", null);

            // No strict validation and no transaction here. AddItemsCoreAsync drops null lines and
            // templates from other organizations without counting them, and its two saves are not
            // atomic together.
            var added = await AddItemsCoreAsync(salesOrder, lines, organizationId, actor, null, ct);
            return SalesOrderWriteResult.Ok(salesOrder, $"{added} item(s) added", itemsAdded: added);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error batch-adding items to sales order {SalesOrderId}", salesOrderId);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error adding items", ex);
        }
    }

    /// <summary>
    /// Derives PaymentStatus from the amount paid plus store credit: Paid when that covers the
    /// total, Partial when it is above zero. When nothing is credited and
    /// <paramref name="pendingWhenUnpaid"/> is true, an order with a non-zero total is reset
    /// to Pending; otherwise the status is left as it is.
    /// </summary>
    internal static void RecomputePaymentStatus(SalesOrder salesOrder, bool pendingWhenUnpaid)
    {
        // Payments and store credit count together. With a total of 100, paid 60 and credit 40
        // give 100 and Paid; paid 30 alone gives Partial.
        var credited = salesOrder.AmountPaid + salesOrder.StoreCreditApplied;
        if (credited > 0)
        {
            salesOrder.PaymentStatus = credited >= salesOrder.TotalAmount ? "Paid" : "Partial";
            return;
        }

        // With nothing credited, a zero-total order keeps its status, as does any order when
        // pendingWhenUnpaid is false.
        if (pendingWhenUnpaid && salesOrder.TotalAmount > 0)
        {
            salesOrder.PaymentStatus = "Pending";
        }
    }

    public async Task<SalesOrderWriteResult> AddLinesAsync(
        int salesOrderId,
        IReadOnlyList<CreateSalesOrderLineRequest> lines,
        int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Keyed to "lines" so API callers can attach the error to the field.
        if (lines == null || lines.Count == 0)
            return SalesOrderWriteResult.Invalid("lines", "Send at least one line.");

        // The order is loaded before the lines are validated, so NotFound and InvalidTransition
        // take precedence over line errors.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Items)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
        if (salesOrder == null)
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Sales order not found", null);

        if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot add items to a cancelled or completed order", null);

        // After strict checks, the batch is also tested against the existing SubTotal. A SubTotal
        // of 900,000,000,000 plus a batch of 200,000,000,000 exceeds the cap although each alone
        // passes.
        var lineError = await ValidateLinesStrictAsync(lines, organizationId, ct);
        if (lineError != null)
            return lineError;

        // Keep the order collectively bounded (mirrors the create path): bounding QUANTITY
        // alone does not stop the summed LineTotal (quantity × price across lines) from
        // growing past the limit.
        if (salesOrder.SubTotal + lines.Sum(l => (decimal)l.Quantity * l.UnitPrice) > MaxOrderLinesTotal)
            return SalesOrderWriteResult.Invalid("lines", "The order's lines cannot total more than 1,000,000,000,000.");

        // A transaction is opened only when none is active. Under a caller's transaction tx stays
        // null, so the commit and dispose below leave the outer one for the caller to finish.
        var tx = _context.Database.IsRelational() && _context.Database.CurrentTransaction == null
            ? await _context.Database.BeginTransactionAsync(ct)
            : null;
        try
        {
            // AddItemsCoreAsync saves twice; this transaction keeps the lines, audit row and
            // recomputed header together.
            var added = await AddItemsCoreAsync(salesOrder, lines, organizationId, actor, auditSuffix, ct);
            if (tx != null)
                await tx.CommitAsync(ct);
            return SalesOrderWriteResult.Ok(salesOrder, $"{added} item(s) added", itemsAdded: added);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Clearing the tracker detaches every entity in this context, including ones the
            // caller loaded earlier in the same scope. Callers must reload after a SaveFailed
            // result.
            _logger.LogError(ex, "Error adding lines to sales order {SalesOrderId}", salesOrderId);
            // A mid-save failure can leave half-added lines tracked; the next edit would save
            // them unaudited. Drop them.
            _context.ChangeTracker.Clear();
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error adding items", ex);
        }
        finally
        {
            // Disposes only a transaction this method opened; without a commit it rolls back.
            if (tx != null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Materialises validated lines against <paramref name="salesOrder"/> (already loaded with
    /// <c>Items</c>): new lines for unique templates, merge-or-insert for non-unique lines with
    /// the same preferred locations, then header recompute + draft invoice re-sync. The caller
    /// owns the transaction boundary.
    /// </summary>
    /// <returns>Number of source lines materialised.</returns>
    private async Task<int> AddItemsCoreAsync(
        SalesOrder salesOrder,
        IReadOnlyList<CreateSalesOrderLineRequest> lines,
        int organizationId,
        ApplicationUser user,
        string? auditSuffix,
        CancellationToken ct)
    {
        // Lines referenced by a transfer that is not cancelled, failed or completed are never
        // reused as a merge target; new quantity for them always gets its own row.
        var soItemIds = salesOrder.Items.Select(i => i.Id).ToList();
        // Finds this order's lines referenced by a transfer that is still in progress. Completed
        // transfers are left out here, whereas CheckFulfilmentCoverageAsync and RemoveLineAsync
        // also count them.
        var activeTransferredItemIds = await _context.LocationTransferItems
            .Where(lti => lti.SalesOrderItemId != null && soItemIds.Contains(lti.SalesOrderItemId.Value)
                && lti.Transfer.Status != TransferStatus.Cancelled && lti.Transfer.Status != TransferStatus.Failed
                && lti.Transfer.Status != TransferStatus.Completed)
            .Select(lti => lti.SalesOrderItemId!.Value)
            .Distinct()
            .ToListAsync(ct);
        // A set gives constant-time lookups in the merge search below.
        var inActiveTransferSet = activeTransferredItemIds.ToHashSet();

        // Counts source lines consumed, whether merged or inserted; skipped lines are not counted.
        var addedCount = 0;
        foreach (var item in lines)
        {
            // Strict validation rejects nulls before this point for CreateAsync and AddLinesAsync;
            // for AddItemsAsync this skip is the only handling.
            if (item == null)
                continue;
            // Only the organization is checked here, so a deleted or draft template gets through
            // when strict validation was not run first.
            var template = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == item.ItemTemplateId && t.OrganizationId == organizationId, ct);
            if (template == null)
                continue;

            // The id was confirmed above to belong to this organization. A null name becomes
            // "Unknown Item" on the new line.
            var templateName = await _context.ItemTemplates
                .Where(t => t.Id == item.ItemTemplateId)
                .Select(t => t.Name)
                .FirstOrDefaultAsync(ct);

            var preferredLocSyncIds = (string?)null;
            if (!string.IsNullOrEmpty(item.PreferredLocationIds))
            {
                // Expects a JSON array of ints such as "[3,7]". Malformed JSON throws, and every
                // caller turns that into a SaveFailed result.
                var locIds = JsonSerializer.Deserialize<List<int>>(item.PreferredLocationIds);
                if (locIds != null && locIds.Any())
                {
                    // Ids from other organizations are dropped. Sync ids are stored only when at
                    // least one matches; otherwise they stay null, while the raw
                    // PreferredLocationIds string is stored unchanged.
                    var syncIds = await _context.Locations
                        .Where(l => l.OrganizationId == organizationId && locIds.Contains(l.Id))
                        .Select(l => l.SyncId)
                        .ToListAsync(ct);
                    if (syncIds.Any())
                        preferredLocSyncIds = JsonSerializer.Serialize(syncIds);
                }
            }

            // Unique lines never merge, so adding the same unique template twice gives two rows.
            if (item.IsUnique)
            {
                // Each unique item is a distinct serial/barcode unit — own line per request.
                var preferredItemIds = (string?)null;
                var preferredItemSyncIds = (string?)null;
                if (!string.IsNullOrEmpty(item.UniqueItemIds))
                {
                    // Comma-separated ids with non-numeric pieces discarded: "12, x, 15" becomes
                    // [12, 15] and is stored as "[12,15]".
                    var itemIdList = item.UniqueItemIds.Split(',')
                        .Select(s => int.TryParse(s.Trim(), out var id) ? id : (int?)null)
                        .Where(id => id.HasValue).Select(id => id!.Value).ToList();
                    if (itemIdList.Any())
                    {
                        preferredItemIds = JsonSerializer.Serialize(itemIdList);
                        // Only items in this organization contribute sync ids; the id list itself
                        // is stored as parsed.
                        var itemSyncIds = await _context.Items
                            .Where(i => i.OrganizationId == organizationId && itemIdList.Contains(i.Id))
                            .Select(i => i.SyncId)
                            .ToListAsync(ct);
                        if (itemSyncIds.Any())
                            preferredItemSyncIds = JsonSerializer.Serialize(itemSyncIds);
                    }
                }

                // LineTotal here is plain quantity × price; discount fields are not set on new
                // rows.
                var soItem = new SalesOrderItem
                {
                    SalesOrderId = salesOrder.Id,
                    ItemTemplateId = item.ItemTemplateId,
                    Description = templateName ?? "Unknown Item",
                    QuantityOrdered = item.Quantity,
                    UnitCost = item.UnitCost,
                    UnitPrice = item.UnitPrice,
                    LineTotal = item.Quantity * item.UnitPrice,
                    Notes = item.Notes,
                    PreferredSourceLocationIds = item.PreferredLocationIds,
                    PreferredSourceLocationSyncIds = preferredLocSyncIds,
                    PreferredItemIds = preferredItemIds,
                    PreferredItemSyncIds = preferredItemSyncIds,
                    IsPendingSync = true
                };
                _context.SalesOrderItems.Add(soItem);
            }
            else
            {
                // A merge target needs the same template, must not be deleted, must have no
                // preferred unit ids, must not be on an active transfer, and must have the same
                // preferred-location text. The text is compared as a string, so "[3,7]" and
                // "[7,3]" do not match, while null and empty are equal.
                var existingItem = salesOrder.Items.FirstOrDefault(i =>
                    i.ItemTemplateId == item.ItemTemplateId &&
                    !i.IsDeleted &&
                    string.IsNullOrEmpty(i.PreferredItemIds) &&
                    !inActiveTransferSet.Contains(i.Id) &&
                    (i.PreferredSourceLocationIds ?? "") == (item.PreferredLocationIds ?? ""));
                if (existingItem != null)
                {
                    // A line of 5 at 10 plus an incoming 3 at 12 becomes 8 at 12, with a LineTotal
                    // of 96. An incoming price or cost of 0 keeps the existing value: 3 at 0 gives
                    // 8 at 10, or 80.
                    existingItem.QuantityOrdered += item.Quantity;
                    if (item.UnitCost > 0)
                        existingItem.UnitCost = item.UnitCost;
                    if (item.UnitPrice > 0)
                        existingItem.UnitPrice = item.UnitPrice;
                    existingItem.LineTotal = existingItem.QuantityOrdered * existingItem.UnitPrice;
                    // Notes are appended with "; " rather than replaced, so earlier notes on a
                    // merged line survive.
                    if (!string.IsNullOrEmpty(item.Notes))
                        existingItem.Notes = string.IsNullOrEmpty(existingItem.Notes) ? item.Notes : existingItem.Notes + "; " + item.Notes;
                    // Marks the merged row for sync, like the new rows.
                    existingItem.IsPendingSync = true;
                }
                else
                {
                    // A non-unique row is created with no PreferredItemIds, so later batches with
                    // the same template and locations can merge into it.
                    var soItem = new SalesOrderItem
                    {
                        SalesOrderId = salesOrder.Id,
                        ItemTemplateId = item.ItemTemplateId,
                        Description = templateName ?? "Unknown Item",
                        QuantityOrdered = item.Quantity,
                        UnitCost = item.UnitCost,
                        UnitPrice = item.UnitPrice,
                        LineTotal = item.Quantity * item.UnitPrice,
                        Notes = item.Notes,
                        PreferredSourceLocationIds = item.PreferredLocationIds,
                        PreferredSourceLocationSyncIds = preferredLocSyncIds,
                        IsPendingSync = true
                    };
                    _context.SalesOrderItems.Add(soItem);
                }
            }
            // Counted once per source line, whether it merged or inserted.
            addedCount++;
        }

        // One audit row per batch; nothing is queued when every line was skipped.
        if (addedCount > 0)
            AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote, WithSuffix($"Added {addedCount} item(s)", auditSuffix), user);

        // The first save writes the new rows so the reload below can see them.
        await _context.SaveChangesAsync(ct);

        // Reloading Items brings in the rows just inserted, so the subtotal below covers old,
        // merged and new lines.
        await _context.Entry(salesOrder).Collection(so => so.Items).LoadAsync(ct);
        // TaxRate is a percentage. A SubTotal of 200 at 8.25 gives a TaxAmount of 16.5 and a total
        // of 216.5 plus shipping.
        salesOrder.SubTotal = salesOrder.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
        salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
        salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;

        // Paid/Partial follows any recorded settlement; an unpaid order keeps its status.
        RecomputePaymentStatus(salesOrder, pendingWhenUnpaid: false);

        // Header audit fields and the sync flag are set even when only merged lines changed.
        salesOrder.UpdatedById = user.Id;
        salesOrder.UpdatedDate = DateTime.UtcNow;
        salesOrder.IsPendingSync = true;

        // Re-sync draft invoice subtotals.
        var draftInvoices = await _context.Invoices
            .Include(i => i.LineItems)
            .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
            .ToListAsync(ct);
        // Shipping is folded into the invoice Subtotal. The invoice line items are loaded but left
        // unchanged here, and only Draft invoices follow the order.
        foreach (var invoice in draftInvoices)
        {
            invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
            invoice.TaxRate = salesOrder.TaxRate;
            invoice.ModifiedBy = user.Email;
            invoice.ModifiedDate = DateTime.UtcNow;
            invoice.IsPendingSync = true;
        }

        // The second save writes the totals and invoice changes. Without a caller transaction, a
        // failure here leaves the lines from the first save in place.
        await _context.SaveChangesAsync(ct);
        return addedCount;
    }

    // =========================================================================
    // Status
    // =========================================================================

    public Task<SalesOrderWriteResult> BeginFulfillmentAsync(
        int salesOrderId, int organizationId, ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
        => SetStatusAsync(salesOrderId, "Picking", organizationId, actor, auditSuffix, ct);

    /// <summary>
    /// Loads the order without its lines. SalesOrderStatusRules decides whether a move is legal,
    /// and only Picking, Complete and Cancelled are carried out; any other legal target ends in
    /// ValidationFailed.
    /// </summary>
    public async Task<SalesOrderWriteResult> SetStatusAsync(
        int salesOrderId, string newStatus, int organizationId, ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Manual status controls handle Picking (fulfilment), Complete and Cancelled.
        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
        if (salesOrder == null)
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Sales order not found", null);

        if (!SalesOrderStatusRules.IsValidManualTransition(salesOrder.Status, newStatus))
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition,
                "Cannot transition from " + salesOrder.Status + " to " + newStatus, null);

        // Computed before the try; the cancellation text below is the only place it is used.
        var userName = DisplayName(actor);
        try
        {
            // Picking does not assign Status directly. The status is recalculated from the
            // transfers after one is created.
            if (newStatus == "Picking")
            {
                var oldPickStatus = salesOrder.Status;
                // The transfer creation runs under the sales-order pick lock so a concurrent
                // fulfilment of the same order cannot create a second transfer.
                var (transfer, failure) = await WriteLocks.RunAsync<(LocationTransferLog? transfer, SalesOrderWriteResult? failure)>(
                    WriteLocks.SalesOrderPick(organizationId, salesOrder.Id), async () =>
                {
                    // Re-check inside the lock: a concurrent fulfil may have created transfer
                    // lines since the caller's check, so lines already fully covered are skipped.
                    var alreadyCovered = await CheckFulfilmentCoverageAsync(salesOrder.Id, ct);
                    // A non-null reason means the lock holder finds nothing left to plan, so no
                    // transfer is created and nothing is saved.
                    if (alreadyCovered != null)
                        return (transfer: null, failure: SalesOrderWriteResult.Fail(
                            SalesOrderWriteOutcome.InvalidTransition, alreadyCovered, null));

                    try
                    {
                        // The transfer service is not given the cancellation token.
                        var created = await _transfers.CreateTransferForSalesOrderAsync(salesOrder.Id, actor.Id);
                        return (transfer: created, failure: (SalesOrderWriteResult?)null);
                    }
                    catch (Exception ex) when (ex is SalesOrderTransferException or ArgumentException)
                    {
                        // Only these two exception types become TransferFailed. Any other
                        // exception leaves the lock and reaches the outer catch as SaveFailed.
                        _logger.LogWarning(ex, "Failed to create transfer for sales order {SalesOrderId}", salesOrder.Id);
                        return (transfer: null, failure: SalesOrderWriteResult.Fail(
                            SalesOrderWriteOutcome.TransferFailed, $"Error creating transfer: {ex.Message}", ex));
                    }
                }, ct);
                // When the transfer fails, the audit row has not been queued yet, so the order is
                // left untouched.
                if (failure != null)
                    return failure;

                // The audit row always records the move as old status to Picking, even when the
                // recalculated status returned below differs.
                AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange, WithSuffix("Fulfillment started", auditSuffix), actor,
                    oldStatus: oldPickStatus, newStatus: "Picking");
                salesOrder.UpdatedById = actor.Id;
                salesOrder.UpdatedDate = DateTime.UtcNow;
                salesOrder.IsPendingSync = true;
                await _context.SaveChangesAsync(ct);

                // The status reported back comes from this recalculation, not from the requested
                // "Picking".
                var computedStatus = await _transfers.RecalculateSalesOrderStatusAsync(salesOrder.Id);
                return SalesOrderWriteResult.Ok(salesOrder, "Order status updated to " + computedStatus,
                    status: computedStatus, transferId: transfer!.Id);
            }

            if (newStatus == "Complete")
            {
                var oldStatus = salesOrder.Status;
                // Complete is set directly, with no check on picked quantities or payment in this
                // method.
                salesOrder.Status = "Complete";
                salesOrder.UpdatedById = actor.Id;
                salesOrder.UpdatedDate = DateTime.UtcNow;
                salesOrder.IsPendingSync = true;
                AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange, WithSuffix("Order marked as complete", auditSuffix), actor,
                    oldStatus: oldStatus, newStatus: "Complete");
                await _context.SaveChangesAsync(ct);
                return SalesOrderWriteResult.Ok(salesOrder, "Order marked as complete", status: "Complete");
            }

            // Cancelling also sets PaymentStatus to Cancelled, which RecomputePaymentStatus does
            // not produce.
            if (newStatus == "Cancelled")
            {
                var oldStatus = salesOrder.Status;
                salesOrder.Status = "Cancelled";
                salesOrder.PaymentStatus = "Cancelled";
                salesOrder.UpdatedById = actor.Id;
                salesOrder.UpdatedDate = DateTime.UtcNow;
                salesOrder.IsPendingSync = true;
                AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                    WithSuffix($"Order cancelled by {userName} (was {oldStatus})", auditSuffix), actor,
                    oldStatus: oldStatus, newStatus: "Cancelled");
                // The order is saved before the transfers are synced. If syncing throws, the order
                // stays cancelled and the caller receives SaveFailed.
                await _context.SaveChangesAsync(ct);
                await _transfers.SyncTransferStatusAsync(salesOrder.Id, "Cancelled");
                await _transfers.UpdateFulfillmentStatusAsync(salesOrder.Id);
                return SalesOrderWriteResult.Ok(salesOrder, "Order cancelled", status: "Cancelled");
            }

            // Reached when the status rules accept a target this method does not handle.
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.ValidationFailed, "Unsupported status: " + newStatus, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating status of sales order {SalesOrderId} to {NewStatus}", salesOrderId, newStatus);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error updating status", ex);
        }
    }

    /// <summary>
    /// Returns a reason when transfer lines already cover every remaining (un-picked) order
    /// quantity, i.e. a Picking transfer could not add anything. A line counts as covered by
    /// the quantity of non-cancelled, non-failed transfer items that reference it.
    /// Returns null when there is work to do (not all covered).
    /// </summary>
    private async Task<string?> CheckFulfilmentCoverageAsync(int salesOrderId, CancellationToken ct)
    {
        // Soft-deleted lines take no part in the coverage test.
        var lines = await _context.SalesOrderItems
            .Where(i => i.SalesOrderId == salesOrderId && !i.IsDeleted)
            .Select(i => new { i.Id, i.QuantityOrdered, i.QuantityPicked })
            .ToListAsync(ct);
        // An order with no live lines cannot begin fulfilment.
        if (lines.Count == 0)
            return "The order has no lines to fulfil";

        var lineIds = lines.Select(l => l.Id).ToList();
        // Only cancelled and failed transfers are excluded, so items on completed transfers count
        // as coverage.
        var covered = await _context.LocationTransferItems
            .Where(lti => lti.SalesOrderItemId != null
                && lineIds.Contains(lti.SalesOrderItemId.Value)
                && lti.Transfer.Status != TransferStatus.Cancelled
                && lti.Transfer.Status != TransferStatus.Failed)
            .Select(lti => new { SoItemId = lti.SalesOrderItemId!.Value, lti.Quantity })
            .ToListAsync(ct);

        // Quantities from several transfers on one line are summed.
        var coveredBySoItem = covered
            .GroupBy(x => x.SoItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Picked and covered quantities are compared by their maximum, not added. Ordered 10,
        // picked 4 and covered 6 gives max 6 < 10, so there is work; covered 10 leaves nothing to
        // plan.
        var anyToPlan = lines.Any(l =>
            l.QuantityOrdered > Math.Max(l.QuantityPicked, coveredBySoItem.GetValueOrDefault(l.Id)));

        return anyToPlan ? null : "Every line is already covered by a transfer";
    }

    // =========================================================================
    // Header / lines / removal
    // =========================================================================

    public async Task<SalesOrderWriteResult> UpdateHeaderAsync(
        int salesOrderId,
        UpdateSalesOrderHeaderRequest request,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
        if (salesOrder == null)
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Sales order not found", null);

        // Cancelled and completed orders are closed to every header edit.
        if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot edit a cancelled or completed order", null);

        // HasChanges belongs to the request type; when it is false the method stops with
        // ValidationFailed and "Unknown field".
        if (!request.HasChanges)
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.ValidationFailed, "Unknown field", null);

        // Validate everything before mutating (nothing changes on any Invalid result).
        string? orderNumber = null;
        // Null leaves the number unchanged. A whitespace-only value is rejected rather than
        // cleared, and the 50-character limit applies after trimming.
        if (request.OrderNumber != null)
        {
            orderNumber = request.OrderNumber.Trim();
            if (string.IsNullOrWhiteSpace(orderNumber))
                return SalesOrderWriteResult.Invalid("orderNumber", "Order number cannot be empty");
            if (orderNumber.Length > 50)
                return SalesOrderWriteResult.Invalid("orderNumber", "Order number cannot exceed 50 characters");
        }

        // Null leaves the PO unchanged, while an empty string after trimming clears it to null at
        // the mutation step.
        var customerPo = request.CustomerPONumber?.Trim();
        if (customerPo != null && customerPo.Length > 100)
            return SalesOrderWriteResult.Invalid("customerPONumber", "Customer PO cannot exceed 100 characters");

        // An empty value clears the terms; any other value must appear in AllowedPaymentTerms
        // exactly as trimmed.
        var terms = request.PaymentTerms?.Trim();
        if (!string.IsNullOrEmpty(terms) && !SalesOrderHeaderRules.AllowedPaymentTerms.Contains(terms))
            return SalesOrderWriteResult.Invalid("paymentTerms", "Invalid payment terms");

        // 0 and 100 are both accepted.
        if (request.TaxRate is { } taxRate && (taxRate < 0 || taxRate > 100))
            return SalesOrderWriteResult.Invalid("taxRate", "Tax rate must be between 0 and 100");

        // A tax-exempt customer's rate stays 0.
        if (request.TaxRate is > 0
            && await _context.Customers.FindAsync(new object[] { salesOrder.CustomerId }, ct) is { IsTaxExempt: true })
            return SalesOrderWriteResult.Invalid("taxRate", "This customer is tax-exempt. Tax rate must remain at 0%.");

        // Zero shipping is allowed, and it removes the shipping line from draft invoices.
        if (request.ShippingCost is < 0)
            return SalesOrderWriteResult.Invalid("shippingCost", "Shipping cost cannot be negative");

        // Mutation from here; SaveChangesAsync commits it.
        try
        {
            if (orderNumber != null) salesOrder.OrderNumber = orderNumber;
            // Whitespace is turned into null here, so clearing is stored as null rather than an
            // empty string.
            if (customerPo != null) salesOrder.CustomerPONumber = string.IsNullOrWhiteSpace(customerPo) ? null : customerPo;
            if (terms != null) salesOrder.PaymentTerms = string.IsNullOrWhiteSpace(terms) ? null : terms;
            // A separate flag lets the caller clear the date to null, which a null field value
            // alone could not express.
            if (request.SetRequestedDeliveryDate) salesOrder.RequestedDeliveryDate = request.RequestedDeliveryDate;
            if (request.Notes != null) salesOrder.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes;

            // A SubTotal of 200 at a new rate of 10 gives a TaxAmount of 20 and a total of 220
            // plus shipping.
            if (request.TaxRate is { } rate)
            {
                salesOrder.TaxRate = rate;
                salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
                salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;
            }

            // Runs after the tax block, so the total combines the new shipping cost with the
            // freshly recomputed TaxAmount.
            if (request.ShippingCost is { } shipping)
            {
                salesOrder.ShippingCost = shipping;
                salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;
            }

            salesOrder.UpdatedById = actor.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;
            salesOrder.IsPendingSync = true;

            // Text-only edits skip the payment recomputation and draft invoice sync.
            if (request.TaxRate is { } || request.ShippingCost is { })
            {
                RecomputePaymentStatus(salesOrder, pendingWhenUnpaid: false);
                var draftInvoices = await _context.Invoices
                    .Include(i => i.LineItems)
                    .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                    .ToListAsync(ct);
                // Each Draft invoice's shipping line is found by its Other type and exact
                // "Shipping & Handling" description.
                foreach (var invoice in draftInvoices)
                {
                    // The shipping cost is carried as a "Shipping & Handling" line on the
                    // invoice: updated or added for a positive cost, removed when it is zero.
                    var shippingLine = invoice.LineItems.FirstOrDefault(li =>
                        li.ItemType == InvoiceLineItemType.Other && li.Description == "Shipping & Handling");
                    if (salesOrder.ShippingCost > 0)
                    {
                        if (shippingLine != null)
                        {
                            shippingLine.UnitPrice = salesOrder.ShippingCost;
                            shippingLine.IsPendingSync = true;
                        }
                        else
                        {
                            // SortOrder is the current count, so the new line sorts after the
                            // existing ones.
                            invoice.LineItems.Add(new InvoiceLineItem
                            {
                                Description = "Shipping & Handling",
                                Quantity = 1,
                                UnitPrice = salesOrder.ShippingCost,
                                ItemType = InvoiceLineItemType.Other,
                                SortOrder = invoice.LineItems.Count,
                                IsPendingSync = true
                            });
                        }
                    }
                    else if (shippingLine != null)
                    {
                        // The row is flagged for sync before removal; the following
                        // SaveChangesAsync deletes it.
                        shippingLine.IsPendingSync = true;
                        _context.InvoiceLineItems.Remove(shippingLine);
                    }

                    // The invoice Subtotal includes shipping, matching the line sync in
                    // AddItemsCoreAsync.
                    invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                    invoice.TaxRate = salesOrder.TaxRate;
                    invoice.ModifiedBy = actor.Email;
                    invoice.ModifiedDate = DateTime.UtcNow;
                    invoice.IsPendingSync = true;
                }
            }

            await _context.SaveChangesAsync(ct);
            return SalesOrderWriteResult.Ok(salesOrder, "Sales order updated", status: null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating sales order {SalesOrderId}", salesOrderId);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error updating sales order", ex);
        }
    }

    /// <summary>
    /// A null salesOrderId finds the line by its id within the organization, whatever order it
    /// belongs to.
    /// </summary>
    public async Task<SalesOrderWriteResult> UpdateLineAsync(
        int? salesOrderId,
        int lineId,
        UpdateSalesOrderLineRequest request,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        try
        {
            var soItem = await FindLineAsync(salesOrderId, lineId, organizationId, ct);
            if (soItem == null)
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Item not found", null);

            // FindLineAsync includes SalesOrder, so the navigation is loaded here.
            var salesOrder = soItem.SalesOrder!;
            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot edit prices on a cancelled or completed order", null);

            // Validation runs after the closed-order check; zero passes for both price and cost.
            if (request.UnitPrice is < 0)
                return SalesOrderWriteResult.Invalid("unitPrice", "Price cannot be negative");
            if (request.UnitCost is < 0)
                return SalesOrderWriteResult.Invalid("unitCost", "Price cannot be negative");
            // A request that changes neither price nor cost is rejected without saving.
            if (request.UnitPrice == null && request.UnitCost == null)
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.ValidationFailed, "Invalid field", null);

            // The LineTotal below applies the percent discount before the flat one: 4 at 25 with
            // 10% and 5 off gives 4 × 25 × 0.9 − 5 = 85. A cost change alone leaves the total as
            // it was.
            if (request.UnitPrice != null)
                soItem.UnitPrice = request.UnitPrice.Value;
            if (request.UnitCost != null)
                soItem.UnitCost = request.UnitCost.Value;

            // Re-derive the line total including the line's discounts.
            soItem.LineTotal = soItem.QuantityOrdered * soItem.UnitPrice
                               * (1 - soItem.DiscountPercent / 100)
                               - soItem.DiscountAmount;
            soItem.IsPendingSync = true;

            // The edited line is already tracked, so this query returns that instance with its new
            // LineTotal rather than the stored value.
            var allItems = await _context.SalesOrderItems
                .Where(i => i.SalesOrderId == salesOrder.Id && !i.IsDeleted)
                .ToListAsync(ct);
            salesOrder.SubTotal = allItems.Sum(i => i.LineTotal);
            salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
            salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;

            // A unit-price edit may move an unpaid order's total off zero, which the
            // Pending status must follow.
            RecomputePaymentStatus(salesOrder, pendingWhenUnpaid: true);

            salesOrder.UpdatedById = actor.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;
            salesOrder.IsPendingSync = true;

            // One audit row per changed field, so an edit of both price and cost writes two rows.
            if (request.UnitPrice != null)
                AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote,
                    WithSuffix($"Updated unit price on item '{soItem.Description}'", request.AuditSuffix), actor);
            if (request.UnitCost != null)
                AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote,
                    WithSuffix($"Updated unit cost on item '{soItem.Description}'", request.AuditSuffix), actor);

            // Re-sync draft invoices.
            var draftInvoices = await _context.Invoices
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                .ToListAsync(ct);
            // These invoices are loaded without line items; only their header fields follow the
            // order.
            foreach (var invoice in draftInvoices)
            {
                invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                invoice.TaxRate = salesOrder.TaxRate;
                invoice.ModifiedBy = actor.Email;
                invoice.ModifiedDate = DateTime.UtcNow;
                invoice.IsPendingSync = true;
            }

            await _context.SaveChangesAsync(ct);
            // Built directly rather than through Ok so that the edited Line is returned too.
            return new SalesOrderWriteResult
            {
                Outcome = SalesOrderWriteOutcome.Success,
                SalesOrder = salesOrder,
                Line = soItem,
                Message = "Price updated"
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating item price for SalesOrderItem {ItemId}", lineId);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error updating price", ex);
        }
    }

    public async Task<SalesOrderWriteResult> RemoveLineAsync(
        int? salesOrderId,
        int lineId,
        int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        try
        {
            // Same lookup rules as in UpdateLineAsync: a null order id matches the line anywhere
            // in the organization.
            var soItem = await FindLineAsync(salesOrderId, lineId, organizationId, ct);
            if (soItem == null)
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.NotFound, "Item not found", null);

            var salesOrder = soItem.SalesOrder!;
            // Closed orders keep their lines; that check comes before the transfer check.
            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot remove items from a cancelled or completed order", null);

            // A line on a transfer that is not cancelled or failed cannot be removed until
            // that transfer is cancelled.
            if (await _context.LocationTransferItems.AnyAsync(lti =>
                    lti.SalesOrderItemId == soItem.Id
                    && lti.Transfer.Status != TransferStatus.Cancelled
                    && lti.Transfer.Status != TransferStatus.Failed, ct))
                return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.InvalidTransition, "Cannot delete: item is part of a transfer. Cancel the transfer first.", null);

            // Soft delete.
            soItem.IsDeleted = true;
            // The soft delete keeps the row and its audit history; only IsDeleted and the sync
            // flag change.
            soItem.IsPendingSync = true;
            AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote,
                WithSuffix($"Removed item '{soItem.Description}'", auditSuffix), actor);

            // Re-compute totals over the remaining lines.
            var items = await _context.SalesOrderItems
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Id != soItem.Id && !i.IsDeleted)
                .ToListAsync(ct);
            // The removed line is excluded by id because the database still holds IsDeleted false
            // until the save. Lines of 50 and 30 with the 30 removed give a SubTotal of 50.
            salesOrder.SubTotal = items.Sum(i => i.LineTotal);
            salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
            salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;

            // Removing the only paid-for line can push credits above the total, which still counts
            // as Paid. An unpaid order with a non-zero remaining total returns to Pending.
            RecomputePaymentStatus(salesOrder, pendingWhenUnpaid: true);

            salesOrder.UpdatedById = actor.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;
            salesOrder.IsPendingSync = true;

            // Line items are loaded but not changed here; the invoice shipping line stays as it
            // is.
            var draftInvoices = await _context.Invoices
                .Include(i => i.LineItems)
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                .ToListAsync(ct);
            foreach (var invoice in draftInvoices)
            {
                invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                invoice.TaxRate = salesOrder.TaxRate;
                invoice.ModifiedBy = actor.Email;
                invoice.ModifiedDate = DateTime.UtcNow;
                invoice.IsPendingSync = true;
            }

            await _context.SaveChangesAsync(ct);
            return new SalesOrderWriteResult
            {
                Outcome = SalesOrderWriteOutcome.Success,
                SalesOrder = salesOrder,
                Line = soItem,
                Message = "Item removed"
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing sales order item {ItemId}", lineId);
            return SalesOrderWriteResult.Fail(SalesOrderWriteOutcome.SaveFailed, "Error removing item", ex);
        }
    }

    /// <summary>
    /// The organization is checked through the SalesOrder navigation, since the line has no
    /// organization of its own. A null order id widens the match to the whole organization.
    /// </summary>
    private Task<SalesOrderItem?> FindLineAsync(int? salesOrderId, int lineId, int organizationId, CancellationToken ct)
    {
        return _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
            .FirstOrDefaultAsync(soi =>
                soi.Id == lineId
                && soi.SalesOrder!.OrganizationId == organizationId
                && (salesOrderId == null || soi.SalesOrderId == salesOrderId.Value), ct);
    }

    // =========================================================================
    // Shared helpers
    // =========================================================================

    private static string DisplayName(ApplicationUser user) => (user.FirstName + " " + user.LastName).Trim();

    /// <summary>
    /// A whitespace-only suffix is ignored; "Added 2 item(s)" with " api " becomes "Added 2 item(s)
    /// (api)".
    /// </summary>
    private static string WithSuffix(string text, string? auditSuffix)
        => string.IsNullOrWhiteSpace(auditSuffix) ? text : text + " (" + auditSuffix!.Trim() + ")";

    /// <summary>
    /// The row is only added to the context; it is written by whichever SaveChangesAsync the caller
    /// runs next, and is lost if that save fails.
    /// </summary>
    private void AddUpdateEntry(int salesOrderId, SalesOrderUpdateType type, string description, ApplicationUser user,
        string? oldStatus = null, string? newStatus = null)
    {
        _context.SalesOrderUpdates.Add(new SalesOrderUpdate
        {
            SalesOrderId = salesOrderId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = user.Email,
            CreatedByName = DisplayName(user),
            OldStatus = oldStatus,
            NewStatus = newStatus
        });
    }
}
