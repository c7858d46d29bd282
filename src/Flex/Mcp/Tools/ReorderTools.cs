/*
 * Exposes reorder-point reads and writes as MCP tools, each scoped to the calling organization
 * through IReorderPointService. Every tool checks its permission on the caller context first,
 * before any service call. The write tools then resolve the acting user before changing anything.
 * Service results are mapped to wire records by ToMcp. A missing item, a missing reorder point or
 * a rejected write is turned into an McpException, which the client sees as a tool error.
 */
using System.ComponentModel;
using Flex.Services;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Reorder thresholds and low stock (the app's Reorder: Low Stock and Reorder: Thresholds pages) over
/// <see cref="IReorderPointService"/>. One set_reorder_point tool covers both create and update.
/// </summary>
[McpServerToolType]
public sealed class ReorderTools
{
  /// <summary>
  /// Per-call context that supplies the permission checks, the organization id used to scope every
  /// query, and the acting user for writes.
  /// </summary>
  private readonly IMcpCallerContext _caller;
  private readonly IReorderPointService _reorderPoints;

  /// <summary>
  /// Both dependencies come in through the constructor, and the tools keep no other state between
  /// calls.
  /// </summary>
  public ReorderTools(IMcpCallerContext caller, IReorderPointService reorderPoints)
  {
    _caller = caller;
    _reorderPoints = reorderPoints;
  }

  /// <summary>
  /// Items below their reorder points, as the service reports them; the tool adds the optional vendor
  /// and location filters.
  /// </summary>
  [McpServerTool(Name = "list_low_stock", ReadOnly = true, OpenWorld = false)]
  [Description(
    "List items below one of their reorder points (the app's Reorder > Thresholds), with onHand, minimumStock, suggestedOrderQuantity (the reorder quantity, or twice the minimum when none is set), cost and the vendor to order from (the item's preferred vendor, else the vendor of the import that created it; null when unknown). One line per reorder point: an item watched at two locations can appear twice. onHand counts non-deleted units at the reorder point's location, or everywhere when it has none. Read-only: raises no alert. Returns every line (no paging). Requires ViewInventory.")]
  public async Task<IReadOnlyList<McpLowStockItem>> ListLowStock(
    [Description("Optional: only lines whose vendorId is this vendor (list_vendors); 0 = only lines with no known vendor.")] int? vendorId = null,
    [Description("Optional: only reorder points watching this location id.")] int? locationId = null,
    CancellationToken ct = default)
  {
    // The permission check runs before anything is loaded, so a caller without ViewInventory gets
    // no data.
    _caller.RequirePermission("ViewInventory");
    IEnumerable<Flex.ViewModels.Items.LowStockLine> lines =
      await _reorderPoints.GetLowStockAsync(_caller.OrganizationId, ct);

    // A null vendorId skips the vendor filter. A value of 0 keeps only lines with no vendor, and
    // any other value must match exactly. For example, vendorId=7 drops both vendor-7-less lines
    // and lines whose VendorId is null, because a null never equals 7.
    if (vendorId is int v)
    {
      lines = v == 0 ? lines.Where(l => l.VendorId is null) : lines.Where(l => l.VendorId == v);
    }

    // Applied after the vendor filter, so both filters must hold. A line whose LocationId is null
    // belongs to an all-locations reorder point, so it never matches a given location id.
    if (locationId is int location)
    {
      lines = lines.Where(l => l.LocationId == location);
    }

    // The filters above are lazy, so this ToList is where they run. It copies each line field by
    // field into the wire record, keeping the service's order.
    return lines.Select(l => new McpLowStockItem(l.ItemTemplateId, l.ItemName, l.Description,
      l.ReorderPointId, l.LocationId, l.LocationName, l.OnHand, l.MinimumStock, l.ReorderQuantity,
      l.SuggestedOrderQuantity, l.Cost, l.VendorId, l.VendorName, l.IsPreferredVendor,
      l.VendorPartNumber)).ToList();
  }

  [McpServerTool(Name = "get_reorder_points", ReadOnly = true, OpenWorld = false)]
  [Description("List one item's reorder points (on or off): the all-locations rule first, then by location name. Requires ViewInventory.")]
  public async Task<IReadOnlyList<McpReorderPoint>> GetReorderPoints(
    [Description("Item id from list_items.")] int itemId,
    CancellationToken ct = default)
  {
    _caller.RequirePermission("ViewInventory");

    // The service returns null when the item is not found in this organization, and that becomes a
    // tool error rather than an empty list.
    IReadOnlyList<Flex.ViewModels.Items.ReorderPointView> points =
      await _reorderPoints.GetForItemAsync(_caller.OrganizationId, itemId, ct) ??
      throw new McpException("The requested item does not exist.");

    // The service's order is kept: the all-locations rule first, then by location name, as the
    // tool description states.
    return points.Select(ToMcp).ToList();
  }

  /// <summary>
  /// Create or update one item's reorder point for one location over
  /// <see cref="IReorderPointService.SetAsync"/>. Rejections come back as a tool error.
  /// </summary>
  [McpServerTool(Name = "set_reorder_point", ReadOnly = false, OpenWorld = false)]
  [Description(
    "Create or update an item's reorder point for one location (omit locationId for the item's stock at all locations together); an existing reorder point for that item and location is updated. Same values as Reorder > Thresholds in the app. Requires ManageInventory. Attributed to the API key's creator. Returns the reorder point and whether it was created.")]
  public async Task<McpReorderPointWrite> SetReorderPoint(
    [Description("Item id from list_items.")] int itemId,
    [Description("Low-stock level, a whole number 0 or more: the item is low while fewer units than this are on hand.")] int minimumStock,
    [Description("Optional location id to watch (list_locations); omit for all locations together.")] int? locationId = null,
    [Description("Optional units to reorder, 0 or more; omit for the default of twice minimumStock.")] int? reorderQuantity = null,
    [Description("Optional on/off (default true). false keeps the reorder point but stops it listing the item as low stock.")] bool isActive = true,
    CancellationToken ct = default)
  {
    // Writes need ManageInventory, which is a separate permission from the ViewInventory used by
    // the read tools.
    _caller.RequirePermission("ManageInventory");

    // The actor is resolved before the request is built and is handed to SetAsync along with the
    // request.
    Flex.Models.ApplicationUser actor = await _caller.RequireActorAsync(ct);

    // A null ReorderQuantity is passed through unchanged. The tool description says that an
    // omitted value defaults to twice minimumStock.
    var request = new Flex.ViewModels.Items.SetReorderPointRequest
    {
      LocationId = locationId,
      MinimumStock = minimumStock,
      ReorderQuantity = reorderQuantity,
      IsActive = isActive
    };

    Flex.ViewModels.Items.ReorderPointWriteResult result = await _reorderPoints.SetAsync(itemId, request, actor, ct);
    // When a write is rejected, the service's own message becomes the tool error text.
    if (!result.IsSuccess)
    {
      throw new McpException(result.Message);
    }

    // On success the code relies on ReorderPoint being filled in; Created tells a new reorder
    // point from an updated one.
    return new McpReorderPointWrite(result.Created, result.Message, ToMcp(result.ReorderPoint!));
  }

  /// <summary>
  /// The organization's reorder points from the service's query, narrowed by the optional filters and
  /// paged with SyncId as the cursor key.
  /// </summary>
  [McpServerTool(Name = "list_reorder_points", ReadOnly = true, OpenWorld = false)]
  [Description("List the organization's reorder points across all items (the rows of Reorder > Thresholds, on or off, of active items), oldest first, one page at a time. Same as GET /api/v1/reorder-points. Requires ViewInventory.")]
  public Task<McpPage<McpReorderPoint>> ListReorderPoints(
    [Description("Optional: only this item's reorder points (item id from list_items).")] int? itemId = null,
    [Description("Optional: only reorder points watching this location id; 0 = only the all-locations ones.")] int? locationId = null,
    [Description("Optional: only switched-on (true) or switched-off (false) reorder points; omit for both.")] bool? isActive = null,
    [Description("Optional: only reorder points created or edited at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
    [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
    [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
    CancellationToken ct = default)
  {
    // The permission check runs before the query is built, because the paging helper receives that
    // query.
    _caller.RequirePermission("ViewInventory");

    // Normalizes updatedSince to UTC. A Utc value passes through unchanged and a Local value is
    // converted. An Unspecified value is relabelled as UTC without shifting, so 10:00 stays 10:00.
    // A null value falls to the last arm and stays null.
    DateTime? since = updatedSince?.Kind switch
    {
      DateTimeKind.Utc => updatedSince,
      DateTimeKind.Local => updatedSince?.ToUniversalTime(),
      _ => updatedSince is { } u ? DateTime.SpecifyKind(u, DateTimeKind.Utc) : null
    };

    // Returns the helper's task directly, without awaiting it. The service query is paged with
    // SyncId as the cursor key. Each row is projected through ReorderPointService.ToView, which
    // gets the location name, or null when the rule covers all locations. ToMcp then produces the
    // wire shape.
    return McpPaging.PageAsync(_reorderPoints.Query(_caller.OrganizationId, itemId, locationId, isActive, since),
      after, limit, t => t.SyncId,
      t => ToMcp(ReorderPointService.ToView(t, t.Location?.Name)), ct);
  }

  /// <summary>
  /// Remove one reorder point by id, the Delete button on Reorder > Thresholds. To keep the rule but stop
  /// it, call set_reorder_point with isActive=false.
  /// </summary>
  [McpServerTool(Name = "delete_reorder_point", ReadOnly = false, Destructive = true, OpenWorld = false)]
  [Description("Delete one reorder point (the Delete button on Reorder > Thresholds): the item stops being listed as low stock for it. To keep the rule but stop it, call set_reorder_point with isActive=false instead. Same as DELETE /api/v1/reorder-points/{id}. Requires ManageInventory. Returns the reorder point as it was.")]
  public async Task<McpReorderPoint> DeleteReorderPoint(
    [Description("Reorder point id from get_reorder_points or list_reorder_points.")] int reorderPointId,
    CancellationToken ct = default)
  {
    // Deleting needs ManageInventory, the same permission as set_reorder_point.
    _caller.RequirePermission("ManageInventory");

    // The actor is resolved before the delete and then not used, so the delete runs only after
    // this call completes.
    await _caller.RequireActorAsync(ct);

    // The service returns the removed reorder point as it was, or null when no reorder point with
    // that id exists in the organization, which becomes a tool error.
    Flex.ViewModels.Items.ReorderPointView deleted =
      await _reorderPoints.DeleteAsync(_caller.OrganizationId, reorderPointId, ct) ??
      throw new McpException("No reorder point with this id exists in your organization.");

    return ToMcp(deleted);
  }

  /// <summary>
  /// Flattens a reorder point to the wire shape, with its timestamps marked as UTC.
  /// </summary>
  private static McpReorderPoint ToMcp(Flex.ViewModels.Items.ReorderPointView p) =>
    new(p.Id, p.ItemTemplateId, p.LocationId, p.LocationName,
      p.MinimumStock, p.ReorderQuantity, p.IsActive,
      DateTime.SpecifyKind(p.CreatedAt, DateTimeKind.Utc), DateTime.SpecifyKind(p.UpdatedAt, DateTimeKind.Utc));
}
