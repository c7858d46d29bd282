/*
 * Validates and writes purchase orders for the acting user's organization, filtering every lookup
 * by that organization id so another organization's rows read as absent. CreateAsync checks the
 * request, vendor, receiving location and every line through ValidateLineAsync before writing
 * anything. It then saves the header to get its id and appends each line with AddLineCoreAsync,
 * inside one transaction when the store is relational. AddLineAsync reuses the same
 * validate-then-append pair for one line on an existing order, and ApplyStepAsync moves an order
 * and its shipments through the status workflow. Failures come back as PurchaseOrderWriteResult
 * values, not exceptions, except for null arguments and an unknown step.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Flex.Services;

/// <summary>Create, amend and progress purchase orders: the write half of the feature. A shaped failure stops here,
/// before any change; the orchestrated creation rides one transaction so a failure leaves no half-built order.</summary>
public sealed class PurchaseOrderWriteService : IPurchaseOrderWriteService
{
    /// <summary>The most lines one create may carry, so a single call cannot send an unbounded transaction.</summary>
    public const int MaxLinesPerCreate = 200;

    /// <summary>
    /// Statuses in which AddLineAsync accepts a new line; Received and Cancelled, for instance, are
    /// not listed, so those orders answer a line addition with a conflict.
    /// </summary>
    private static readonly PurchaseOrderStatus[] LineAddableStatuses =
    [
        PurchaseOrderStatus.Draft,
        PurchaseOrderStatus.Ordered,
        PurchaseOrderStatus.Shipped,
        PurchaseOrderStatus.PartialShipped,
        PurchaseOrderStatus.Delivered,
        PurchaseOrderStatus.PartialReceived
    ];

    /// <summary>
    /// Shared by every method here, so the saves inside AddLineCoreAsync run on the same connection
    /// and join whatever transaction CreateAsync opened.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Consulted only by AddLineCoreAsync, to pick a category for a custom item that names none.
    /// </summary>
    private readonly IDefaultCategoryService _defaultCategoryService;

    public PurchaseOrderWriteService(ApplicationDbContext context, IDefaultCategoryService defaultCategoryService)
    {
        _context = context;
        _defaultCategoryService = defaultCategoryService;
    }

    /// <summary>
    /// Returns Invalid with a field key at the first failing check, otherwise Ok carrying the new
    /// order's id.
    /// </summary>
    public async Task<PurchaseOrderWriteResult> CreateAsync(
        CreatePurchaseOrderRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // The organization always comes from the actor, never from the request, and every query
        // below filters by it.
        var organizationId = actor.OrganizationId;

        // The cap is about this call, not about amend: a long order can still grow line by line
        var lines = request.Lines ?? [];
        // A null Lines list counts as empty, so an order can be created with no lines; MarkOrdered
        // later refuses it until a line exists.
        if (lines.Count > MaxLinesPerCreate)
        {
            return PurchaseOrderWriteResult.Invalid("lines", $"At most {MaxLinesPerCreate} lines per order; add more afterwards.");
        }

        // A referenced vendor brings enrichment: its contact and display name fill the gaps the caller left
        Vendor? vendor = null;
        if (request.VendorId != null)
        {
            // An inactive vendor is reported exactly like a missing one; the row is only read for
            // enrichment, hence no tracking.
            vendor = await _context.Vendors.AsNoTracking()
                .FirstOrDefaultAsync(v => v.Id == request.VendorId.Value && v.OrganizationId == organizationId && v.IsActive, ct);
            if (vendor == null)
            {
                return PurchaseOrderWriteResult.Invalid("vendorId", "No active vendor with this id exists in your organization.");
            }
        }

        // The receiving location is required and must be an active top-level location that is not a job site.
        // A row in another organization reads as missing, not forbidden, so no probing
        var receiving = await _context.Locations.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == request.ReceivingLocationId && l.OrganizationId == organizationId && !l.IsDeleted, ct);
        if (receiving == null)
        {
            return PurchaseOrderWriteResult.Invalid("receivingLocationId", "No location with this id exists in your organization.");
        }

        // The job-site flag lives on the location's type, so it takes a second query; a type id
        // with no matching row counts as not a job site.
        var isJobSite = await _context.LocationTypes.AnyAsync(t => t.Id == receiving.LocationTypeId && t.IsJobSite, ct);
        // For example, an active bin nested under a warehouse has a ParentLocationId and is
        // refused, as is an inactive top-level site.
        if (receiving.ParentLocationId != null || receiving.Status != LocationStatus.Active || isJobSite)
        {
            return PurchaseOrderWriteResult.Invalid(
                "receivingLocationId",
                $"'{receiving.Name}' can't receive orders: pick an active top-level location that is not a job site.");
        }

        // Every line shapes before anything is written: one failure leaves the organization unchanged
        for (var i = 0; i < lines.Count; i++)
        {
            // The field key carries the index, so a bad quantity on the third line reports
            // "lines[2].quantityOrdered".
            var invalid = await ValidateLineAsync(lines[i], organizationId, $"lines[{i}]", ct);
            if (invalid != null)
            {
                return invalid;
            }
        }

        // A non-blank caller name wins after trimming; a blank one falls back to the vendor's
        // name, which stays null when no vendor was given.
        var vendorName = string.IsNullOrWhiteSpace(request.VendorName) ? vendor?.Name : request.VendorName.Trim();

        // The generated number depends on the resolved vendor name, so this must follow that
        // resolution.
        var orderNumber = string.IsNullOrWhiteSpace(request.OrderNumber)
            ? await GenerateOrderNumberAsync(organizationId, vendorName, request.OrderDate, ct)
            : request.OrderNumber.Trim();

        // The order header and its lines ride one relational transaction: a mid-build failure rolls the whole order
        // back rather than leaving a half-built draft. A non-relational store cannot begin one, so the build runs without it.
        await using var tx = _context.Database.IsRelational() ? await _context.Database.BeginTransactionAsync(ct) : null;

        // Contact fields use ??, so an empty string from the caller is kept rather than replaced
        // by the vendor's value; currency " eur " is stored as "EUR", and a blank one as "USD".
        var purchaseOrder = new PurchaseOrder
        {
            OrderNumber = orderNumber,
            ExternalOrderNumber = request.ExternalOrderNumber,
            VendorId = request.VendorId,
            VendorName = vendorName,
            VendorContactEmail = request.VendorContactEmail ?? vendor?.ContactEmail,
            VendorContactPhone = request.VendorContactPhone ?? vendor?.ContactPhone,
            OrderDate = request.OrderDate,
            ExpectedDeliveryDate = request.ExpectedDeliveryDate,
            TotalCost = request.TotalCost,
            Currency = string.IsNullOrWhiteSpace(request.Currency) ? "USD" : request.Currency.Trim().ToUpperInvariant(),
            ReceivingLocationId = receiving.Id,
            Status = PurchaseOrderStatus.Draft,
            Notes = request.Notes,
            OrganizationId = organizationId,
            CreatedById = actor.Id
        };
        _context.PurchaseOrders.Add(purchaseOrder);
        // Saving here assigns the id each line's PurchaseOrderId needs; under a transaction it
        // stays uncommitted, and disposing tx without a commit rolls it back.
        await _context.SaveChangesAsync(ct);

        foreach (var line in lines)
        {
            // Lines are already validated; each call saves its own rows, so a custom item's
            // template and its line are written one after the other inside the same transaction.
            await AddLineCoreAsync(purchaseOrder.Id, line, organizationId, ct);
        }

        // Every fallible step above has already passed: the commit is the last act
        if (tx != null)
        {
            await tx.CommitAsync(ct);
        }

        return PurchaseOrderWriteResult.Ok(purchaseOrder.Id, "Purchase order created successfully.");
    }

    public async Task<PurchaseOrderWriteResult> AddLineAsync(
        int purchaseOrderId, AddPurchaseOrderLineRequest line, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(line);

        var organizationId = actor.OrganizationId;

        // Tracked, unlike the lookups in CreateAsync, so the audit fields set below are written by
        // the later SaveChangesAsync.
        var purchaseOrder = await _context.PurchaseOrders
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == organizationId && !po.IsDeleted, ct);
        if (purchaseOrder == null)
        {
            return PurchaseOrderWriteResult.Missing();
        }

        // Checked before the line itself, so an order in a closed status answers Conflict even for
        // a malformed line.
        if (!LineAddableStatuses.Contains(purchaseOrder.Status))
        {
            return PurchaseOrderWriteResult.Conflict("Cannot add items to this purchase order in its current status");
        }

        var invalid = await ValidateLineAsync(line, organizationId, "line", ct);
        if (invalid != null)
        {
            return invalid;
        }

        // The line is already saved inside AddLineCoreAsync; the save below carries only the
        // order's audit fields.
        var added = await AddLineCoreAsync(purchaseOrder.Id, line, organizationId, ct);

        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        purchaseOrder.UpdatedById = actor.Id;
        await _context.SaveChangesAsync(ct);

        // The third argument hands the new line's id back to the caller.
        return PurchaseOrderWriteResult.Ok(purchaseOrder.Id, "Item added.", added.Id);
    }

    public async Task<PurchaseOrderWriteResult> ApplyStepAsync(
        int purchaseOrderId, PurchaseOrderStep step, ApplicationUser actor, CancellationToken ct = default)
    {
        // Items, shipments and shipment items are loaded because the steps below change them in
        // memory and the single save at the end writes them all.
        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items)
            .Include(po => po.Shipments)
                .ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == actor.OrganizationId && !po.IsDeleted, ct);

        if (purchaseOrder == null)
        {
            return PurchaseOrderWriteResult.Missing();
        }

        string message;
        // Each case checks the current status first and returns Conflict before any change, so a
        // refused step writes nothing.
        switch (step)
        {
            case PurchaseOrderStep.MarkOrdered:
                if (purchaseOrder.Status != PurchaseOrderStatus.Draft)
                {
                    return PurchaseOrderWriteResult.Conflict("Only draft orders can be marked as ordered");
                }
                // An order with no lines cannot leave Draft.
                if (!purchaseOrder.Items.Any())
                {
                    return PurchaseOrderWriteResult.Conflict("Cannot mark as ordered - no items in the order");
                }
                purchaseOrder.Status = PurchaseOrderStatus.Ordered;
                message = "Purchase order marked as ordered";
                break;

            case PurchaseOrderStep.MarkShipped:
                if (purchaseOrder.Status != PurchaseOrderStatus.Ordered)
                {
                    return PurchaseOrderWriteResult.Conflict("Order must be in 'Ordered' status to mark as shipped");
                }

                // Only the first non-deleted shipment is considered; when one exists, only that
                // shipment's own items are marked shipped.
                var shipment = purchaseOrder.Shipments.FirstOrDefault(s => !s.IsDeleted);
                if (shipment == null)
                {
                    shipment = new PurchaseOrderShipment
                    {
                        PurchaseOrderId = purchaseOrder.Id,
                        Status = ShipmentStatus.Shipped,
                        ShipDate = DateTime.UtcNow,
                        CreatedById = actor.Id,
                        Items = new List<PurchaseOrderItem>()
                    };
                    _context.PurchaseOrderShipments.Add(shipment);
                    // Saved at once so shipment.Id is assigned before the lines are pointed at it.
                    await _context.SaveChangesAsync(ct);

                    // Unassigned order lines join the new shipment, shipped in full
                    foreach (var item in purchaseOrder.Items.Where(i => i.ShipmentId == null))
                    {
                        item.ShipmentId = shipment.Id;
                        // A line ordered at 5 gets QuantityShipped 5, whatever it held before.
                        item.QuantityShipped = item.QuantityOrdered;
                    }
                }
                else
                {
                    shipment.Status = ShipmentStatus.Shipped;
                    // A ship date already set is kept; only a missing one is stamped now.
                    shipment.ShipDate ??= DateTime.UtcNow;
                    foreach (var item in shipment.Items)
                    {
                        item.QuantityShipped = item.QuantityOrdered;
                    }
                }

                purchaseOrder.Status = PurchaseOrderStatus.Shipped;
                message = "Purchase order marked as shipped";
                break;

            case PurchaseOrderStep.MarkDelivered:
                if (purchaseOrder.Status != PurchaseOrderStatus.Shipped &&
                    purchaseOrder.Status != PurchaseOrderStatus.PartialShipped)
                {
                    return PurchaseOrderWriteResult.Conflict("Order must be shipped before marking as delivered");
                }
                // Only shipments currently Shipped move to Delivered, each stamped with the
                // current UTC time; Cancelled shipments keep their status.
                foreach (var shippedShipment in purchaseOrder.Shipments.Where(s => !s.IsDeleted && s.Status == ShipmentStatus.Shipped))
                {
                    shippedShipment.Status = ShipmentStatus.Delivered;
                    shippedShipment.ActualDeliveryDate = DateTime.UtcNow;
                }
                purchaseOrder.Status = PurchaseOrderStatus.Delivered;
                message = "Purchase order marked as delivered";
                break;

            case PurchaseOrderStep.Cancel:
                // What has been received cannot be un-received; an order already cancelled stays as it is.
                if (purchaseOrder.Status == PurchaseOrderStatus.Received ||
                    purchaseOrder.Status == PurchaseOrderStatus.PartialReceived)
                {
                    return PurchaseOrderWriteResult.Conflict("Cannot cancel orders that have been received");
                }
                // Any other status, Delivered included, can be cancelled.
                if (purchaseOrder.Status == PurchaseOrderStatus.Cancelled)
                {
                    return PurchaseOrderWriteResult.Conflict("Purchase order is already cancelled");
                }
                foreach (var openShipment in purchaseOrder.Shipments.Where(s => !s.IsDeleted && s.Status != ShipmentStatus.Cancelled))
                {
                    // The order owns the cancel: shipment rows survive it as Cancelled
                    openShipment.Status = ShipmentStatus.Cancelled;
                }
                purchaseOrder.Status = PurchaseOrderStatus.Cancelled;
                message = "Purchase order cancelled";
                break;

            default:
                // An undefined step value throws rather than returning a result.
                throw new ArgumentOutOfRangeException(nameof(step), step, null);
        }

        // Reached only by a step that succeeded, so a refused step leaves the audit fields
        // untouched.
        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        purchaseOrder.UpdatedById = actor.Id;
        await _context.SaveChangesAsync(ct);

        return PurchaseOrderWriteResult.Ok(purchaseOrder.Id, message);
    }

    public async Task<string> GenerateOrderNumberAsync(
        int organizationId, string? vendorName, DateTime? orderDate, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(vendorName))
        {
            // Without a vendor name the number is PO-year-sequence, the year taken from the order
            // date or else the local clock.
            var year = (orderDate ?? DateTime.Now).Year;
            var count = await _context.PurchaseOrders
                .CountAsync(po => po.OrganizationId == organizationId && po.OrderNumber.StartsWith($"PO-{year}-"), ct);
            // The sequence is count plus one, padded to four digits: with seven matching numbers
            // the result ends "-0008"; past 9999 it simply widens.
            return $"PO-{year}-{count + 1:D4}";
        }

        // Drops everything but ASCII letters and digits, so "A & B Supply." becomes "ABSupply".
        var cleanVendorName = Regex.Replace(vendorName, @"[^a-zA-Z0-9]", "");
        // The date part is yyyy-MM-dd, using today's local date when none is given.
        var baseNumber = $"{cleanVendorName}-{(orderDate ?? DateTime.Today):yyyy-MM-dd}";

        var total = await _context.PurchaseOrders
            .CountAsync(po => po.OrganizationId == organizationId && po.OrderNumber.StartsWith(baseNumber), ct);

        // Same sequencing as the vendorless form: matching numbers counted, plus one, four digits.
        return $"{baseNumber}-{total + 1:D4}";
    }

    /// <summary>One line at the boundary: shape and the cross-organization references, before anything is written.</summary>
    private async Task<PurchaseOrderWriteResult?> ValidateLineAsync(
        AddPurchaseOrderLineRequest? line, int organizationId, string field, CancellationToken ct)
    {
        // List elements can themselves be null, so a null line is a validation failure, not an
        // exception.
        if (line == null)
        {
            return PurchaseOrderWriteResult.Invalid(field, "Line is required");
        }

        // Counts how many of the three references are set: item and bundle together give 2 and are
        // rejected, as is 0.
        var reference = (line.ItemTemplateId != null ? 1 : 0) + (line.BundleTemplateId != null ? 1 : 0) + (line.CustomItem != null ? 1 : 0);
        if (reference != 1)
        {
            return PurchaseOrderWriteResult.Invalid(field, "Give exactly one of an item, a bundle or a custom item.");
        }

        if (line.QuantityOrdered < 1)
        {
            return PurchaseOrderWriteResult.Invalid(field + ".quantityOrdered", "Quantity must be at least 1");
        }

        // The pattern is false for null, so a missing unit price passes and only a negative one
        // fails.
        if (line.UnitPrice is < 0)
        {
            return PurchaseOrderWriteResult.Invalid(field + ".unitPrice", "Unit price cannot be negative");
        }

        if (line.ItemTemplateId != null)
        {
            // The item must be neither deleted nor a draft and must have no
            // SubUnitParentTemplateSyncId.
            var existsById = await _context.ItemTemplates.AnyAsync(
                t => t.Id == line.ItemTemplateId.Value && t.OrganizationId == organizationId
                     && !t.IsDeleted && !t.IsDraft && t.SubUnitParentTemplateSyncId == null, ct);
            if (!existsById)
            {
                return PurchaseOrderWriteResult.Invalid(field + ".itemTemplateId", "No active item with this id exists in your organization.");
            }
        }
        else if (line.BundleTemplateId != null)
        {
            var existsById = await _context.BundleTemplates.AnyAsync(
                b => b.Id == line.BundleTemplateId.Value && b.OrganizationId == organizationId, ct);
            if (!existsById)
            {
                return PurchaseOrderWriteResult.Invalid(field + ".bundleTemplateId", "No bundle with this id exists in your organization.");
            }
        }
        else
        {
            // Reaching this branch means CustomItem is the one reference set, since the other two
            // are null.
            if (string.IsNullOrWhiteSpace(line.CustomItem!.Name))
            {
                return PurchaseOrderWriteResult.Invalid(field + ".customItem.name", "A custom item needs a name.");
            }
            if (line.CustomItem.CategoryId != null)
            {
                // A category is checked only when given; otherwise AddLineCoreAsync assigns the
                // default one.
                var categoryExists = await _context.ItemCategories.AnyAsync(
                    c => c.Id == line.CustomItem.CategoryId.Value && c.OrganizationId == organizationId && !c.IsDeleted, ct);
                if (!categoryExists)
                {
                    return PurchaseOrderWriteResult.Invalid(field + ".customItem.categoryId", "No category with this id exists in your organization.");
                }
            }
        }

        return null;
    }

    /// <summary>Appends one prevalidated line: creates a custom item template first when asked, then the order line itself.</summary>
    private async Task<PurchaseOrderItem> AddLineCoreAsync(
        int purchaseOrderId, AddPurchaseOrderLineRequest line, int organizationId, CancellationToken ct)
    {
        // These start from the request and are replaced below when a custom item is created.
        int? itemTemplateId = line.ItemTemplateId;
        var description = line.Description;
        var vendorPartNumber = line.VendorPartNumber;

        if (line.CustomItem != null)
        {
            // The default category is fetched only when the custom item names none.
            var categoryId = line.CustomItem.CategoryId ?? (await _defaultCategoryService.GetDefaultCategoryAsync(organizationId)).Id;

            var itemTemplate = new ItemTemplate
            {
                Name = line.CustomItem.Name!.Trim(),
                CategoryId = categoryId,
                Description = line.CustomItem.Description,
                OrganizationId = organizationId,
                Properties = new List<ItemTemplateProperty>()
            };
            if (line.CustomItem.Cost != null)
            {
                // The cost is stored as text through ToString, which formats with the current
                // culture.
                itemTemplate.Properties.Add(new ItemTemplateProperty
                {
                    PropertyName = "Cost",
                    PropertyValue = line.CustomItem.Cost.Value.ToString(),
                    DataType = PropertyDataType.Number
                });
            }
            if (!string.IsNullOrWhiteSpace(line.CustomItem.VendorPartNumber))
            {
                itemTemplate.Properties.Add(new ItemTemplateProperty
                {
                    PropertyName = "Vendor Part Number",
                    PropertyValue = line.CustomItem.VendorPartNumber,
                    DataType = PropertyDataType.Text
                });
            }

            _context.ItemTemplates.Add(itemTemplate);
            // Saved first so the template's id exists before the order line refers to it.
            await _context.SaveChangesAsync(ct);

            itemTemplateId = itemTemplate.Id;
            // For a custom line the description is always the template's name, and the part number
            // comes from the custom item even when that is null.
            description = itemTemplate.Name;
            vendorPartNumber = line.CustomItem.VendorPartNumber;
        }

        // Without a description the referenced template's current name stands in
        if (string.IsNullOrWhiteSpace(description))
        {
            // A bundle line without a description takes the bundle's name; if the lookup finds
            // nothing, "Item" is used instead.
            description = itemTemplateId != null
                ? await _context.ItemTemplates.Where(t => t.Id == itemTemplateId.Value).Select(t => t.Name).FirstOrDefaultAsync(ct)
                : await _context.BundleTemplates.Where(b => b.Id == line.BundleTemplateId).Select(b => b.Name).FirstOrDefaultAsync(ct);
        }

        var item = new PurchaseOrderItem
        {
            PurchaseOrderId = purchaseOrderId,
            ItemTemplateId = itemTemplateId,
            BundleTemplateId = line.BundleTemplateId,
            Description = description ?? "Item",
            VendorPartNumber = vendorPartNumber,
            QuantityOrdered = line.QuantityOrdered,
            UnitPrice = line.UnitPrice,
            Notes = line.Notes
        };
        _context.PurchaseOrderItems.Add(item);
        // Each line is saved on its own; within CreateAsync this stays uncommitted until the final
        // commit.
        await _context.SaveChangesAsync(ct);

        return item;
    }
}
