using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public sealed partial class StockTransferService : IStockTransferService
{
	/// <summary>
	/// Sets how many units a group of transfer lines carries in total. The unit ids of each
	/// line are dealt out in order; units that no longer leave with this transfer are released
	/// from it, and lines left with nothing are removed.
	/// </summary>
	private async Task<(string Error, int PreviousTotal, int AppliedTotal)> SetLineUnitsAsync(LocationTransferLog transfer,
		IReadOnlyList<LocationTransferItem> lines, int newTotal)
	{
		var rowsByLine = lines.Select(l => (Line: l, Ids: GetAllItemIdsForTransferItem(l))).ToList();
		// Quantity and the id count can differ. The old total is taken from Quantity, while the
		// cap uses the ids.
		var oldTotal = lines.Sum(l => l.Quantity);
		var unitTotal = rowsByLine.Sum(x => x.Ids.Count);

		// Quantities can only be dealt from the unit ids the lines already list. On refusal both
		// totals come back as oldTotal.
		if (newTotal > unitTotal)
		{
			return ($"Only {unitTotal} unit(s) are on this transfer for this item; add items to the transfer to move more.", oldTotal, oldTotal);
		}

		// Walk the lines in scan order handing out the new quantity; a later line empties
		// first when the total drops below what the earlier ones hold.
		var remaining = newTotal;
		var keeps = new List<int>();

		// Example: lines holding 3, 2 and 4 ids with newTotal 6 keep 3, 2 and 1. With newTotal 4
		// they keep 3, 1 and 0, so the third line is removed.
		foreach (var (_, ids) in rowsByLine)
		{
			var keep = Math.Min(ids.Count, remaining);
			keeps.Add(keep);
			remaining -= keep;
		}

		var emptied = keeps.Count(k => k == 0);

		// Counts every line saved on the transfer, not only this group, and refuses when removing
		// the emptied lines would leave none. Nothing has been changed yet when this returns.
		if (emptied > 0 && await _context.LocationTransferItems.CountAsync(ti => ti.LocationTransferLogId == transfer.Id) - emptied <= 0)
		{
			return ("That would leave the transfer with nothing to move; cancel the transfer instead.", oldTotal, oldTotal);
		}

		var removed = new List<LocationTransferItem>();
		var dropped = new List<int>();

		for (var i = 0; i < rowsByLine.Count; i++)
		{
			var (line, ids) = rowsByLine[i];
			var keep = keeps[i];

			// Ids past the kept prefix are released. A line keeping 0 releases all of its ids.
			dropped.AddRange(ids.Skip(keep));

			if (keep == 0)
			{
				removed.Add(line);
				continue;
			}

			line.Quantity = keep;

			// The id list is rewritten only when the line already had one, so lines without it
			// keep only the new Quantity.
			if (!string.IsNullOrEmpty(line.GroupedItemIds))
			{
				line.GroupedItemIds = string.Join(",", ids.Take(keep));
			}

			// Keeps the picked count from exceeding what the line now carries.
			if (line.QuantityPicked is > 0)
			{
				line.QuantityPicked = Math.Min(line.QuantityPicked.Value, keep);
			}
		}

		if (removed.Count > 0)
		{
			_context.LocationTransferItems.RemoveRange(removed);
		}

		if (dropped.Count > 0)
		{
			// Only units still bound to this transfer are released. A unit now on another transfer
			// keeps that binding.
			var released = await _context.Items
				.Where(i => dropped.Contains(i.Id) && i.ActiveTransferId == transfer.Id)
				.ToListAsync();

			foreach (var item in released)
			{
				item.ActiveTransferId = null;
				item.ActiveTransferSyncId = null;
			}
		}

		// A null error means success. Changes are only tracked here, because this method never
		// saves.
		return (null, oldTotal, newTotal);
	}

	/// <summary>
	/// Reduces how many units one transfer line carries (to a value between 1 and the
	/// line's current quantity). Fractional lines use this too: their GroupedItemIds
	/// lists the units, which are dealt out the same way as a full-unit line — the kept
	/// prefix stays on the line, the rest release back to inventory. Lines with no units
	/// at all refuse here; to move more units, an operator creates another transfer.
	/// The transfer itself is not touched.
	/// </summary>
	public async Task<StockTransferActionResult> ReduceLineQuantityAsync(int transferId, int transferItemId,
		int quantity, int organizationId)
	{
		var line = await _context.LocationTransferItems
			.FirstOrDefaultAsync(ti => ti.Id == transferItemId && ti.LocationTransferLogId == transferId
				&& ti.Transfer.OrganizationId == organizationId);

		if (line == null)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.NotFound, transferId, "Transfer line not found");
		}

		var unitIds = GetAllItemIdsForTransferItem(line);

		// With no unit ids there is nothing to release, so the quantity is left alone.
		if (unitIds.Count == 0)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
				"This line carries no stock units, so its quantity cannot be changed.");
		}

		if (quantity < 1 || quantity > line.Quantity)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
				$"A line's quantity can only be reduced (1–{line.Quantity}); to move more units, create another transfer.");
		}

		// No change is needed, so this reports success without saving.
		if (quantity == line.Quantity)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Success, transferId,
				$"The line already has {quantity} unit(s).");
		}

		// Example: ids 11, 12, 13, 14 with quantity 2 keep 11 and 12 on the line and release 13
		// and 14.
		var keep = unitIds.Take(quantity).ToList();
		var dropped = unitIds.Skip(quantity).ToList();
		var oldQuantity = line.Quantity;

		line.Quantity = quantity;

		if (!string.IsNullOrEmpty(line.GroupedItemIds))
		{
			line.GroupedItemIds = string.Join(",", keep);
		}

		if (line.QuantityPicked is > 0)
		{
			line.QuantityPicked = Math.Min(line.QuantityPicked.Value, quantity);
		}

		if (dropped.Count > 0)
		{
			var released = await _context.Items
				.Where(i => dropped.Contains(i.Id) && i.ActiveTransferId == transferId)
				.ToListAsync();

			foreach (var item in released)
			{
				item.ActiveTransferId = null;
				item.ActiveTransferSyncId = null;
			}
		}

		// One save commits the line and the released units together.
		await _context.SaveChangesAsync();

		return new StockTransferActionResult(StockTransferActionOutcome.Success, transferId,
			$"Line quantity reduced from {oldQuantity} to {quantity}; {dropped.Count} unit(s) released.");
	}

	public async Task<StockTransferWaypointResult> UpdateWaypointStatusAsync(int transferId, int waypointId,
		WaypointStatus status, int organizationId, ApplicationUser actor)
	{
		var transfer = await _context.LocationTransferLogs
			.Include(t => t.Waypoints)
			.ThenInclude(w => w.Location)
			.Include(t => t.TransferItems)
			.ThenInclude(ti => ti.Item)
			.Include(t => t.TransportVehicle)
			.FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

		if (transfer == null)
		{
			return new StockTransferWaypointResult(StockTransferActionOutcome.NotFound, null, "Transfer not found");
		}

		var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId);

		if (waypoint == null)
		{
			return new StockTransferWaypointResult(StockTransferActionOutcome.Rejected, transfer.Id, "Waypoint not found");
		}

		_logger.LogInformation($"Updating waypoint {waypoint.Id} status from {waypoint.Status} to {status}");

		// Checked before anything is modified, so a rejected transition leaves the waypoint and
		// transfer untouched.
		if (!ValidateWaypointStatusTransition(waypoint.Status, status))
		{
			return new StockTransferWaypointResult(StockTransferActionOutcome.Rejected, transfer.Id,
				$"Invalid waypoint status transition from {waypoint.Status} to {status}");
		}

		// Lines still pointed at this waypoint would be passed over by a skip, so they
		// have to be redirected first.
		if (status == WaypointStatus.Skipped && transfer.TransferItems.Any(ti => ti.DestinationWaypointId == waypointId))
		{
			return new StockTransferWaypointResult(StockTransferActionOutcome.Rejected, transfer.Id,
				"This waypoint still has items to drop off; redirect them before skipping it.", NeedsSkipRedirect: true);
		}

		waypoint.Status = status;

		switch (status)
		{
			case WaypointStatus.Arrived:
				waypoint.ActualArrivalTime = DateTime.UtcNow;
				transfer.Status = TransferStatus.AtWaypoint;
				transfer.CurrentWaypointId = waypoint.Id;

				// The vehicle follows the transfer only when both the id and the navigation are
				// set.
				if (transfer.TransportVehicleId != null && transfer.TransportVehicle != null)
				{
					transfer.TransportVehicle.ParentLocationId = waypoint.LocationId;
					_context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
				}

				// Runs before the save below, so the arrival and the drop-off commit together.
				await DropOffAtWaypointAsync(transfer, waypoint);
				break;
			case WaypointStatus.Departed:
				waypoint.DepartureTime = DateTime.UtcNow;
				MoveToNextWaypoint(transfer, waypoint);
				break;
			case WaypointStatus.Skipped:
				MoveToNextWaypoint(transfer, waypoint);
				break;
		}

		await _context.SaveChangesAsync();

		if (status == WaypointStatus.Arrived)
		{
			var deliveredCount = transfer.TransferItems.Count(ti => ti.DestinationWaypointId == waypointId);
			return new StockTransferWaypointResult(StockTransferActionOutcome.Success, transfer.Id,
				$"Waypoint marked as arrived. {deliveredCount} item(s) delivered to {waypoint.Location?.Name}.");
		}

		return new StockTransferWaypointResult(StockTransferActionOutcome.Success, transfer.Id,
			$"Waypoint status updated to {status}");
	}

	public async Task<StockTransferActionResult> SkipEmptyWaypointAsync(int transferId, int waypointId, int organizationId)
	{
		var transfer = await _context.LocationTransferLogs
			.Include(t => t.Waypoints)
			.Include(t => t.TransferItems)
			.FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

		// Null-conditional, so a missing transfer and a missing waypoint both give the same
		// NotFound.
		var waypoint = transfer?.Waypoints.FirstOrDefault(w => w.Id == waypointId);

		if (transfer == null || waypoint == null)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Waypoint not found");
		}

		if (transfer.TransferItems.Any(ti => ti.DestinationWaypointId == waypointId))
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
				"This waypoint has items to redirect.");
		}

		// Only the status changes here. The transfer's current waypoint is not advanced.
		waypoint.Status = WaypointStatus.Skipped;
		await _context.SaveChangesAsync();

		return new StockTransferActionResult(StockTransferActionOutcome.Success, transferId, "Waypoint skipped (no items to redirect).");
	}

	public async Task<StockTransferActionResult> SkipWaypointAsync(int transferId, int waypointId,
		StockTransferSkipRequest request, int organizationId, ApplicationUser actor)
	{
		// A null request or null map counts as no redirections.
		request ??= new StockTransferSkipRequest();
		request.ItemRedirections ??= new Dictionary<int, StockTransferRedirectTarget>();

		var transfer = await _context.LocationTransferLogs
			.Include(t => t.Waypoints)
			.ThenInclude(w => w.Location)
			.Include(t => t.TransferItems)
			.ThenInclude(ti => ti.Item)
			.FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

		if (transfer == null)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Transfer not found");
		}

		var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId);

		if (waypoint == null)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.NotFound, transferId, "Waypoint not found");
		}

		var itemsForWaypoint = transfer.TransferItems
			.Where(ti => ti.DestinationWaypointId == waypointId)
			.ToList();

		// You cannot skip a waypoint that either passed (lines were already delivered there)
		// or was skipped already (its lines were redirected then — a second skip would
		// redirect nothing and still pass the lines along, leaving them behind).
		if (waypoint.Status == WaypointStatus.Skipped)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
				$"Waypoint {waypoint.WaypointOrder} is already skipped.");
		}

		// A passed waypoint with no lines left aimed at it may still be skipped.
		if (waypoint.Status is WaypointStatus.Arrived or WaypointStatus.Departed && itemsForWaypoint.Count > 0)
		{
			return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
				$"Lines were already dropped off at waypoint {waypoint.WaypointOrder}; they cannot be redirected.");
		}

		// In all-to-same mode an incomplete target yields no destinations, and the check further
		// down rejects it. In per-line mode only lines with an ItemId and a map entry contribute.
		var destinations = request.AllToSame
			? request.SingleDestinationId.HasValue && !string.IsNullOrEmpty(request.SingleDestinationType)
				? [new StockTransferRedirectTarget(request.SingleDestinationId.Value, request.SingleDestinationType)]
				: []
			: itemsForWaypoint
				.Where(i => i.ItemId.HasValue && request.ItemRedirections.ContainsKey(i.ItemId.Value))
				.Select(i => request.ItemRedirections[i.ItemId!.Value])
				.ToArray();

		// Every named destination must resolve now, before any line moves: graph waypoint
		// (belonging to this transfer), ad-hoc org location, or the transfer's own final
		// destination.
		foreach (var destination in destinations)
		{
			// The first refusal returns before any line is redirected, so a partly valid request
			// changes nothing.
			var refusal = await SkipTargetRefusalAsync(destination, transfer, waypoint);

			if (refusal != null)
			{
				return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId, refusal);
			}
		}

		if (request.AllToSame)
		{
			if (!request.SingleDestinationId.HasValue || string.IsNullOrEmpty(request.SingleDestinationType))
			{
				return new StockTransferActionResult(StockTransferActionOutcome.Rejected, transferId,
					"Please select a destination for all items.");
			}

			await RedirectItemsToDestination(itemsForWaypoint, request.SingleDestinationId.Value,
				request.SingleDestinationType, transfer, waypoint);
		}
		else
		{
			// Lines without an ItemId or without a map entry are not passed to the redirect.
			foreach (var item in itemsForWaypoint.Where(i => i.ItemId.HasValue))
			{
				if (request.ItemRedirections.TryGetValue(item.ItemId!.Value, out var destination))
				{
					await RedirectItemsToDestination([item], destination.DestinationId, destination.DestinationType, transfer, waypoint);
				}
			}
		}

		waypoint.Status = WaypointStatus.Skipped;
		// Appends to existing notes on a new line rather than replacing them. The time is UTC.
		waypoint.Notes = string.IsNullOrEmpty(waypoint.Notes)
			? $"Skipped at {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Items redirected."
			: $"{waypoint.Notes}\nSkipped at {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Items redirected.";

		MoveToNextWaypoint(transfer, waypoint, pendingOnly: true);
		await _context.SaveChangesAsync();

		return new StockTransferActionResult(StockTransferActionOutcome.Success, transferId,
			$"Waypoint skipped. {itemsForWaypoint.Count} item(s) redirected.");
	}

	/// <summary>
	/// Names why a skip redirection cannot resolve to a live stop, or null when it can:
	/// graph waypoints must still be undelivered and belong to this transfer; ad-hoc
	/// locations must exist in this organization; a stop at the transfer's own final
	/// destination is always live.
	/// </summary>
	private async Task<string> SkipTargetRefusalAsync(StockTransferRedirectTarget target, LocationTransferLog transfer,
		TransferWaypoint skipped)
	{
		switch (target.DestinationType)
		{
			// A waypoint target must be in this transfer, must not be the one being skipped, and
			// must still be Pending.
			case "waypoint":
				var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == target.DestinationId);
				return waypoint != null && waypoint.Id != skipped.Id && waypoint.Status == WaypointStatus.Pending
					? null
					: "Invalid waypoint";
			// The transfer's own final destination needs no lookup, and DestinationId is not
			// consulted.
			case "destination":
				return null;
			case "location":
				// Scoped to the transfer's organization, so a location from another organization
				// is refused.
				return await _context.Locations.AnyAsync(l => l.Id == target.DestinationId && l.OrganizationId == transfer.OrganizationId)
					? null
					: "Invalid location";
			// Type names must match exactly. Any other string is refused.
			default:
				return "Invalid destination type";
		}
	}
}
