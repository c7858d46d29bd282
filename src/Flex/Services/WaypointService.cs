/*
 * Copies a transfer template's ordered waypoints onto a transfer log, then moves the transfer
 * along that route as individual waypoints change status. Both methods share state through the
 * transfer's Status and CurrentWaypointId. Applying a template points the transfer at its first
 * waypoint, and later status updates advance or clear that pointer. New waypoint rows are linked
 * by transfer.Id, so the transfer's key must already be set.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class WaypointService : IWaypointService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<WaypointService> _logger;

    public WaypointService(ApplicationDbContext context, ILogger<WaypointService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Copies waypoints from a template to a transfer log
    /// </summary>
    public async Task ApplyWaypointsFromTemplateAsync(int templateId, LocationTransferLog transfer)
    {
        // The template is looked up only within the transfer's organization, with its waypoints
        // and their locations loaded.
        var template = await _context.TransferTemplates
            .Include(t => t.Waypoints.OrderBy(w => w.WaypointOrder))
            .ThenInclude(w => w.Location)
            .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == transfer.OrganizationId);

        // Each of these cases leaves the transfer untouched and is logged only at information
        // level.
        if (template == null || !template.HasWaypoints || template.Waypoints == null || !template.Waypoints.Any())
        {
            _logger.LogInformation($"No waypoints found in template {templateId}");
            return;
        }

        _logger.LogInformation($"Applying {template.Waypoints.Count} waypoints from template {templateId} to transfer {transfer.Id}");

        transfer.HasWaypoints = true;

        // Copy waypoints from template
        foreach (var templateWaypoint in template.Waypoints.OrderBy(w => w.WaypointOrder))
        {
            // Estimated arrival is offset from the transfer date, so a TransferDate of 09:00 with
            // EstimatedTimeMinutes 90 gives 10:30 and a missing estimate gives null. Every copied
            // waypoint starts as Pending.
            var waypoint = new TransferWaypoint
            {
                LocationTransferLogId = transfer.Id,
                LocationId = templateWaypoint.LocationId,
                WaypointOrder = templateWaypoint.WaypointOrder,
                EstimatedArrivalTime = templateWaypoint.EstimatedTimeMinutes.HasValue
                    ? transfer.TransferDate.AddMinutes(templateWaypoint.EstimatedTimeMinutes.Value)
                    : null,
                Notes = templateWaypoint.Notes,
                Status = WaypointStatus.Pending
            };

            _context.TransferWaypoints.Add(waypoint);
        }

        // This first save puts the new rows in the database with generated Ids before the query
        // below reads them back.
        await _context.SaveChangesAsync();

        // Set the first waypoint as current
        var firstWaypoint = await _context.TransferWaypoints
            .Where(w => w.LocationTransferLogId == transfer.Id)
            .OrderBy(w => w.WaypointOrder)
            .FirstOrDefaultAsync();

        if (firstWaypoint != null)
        {
            transfer.CurrentWaypointId = firstWaypoint.Id;
            transfer.Status = TransferStatus.InTransitToWaypoint;
        }

        // The second save persists the current-waypoint pointer and the status set above.
        await _context.SaveChangesAsync();
        _logger.LogInformation($"Successfully applied waypoints to transfer {transfer.Id}");
    }

    /// <summary>
    /// Updates waypoint status and handles state transitions
    /// </summary>
    public async Task<bool> UpdateWaypointStatusAsync(int waypointId, WaypointStatus newStatus)
    {
        // The transfer is loaded with the waypoint because each handled transition rewrites the
        // transfer's status.
        var waypoint = await _context.TransferWaypoints
            .Include(w => w.Transfer)
            .FirstOrDefaultAsync(w => w.Id == waypointId);

        if (waypoint == null)
        {
            _logger.LogWarning($"Waypoint {waypointId} not found");
            return false;
        }

        // The previous status is kept only for the log message.
        var oldStatus = waypoint.Status;
        waypoint.Status = newStatus;

        // Handle state transitions
        switch (newStatus)
        {
            // Statuses other than these three cases change only the waypoint, and the transfer is
            // left as it was. Arriving stamps UTC time and makes this waypoint current even if the
            // transfer pointed elsewhere.
            case WaypointStatus.Arrived:
                waypoint.ActualArrivalTime = DateTime.UtcNow;
                waypoint.Transfer.Status = TransferStatus.AtWaypoint;
                waypoint.Transfer.CurrentWaypointId = waypoint.Id;
                break;

            case WaypointStatus.Departed:
                waypoint.DepartureTime = DateTime.UtcNow;
                // Move to next waypoint or final destination
                var nextWaypoint = await _context.TransferWaypoints
                    .Where(w => w.LocationTransferLogId == waypoint.LocationTransferLogId &&
                               w.WaypointOrder > waypoint.WaypointOrder)
                    .OrderBy(w => w.WaypointOrder)
                    .FirstOrDefaultAsync();

                // The next stop has the smallest WaypointOrder strictly greater than this one's.
                // With orders 1, 2 and 4, departing 2 selects 4, while departing 4 finds none and
                // sends the transfer to its destination with no current waypoint.
                if (nextWaypoint != null)
                {
                    waypoint.Transfer.Status = TransferStatus.InTransitToWaypoint;
                    waypoint.Transfer.CurrentWaypointId = nextWaypoint.Id;
                }
                else
                {
                    waypoint.Transfer.Status = TransferStatus.InTransitToDestination;
                    waypoint.Transfer.CurrentWaypointId = null;
                }
                break;

            // Skipping advances exactly like departing but records no departure time.
            case WaypointStatus.Skipped:
                // Move to next waypoint or final destination
                var nextWp = await _context.TransferWaypoints
                    .Where(w => w.LocationTransferLogId == waypoint.LocationTransferLogId &&
                               w.WaypointOrder > waypoint.WaypointOrder)
                    .OrderBy(w => w.WaypointOrder)
                    .FirstOrDefaultAsync();

                if (nextWp != null)
                {
                    waypoint.Transfer.Status = TransferStatus.InTransitToWaypoint;
                    waypoint.Transfer.CurrentWaypointId = nextWp.Id;
                }
                else
                {
                    waypoint.Transfer.Status = TransferStatus.InTransitToDestination;
                    waypoint.Transfer.CurrentWaypointId = null;
                }
                break;
        }

        _logger.LogInformation($"Updating waypoint {waypointId} status from {oldStatus} to {newStatus}");

        // One save commits the waypoint and transfer changes together; the method returns false
        // only when the waypoint was not found.
        await _context.SaveChangesAsync();
        return true;
    }
}
