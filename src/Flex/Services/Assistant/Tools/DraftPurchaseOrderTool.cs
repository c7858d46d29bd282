using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Confirm-gated write: draft a purchase order for ANY item template (not just low-stock ones)
/// from a named (or preferred) vendor. Nothing is created until the user approves:
/// <list type="bullet">
///   <item><c>DescribeAsync</c> — runs when the model decides to call the tool (before the card is
///   shown) and returns a deterministic summary. It also re-validates everything: the item exists in
///   the org, isn't a draft or a sub-unit of another item, the vendor lookup succeeds, there is a
///   positive quantity (an explicit one, or the item's reorder shortfall if it's low on stock), the
///   item isn't already on a draft order for that vendor, and there's an active receiving location.
///   A failed check returns <see cref="AssistantWritePreview.Cannot"/> so the user never approves a
///   doomed request.</item>
///   <item><c>ExecuteAsync</c> — runs only after the user approves. It rebuilds the chosen
///   vendor/item/quantity from the raw input and creates the PO through the purchase order write
///   service.</item>
/// </list>
/// An explicit quantity must be a whole number from 1 to <see cref="MaxQuantity"/>; anything else
/// becomes a friendly ask, never a server error.
/// </summary>
public sealed class DraftPurchaseOrderTool : IAssistantWriteTool
{
    public string Name => "draft_purchase_order";

    /// <summary>
    /// The schema's 1–100000 range mirrors MaxQuantity, but ResolveAsync enforces the range itself
    /// whatever the model sends.
    /// </summary>
    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {"type":"object","properties":{"itemId":{"type":"integer","description":"The item id to order (from find_items or list_low_stock_items)."},"quantity":{"type":"integer","minimum":1,"maximum":100000,"description":"How many to order (1-100000). Required unless the item is flagged low on stock, in which case it defaults to the shortfall."},"vendorId":{"type":"integer","description":"Optional vendor id to order from (from find_vendors); overrides the item's preferred vendor."},"receivingLocationId":{"type":"integer","description":"Optional receiving location id; normally omitted (the organization's first receiving location is used)."}},"required":["itemId"]}
        """);

    public string Description =>
        "Draft a purchase order for ANY inventory item (it doesn't need to be low on stock). " +
        "Provide the item id (from find_items or list_low_stock_items), a quantity, and optionally a " +
        "vendorId (from find_vendors) — without one the item's preferred vendor is used. The quantity " +
        "may be omitted only for an item flagged low on stock (it then orders the shortfall). " +
        WriteToolInput.ApprovalNote;

    public bool IsWrite => true;

    private readonly IPurchaseOrderWriteService _purchaseOrders;

    public DraftPurchaseOrderTool(IPurchaseOrderWriteService purchaseOrders)
    {
        _purchaseOrders = purchaseOrders;
    }

    /// <summary>Upper bound on a requested quantity.</summary>
    public const int MaxQuantity = 100_000;

    public async Task<AssistantWritePreview> DescribeAsync(
        JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ManagePurchaseOrders"))
        {
            return AssistantWritePreview.Cannot("You do not have permission to create purchase orders.");
        }

        var itemId = input.ReadInt("itemId");
        if (itemId is null)
        {
            return AssistantWritePreview.Cannot("Tell me which item to order (its id, from find_items).");
        }

        var (resolved, error) = await ResolveAsync(itemId.Value, input, context, ct);
        if (resolved is null)
        {
            // ResolveAsync always returns an error whenever it returns no result.
            return AssistantWritePreview.Cannot(error!);
        }

        var (template, vendor, receivingLocation, quantity) = resolved;
        // Records the ids chosen here, including a defaulted quantity, vendor and receiving
        // location, as explicit values. If this input is resolved again, it takes the explicit
        // paths: the quantity no longer follows the stock alert, and a location that has since
        // become unusable gives the "no longer available" message rather than a different
        // fallback.
        var resolvedInput = JsonSerializer.SerializeToElement(new
        {
            itemId = template.Id,
            quantity,
            vendorId = vendor.Id,
            receivingLocationId = receivingLocation.Id
        });
        return AssistantWritePreview.Confirm(
            $"Draft a purchase order for {quantity} × {template.Name} from {vendor.Name}, " +
            $"received at {receivingLocation.Name}?") with { ResolvedInput = resolvedInput };
    }

    public async Task<string> ExecuteAsync(
        JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        // Permission is checked again here because approval can come later than the preview.
        if (!context.HasPermission("ManagePurchaseOrders"))
        {
            return "You do not have permission to create purchase orders.";
        }

        var itemId = input.ReadInt("itemId");
        if (itemId is null)
        {
            return "No item id was provided.";
        }

        // Every check runs again after approval, so anything that changed since the preview is
        // caught before the order is created. That includes a vendor being deactivated, a
        // duplicate draft appearing or a location going away.
        var (resolved, error) = await ResolveAsync(itemId.Value, input, context, ct);
        if (resolved is null)
        {
            return error!;
        }

        var request = new CreatePurchaseOrderRequest
        {
            VendorId = resolved.Vendor.Id,
            OrderDate = DateTime.UtcNow,
            ReceivingLocationId = resolved.ReceivingLocation.Id,
            Lines =
            [
                new AddPurchaseOrderLineRequest
                {
                    ItemTemplateId = resolved.Template.Id,
                    VendorPartNumber =
                        resolved.Template.PreferredVendorSyncId == resolved.Vendor.SyncId
                            ? resolved.Template.VendorPartNumber
                            : null,
                    QuantityOrdered = resolved.Quantity
                }
            ]
        };

        // A failed create with no error text still gets a user-facing message.
        var result = await _purchaseOrders.CreateAsync(request, context.Actor, ct);
        return result.Success
            ? $"Done — drafted a PO for {resolved.Quantity} × {resolved.Template.Name} from {resolved.Vendor.Name}."
            : (result.Error ?? "The purchase order couldn't be drafted.");
    }

    /// <summary>
    /// Re-validates the request from the raw input and returns what to order, or a user-safe reason it
    /// can't be drafted. Nothing is created here.
    /// </summary>
    private async Task<(Resolved? Resolved, string? Error)> ResolveAsync(
        int itemId, JsonElement input, AssistantToolContext context, CancellationToken ct)
    {
        var orgId = context.OrganizationId;
        // The template is looked up within the caller's organization, so an id from another
        // organization reads as not found.
        var template = await context.Db.ItemTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == itemId && t.OrganizationId == orgId && !t.IsDeleted, ct);
        if (template is null)
        {
            return (null, $"I couldn't find item {itemId}.");
        }
        if (template.IsDraft)
        {
            return (null, $"{template.Name} is still a draft item — finish setting it up before ordering it.");
        }
        if (template.SubUnitParentTemplateSyncId is not null)
        {
            return (null, $"{template.Name} is a sub-unit — order its parent item instead.");
        }

        // Pick the vendor: an explicit one overrides the template's preferred vendor.
        Vendor vendor;
        var vendorId = input.ReadInt("vendorId");
        if (vendorId is not null)
        {
            var (chosenVendor, vendorError) = await ItemVendorLink.ResolveForWriteAsync(
                context.Db, orgId, vendorId.Value, ct);
            if (chosenVendor is null)
            {
                return (null, vendorError!);
            }
            vendor = chosenVendor;
        }
        else if (template.PreferredVendorSyncId is null)
        {
            return (null, $"{template.Name} has no preferred vendor — which vendor should I order from? " +
                          "(Look one up with find_vendors and pass its vendorId.)");
        }
        else
        {
            // The preferred vendor is linked by SyncId, not Id, and must still be active in this
            // organization.
            var preferredVendor = await context.Db.Vendors.AsNoTracking()
                .FirstOrDefaultAsync(v => v.SyncId == template.PreferredVendorSyncId
                                          && v.OrganizationId == orgId && v.IsActive, ct);
            if (preferredVendor is null)
            {
                return (null, $"{template.Name}'s preferred vendor is inactive or missing — which " +
                              "vendor should I order from? (find_vendors)");
            }
            vendor = preferredVendor;
        }

        // Quantity: explicit (must be a whole number in range) or today's reorder shortfall.
        int quantity;
        // An explicit quantity is told apart from an absent or null one before parsing, so a value
        // that is present but bad (2.5, "ten", 0) is rejected with the range message instead of
        // quietly falling back to the stock shortfall. The object check is needed because
        // TryGetProperty throws on non-object input.
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("quantity", out var quantityElement)
            && quantityElement.ValueKind != JsonValueKind.Null)
        {
            var requested = input.ReadInt("quantity");
            // ReadInt yields null for fractional, non-numeric or out-of-range values, so they land
            // here too.
            if (requested is null or < 1 or > MaxQuantity)
            {
                return (null, $"The quantity must be a whole number from 1 to {MaxQuantity:N0}.");
            }
            quantity = requested.Value;
        }
        else
        {
            var shortfall = await ReorderNeedAsync(itemId, orgId, context, ct);
            if (shortfall is null)
            {
                return (null, $"How many {template.Name} should I order?");
            }
            quantity = shortfall.Value;
        }

        // A second open draft line for the same item+vendor pair is almost always a duplicate.
        if (await context.Db.PurchaseOrders.AsNoTracking()
                .Where(po => po.OrganizationId == orgId && !po.IsDeleted && po.VendorId == vendor.Id
                             && po.Status == PurchaseOrderStatus.Draft)
                .SelectMany(po => po.Items)
                .AnyAsync(li => li.ItemTemplateId == template.Id, ct))
        {
            // Only orders still in Draft count. Submitted or deleted orders for the same item and
            // vendor don't block a new draft.
            return (null, $"{template.Name} is already on a draft purchase order for {vendor.Name}.");
        }

        // Receiving goods: pinned if valid, else the org's first receiving location.
        var pinnedLocationId = input.ReadInt("receivingLocationId");
        var receivingLocation = await ResolveReceivingLocationAsync(orgId, pinnedLocationId, context, ct);
        if (receivingLocation is null)
        {
            return (null, pinnedLocationId is null
                ? "There's no active receiving location to send the order to."
                : "The receiving location for this order is no longer available — ask me again.");
        }

        return (new Resolved(template, vendor, receivingLocation, quantity), null);
    }

    /// <summary>Today's reorder shortfall for an item's active stock alert, or null if it has none.</summary>
    private static async Task<int?> ReorderNeedAsync(int itemId, int orgId, AssistantToolContext context, CancellationToken ct)
    {
        // If several alerts are active, the one with the lowest current stock is used, which gives
        // the largest shortfall.
        var alert = await context.Db.StockAlerts.AsNoTracking()
            .Where(a => a.OrganizationId == orgId && a.ItemTemplateId == itemId
                        && a.Status == StockAlertStatus.Active)
            .OrderBy(a => a.CurrentStock)
            .FirstOrDefaultAsync(ct);
        // Example: a threshold of 10 with a stock of 3 gives 7. A stock of 12 gives -2, which is
        // clamped up to 1, so an active alert always yields an orderable quantity.
        return alert is null
            ? null
            : Math.Clamp(alert.ThresholdLevel - alert.CurrentStock, 1, MaxQuantity);
    }

    /// <summary>The pinned receiving location if valid for the org; otherwise the org's first non-job-site location.</summary>
    private static async Task<Location?> ResolveReceivingLocationAsync(
        int orgId, int? locationId, AssistantToolContext context, CancellationToken ct)
    {
        var db = context.Db;
        // A pinned id that fails any of these filters returns null; it never falls back to another
        // location. Without a pinned id, ordering by Id makes the "first" location the same on
        // every call.
        return await db.Locations.AsNoTracking()
            .Where(l => l.OrganizationId == orgId && !l.IsDeleted
                        && l.JobId == null && l.ParentLocationId == null && !l.IsSystemLocation
                        && l.Status == LocationStatus.Active
                        && !db.LocationTypes.Any(t => t.Id == l.LocationTypeId && t.IsJobSite)
                        && (locationId == null || l.Id == locationId))
            .OrderBy(l => l.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>The fully validated request <see cref="ExecuteAsync"/> submits.</summary>
    private sealed record Resolved(
        ItemTemplate Template,
        Vendor Vendor,
        Location ReceivingLocation,
        int Quantity);
}
