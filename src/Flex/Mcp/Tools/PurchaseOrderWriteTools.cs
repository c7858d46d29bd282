/*
 * Exposes assistant tools that create and change purchase orders and that list, create and edit
 * vendors. Each tool checks a permission on the caller first. Purchase-order writes then resolve
 * the acting user, build a request for the write service and hand its result to AfterWriteAsync.
 * That helper turns a failure into an McpException, or on success re-reads the order through the
 * read tools. Vendor writes go through the vendor service and FromVendorResult in the same way.
 * list_vendors queries the database directly and pages by SyncId.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Assistant write surface for purchase orders and vendors, mirroring the
/// same-named buttons and screens in the app — not a generic CRUD surface.
///
/// Errors come back in the app's own words, never as a stack trace.
/// </summary>
[McpServerToolType]
public sealed class PurchaseOrderWriteTools(
    ApplicationDbContext db,
    IMcpCallerContext caller,
    IPurchaseOrderWriteService writes,
    IVendorService vendors,
    PurchaseOrderTools reads)
{
    /// <summary>
    /// The Description texts are what the assistant reads as the tool's contract, so a change in
    /// behaviour here should be matched there; ReadOnly = false marks the tool as one that writes.
    /// </summary>
    [McpServerTool(Name = "create_purchase_order", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Create a purchase order (stock to order from a vendor) in Draft, optionally with its lines, the " +
        "same as 'New Purchase Order' in the app. Requires ManagePurchaseOrders. vendorId must be an active " +
        "vendor (list_vendors / create_vendor), or omit it and give vendorName for a one-off vendor. " +
        "receivingLocationId must be an active top-level location that is not a job site (list_locations with " +
        "parentLocationId 0). Each line names an itemId (list_items) or a bundleTemplateId, a quantity and " +
        "optionally a unit price, which becomes each received unit's Cost. The order and its lines are " +
        "written together or not at all. The PO number is generated like the app's when omitted. Next " +
        "steps: advance_purchase_order (MarkOrdered, MarkShipped, MarkDelivered), then " +
        "receive_purchase_order. Returns the order as get_purchase_order does.")]
    public async Task<McpPurchaseOrderDetail> CreatePurchaseOrder(
        [Description("Receiving location id: an active top-level location that is not a job site.")]
        int receivingLocationId,
        [Description("Optional vendor id from list_vendors; omit for a one-off vendor.")]
        int? vendorId = null,
        [Description("Vendor name on the order; defaults to the vendor record's name.")]
        string? vendorName = null,
        [Description("Optional lines (at most 200). More can be added with add_purchase_order_line.")]
        IReadOnlyList<McpPurchaseOrderLineInput>? lines = null,
        [Description("Optional PO number (max 50 characters); generated when omitted.")]
        string? orderNumber = null,
        [Description("Optional: the vendor's own order/confirmation number.")]
        string? externalOrderNumber = null,
        [Description("Optional order date (organization-local date, e.g. 2026-09-22); defaults to today.")]
        DateTime? orderDate = null,
        [Description("Optional expected delivery date (organization-local date).")]
        DateTime? expectedDeliveryDate = null,
        [Description("Optional notes on the order.")]
        string? notes = null,
        CancellationToken ct = default)
    {
        // The permission is checked before the actor is resolved, so a caller without
        // ManagePurchaseOrders is refused before any lookup or write.
        caller.RequirePermission("ManagePurchaseOrders");
        var actor = await caller.RequireActorAsync(ct);

        // Time of day is dropped from both dates, so 2026-09-22T15:30 is stored as 2026-09-22. A
        // missing order date falls back to DateTime.Today on the server. Missing lines become an
        // empty list, and each given line is mapped by ToLine.
        var request = new CreatePurchaseOrderRequest
        {
            OrderNumber = orderNumber,
            ExternalOrderNumber = externalOrderNumber,
            VendorId = vendorId,
            VendorName = vendorName,
            OrderDate = (orderDate ?? DateTime.Today).Date,
            ExpectedDeliveryDate = expectedDeliveryDate?.Date,
            ReceivingLocationId = receivingLocationId,
            Notes = notes,
            Lines = (lines ?? []).Select(ToLine).ToList()
        };

        // The service does all validation and the all-or-nothing write; success and failure alike
        // are interpreted by AfterWriteAsync.
        var result = await writes.CreateAsync(request, actor, ct);
        return await AfterWriteAsync(result, ct);
    }

    /// <summary>
    /// Same permission and error handling as create_purchase_order, but for one line on an existing
    /// order.
    /// </summary>
    [McpServerTool(Name = "add_purchase_order_line", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Add a line to a purchase order. Allowed until the order is fully received or cancelled, as in the " +
        "app. Requires ManagePurchaseOrders. Returns the order as get_purchase_order does.")]
    public async Task<McpPurchaseOrderDetail> AddPurchaseOrderLine(
        [Description("Purchase-order id from list_purchase_orders.")]
        int id,
        [Description("The line to add.")]
        McpPurchaseOrderLineInput line,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManagePurchaseOrders");
        var actor = await caller.RequireActorAsync(ct);
        // This null check runs after the permission and actor checks, so an unauthorised caller
        // sees the permission error first; without it ToLine would quietly build a line with
        // quantity 0.
        if (line is null) throw new McpException("line is required.");

        var result = await writes.AddLineAsync(id, ToLine(line), actor, ct);
        return await AfterWriteAsync(result, ct);
    }

    /// <summary>
    /// Step names are parsed into PurchaseOrderStep; whether a step fits the order's current status
    /// is decided by the write service, not here.
    /// </summary>
    [McpServerTool(Name = "advance_purchase_order", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Move a purchase order one step, like the buttons in the app. step: MarkOrdered (Draft with lines -> " +
        "Ordered), MarkShipped (Ordered -> Shipped; one shipment holding every line), MarkDelivered " +
        "(Shipped -> Delivered; then receive_purchase_order can book it into stock) or Cancel (anything not " +
        "yet received -> Cancelled). A step that doesn't fit the order's status is refused with the " +
        "reason. Requires ManagePurchaseOrders. Returns the order as get_purchase_order does.")]
    public async Task<McpPurchaseOrderDetail> AdvancePurchaseOrder(
        [Description("Purchase-order id from list_purchase_orders.")]
        int id,
        [Description("MarkOrdered, MarkShipped, MarkDelivered or Cancel.")]
        string step,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManagePurchaseOrders");
        var actor = await caller.RequireActorAsync(ct);

        // Surrounding whitespace is trimmed before parsing, so " MarkShipped " is accepted. The
        // error lists the names straight from the enum, so the message stays in step with its
        // members.
        if (!McpEnum.TryParseName<PurchaseOrderStep>(step?.Trim(), out var parsed))
        {
            throw new McpException("step must be one of: " +
                string.Join(", ", Enum.GetNames<PurchaseOrderStep>()) + ".");
        }

        // A step that doesn't fit the status comes back as an unsuccessful result, and
        // AfterWriteAsync passes on the service's reason.
        var result = await writes.ApplyStepAsync(id, parsed, actor, ct);
        return await AfterWriteAsync(result, ct);
    }

    /// <summary>
    /// ReadOnly = true because the tool only queries; it needs just the view permission.
    /// </summary>
    [McpServerTool(Name = "list_vendors", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List the organization's vendors (suppliers), one page at a time. Deactivated vendors are left out " +
        "unless includeInactive is true. Use a vendor's id as vendorId in create_purchase_order. Requires " +
        "ViewPurchaseOrders.")]
    public async Task<McpPage<McpVendor>> ListVendors(
        [Description("Optional case-insensitive match against name, contact name and contact email.")]
        string? search = null,
        [Description("Also list deactivated vendors (default false).")]
        bool includeInactive = false,
        [Description("Optional cursor: the nextCursor from the previous page.")]
        string? after = null,
        [Description("Optional page size, 1-200 (default 50).")]
        int? limit = null,
        CancellationToken ct = default)
    {
        // No actor is resolved here, as nothing is written; the organization id alone scopes the
        // query.
        caller.RequirePermission("ViewPurchaseOrders");
        var organizationId = caller.OrganizationId;

        // The organization filter is applied before any other condition, so every later filter
        // only narrows this organization's vendors. AsNoTracking fits because the rows are only
        // mapped to records, never saved.
        var query = db.Vendors.AsNoTracking().Where(v => v.OrganizationId == organizationId);

        if (!includeInactive)
        {
            query = query.Where(v => v.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both the term and the columns are lowercased inside the query, which makes the match
            // case-insensitive: "acme" finds "ACME Supply". Null contact fields are guarded, so
            // they just fail to match.
            var term = search.Trim().ToLower();
            query = query.Where(v =>
                v.Name.ToLower().Contains(term) ||
                (v.ContactName != null && v.ContactName.ToLower().Contains(term)) ||
                (v.ContactEmail != null && v.ContactEmail.ToLower().Contains(term)));
        }

        // McpPaging applies the after cursor and the limit, keyed on SyncId, and maps each row
        // with ToVendor.
        return await McpPaging.PageAsync(query, after, limit, v => v.SyncId, ToVendor, ct);
    }

    /// <summary>
    /// Vendor tools need ManageVendors, a separate permission from the purchase-order tools.
    /// </summary>
    [McpServerTool(Name = "create_vendor", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Create a vendor (supplier), as 'New Vendor' in the app. The name must be unique in the " +
        "organization. Requires ManageVendors. Returns the vendor.")]
    public async Task<McpVendor> CreateVendor(
        [Description("Vendor name (max 100 characters), unique in the organization.")]
        string name,
        [Description("Optional main contact's name.")]
        string? contactName = null,
        [Description("Optional main contact's email.")]
        string? contactEmail = null,
        [Description("Optional main contact's phone (max 20 characters).")]
        string? contactPhone = null,
        [Description("Optional website.")]
        string? website = null,
        [Description("Optional carrier the vendor usually ships with (e.g. UPS).")]
        string? defaultShippingCompany = null,
        [Description("Optional notes about the vendor.")]
        string? description = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageVendors");
        var actor = await caller.RequireActorAsync(ct);

        // Name uniqueness and length limits are left to the vendor service; its outcome is
        // translated by FromVendorResult.
        var result = await vendors.CreateAsync(new VendorWriteRequest
        {
            Name = name,
            ContactName = contactName,
            ContactEmail = contactEmail,
            ContactPhone = contactPhone,
            Website = website,
            DefaultShippingCompany = defaultShippingCompany,
            Description = description
        }, actor, ct);

        return FromVendorResult(result);
    }

    /// <summary>
    /// Partial update: null parameters are forwarded as null, while empty strings are forwarded as
    /// given, so the service can tell "leave unchanged" apart from "clear".
    /// </summary>
    [McpServerTool(Name = "update_vendor", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Edit a vendor; only the fields given change, an empty string clears a field (not name). " +
        "isActive=false deactivates it. Renaming onto another vendor's name is refused. Requires " +
        "ManageVendors. Returns the vendor.")]
    public async Task<McpVendor> UpdateVendor(
        [Description("Vendor id from list_vendors.")]
        int id,
        [Description("New name.")]
        string? name = null,
        [Description("Main contact's name.")]
        string? contactName = null,
        [Description("Main contact's email.")]
        string? contactEmail = null,
        [Description("Main contact's phone.")]
        string? contactPhone = null,
        [Description("Website.")]
        string? website = null,
        [Description("Usual carrier.")]
        string? defaultShippingCompany = null,
        [Description("Notes about the vendor.")]
        string? description = null,
        [Description("False deactivates the vendor; true reactivates it.")]
        bool? isActive = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageVendors");
        var actor = await caller.RequireActorAsync(ct);

        var result = await vendors.UpdateAsync(id, new VendorWriteRequest
        {
            Name = name,
            ContactName = contactName,
            ContactEmail = contactEmail,
            ContactPhone = contactPhone,
            Website = website,
            DefaultShippingCompany = defaultShippingCompany,
            Description = description,
            IsActive = isActive
        }, actor, ct);

        return FromVendorResult(result);
    }

    // ---- Shared helpers ----

    private async Task<McpPurchaseOrderDetail> AfterWriteAsync(
        PurchaseOrderWriteResult result, CancellationToken ct)
    {
        // NotFound is checked before Success, so a missing order gets its own message rather than
        // the generic failure text.
        if (result.NotFound) throw new McpException("The requested purchase order does not exist.");
        if (!result.Success)
        {
            // The service reports errors in the app's own words and field
            // names; for the assistant the field that matters is the one sent
            // in the request (itemId, not itemTemplateId), so it is relabelled
            // rather than passed through literally.
            var field = result.ErrorField?.Replace("itemTemplateId", "itemId");
            // With no field, the message is the service's error or a fallback. With a field, the
            // message is "field: error". For example, an ErrorField of "lines[0].itemTemplateId"
            // becomes "lines[0].itemId: …", because Replace rewrites the name inside a longer path
            // too.
            throw new McpException(
                field is null ? result.Error ?? "The purchase order could not be changed." : field + ": " + result.Error);
        }

        // On success the order is read again through the read tools. That way every write tool
        // returns the same detail shape as get_purchase_order, with the write's effects included.
        return await reads.GetPurchaseOrder(result.PurchaseOrderId, ct);
    }

    /// <summary>
    /// Maps the assistant's ItemId onto ItemTemplateId, the reverse of the relabelling in
    /// AfterWriteAsync. A null line yields all-null fields and quantity 0, and the service then
    /// rejects it.
    /// </summary>
    private static AddPurchaseOrderLineRequest ToLine(McpPurchaseOrderLineInput line) => new()
    {
        ItemTemplateId = line?.ItemId,
        BundleTemplateId = line?.BundleTemplateId,
        QuantityOrdered = line?.QuantityOrdered ?? 0,
        UnitPrice = line?.UnitPrice,
        VendorPartNumber = line?.VendorPartNumber,
        Description = line?.Description
    };

    /// <summary>
    /// The Success arm relies on the service setting Vendor. Any outcome other than Success or
    /// NotFound becomes "field: message" or the message alone, without the field relabelling used
    /// for purchase orders.
    /// </summary>
    private static McpVendor FromVendorResult(VendorWriteResult result) => result.Outcome switch
    {
        VendorWriteOutcome.Success => ToVendor(result.Vendor!),
        VendorWriteOutcome.NotFound => throw new McpException("The requested vendor does not exist."),
        _ => throw new McpException(result.ErrorField is null
            ? result.Message ?? "The vendor could not be saved."
            : result.ErrorField + ": " + result.Message)
    };

    /// <summary>
    /// The mapping is positional, and several neighbouring arguments are nullable strings, so a
    /// swapped pair would still compile; keep the order in step with McpVendor's parameters.
    /// </summary>
    private static McpVendor ToVendor(Vendor v) => new(
        v.Id, v.Name, v.ContactName, v.ContactEmail, v.ContactPhone, v.Website,
        v.DefaultShippingCompany, v.IsActive, v.CreatedAt, v.UpdatedAt);
}

/// <summary>
/// One line on a new or amended purchase order. The unit price becomes the
/// received unit's Cost.
/// </summary>
public sealed record McpPurchaseOrderLineInput(
    [property: Description("Whole units to order, at least 1.")]
    int QuantityOrdered,
    [property: Description("Item id from list_items (not a draft or sub-unit item).")]
    int? ItemId = null,
    [property: Description("Bundle template id, instead of an item.")]
    int? BundleTemplateId = null,
    [property: Description("Optional price per unit; becomes each received unit's Cost.")]
    decimal? UnitPrice = null,
    [property: Description("Optional vendor part number.")]
    string? VendorPartNumber = null,
    [property: Description("Optional line text; defaults to the item or bundle name.")]
    string? Description = null);

/// <summary>
/// A vendor (supplier).
/// </summary>
public sealed record McpVendor(
    int Id,
    string Name,
    string? ContactName,
    string? ContactEmail,
    string? ContactPhone,
    string? Website,
    string? DefaultShippingCompany,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);
