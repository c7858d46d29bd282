/*
 * Nests the data for one delivery screen: totals and progress counts for the transfer, one
 * CurrentStopInfo with the items to hand over there, and one RouteStopSummary for each stop on the
 * route. The types hold values only, and the code that builds them sets every count and flag.
 */
namespace Flex.ViewModels;

/// <summary>The courier's view of a multi-stop transfer: the stop to work now and the route.</summary>
public class WaypointDeliveryViewModel
{
    public int TransferId { get; set; }
    public string SourceLocation { get; set; } = "";
    public string DestinationLocation { get; set; } = "";
    /// <summary>Every waypoint plus the final destination.</summary>
    public int TotalStops { get; set; }
    public int TotalItems { get; set; }
    /// <summary>
    /// Counts waypoints only, so three waypoints give TotalWaypoints 3 and TotalStops 4.
    /// </summary>
    public int TotalWaypoints { get; set; }
    public bool IsCompleted { get; set; }
    /// <summary>
    /// Nullable, so code reading it must allow for no current stop.
    /// </summary>
    public CurrentStopInfo? CurrentStop { get; set; }
    public List<RouteStopSummary> RouteStops { get; set; } = new();
    public int FinalDestinationItemCount { get; set; }
    public int CompletedStops { get; set; }
    public int DeliveredItems { get; set; }
}

/// <summary>The stop being worked: a waypoint, or the final destination when IsWaypoint is false.</summary>
public class CurrentStopInfo
{
    /// <summary>
    /// Nullable here, unlike RouteStopSummary.WaypointId, so a stop with no waypoint, such as the
    /// final destination, fits this type.
    /// </summary>
    public int? WaypointId { get; set; }
    public int LocationId { get; set; }
    public string LocationName { get; set; } = "";
    public string Address { get; set; } = "";
    public bool IsWaypoint { get; set; }
    public int WaypointOrder { get; set; }
    public DateTime? EstimatedArrival { get; set; }
    public DateTime? ActualArrival { get; set; }
    public string? Notes { get; set; }
    public bool IsArrived { get; set; }
    public bool IsCompleted { get; set; }
    public List<DeliveryItemInfo> ItemsToDeliver { get; set; } = new();
}

public class DeliveryItemInfo
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public string? ItemDescription { get; set; }
    public int Quantity { get; set; }
    public bool IsDelivered { get; set; }
}

public class RouteStopSummary
{
    public int WaypointId { get; set; }
    public string LocationName { get; set; } = "";
    public int ItemCount { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsCurrent { get; set; }
    public DateTime? EstimatedArrival { get; set; }
    public DateTime? ActualArrival { get; set; }
}
