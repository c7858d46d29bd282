using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Waypoints are copied from a template when the transfer is created, then updated one at a time by
/// status.
/// </summary>
public interface IWaypointService
{
    /// <summary>
    /// Apply waypoints from a template to a transfer at creation time
    /// </summary>
    Task ApplyWaypointsFromTemplateAsync(int templateId, LocationTransferLog transfer);

    /// <summary>
    /// Update waypoint status with aggressive timestamp handling
    /// </summary>
    Task<bool> UpdateWaypointStatusAsync(int waypointId, WaypointStatus newStatus);
}
