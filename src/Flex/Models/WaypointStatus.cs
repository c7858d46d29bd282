namespace Flex.Models
{
    /// <summary>
    /// Status of a TransferWaypoint.
    /// </summary>
    public enum WaypointStatus
    {
        /// <summary>Waypoint has not yet been reached.</summary>
        Pending,

        /// <summary>Items have arrived at this waypoint.</summary>
        Arrived,

        /// <summary>Items have departed this waypoint toward next destination.</summary>
        Departed,

        /// <summary>Waypoint was skipped in the transfer route.</summary>
        Skipped,

        /// <summary>Waypoint was cancelled.</summary>
        Cancelled
    }
}
