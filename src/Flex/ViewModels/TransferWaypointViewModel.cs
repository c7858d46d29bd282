using Flex.Models;

namespace Flex.ViewModels;

/// <summary>
/// One stop of a multi-stop transfer. On the create form WaypointOrder numbers the stops from 1,
/// and a line's DestinationWaypointId names a stop by that number until the stops are saved.
/// </summary>
public class TransferWaypointViewModel
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string? LocationName { get; set; }
    public int WaypointOrder { get; set; }
    public DateTime? EstimatedArrivalTime { get; set; }
    public DateTime? ActualArrivalTime { get; set; }
    public DateTime? DepartureTime { get; set; }
    public WaypointStatus Status { get; set; } = WaypointStatus.Pending;
    public string? Notes { get; set; }
}

/// <summary>A transfer's route: where it starts, its stops in order, and where it ends.</summary>
public class TransferJourneyViewModel
{
    public int TransferId { get; set; }
    public TransferStatus Status { get; set; }
    public int? CurrentWaypointId { get; set; }
    public LocationViewModel SourceLocation { get; set; } = new();
    public LocationViewModel DestinationLocation { get; set; } = new();
    public List<TransferWaypointViewModel> Waypoints { get; set; } = new();
    public bool HasReachedDestination { get; set; }
}
