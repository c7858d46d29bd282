/*
 * Finds the item IDs on transfer lines, writes and recognizes waypoint delivery notes, and reports
 * which items of a transfer are still held by another open transfer. ItemIds is the one parser of
 * a line's IDs, used by both set-building queries. UnitsOnAnotherTransferAsync first gathers other
 * moving transfers' rows, then loads candidate items, then checks which claimed transfers are
 * still open.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public static class StockTransferLines
{
    /// <summary>
    /// Statuses that count as moving when RowsOnOtherMovingTransfersAsync looks for other
    /// transfers.
    /// </summary>
    public static readonly IReadOnlyList<TransferStatus> InTransitStatuses =
    [
        TransferStatus.InTransit,
        TransferStatus.InTransitToWaypoint,
        TransferStatus.AtWaypoint,
        TransferStatus.InTransitToDestination
    ];

    /// <summary>
    /// Matches the fixed prefix written by WaypointDeliveryNote; Multiline lets ^ match at the
    /// start of any line of Notes, so a note following other text still counts.
    /// </summary>
    private static readonly Regex WaypointDeliveryNotePattern =
        new(@"^Delivered \d+ item\(s\) to waypoint \d+ ", RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// <summary>
    /// GroupedItemIds wins over ItemId; "5, x,,7,-2" gives [5, 7], since empty entries are dropped
    /// and unparsable or non-positive values become 0 and are filtered.
    /// </summary>
    public static List<int> ItemIds(LocationTransferItem transferItem)
    {
        var ids = new List<int>();
        if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
        {
            var parsed = transferItem.GroupedItemIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.TryParse(id.Trim(), out var itemId) ? itemId : 0)
                .Where(id => id > 0)
                .ToList();
            ids.AddRange(parsed);
        }
        else if (transferItem.ItemId is > 0)
        {
            ids.Add(transferItem.ItemId.Value);
        }

        return ids;
    }

    /// <summary>
    /// Changing this wording without the pattern above would stop WasDeliveredAtWaypoint
    /// recognizing these notes.
    /// </summary>
    public static string WaypointDeliveryNote(int itemCount, int waypointOrder, string locationName, DateTime atUtc) =>
        $"Delivered {itemCount} item(s) to waypoint {waypointOrder} ({locationName}) at {atUtc:yyyy-MM-dd HH:mm}";

    /// <summary>Rows delivered at a waypoint — identified only by the waypoint delivery note.</summary>
    public static bool WasDeliveredAtWaypoint(LocationTransferItem line) =>
        line.DestinationWaypointId.HasValue &&
        !string.IsNullOrEmpty(line.Notes) &&
        WaypointDeliveryNotePattern.IsMatch(line.Notes);

    /// <summary>Item IDs on the lines of other in-transit transfers in the same organization.</summary>
    public static async Task<HashSet<int>> RowsOnOtherMovingTransfersAsync(
        ApplicationDbContext db,
        int transferId,
        int organizationId)
    {
        var moving = InTransitStatuses.ToArray();
        var otherTransferRows = await db.LocationTransferItems
            .AsNoTracking()
            .Where(ti => ti.LocationTransferLogId != transferId
                && ti.Transfer.OrganizationId == organizationId
                && moving.Contains(ti.Transfer.Status))
            .ToListAsync();

        // Flattening into a set collapses an item listed on several other transfers.
        return otherTransferRows.SelectMany(ItemIds).ToHashSet();
    }

    /// <summary>
    /// Item names still tied to another open transfer: an open roster line OR a live Item.ActiveTransferId pin.
    /// Empty when the transfer is safe to mark Complete.
    /// </summary>
    public static async Task<List<string>> UnitsOnAnotherTransferAsync(
        ApplicationDbContext db,
        LocationTransferLog transfer,
        int organizationId)
    {
        // Returned and failed lines no longer hold their items, so they are left out.
        var rowIds = transfer.TransferItems
            .Where(ti => ti.Status != TransferItemStatus.Returned && ti.Status != TransferItemStatus.Failed)
            .SelectMany(ItemIds)
            .Distinct()
            .ToList();

        // Nothing to check, so no database query runs.
        if (rowIds.Count == 0)
            return [];

        var movingElsewhere = await RowsOnOtherMovingTransfersAsync(db, transfer.Id, organizationId);

        // Candidates are items pinned to a different transfer, or flagged in transit even without
        // any pin.
        var itemPins = await db.Items
            .Where(i => rowIds.Contains(i.Id)
                && ((i.ActiveTransferId != null
                && i.ActiveTransferId != transfer.Id)
                || i.IsInTransit))
            .Select(i => new { i.Id, i.Name, i.ActiveTransferId })
            .ToListAsync();

        var claimIds = itemPins.Where(i => i.ActiveTransferId.HasValue && i.ActiveTransferId != transfer.Id)
            .Select(i => i.ActiveTransferId!.Value)
            .Distinct()
            .ToList();

        List<int> openClaims;
        // Skips the query when no candidate carries another transfer's pin.
        if (claimIds.Count == 0)
            openClaims = [];
        else
            openClaims = await db.LocationTransferLogs
                .Where(t => claimIds.Contains(t.Id)
                    && t.Status != TransferStatus.Completed
                    && t.Status != TransferStatus.Failed
                    && t.Status != TransferStatus.Cancelled)
                .Select(t => t.Id)
                .ToListAsync();

        // A pinned item counts only if its pin's transfer is still open; an item pinned to a
        // Completed transfer is dropped even if another moving transfer lists it, while an
        // unpinned item counts only when another moving transfer lists it.
        return itemPins
            .Where(i => (i.ActiveTransferId.HasValue && openClaims.Contains(i.ActiveTransferId.Value))
                || (!i.ActiveTransferId.HasValue && movingElsewhere.Contains(i.Id)))
            .Select(i => i.Name)
            .Distinct()
            .ToList();
    }
}
