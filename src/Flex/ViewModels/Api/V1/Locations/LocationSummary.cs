namespace Flex.ViewModels.Api.V1.Locations;

/// <summary>A stock location as the API lists it; LocationType is the type's name.</summary>
public sealed record LocationSummary(
    int Id,
    Guid SyncId,
    string Name,
    string? Address,
    int? ParentLocationId,
    string LocationType,
    bool IsJobSite,
    bool IsTransportVehicle,
    bool IsSystemLocation,
    string Status,
    int? JobId,
    DateTime CreatedAt,
    DateTime? UpdatedAt);
