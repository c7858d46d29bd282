namespace Flex.Models
{
    /// <summary>
    /// Workflow status for Transfer grouping.
    /// </summary>
    public enum TransferStatus
    {
        /// <summary>
        /// Transfer is being created and not yet actionable.
        /// </summary>
        Draft,

        /// <summary>
        /// Transfer is pending action.
        /// </summary>
        Pending,

        /// <summary>
        /// Transfer is in transit.
        /// </summary>
        InTransit,

        /// <summary>
        /// Transfer is at a waypoint location.
        /// </summary>
        AtWaypoint,

        /// <summary>
        /// Transfer is in transit to a waypoint.
        /// </summary>
        InTransitToWaypoint,

        /// <summary>
        /// Transfer is in transit to its final destination.
        /// </summary>
        InTransitToDestination,

        /// <summary>
        /// Transfer completed successfully.
        /// </summary>
        Completed,

        /// <summary>
        /// Transfer was cancelled before completion.
        /// </summary>
        Cancelled,

        /// <summary>
        /// Transfer failed.
        /// </summary>
        Failed
    }
}
